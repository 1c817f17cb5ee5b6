using UnityEngine;
using Unity.Netcode;

namespace VRShooter.Player
{
    /// <summary>
    /// Attribution context for one enemy damage event. Systems that cause damage
    /// push the seat and client responsible before the damage is applied and pop
    /// it afterwards.
    /// </summary>
    public static class ShotCredit
    {
        const int MaxDepth = 8;
        static readonly int[] _seats = new int[MaxDepth];
        static readonly ulong[] _clients = new ulong[MaxDepth];
        static int _depth;

        public static bool Active => _depth > 0;
        /// <summary>
        /// With no active scope, Seat and ClientId read as 0.
        /// </summary>
        public static int Seat => _depth > 0 ? _seats[_depth - 1] : 0;
        public static ulong ClientId => _depth > 0 ? _clients[_depth - 1] : 0ul;

        public static void Push(int seat, ulong clientId)
        {
            if (_depth >= MaxDepth) return; // Overflow ignores the blame; gameplay still runs.
            // Negative seats are clamped to 0.
            _seats[_depth] = Mathf.Max(0, seat);
            _clients[_depth] = clientId;
            _depth++;
        }

        public static void Pop()
        {
            if (_depth > 0) _depth--;
        }

        /// <summary>
        /// Credit an action to the seat of the PlayerHealth found under or above
        /// the owner, or to the local seat when there is none.
        /// </summary>
        public static void PushFor(Transform owner)
        {
            NetworkManager nm = NetworkManager.Singleton;
            // Outside a running network session the client id falls back to 0.
            ulong localClient = nm != null && nm.IsListening ? nm.LocalClientId : 0;
            // Searches children first, including inactive ones, and only then parents.
            PlayerHealth health = owner != null ? owner.GetComponentInChildren<PlayerHealth>(true) : null;
            if (health == null && owner != null)
                health = owner.GetComponentInParent<PlayerHealth>();
            VRShooter.Core.GameManager gm = VRShooter.Core.GameManager.Instance;
            int fallbackSeat = gm != null ? gm.LocalSeat : 0;
            Push(health != null ? health.Seat : fallbackSeat, localClient);
        }

        /// <summary>Clear any leaked scopes.</summary>
        public static void Reset() => _depth = 0;
    }
}
