using UnityEngine;
using VRShooter.Core;
using VRShooter.Player;

namespace VRShooter.Net
{
    /// <summary>
    /// Seats this copy's rig in the formation by its session slot and the number
    /// of players in the session, instead of the seat the menu asked for.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class PlayerFormationSync : MonoBehaviour
    {
        public static PlayerFormationSync Instance { get; private set; }

        /// <summary>
        /// -1 never matches a clamped slot or count, so the first eligible frame always seats.
        /// </summary>
        int _appliedSlot = -1;
        int _appliedCount = -1;

        PlayerController _rig;
        const float RigSearchInterval = 0.25f;
        float _nextRigSearch;
        bool _everSeated;

        public static PlayerFormationSync Ensure()
        {
            if (Instance != null) return Instance;
            var go = new GameObject("~Player Formation");
            Instance = go.AddComponent<PlayerFormationSync>();
            return Instance;
        }

        void Awake()
        {
            // Only the component is destroyed, not its GameObject, so a second copy does not take
            // its host object down with it.
            if (Instance != null && Instance != this) { Destroy(this); return; }
            Instance = this;
        }

        void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        void Update()
        {
            // No session is single-player, which seats from the menu as it always
            // has.
            if (!EnemyNetworkSync.SessionActive) return;

            var me = NetworkPlayer.Local;
            var gs = NetworkGameState.Instance;
            if (me == null || !me.IsSpawned || gs == null) return;

            if (_rig == null)
            {
                // Per-frame FindObjectOfType is a full scene scan, so the rig is
                // looked for again at most 4 times a second.
                if (Time.unscaledTime < _nextRigSearch) return;
                _nextRigSearch = Time.unscaledTime + RigSearchInterval;

                _rig = Object.FindObjectOfType<PlayerController>();
                if (_rig == null) return;
            }

            // Slot and count are clamped to the four-seat formation; for example a reported count
            // of 0 is seated as 1.
            int slot = Mathf.Clamp(me.Slot, 0, 3);
            int count = Mathf.Clamp(gs.PlayerCount, 1, 4);

            // The avatar follows the slot on every frame; it does not move the rig.
            PlayerAvatarRig.Attach(_rig, slot);

            // Reseating happens only when the slot or the table size changes, not every frame.
            if (slot == _appliedSlot && count == _appliedCount) return;

            var gm = GameManager.Instance;
            bool walking = gm != null && gm.State == GameState.Playing;
            // A rig already seated is not moved during play; otherwise it takes
            // the correct seat at once.
            if (_everSeated && walking) return;

            // The applied values are recorded only after seating, so a change skipped during play
            // is retried once play stops.
            PlayerFormation.Seat(_rig, slot, count);
            _appliedSlot = slot;
            _appliedCount = count;
            _everSeated = true;
        }

        /// <summary>Drops the rig and the applied seat so the next update seats again.</summary>
        public void Forget()
        {
            _rig = null;
            _appliedSlot = -1;
            _appliedCount = -1;
            // Clearing the flag lets the next seat apply even during play.
            _everSeated = false;
        }
    }
}
