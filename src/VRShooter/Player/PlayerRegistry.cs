using System.Collections.Generic;
using UnityEngine;

namespace VRShooter.Player
{
    /// <summary>
    /// Every living-or-not PlayerHealth currently in the scene.
    /// </summary>
    public static class PlayerRegistry
    {
        /// <summary>
        /// Holds no duplicates and no null on insert, but destroyed objects can linger until a
        /// nearest-player search prunes them.
        /// </summary>
        private static readonly List<PlayerHealth> _players = new List<PlayerHealth>();

        public static IList<PlayerHealth> Players => _players;
        public static int Count => _players.Count;

        public static void Register(PlayerHealth player)
        {
            // The Contains check makes repeated registration, including from RefreshFromScene, a
            // no-op.
            if (player == null || _players.Contains(player)) return;
            _players.Add(player);
        }

        public static void Unregister(PlayerHealth player)
        {
            _players.Remove(player);
        }

        public static bool Contains(PlayerHealth player)
        {
            return player != null && _players.Contains(player);
        }

        /// <summary>
        /// Rebuild from the scene in case an object missed its OnEnable registration.
        /// </summary>
        public static void RefreshFromScene()
        {
            // Scans the whole scene, so keep this on the recovery path rather than per frame.
            PlayerHealth[] found = Object.FindObjectsOfType<PlayerHealth>();
            for (int i = 0; i < found.Length; i++)
            {
                if (found[i] != null && found[i].isActiveAndEnabled)
                    Register(found[i]);
            }
        }

        /// <summary>Nearest alive player to a world position, or null.</summary>
        public static Transform NearestTo(Vector3 position)
        {
            Transform best = null;
            float bestDist = float.MaxValue;

            // Walks backwards so that RemoveAt on a destroyed entry does not skip the next one;
            // destroyed players are pruned here as a side effect.
            for (int i = _players.Count - 1; i >= 0; i--)
            {
                PlayerHealth p = _players[i];
                if (p == null) { _players.RemoveAt(i); continue; }
                if (p.IsDowned) continue;

                // Squared distance is enough for ordering and avoids a square root per player.
                float d = (p.transform.position - position).sqrMagnitude;
                if (d < bestDist) { bestDist = d; best = p.transform; }
            }

            // When everyone is downed, fall back to any registered player
            if (best == null)
            {
                // Returns the last non-null entry in list order, not the nearest, so callers get
                // some target even when everyone is downed.
                for (int i = _players.Count - 1; i >= 0; i--)
                    if (_players[i] != null) return _players[i].transform;
            }

            return best;
        }

        /// <summary>
        /// Nearest alive player's PlayerHealth. Used by world systems (powerup claims)
        /// that need the owning component rather than its transform.
        /// </summary>
        public static PlayerHealth NearestHealthTo(Vector3 position)
        {
            Transform t = NearestTo(position);
            PlayerHealth health = t != null ? t.GetComponentInParent<PlayerHealth>() : null;

            // A claim/discovery must land on THIS client's player,
            // never on a remote player's health proxy.
            if (health != null && health.IsNetworkProxy)
                health = NearestLocalHealthTo(position);

            // Registry returned a player but no live PlayerHealth component — self-heal
            if (health == null)
            {
                // Runs only after the first lookup failed; a player that missed registration gets
                // one more chance before the warning.
                RefreshFromScene();
                t = NearestTo(position);
                health = t != null ? t.GetComponentInParent<PlayerHealth>() : null;
                if (health != null && health.IsNetworkProxy)
                    health = NearestLocalHealthTo(position);
                if (health == null)
                    Debug.LogWarning($"[PlayerRegistry] No player found for a pickup at {position}");
            }
            return health;
        }

        /// <summary>
        /// Nearest player THIS client controls, never a remote player's health proxy.
        /// </summary>
        public static PlayerHealth NearestLocalHealthTo(Vector3 position)
        {
            PlayerHealth best = null;
            float bestDist = float.MaxValue;

            for (int i = _players.Count - 1; i >= 0; i--)
            {
                PlayerHealth p = _players[i];
                if (p == null) { _players.RemoveAt(i); continue; }
                if (p.IsNetworkProxy) continue;

                float d = (p.transform.position - position).sqrMagnitude;
                if (d < bestDist) { bestDist = d; best = p; }
            }
            return best;
        }

        public static bool AllDowned()
        {
            // An empty registry reports false so that having no players is not treated as everyone
            // being down.
            if (_players.Count == 0) return false;
            foreach (PlayerHealth p in _players)
                if (p != null && !p.IsDowned) return false;
            return true;
        }

        public static void Clear() => _players.Clear();
    }
}
