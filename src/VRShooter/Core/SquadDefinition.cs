/*
 * Serializable data that the level asset nests: a wave holds a list of squads, a start delay and
 * an overlap flag. A squad names an archetype, an entrance path and its mirroring, a row layout, a
 * size, a launch spacing, a formation slot and a speed factor.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using VRShooter.Paths;

namespace VRShooter.Core
{
    [Serializable]
    public class SquadDefinition
    {
        [Tooltip("Which enemy archetype spawns in this squad.")]
        public EnemyArchetype archetype;

        [Tooltip("Entrance flight path. Leave as Random to let the level pick.")]
        public PathShape pathShape;

        [Tooltip("Mirror the path horizontally (enter from the other side).")]
        public bool mirrored;

        [Tooltip("Enemies spawned side by side rather than single file.")]
        public bool doubleRow;

        /// <summary>
        /// The Min attributes here clamp only values entered in the Inspector, not values assigned
        /// from code.
        /// </summary>
        [Min(1)]
        [Tooltip("How many enemies in the squad.")]
        public int count = 4;

        [Min(0.02f)]
        [Tooltip("Seconds between each enemy launching along the path.")]
        public float spawnInterval = 0.28f;

        [Tooltip("Slot in the formation grid this squad flies to. -1 = auto-assign.")]
        public int formationRow = -1;

        [Tooltip("Speed multiplier applied on top of level and difficulty scaling.")]
        public float speedMultiplier = 1f;

        public float doubleRowSpacing = 1.6f;
    }

    [Serializable]
    public class WaveDefinition
    {
        public string label = "Wave";
        /// <summary>
        /// Each squad's count adds to LevelDefinition.TotalEnemyCount, and null entries are skipped
        /// there.
        /// </summary>
        public List<SquadDefinition> squads = new List<SquadDefinition>();

        [Tooltip("Delay before this wave begins after the previous one is cleared.")]
        public float delayBefore = 0.6f;

        [Tooltip("If true the next wave starts as soon as these enemies have finished entering, rather than waiting for them all to die. Keeps the pace up.")]
        public bool overlapWithNext;
    }
}
