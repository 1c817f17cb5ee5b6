using System.Collections.Generic;
using UnityEngine;

namespace VRShooter.Enemies
{
    /// <summary>
    /// Owns a grid of slots in the sky, hands each enemy a slot, and moves the WHOLE grid with a
    /// shared sway, so enemies target slots rather than wandering independently.
    /// </summary>
    public class EnemyFormation : MonoBehaviour
    {
        public static EnemyFormation Instance { get; private set; }

        [Header("Grid")]
        [Min(1)] public int columns = 8;
        [Min(1)] public int rows = 4;
        public float columnSpacing = 2.4f;
        public float rowSpacing = 2.6f;

        [Header("Placement")]
        [Tooltip("Z position of the front row of the formation.")]
        public float frontZ = 30f;
        public float height = 3f;

        [Header("Sway")]
        [Tooltip("How far the whole formation drifts side to side.")]
        public float swayAmplitude = 2.2f;
        public float swaySpeed = 0.45f;
        [Tooltip("Gentle forward/back breathing of the grid.")]
        public float pulseAmplitude = 0.6f;
        public float pulseSpeed = 0.3f;

        private float _swayPhase;
        private readonly Dictionary<int, EnemyBase> _occupants = new Dictionary<int, EnemyBase>();

        public int SlotCount => columns * rows;

        /// <summary>
        /// A second formation removes only its component, not its GameObject, and keeps the first
        /// as the Instance.
        /// </summary>
        void Awake() { if (Instance != null && Instance != this) { Destroy(this); return; } Instance = this; }
        void OnDestroy() { if (Instance == this) Instance = null; }

        void Update()
        {
            Tick(Time.deltaTime);
        }

        /// <summary>Advances the shared sway phase.</summary>
        public void Tick(float dt)
        {
            // The phase grows without bound; sway and pulse are read from it through Sin, so only
            // the relative timing matters.
            _swayPhase += dt;
        }

        /// <summary>World position of a slot, including the shared sway.</summary>
        public Vector3 GetSlotPosition(int slot)
        {
            // Guards the case where columns or rows were set to zero at runtime despite the Min
            // attribute.
            if (SlotCount <= 0) return transform.position;
            // Out-of-range slots, including -1 from a full ClaimSlot, are clamped to the first or
            // last slot rather than rejected.
            slot = Mathf.Clamp(slot, 0, SlotCount - 1);

            int column = slot % columns;
            int row = slot / columns;

            // Centre the grid on X = 0.
            float x = (column - (columns - 1) * 0.5f) * columnSpacing;
            float z = frontZ + row * rowSpacing;

            // Every slot shares one phase, so the grid moves as a rigid block; swaySpeed is in
            // cycles per second.
            float sway = Mathf.Sin(_swayPhase * swaySpeed * Mathf.PI * 2f) * swayAmplitude;
            float pulse = Mathf.Sin(_swayPhase * pulseSpeed * Mathf.PI * 2f) * pulseAmplitude;

            return new Vector3(x + sway, height, z + pulse);
        }

        /// <summary>2D (XZ) version for callers that do not care about height.</summary>
        public Vector2 GetSlotPosition2D(int slot)
        {
            Vector3 p = GetSlotPosition(slot);
            return new Vector2(p.x, p.z);
        }

        /// <summary>
        /// Claim a free slot for an enemy. A free slot in the preferred row wins so an entering wave
        /// lands in a tidy block instead of scattering around the grid. Returns -1 if full.
        /// </summary>
        public int ClaimSlot(EnemyBase enemy, int preferredRow = -1)
        {
            // An out-of-range preferred row is ignored and falls through to the back-to-front
            // fill.
            if (preferredRow >= 0 && preferredRow < rows)
            {
                for (int c = 0; c < columns; c++)
                {
                    int candidate = preferredRow * columns + c;
                    if (!_occupants.ContainsKey(candidate))
                    {
                        // Claiming does not check whether this enemy already holds another slot,
                        // so claiming twice occupies two slots.
                        _occupants[candidate] = enemy;
                        return candidate;
                    }
                }
            }

            // Otherwise fill from the back-most row forwards.
            for (int r = rows - 1; r >= 0; r--)
            {
                for (int c = 0; c < columns; c++)
                {
                    int candidate = r * columns + c;
                    if (!_occupants.ContainsKey(candidate))
                    {
                        _occupants[candidate] = enemy;
                        return candidate;
                    }
                }
            }
            return -1; // formation is full
        }

        public void ReleaseSlot(int slot)
        {
            // Accepts -1 so callers can release the "no slot" result without checking.
            if (slot < 0) return;
            _occupants.Remove(slot);
        }

        public void Clear()
        {
            // Only forgets occupancy; enemies keep their slot numbers and must not rely on them
            // afterwards.
            _occupants.Clear();
        }

        public List<EnemyBase> GetSettledEnemies()
        {
            var result = new List<EnemyBase>();
            foreach (var kvp in _occupants)
            {
                // Destroyed enemies compare equal to null in Unity, so stale entries are skipped
                // rather than returned.
                if (kvp.Value != null && kvp.Value.IsSettled)
                {
                    result.Add(kvp.Value);
                }
            }
            return result;
        }

        void OnDrawGizmosSelected()
        {
            Gizmos.color = new Color(0f, 0.8f, 1f, 0.35f);
            for (int s = 0; s < columns * rows; s++)
            {
                Gizmos.DrawWireCube(GetSlotPosition(s), Vector3.one * 0.8f);
            }
        }
    }
}
