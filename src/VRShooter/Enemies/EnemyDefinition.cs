/*
 * Holds the tuning for one enemy archetype as a ScriptableObject asset, and turns its base health,
 * score, move speed and fire interval into values adjusted for difficulty. Each of the four
 * accessors accepts a null DifficultyProfile and then falls back to the raw field, so callers
 * still work when no difficulty is set. Every other field is read as authored, with no scaling
 * applied here.
 */
using UnityEngine;
using VRShooter.Core;

namespace VRShooter.Enemies
{
    /// <summary>
    /// Data-driven description of an enemy archetype: health, speed, behaviour, fire timing,
    /// score and model live here, so a new enemy variant is just a new asset.
    /// Create via Assets > Create > VR Shooter > Enemy Definition.
    /// </summary>
    [CreateAssetMenu(fileName = "Enemy_", menuName = "VR Shooter/Enemy Definition")]
    public class EnemyDefinition : ScriptableObject
    {
        [Header("Identity")]
        public EnemyArchetype archetype;
        public string displayName = "Ant";
        public GameObject prefab;

        [Header("Behaviour")]
        public EnemyBehaviour behaviour;
        [Tooltip("Flying enemies hover at flightHeight; ground enemies stick to the floor.")]
        public bool isFlying;
        public float flightHeight = 2.2f;
        [Tooltip("World-space floor height used by walking enemies.")]
        public float groundHeight = -0.35f;

        [Header("Stats")]
        [Min(1)] public int health = 1;
        [Min(0)] public int scoreValue = 100;
        public float moveSpeed = 6f;
        [Tooltip("Speed while travelling the entrance path.")]
        public float entranceSpeed = 14f;
        public float turnSpeed = 9f;

        [Header("Shooting")]
        public bool canShoot;
        public GameObject projectilePrefab;
        public float projectileSpeed = 14f;
        [Tooltip("Average seconds between shots. Scaled by difficulty.")]
        public float fireInterval = 2.5f;
        [Range(0f, 1f), Tooltip("Chance this enemy is granted shooting rights when it spawns.")]
        public float shooterChance = 0.35f;

        [Header("Diving")]
        [Range(0f, 1f), Tooltip("Chance per opportunity that this enemy peels out of formation to dive.")]
        public float diveChance = 0.30f;
        public float diveSpeedMultiplier = 1.8f;

        [Header("Motion Flavour")]
        [Tooltip("Vertical bob amplitude (the old flyers' sine movement).")]
        public float bobAmplitude = 0f;
        public float bobFrequency = 2f;
        [Tooltip("Horizontal weave while holding formation.")]
        public float weaveAmplitude = 0f;
        public float weaveFrequency = 1f;
        [Tooltip("Degrees of roll applied when banking into a turn.")]
        public float bankAngle = 25f;

        [Header("Presentation")]
        public GameObject deathVFX;
        public GameObject hitVFX;
        [Tooltip("Material swapped in briefly when hit.")]
        public Material flashMaterial;
        public float flashDuration = 0.06f;

        [Header("Variants")]
        [Tooltip("Optional child objects toggled to make palette variants of one model.")]
        public string[] variantChildNames;

        // ------------------------------------------------------------------
        // Difficulty-scaled accessors.
        // ------------------------------------------------------------------

        public int GetHealth(DifficultyProfile d)
        {
            // Health scaling is left to the profile's ScaleHealth; with no profile the authored
            // value comes back, which the Min attribute keeps at 1 or more when it is edited in
            // the Inspector.
            return d != null ? d.ScaleHealth(health) : health;
        }

        public int GetScore(DifficultyProfile d)
        {
            // Same pattern as GetHealth: the profile's ScaleScore decides the result, otherwise
            // scoreValue is returned unchanged.
            return d != null ? d.ScaleScore(scoreValue) : scoreValue;
        }

        public float GetMoveSpeed(DifficultyProfile d, float levelMultiplier)
        {
            float difficulty = d != null ? d.enemySpeedMultiplier : 1f;
            // Three factors multiply together: a base of 6, a difficulty multiplier of 1.2 and a
            // level multiplier of 1.5 give 10.8 units per second, and a level multiplier of 0
            // gives 0.
            return moveSpeed * difficulty * levelMultiplier;
        }

        /// <summary>Seconds between shots. Higher difficulty -> faster firing -> smaller interval.</summary>
        public float GetFireInterval(DifficultyProfile d)
        {
            float multiplier = d != null ? d.enemyFireRateMultiplier : 1f;
            // The rate multiplier divides the interval: 2.5 seconds at a multiplier of 1.25 gives
            // 2.0 seconds. The divisor is floored at 0.05, so a multiplier of 0 gives 2.5 / 0.05 =
            // 50 seconds instead of a division by zero.
            return fireInterval / Mathf.Max(0.05f, multiplier);
        }
    }
}
