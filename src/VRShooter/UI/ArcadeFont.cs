using UnityEngine;
using UnityEngine.UI;

namespace VRShooter.UI
{
    /// <summary>
    /// Resolves the one canonical game font for any UI Text / TextMesh in code.
    ///
    /// Resolution order: (1) Resources/UI/ARCADECLASSIC, (2) any font already
    /// assigned to an existing UI Text in the scene, (3) Arial fallback.
    /// </summary>
    public static class ArcadeFont
    {
        /// <summary>
        /// Path is relative to a Resources folder, so the font asset must sit at
        /// Resources/UI/ARCADECLASSIC to be found by the first step.
        /// </summary>
        private const string ResourcePath = "UI/ARCADECLASSIC";
        private static Font _cached;

        public static Font Get()
        {
            // The first font resolved is cached for the session, so the scene search runs at most
            // once and later scene changes don't alter the result.
            if (_cached != null) return _cached;

            _cached = Resources.Load<Font>(ResourcePath);
            if (_cached != null) return _cached;

            // Fallback: reuse whatever arcade font the scene already assigned
            // so in-game text matches by default.
            foreach (Text t in Object.FindObjectsOfType<Text>())
            {
                if (t == null || t.font == null) continue;
                // Case-insensitive match on the font name, so any font with "arcade" anywhere in
                // its name qualifies.
                if (t.font.name.ToUpperInvariant().Contains("ARCADE"))
                {
                    _cached = t.font;
                    return _cached;
                }
            }

            _cached = Resources.GetBuiltinResource<Font>("Arial.ttf");
            return _cached;
        }
    }
}
