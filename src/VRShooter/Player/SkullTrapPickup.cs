/*
 * Spawns a cursed skull that spins and bobs, and that harms a player when claimed. Spawn uses the
 * Resources prefab if it loads, or else a primitive sphere. It makes sure there is one
 * SkullTrapPickup, a trigger collider and a kinematic body, then attaches the glow and touch
 * helpers, registers the skull with PickupSync and destroys it after 14 s. Hurt follows the same
 * one-shot claim path as ShieldPickup but calls TakeHit.
 */
using UnityEngine;
using VRShooter.Core;
using VRShooter.Net;
using VRShooter.UI;

namespace VRShooter.Player
{
    /// <summary>
    /// A glowing cursed skull pickup. Claiming it hurts the nearest player.
    /// </summary>
    public sealed class SkullTrapPickup : MonoBehaviour, IDamageable, INetworkPickup
    {
        private bool _triggered;
        private Vector3 _origin;

        public static SkullTrapPickup Spawn(Vector3 position)
        {
            // Use the skull prefab when it exists, otherwise a plain sphere.
            GameObject prefab = Resources.Load<GameObject>("PowerUps/Skull");
            GameObject go = prefab != null
                ? Object.Instantiate(prefab, position, Quaternion.identity)
                : GameObject.CreatePrimitive(PrimitiveType.Sphere);
            go.name = "Cursed Skull Power-Up";
            // The primitive branch places the sphere without a position, so the position is set
            // again for both branches.
            go.transform.position = position;

            var pickup = go.GetComponent<SkullTrapPickup>();
            // A prefab may already carry the component, so one is added only when it is missing.
            if (pickup == null) pickup = go.AddComponent<SkullTrapPickup>();
            pickup._origin = position;

            // Reuse an existing collider or add one; it must be a trigger.
            Collider col = go.GetComponentInChildren<Collider>();
            if (col == null) col = go.AddComponent<SphereCollider>();
            // Only the first collider found, on the root or a child, becomes a trigger; any others
            // are left unchanged.
            col.isTrigger = true;

            // A kinematic body lets trigger contacts register.
            if (go.GetComponent<Rigidbody>() == null)
            {
                var rb = go.AddComponent<Rigidbody>();
                rb.isKinematic = true;
                rb.useGravity = false;
            }
            PickupGlowVFX.Attach(go, new Color(0.45f, 1f, 0.35f), 0.55f);
            PickupTouchCollector.Attach(go);
            PickupSync.Register(go, PickupKind.SkullTrap, 0, position);
            // The lifetime is a fixed 14 s, unlike the shield's lifetime field.
            Object.Destroy(go, 14f);
            return pickup;
        }

        public void GrantToClaimant(ulong clientId)
        {
            PickupSync.GrantTo(clientId, PickupKind.SkullTrap, 0, transform.position);
            // Only a fire blast plays here; unlike the shield, a skull gives no score.
            MobilePixelFirework.SpawnFireBlast(transform.position, 0.7f);
        }

        private void Update()
        {
            transform.Rotate(Vector3.up, 48f * Time.deltaTime, Space.World);
            Vector3 p = transform.position;
            p.y = _origin.y + Mathf.Sin(Time.time * 2.7f) * 0.16f;
            transform.position = p;
        }

        public void Hurt(int damage)
        {
            if (_triggered) return;
            _triggered = true;
            // The flag is set first, so an intercepted claim and any later hit both stop here
            // without destroying the skull.
            if (PickupSync.InterceptClaim(gameObject)) return;

            PlayerHealth player = PlayerRegistry.NearestHealthTo(transform.position);
            // The damage argument passed to Hurt is not used; the player gets a hit from this
            // object with a fixed label.
            if (player != null) player.TakeHit(gameObject, "CURSED SKULL");

            MobilePixelFirework.SpawnFireBlast(transform.position, 0.7f);
            // The hit stop is longer than the shield's 0.05 s, so a skull hit feels heavier.
            GameplayFeedback.HitStop(0.12f, 0.025f);
            Destroy(gameObject);
        }
    }
}
