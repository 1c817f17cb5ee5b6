/*
 * A ScriptableObject asset, made from the asset menu, holding one difficulty's tuning numbers as
 * public inspector fields. Only the three Scale methods have logic: each turns a base integer into
 * a scaled one with its own rounding and floor.
 */
using UnityEngine;

namespace VRShooter.Core
{
    /// <summary>
    /// Every tunable number behind a difficulty.
    /// </summary>
    [CreateAssetMenu(fileName = "Difficulty_", menuName = "VR Shooter/Difficulty Profile")]
    public class DifficultyProfile : ScriptableObject
    {
        [Header("Identity")]
        public Difficulty difficulty = Difficulty.Medium;
        public string displayName = "Medium";
        [TextArea(2, 3)]
        public string description = "";

        [Header("Player")]
        [Tooltip("Lives the player starts a run with.")]
        public int startingLives = 3;
        [Tooltip("Seconds of invulnerability after being hit.")]
        public float invulnerabilityTime = 2f;
        [Tooltip("Multiplies the player's fire rate. Higher = shoots faster.")]
        public float fireRateMultiplier = 1f;

        [Header("Enemies")]
        [Tooltip("Scales enemy movement and dive speed.")]
        public float enemySpeedMultiplier = 1f;
        [Tooltip("Additional multiplier used only while enemies directly chase the player.")]
        public float chaseSpeedMultiplier = 0.72f;
        [Tooltip("Scales enemy max health (rounded up, never below 1).")]
        public float enemyHealthMultiplier = 1f;
        [Tooltip("Scales how often enemies choose to fire.")]
        public float enemyFireRateMultiplier = 1f;
        [Tooltip("Scales projectile travel speed.")]
        public float enemyProjectileSpeedMultiplier = 1f;
        [Tooltip("How many enemies may dive at the player simultaneously.")]
        public int maxSimultaneousDivers = 2;
        [Tooltip("Scales every squad's size. Below 1 thins each wave out, above 1 packs it.")]
        [Range(0.4f, 2f)]
        public float enemyCountMultiplier = 1f;

        [Header("Boss")]
        public float bossHealthMultiplier = 1f;
        public float bossAttackRateMultiplier = 1f;

        [Header("Rewards")]
        [Tooltip("Score earned is multiplied by this. Harder difficulty pays more.")]
        public float scoreMultiplier = 1f;
        [Range(0f, 1f)]
        [Tooltip("Chance (0-1) that a destroyed enemy drops a power-up.")]
        public float powerUpDropChance = 0.12f;

        [Header("Mushroom Field")]
        [Tooltip("Scales how many mushrooms populate the field each level.")]
        public float mushroomDensityMultiplier = 1f;

        /// <summary>Applies this difficulty to a base squad size.</summary>
        public int ScaleSquadCount(int baseCount)
        {
            // Rounds to nearest, halves to even, then floors at 1: base 5 at 0.5 gives 2.5,
            // rounded to 2; base 1 at 0.4 gives 0.4, rounded to 0, lifted to 1.
            return Mathf.Max(1, Mathf.RoundToInt(baseCount * enemyCountMultiplier));
        }

        /// <summary>Applies this difficulty to a base max HP, never below 1.</summary>
        public int ScaleHealth(int baseHealth)
        {
            // Rounds up, so any multiplier above 1 adds at least one HP: base 3 at 1.1 gives 3.3,
            // ceiled to 4.
            return Mathf.Max(1, Mathf.CeilToInt(baseHealth * enemyHealthMultiplier));
        }

        public int ScaleScore(int baseScore)
        {
            // Unlike the other two there is no floor, so a multiplier of 0 pays 0 points; halves
            // round to even, so 5 at 0.5 gives 2.
            return Mathf.RoundToInt(baseScore * scoreMultiplier);
        }
    }
}
