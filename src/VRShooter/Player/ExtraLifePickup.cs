using UnityEngine;
using VRShooter.Core;
using VRShooter.Net;

namespace VRShooter.Player
{
    /// <summary>
    /// Hover-able 1UP pickup. Shooting or touching it grants an extra life;
    /// an unclaimed pickup expires after its lifetime.
    /// </summary>
    public sealed class ExtraLifePickup : MonoBehaviour, IDamageable, INetworkPickup
    {
        /// <summary>
        /// The returned pickup destroys itself after its lifetime unless it is claimed first.
        /// </summary>
        public static ExtraLifePickup Spawn(Vector3 position)
        {
            GameObject obj;
            // The 1UP prefab is loaded from Resources/PowerUps by path; a
            // placeholder cube stands in when it is missing.
            GameObject prefab = Resources.Load<GameObject>("PowerUps/1UP");
            if (prefab != null)
            {
                obj = Object.Instantiate(prefab, position, Quaternion.identity);
            }
            else
            {
                Debug.LogWarning("[ExtraLifePickup] Resources/PowerUps/1UP missing; using a placeholder.");
                obj = GameObject.CreatePrimitive(PrimitiveType.Cube);
                obj.transform.localScale = new Vector3(1.1f, 0.55f, 0.3f);
                obj.transform.position = position;
            }
            obj.name = "1UP";
            obj.transform.position = position;

            // Registering with PickupSync lets networked play track this pickup as ExtraLife,
            // index 0.
            PickupSync.Register(obj, PickupKind.ExtraLife, 0, position);
            ExtraLifePickup pickup = obj.GetComponent<ExtraLifePickup>();
            if (pickup == null) pickup = obj.AddComponent<ExtraLifePickup>();
            // The bob in Update is measured from this spawn height.
            pickup._origin = position;

            Collider col = obj.GetComponentInChildren<Collider>();
            if (col == null) col = obj.AddComponent<BoxCollider>();
            // As a trigger, the pickup can be touched or shot without blocking movement.
            col.isTrigger = true;

            if (obj.GetComponent<Rigidbody>() == null)
            {
                // A kinematic body without gravity lets trigger events fire while the pickup stays
                // where it was placed.
                Rigidbody rb = obj.AddComponent<Rigidbody>();
                rb.isKinematic = true;
                rb.useGravity = false;
            }

            PickupGlowVFX.Attach(obj, Signature, 0.62f);
            PickupTouchCollector.Attach(obj);
            AudioManager.PlaySfxAt(AudioEvent.PowerUpSpawn, position);
            // Multiplayer: whichever player claims it first (see Hurt) is granted
            // a synchronized life.
            Object.Destroy(obj, pickup.lifetime);
            return pickup;
        }

        public float rotationSpeed = 48f;
        public float lifetime = 16f;
        // Distinct colour so a player reads a restored life at a glance.
        public static readonly Color Signature = new Color(0.28f, 1f, 0.42f);

        private bool _claimed;
        private Vector3 _origin;

        private void Update()
        {
            // Spin + small bob so the player can spot it from across the arena.
            transform.Rotate(Vector3.up, rotationSpeed * Time.deltaTime, Space.World);
            Vector3 pos = transform.position;
            // The pickup bobs ±0.2 m around its spawn height, with a period of about 2.6 s.
            pos.y = _origin.y + Mathf.Sin(Time.time * 2.4f) * 0.2f;
            transform.position = pos;
        }

        public void GrantToClaimant(ulong clientId)
        {
            NetworkGameState game = NetworkGameState.Instance;
            if (game != null) game.GrantExtraLife(clientId);
            PickupSync.GrantTo(clientId, PickupKind.ExtraLife, 0, transform.position);
            MobilePixelFirework.SpawnFirework(transform.position, 0.8f);
        }

        // Hurt (rather than Trigger) so bullets OR overlap both trigger the
        // claim - this makes the pickup gameplay-equivalent to an enemy from
        // the player's perspective ("hover sights and shoot").
        public void Hurt(int damage)
        {
            // The flag is set before anything else, so several hits in one frame produce only one
            // claim. It stays set even when the claim is handed to the network.
            if (_claimed) return;
            _claimed = true;
            // Under SP the first shot is enough; under MP the server arbitrates.
            if (PickupSync.InterceptClaim(gameObject)) return;
            GameManager gm = GameManager.Instance;
            if (gm != null) gm.AddLife();
            AudioManager.PlaySfx(AudioEvent.ExtraLife);
            UI.ArcadeFeedbackUI.ShowWeapon("1 UP", "EXTRA LIFE", Signature);
            // Pixel firework on pickup.
            MobilePixelFirework.SpawnFirework(transform.position, 0.8f);
            GameplayFeedback.HitStop(0.07f, 0.03f);
            Destroy(gameObject);
        }
    }
}
