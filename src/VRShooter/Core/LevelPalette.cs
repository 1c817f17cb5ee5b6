/*
 * Maps a level number to a colour from a fixed table of eleven tints, and keeps producing colours
 * past the end of the table.
 */
using UnityEngine;

namespace VRShooter.Core
{
    public static class LevelPalette
    {
        private static readonly Color[] Tints =
        {
            new Color(0.2f, 1f, 0.55f),
            new Color(0.2f, 0.8f, 1f),
            new Color(1f, 0.78f, 0.12f),
            new Color(1f, 0.3f, 0.42f),
            new Color(0.62f, 1f, 0.18f),
            new Color(0.4f, 0.52f, 1f),
            new Color(1f, 0.5f, 0.08f),
            new Color(0.1f, 1f, 0.88f),
            new Color(1f, 0.92f, 0.3f),
            new Color(0.85f, 0.35f, 1f),
            new Color(1f, 0.18f, 0.24f),
        };

        public static Color ForLevel(int levelNumber)
        {
            if (Tints.Length == 0) return Color.white;
            // Levels 1 to 11 use the tints in order, and levels of 1 or below fall back to the
            // first. From level 12 on, each full pass shifts the starting point by 3: level 12
            // gives n=11, cycle 1, index (11+3)%11=3.
            int n = Mathf.Max(0, levelNumber - 1);
            if (n < Tints.Length) return Tints[n];
            int cycle = n / Tints.Length;
            return Tints[(n + cycle * 3) % Tints.Length];
        }
    }
}
