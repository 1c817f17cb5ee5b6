using System.Text;
using UnityEngine;

namespace VRShooter.Net
{
    /// <summary>
    /// This install's pilot name, as typed on the lobby screen, kept in PlayerPrefs.
    /// </summary>
    public static class PlayerIdentity
    {
        /// <summary>
        /// Changing this key orphans every saved name.
        /// </summary>
        const string Key = "infest.playerName";
        public const int MaxLength = 12;

        static string _cached;

        /// <summary>The name to show and to claim a seat under. Never whitespace.</summary>
        public static string Name
        {
            get
            {
                // Stored values are sanitised again on read, so a name edited outside the game
                // still gets cleaned.
                if (_cached == null) _cached = Sanitise(PlayerPrefs.GetString(Key, ""));
                // Caches the cleaned value, so later changes to PlayerPrefs made elsewhere are not
                // seen.
                return string.IsNullOrEmpty(_cached) ? DefaultName : _cached;
            }
            set
            {
                _cached = Sanitise(value);
                PlayerPrefs.SetString(Key, _cached);
                PlayerPrefs.Save();
            }
        }

        /// <summary>True once the player has typed anything usable.</summary>
        public static bool HasName => !string.IsNullOrEmpty(Sanitise(PlayerPrefs.GetString(Key, "")));

        public static string DefaultName => "PILOT";

        /// <summary>
        /// A name that can be spent on the wire: trimmed, clamped to
        /// <see cref="MaxLength"/>, and free of markup. Every client renders the
        /// result through <c>Text</c>, which parses rich-text tags; left uncleaned a
        /// name of <c>&lt;size=90&gt;</c> would resize the whole table.
        /// </summary>
        public static string Sanitise(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return "";
            var sb = new StringBuilder(MaxLength);
            // The input is trimmed before clamping, so leading spaces do not use up the 12
            // characters.
            string t = raw.Trim();
            for (int i = 0; i < t.Length; i++)
            {
                char c = t[i];
                // The limit counts characters kept, not characters read; for example "<<abc" keeps
                // "abc".
                if (sb.Length >= MaxLength) break;
                if (char.IsControl(c)) continue;
                if (c == '<' || c == '>') continue;   // rich text would act on the other screens
                sb.Append(c);
            }
            // Trimmed again because dropping characters can expose spaces, as in "a <b" becoming
            // "a b".
            return sb.ToString().Trim();
        }

        /// <summary>The spelling to render: upper-cased like every other line of the HUD.</summary>
        public static string Display(string raw)
        {
            string s = Sanitise(raw);
            return string.IsNullOrEmpty(s) ? DefaultName : s.ToUpperInvariant();
        }
    }
}
