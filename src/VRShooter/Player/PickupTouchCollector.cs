using UnityEngine;

namespace VRShooter.Player
{
    /// <summary>
    /// Walking into a pickup collects it: the first active player body that
    /// touches the trigger delivers a single hit to the pickup's
    /// <see cref="IDamageable"/>.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class PickupTouchCollector : MonoBehaviour
    {
        /// <summary>
        /// Idempotent: a second call returns the existing collector instead of adding another.
        /// </summary>
        public static PickupTouchCollector Attach(GameObject root)
        {
            var collector = root.GetComponent<PickupTouchCollector>();
            if (collector == null)
            {
                collector = root.AddComponent<PickupTouchCollector>();
            }

            return collector;
        }

        private IDamageable _target;
        private bool _fired;

        private void OnTriggerEnter(Collider other)
        {
            TryClaim(other);
        }

        /// <summary>
        /// Stay is also handled, so a body already inside the trigger still collects once the
        /// pickup's damage target becomes available.
        /// </summary>
        private void OnTriggerStay(Collider other)
        {
            TryClaim(other);
        }

        private void TryClaim(Collider other)
        {
            if (_fired || other == null)
            {
                return;
            }

            if (_target == null)
            {
                // The target is looked up lazily, on this object only, and cached after the first
                // time it is found.
                _target = GetComponent<IDamageable>();
            }

            if (_target == null)
            {
                return;
            }

            // Only a player body may collect, not anything that enters the
            // collider by chance.
            var body = other.GetComponentInParent<PlayerHealth>();
            if (body == null || !body.isActiveAndEnabled)
            {
                return;
            }

            // Claim before delivering so the pickup is only collected once.
            _fired = true;
            _target.Hurt(1);
        }
    }
}
