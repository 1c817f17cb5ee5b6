/*
 * Holds one level's settings as an editor-created asset: identity text, an ordered list of waves,
 * a boss flag, the mushroom field's pattern and size, pacing values and a colour. The only logic
 * here is TotalEnemyCount, which reads the waves list and ignores isBossLevel, so a boss level
 * still reports whatever its waves contain.
 */
using System.Collections.Generic;
using UnityEngine;
using VRShooter.Mushrooms;

namespace VRShooter.Core
{
    /// <summary>
    /// Data-driven level definition. Each level is a data asset:
    /// mushroom pattern + wave compositions + pacing. Adding a level means
    /// adding an asset here, not new code.
    /// </summary>
    [CreateAssetMenu(fileName = "Level_", menuName = "VR Shooter/Level Definition")]
    public class LevelDefinition : ScriptableObject
    {
        [Header("Identity")]
        [Min(1)]
        public int levelNumber = 1;

        public string levelName = "Sector 1";

        [TextArea(2, 3)]
        public string tagline = "";

        [Header("Waves")]
        public List<WaveDefinition> waves = new List<WaveDefinition>();

        [Header("Boss")]
        [Tooltip("When true this level runs the boss encounter instead of waves.")]
        public bool isBossLevel;

        /// <summary>
        /// Sums each squad's count across every wave, skipping null waves, null squad lists and
        /// null squads; for example, one wave with squads of 4 and 3 plus a wave with a squad of 5
        /// gives 12. A null waves list gives 0.
        /// </summary>
        public int TotalEnemyCount
        {
            get
            {
                int total = 0;
                if (waves == null) return 0;
                foreach (var w in waves)
                {
                    if (w == null || w.squads == null) continue;
                    foreach (var s in w.squads)
                    {
                        if (s == null) continue;
                        total += s.count;
                    }
                }
                return total;
            }
        }

        [Header("Mushroom Field")]
        [Tooltip("Pattern the mushroom field forms at the start of this level.")]
        public MushroomPatternType mushroomPattern = MushroomPatternType.Grid;

        [Min(0)]
        public int mushroomCount = 18;

        [Header("Pacing")]
        [Tooltip("Global speed scale for this level, layered on top of difficulty.")]
        public float levelSpeedMultiplier = 1f;

        [Tooltip("Seconds after the last enemy dies before the level-clear card shows.")]
        public float clearDelay = 1.2f;

        /// <summary>
        /// Colour components may go above 1, as the default blue of 2 does.
        /// </summary>
        [Header("Look")]
        public Color neonTint = new Color(0f, 0.4f, 2f, 1f);
    }
}
