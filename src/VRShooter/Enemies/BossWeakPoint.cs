/*
 * Passes hits on this collider to the parent BossController together with damageMultiplier, and
 * pulses an emission color on an optional renderer each frame to mark the spot.
 */
using UnityEngine;

namespace VRShooter.Enemies
{
    [RequireComponent(typeof(Collider))]
    public class BossWeakPoint : MonoBehaviour, IDamageable
    {
        [Tooltip("Damage dealt here is multiplied by this before reaching the boss.")]
        public float damageMultiplier = 3f;

        [Tooltip("Optional renderer pulsed to show this is a weak point.")]
        public Renderer highlightRenderer;

        public Color highlightColor = new Color(4f, 0.5f, 0.1f, 1f);
        public float pulseSpeed = 3f;

        [HideInInspector] public BossController Owner;

        private MaterialPropertyBlock _mpb;
        private static readonly int EmissionId = Shader.PropertyToID("_EmissionColor");

        private void Awake()
        {
            // An Owner assigned beforehand is kept; otherwise the nearest parent controller is
            // used.
            if (Owner == null) Owner = GetComponentInParent<BossController>();
            _mpb = new MaterialPropertyBlock();
        }

        private void Update()
        {
            if (highlightRenderer == null) return;

            // pulse runs from 0 to 1, so emission scales between 0.35 and 1.4 times
            // highlightColor.
            float pulse = 0.5f + 0.5f * Mathf.Sin(Time.time * pulseSpeed);
            highlightRenderer.GetPropertyBlock(_mpb);
            _mpb.SetColor(EmissionId, highlightColor * Mathf.Lerp(0.35f, 1.4f, pulse));
            highlightRenderer.SetPropertyBlock(_mpb);
        }

        public void Hurt(int damage)
        {
            // Without an owner the hit is ignored.
            if (Owner == null) return;
            Owner.HurtFromWeakPoint(damage, damageMultiplier);
        }
    }
}
