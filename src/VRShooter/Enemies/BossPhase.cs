/*
 * Serializable settings for one boss phase: the health fraction that starts it, its attack pool
 * and interval, speed multiplier, volley size, tint and minion summons. It carries data only, with
 * no behaviour of its own.
 */
using System.Collections.Generic;
using UnityEngine;
using VRShooter.Core;

namespace VRShooter.Enemies
{
    // One step of a boss encounter: a health band with its own attack pool and
    // behaviour.
    [System.Serializable]
    public class BossPhase
    {
        public string label = "Phase";
        [Range(0f, 1f)]
        [Tooltip("Phase begins when boss health drops to or below this fraction.")]
        public float healthThreshold = 1f;
        [Tooltip("Attacks available during this phase; one is chosen at random each cycle.")]
        public List<BossAttack> attacks = new List<BossAttack>();
        [Tooltip("Seconds between attacks. Scaled by difficulty.")]
        public float attackInterval = 2.6f;
        [Tooltip("Movement speed multiplier while in this phase.")]
        public float speedMultiplier = 1f;
        /// <summary>
        /// Min clamps values entered in the Inspector only; values assigned from code can still be
        /// below 1.
        /// </summary>
        [Tooltip("Projectiles fired per volley in this phase.")]
        [Min(1)] public int projectilesPerVolley = 5;
        [Tooltip("Tint applied to the boss to telegraph the phase.")]
        public Color phaseTint = Color.white;
        [Tooltip("Minion archetypes summoned by SummonMinions in this phase.")]
        public List<EnemyArchetype> minions = new List<EnemyArchetype>();
        [Min(1)] public int minionCount = 3;
    }
}
