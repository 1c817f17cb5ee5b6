using UnityEngine;
using VRShooter.Core;

namespace VRShooter.Player
{
    public class WeaponPowerUpPickup : MonoBehaviour, IDamageable, VRShooter.Player.INetworkPickup
    {
        public WeaponType weaponType;
        public float rotationSpeed = 55f;
        public float lifetime = 14f;
        private bool _collected;

        /// <summary>
        /// Rolls in two stages: first whether anything drops at all (chance clamped to 0..1), then
        /// which kind. Boss levels never drop from here; boss loot calls Spawn directly.
        /// </summary>
        public static void TrySpawn(Vector3 position, float chance)
        {
            GameManager game = GameManager.Instance;
            if (game != null && game.OnBossLevel) return;
            if (Random.value > Mathf.Clamp01(chance)) return;

            // Some drops are special instead of a weapon: a tier-wiping skull,
            // an absorb shield, or an extra life.
            float r = Random.value;
            // The thresholds are cumulative: 0.12 skull, 0.14 shield, 0.04 extra life, and the
            // remaining 0.70 goes to a weapon. With chance 0.5 that makes a weapon drop 0.35 of
            // kills.
            if (r < 0.12f) { SkullTrapPickup.Spawn(position); return; }
            if (r < 0.26f) { ShieldPickup.Spawn(position); return; }
            if (r < 0.30f) { ExtraLifePickup.Spawn(position); return; }

            // A random draw from a weighted distribution.
            Spawn(RollWeapon(), position);
        }

        /// <summary>Weighted random weapon — the SuperRay is the most common drop.</summary>
        public static WeaponType RollWeapon()
        {
            // Cumulative bands give SuperRay 38%, FireGun 32%, RocketLauncher 22% and ThunderGun
            // 8%. Reordering the checks changes the odds, not just the order.
            float r = Random.value;
            if (r < 0.38f) return WeaponType.SuperRay;
            if (r < 0.70f) return WeaponType.FireGun;
            if (r < 0.92f) return WeaponType.RocketLauncher;
            return WeaponType.ThunderGun;
        }

        /// <summary>Spawns a weapon power-up of a specific type at a position
        /// (used directly by boss loot).</summary>
        public static WeaponPowerUpPickup Spawn(WeaponType type, Vector3 position)
        {
            GameObject puObj = new GameObject(type + " Power-Up");
            puObj.transform.position = position;
            var pickup = puObj.AddComponent<WeaponPowerUpPickup>();
            pickup.weaponType = type;

            // Visual model
            GameObject model = Resources.Load<GameObject>($"Weapons/{type}/voxel_model");
            if (model != null)
            {
                GameObject spawned = Object.Instantiate(model, puObj.transform, false);
                // The rotation is applied before measuring, because the bounds used for scaling
                // and centring are world-space and depend on it.
                spawned.transform.localRotation = WeaponModelLayout.MuzzleRotation(type);

                // Apply the optimized URP material defensively to all renderers
                Material loadedMat = Resources.Load<Material>($"Weapons/{type}/{type}_URP");
                Renderer[] renderers = spawned.GetComponentsInChildren<Renderer>(true);
                foreach (Renderer r in renderers)
                {
                    if (loadedMat != null) r.sharedMaterial = loadedMat;
                }

                // Scale so the newly rotated model still reads as the same chunky prop.
                Bounds bounds = CalculateBounds(renderers);
                if (bounds.size.magnitude > 0.001f)
                {
                    // Fits the larger horizontal extent to 1.15 units. For example, a model 2.3
                    // wide and 1.0 deep is halved. The guard skips models with no renderers or
                    // zero size, where the divide would blow up.
                    spawned.transform.localScale *= 1.15f / Mathf.Max(bounds.size.x, bounds.size.z);
                }

                // Bounds are measured again after scaling so the centring offset uses the scaled
                // size. Shifting by (pivot - centre) puts the visual centre on the pickup's
                // origin, so it spins in place.
                bounds = CalculateBounds(renderers);
                spawned.transform.position += puObj.transform.position - bounds.center;
            }

            // Colour-coded halo so the pickup reads against the arena.
            PickupGlowVFX.Attach(puObj, WeaponModelLayout.SignatureColor(type), 0.6f);

            // Trigger collider - made generous so a slightly-off shot still lands.
            SphereCollider col = puObj.AddComponent<SphereCollider>();
            col.radius = 0.75f;
            col.isTrigger = true;

            PickupTouchCollector.Attach(puObj);

            // A kinematic rigidbody without gravity lets the trigger collider report contacts
            // without physics moving the pickup.
            Rigidbody rb = puObj.AddComponent<Rigidbody>();
            rb.isKinematic = true;
            rb.useGravity = false;

            // Spawn sound so pickups appear with an audible presence
            AudioManager.PlaySfxAt(AudioEvent.PowerUpSpawn, position);

            // Register with the network sync so the weapon goes only to whoever collects it.
            Net.PickupSync.Register(puObj, Net.PickupKind.Weapon, (int)type, position);

            // Uncollected pickups expire after lifetime seconds. lifetime is read after
            // AddComponent, so it is the field default, not a value set later.
            Object.Destroy(puObj, pickup.lifetime);
            return pickup;
        }

        /// <summary>Grant this pickup to a specific player (server entry point), with
        /// score and firework at the pickup's position.</summary>
        public void GrantToClaimant(ulong clientId)
        {
            // Server path: the weapon goes to the claimant through the sync layer. Score and
            // firework repeat the local Hurt rewards, without the fanfare UI or hit stop.
            Net.PickupSync.GrantTo(clientId, Net.PickupKind.Weapon, (int)weaponType, transform.position);
            GameManager gm = GameManager.Instance;
            if (gm != null)
                gm.AddScoreAt(100, transform.position + Vector3.up * 0.45f, new Color(1f, 0.55f, 1f));
            MobilePixelFirework.SpawnFirework(transform.position, 0.45f);
        }

        void Update()
        {
            transform.Rotate(Vector3.up, rotationSpeed * Time.deltaTime, Space.World);
            // Adds a per-frame sine offset, so the bob drifts with frame timing rather than
            // following a fixed height curve.
            transform.position += Vector3.up * (Mathf.Sin(Time.time * 3f) * 0.0025f);
        }

        /// <summary>Shot by a player: unless the network sync claims it, swap the
        /// nearest player's weapon, award score, play the fanfare and vanish.</summary>
        public void Hurt(int damage)
        {
            // A pickup can be hit by several shots in one frame; the flag makes only the first one
            // count. It is set before the network check, so a claimed pickup also ignores later
            // hits.
            if (_collected)
                return;
            _collected = true;

            // When the network sync takes the claim, it handles the rewards and destruction, so
            // everything below is the offline/local path.
            if (Net.PickupSync.InterceptClaim(gameObject))
                return;

            AudioManager.PlaySfx(AudioEvent.PowerUpCollect);

            // The nearest player collects it, so the swap lands on their own gun;
            // without one, fall back to any weapon controller in the scene.
            PlayerHealth collector = PlayerRegistry.NearestHealthTo(transform.position);
            WeaponController wc = collector != null
                ? collector.GetComponentInChildren<WeaponController>(true)
                : FindObjectOfType<WeaponController>();
            if (wc != null)
                wc.ApplyPowerUp(weaponType);

            GameManager gm = GameManager.Instance;
            if (gm != null)
                gm.AddScoreAt(100, transform.position + Vector3.up * 0.45f, new Color(1f, 0.55f, 1f));

            // Any type not listed (RocketLauncher) falls through to orange and "EXPLOSIVE
            // ROCKETS".
            Color fanfare = weaponType == WeaponType.SuperRay
                ? new Color(0.85f, 0.18f, 1f)
                : (weaponType == WeaponType.FireGun
                    ? new Color(1f, 0.25f, 0.03f)
                    : (weaponType == WeaponType.ThunderGun ? new Color(0.2f, 0.8f, 1f) : new Color(1f, 0.65f, 0.12f)));
            string fanfareText = weaponType == WeaponType.SuperRay
                ? "RAPID IRIDESCENT LASERS"
                : (weaponType == WeaponType.FireGun
                    ? "INCENDIARY FIREBALLS"
                    : (weaponType == WeaponType.ThunderGun ? "CHAIN LIGHTNING" : "EXPLOSIVE ROCKETS"));

            VRShooter.UI.ArcadeFeedbackUI.ShowWeapon(weaponType.ToString(), fanfareText, fanfare);
            MobilePixelFirework.SpawnFirework(transform.position, 0.45f);
            GameplayFeedback.HitStop(0.055f, 0.025f);

            Destroy(gameObject);
        }

        /// <summary>
        /// Starts from the first non-null renderer's bounds rather than a default Bounds, which
        /// would always include the world origin. If all renderers are null it returns a zero-size
        /// bounds, which the size check in Spawn rejects.
        /// </summary>
        private static Bounds CalculateBounds(Renderer[] renderers)
        {
            bool initialized = false;
            Bounds bounds = new Bounds();
            foreach (Renderer r in renderers)
            {
                if (r == null) continue;
                if (!initialized)
                {
                    bounds = r.bounds;
                    initialized = true;
                }
                else
                {
                    bounds.Encapsulate(r.bounds);
                }
            }
            return bounds;
        }
    }
}
