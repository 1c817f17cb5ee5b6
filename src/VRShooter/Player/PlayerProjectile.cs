/*
 * Fires a player round and settles what it hits. Initialise clamps the inputs, builds the
 * per-weapon look, picks an impact colour, launches the rigidbody in a straight line and schedules
 * destruction after the lifetime. Trigger and collision contacts both go through ResolveImpact. It
 * drops the owner, other rounds, network players and layers outside the mask. Rockets then blast
 * an overlap sphere. Other rounds damage each body once through ApplyDamage, which brackets the
 * hit with ShotCredit and sends it through EnemyNetworkSync when one exists. Every material the
 * round creates is listed and destroyed with it.
 */
using System.Collections.Generic;
using UnityEngine;
using VRShooter.Core;
using VRShooter.Enemies;
using VRShooter.Net;

namespace VRShooter.Player
{
    /// <summary>
    /// A player round: flies by rigidbody velocity, damages each damageable body it touches at most once
    /// and despawns on impact unless piercing. Rockets explode and damage everything in their blast radius.
    /// Each weapon type gets its own look and hit effects.
    /// </summary>
    [RequireComponent(typeof(Rigidbody), typeof(Collider))]
    public class PlayerProjectile : MonoBehaviour
    {
        /// <summary>
        /// Set in Initialise and clamped to at least 1, then used as the magnitude of the launch
        /// velocity.
        /// </summary>
        public float Speed { get; private set; }

        /// <summary>Every live round in the arena.</summary>
        public static readonly List<PlayerProjectile> Live = new List<PlayerProjectile>();

        Rigidbody _body;
        int _damage;
        LayerMask _hitMask;
        Transform _owner;
        bool _piercing;
        GameObject _impactVFX;
        GameObject _enemyHitVFX;
        Color _impactColor = new Color(0.18f, 0.9f, 1f, 1f);
        WeaponType _weaponType;
        /// <summary>
        /// Keys are instance IDs of the GameObject carrying the IDamageable component, kept for the
        /// round's whole life so a piercing round cannot hit the same body twice.
        /// </summary>
        readonly HashSet<int> _damaged = new HashSet<int>();
        // Materials made for this round, destroyed with it.
        readonly List<Material> _materials = new List<Material>();
        /// <summary>
        /// Initialise clamps any passed radius to at least 0.25, so 0 becomes 0.25.
        /// </summary>
        public const float DefaultRocketBlastRadius = 5.6f;
        float _blastRadius = DefaultRocketBlastRadius;

        /// <summary>
        /// Fires the round in <paramref name="direction"/> at <paramref name="speed"/> world units per second.
        /// </summary>
        public void Initialise(Vector3 direction, float speed, int damage, float lifetime,
            LayerMask hitMask, Transform owner, bool piercing, GameObject impactVFX, GameObject enemyHitVFX,
            WeaponType weaponType = WeaponType.Raygun, float blastRadius = DefaultRocketBlastRadius)
        {
            _blastRadius = Mathf.Max(0.25f, blastRadius);
            _body = GetComponent<Rigidbody>();
            // Zero or negative damage becomes 1.
            _damage = Mathf.Max(1, damage);
            _hitMask = hitMask;
            _owner = owner;
            _piercing = piercing;
            _impactVFX = impactVFX;
            _enemyHitVFX = enemyHitVFX;
            Speed = Mathf.Max(1f, speed);
            _weaponType = weaponType;
            // Runs before the colour scan below, so for SuperRay and ThunderGun the scan reads the
            // recoloured copies; for Raygun it returns early and the prefab's own materials are
            // scanned.
            ConfigureWeaponVisual();

            // Picks the most saturated material colour as the impact colour, scoring each as its
            // brightest channel minus its darkest. Example: (0.1, 0.8, 0.9) scores 0.8 and beats
            // grey (0.5, 0.5, 0.5) at 0. A colour whose brightest channel is under 0.2 is skipped.
            // Ties go to the later renderer because the test is >=.
            float vividness = 0f;
            foreach (Renderer renderer in GetComponentsInChildren<Renderer>(true))
            {
                // Inactive children are included, and materials with neither _BaseColor nor _Color
                // are passed over; if none qualify, the earlier colour stays.
                if (renderer == null || renderer.sharedMaterial == null) continue;
                Material material = renderer.sharedMaterial;
                Color color;
                if (material.HasProperty("_BaseColor")) color = material.GetColor("_BaseColor");
                else if (material.HasProperty("_Color")) color = material.color;
                else continue;
                float max = Mathf.Max(color.r, Mathf.Max(color.g, color.b));
                float minc = Mathf.Min(color.r, Mathf.Min(color.g, color.b));
                float score = max - minc;
                if (color.maxColorComponent >= 0.2f && score >= vividness)
                {
                    vividness = score;
                    _impactColor = color;
                    _impactColor.a = 1f;
                }
            }

            // FireGun and RocketLauncher end with fixed colours, the same ones
            // ConfigureWeaponVisual gives them, whatever the scan found.
            if (_weaponType == WeaponType.FireGun)
                _impactColor = new Color(1f, 0.16f, 0.015f);
            else if (_weaponType == WeaponType.RocketLauncher)
                _impactColor = new Color(1f, 0.42f, 0.04f);

            // Orient the bolt down its flight axis so the capsule reads as a laser round, then set it flying.
            direction = direction.sqrMagnitude > 0.001f ? direction.normalized : transform.forward;
            // A direction shorter than about 0.03 units (squared length 0.001) falls back to the
            // current forward, so LookRotation and the velocity never get a zero vector.
            transform.rotation = Quaternion.LookRotation(direction, Vector3.up);

            // Gravity off and velocity set once, so the round flies straight. Continuous dynamic
            // detection keeps fast rounds from passing through thin colliders between physics
            // steps.
            _body.useGravity = false;
            _body.isKinematic = false;
            _body.interpolation = RigidbodyInterpolation.Interpolate;
            _body.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
            _body.velocity = direction * Speed;

            // Despawns after the lifetime, at least 0.1 s, even if nothing is hit.
            Destroy(gameObject, Mathf.Max(0.1f, lifetime));
        }

        /// <summary>
        /// The Contains check keeps a re-enabled round from being listed twice.
        /// </summary>
        void OnEnable()  { if (!Live.Contains(this)) Live.Add(this); }
        void OnDisable() { Live.Remove(this); }
        /// <summary>
        /// Frees the materials made for this round: recoloured copies, unlit primitive and trail
        /// materials.
        /// </summary>
        void OnDestroy() { foreach (Material material in _materials) Destroy(material); }

        void OnTriggerEnter(Collider other)
        {
            // Triggers give no contact data, so the round's position and its reversed flight
            // direction stand in for point and normal.
            ResolveImpact(other, transform.position, -transform.forward);
        }

        void OnCollisionEnter(Collision collision)
        {
            // Only the first contact is used; with no contacts it falls back as the trigger path
            // does.
            Vector3 point = collision.contactCount > 0 ? collision.GetContact(0).point : transform.position;
            Vector3 normal = collision.contactCount > 0 ? collision.GetContact(0).normal : -transform.forward;
            ResolveImpact(collision.collider, point, normal);
        }

        void ResolveImpact(Collider other, Vector3 point, Vector3 normal)
        {
            if (other == null) return;
            // Ignores the owner's own hierarchy so the round cannot hit the shooter as it leaves
            // the muzzle.
            if (_owner != null && (other.transform == _owner || other.transform.IsChildOf(_owner))) return;
            if (other.GetComponentInParent<PlayerProjectile>() != null) return;
            if (other.GetComponentInParent<NetworkPlayer>() != null) return; // FF off
            // Layer test against the mask: a collider on layer 8 needs bit 256 set. A miss here
            // ignores the contact completely, with no dust and no despawn.
            if ((_hitMask.value & (1 << other.gameObject.layer)) == 0) return;

            IDamageable damageable = other.GetComponentInParent<IDamageable>();

            // Any contact that passes the filters detonates a rocket, damageable or not; the
            // struck body is damaged only if the blast sphere finds it.
            if (_weaponType == WeaponType.RocketLauncher)
            {
                ExplodeRocket(point);
                Destroy(gameObject);
                return;
            }

            if (damageable != null)
            {
                // Each body is damaged at most once per round, even when piercing.
                Component component = damageable as Component;
                // Keying on the component's GameObject makes several colliders under one enemy
                // count as one body.
                int key = component != null ? component.gameObject.GetInstanceID() : other.gameObject.GetInstanceID();
                // A repeat contact with an already damaged body is ignored outright, and the round
                // keeps flying.
                if (!_damaged.Add(key)) return;
                ApplyDamage(other, damageable, _damage, _owner);
                MobilePixelFirework.SpawnHit(point, normal, true, _impactColor);
                if (_weaponType == WeaponType.FireGun)
                    MobilePixelFirework.SpawnFireBlast(point, 0.34f);
                else if (_weaponType == WeaponType.ThunderGun)
                    ThunderChain.Discharge(point, other.transform, _damage);
                // A piercing round keeps flying after damaging a body; it still despawns on a
                // non-damageable surface below.
                if (_piercing) return;
            }
            else
            {
                MobilePixelFirework.SpawnSurfaceDust(point, normal);
            }

            Destroy(gameObject);
        }

        /// <summary>
        /// Pushes the owner as the shot's credit before dealing damage; Pop sits in finally so the
        /// push/pop pairing holds even if the damage call throws.
        /// </summary>
        static void ApplyDamage(Collider collider, IDamageable damageable, int damage, Transform owner)
        {
            // Attacker-aware forwarding for networked sessions.
            ShotCredit.PushFor(owner);
            try
            {
                EnemyNetworkSync sync = collider != null
                    ? collider.GetComponentInParent<EnemyNetworkSync>() : null;
                // Networked enemies take damage through their sync component; others are hurt
                // directly.
                if (sync != null) sync.ReportDamage(damage, damageable);
                else damageable.Hurt(damage);
            }
            finally { ShotCredit.Pop(); }
        }

        void ExplodeRocket(Vector3 point)
        {
            // A fresh set per blast, separate from _damaged, so each body inside the radius is hit
            // once by this explosion.
            HashSet<int> damaged = new HashSet<int>();
            // Includes trigger colliders, so trigger-only hitboxes inside the radius are also
            // found.
            Collider[] hits = Physics.OverlapSphere(point, _blastRadius, _hitMask,
                QueryTriggerInteraction.Collide);
            for (int i = 0; i < hits.Length; i++)
            {
                Collider hit = hits[i];
                if (hit == null) continue;
                // IsChildOf also matches the owner itself, so the shooter is spared the blast.
                if (_owner != null && hit.transform.IsChildOf(_owner)) continue;
                if (hit.GetComponentInParent<NetworkPlayer>() != null) continue; // FF off
                IDamageable damageable = hit.GetComponentInParent<IDamageable>();
                if (damageable == null) continue;
                Component c = damageable as Component;
                int key = c != null ? c.gameObject.GetInstanceID() : hit.gameObject.GetInstanceID();
                if (damaged.Add(key)) ApplyDamage(hit, damageable, _damage, _owner);
            }

            ExplosionShockwaveVFX.Spawn(point, _blastRadius, new Color(1f, 0.55f, 0.12f));
            MobilePixelFirework.SpawnRocketExplosion(point, _blastRadius);
            AudioManager.PlaySfxAt(AudioEvent.RocketExplode, point);
            GameplayFeedback.HitStop(0.13f, 0.04f);
        }

        /// <summary>
        /// Raygun keeps the prefab's look and the scanned impact colour.
        /// </summary>
        void ConfigureWeaponVisual()
        {
            if (_weaponType == WeaponType.Raygun)
                return;

            // Any type not named here, RocketLauncher included, gets the orange default.
            Color color = _weaponType == WeaponType.SuperRay ? new Color(0.82f, 0.08f, 1f)
                : _weaponType == WeaponType.FireGun ? new Color(1f, 0.16f, 0.015f)
                : _weaponType == WeaponType.ThunderGun ? new Color(0.08f, 0.72f, 1f)
                : new Color(1f, 0.42f, 0.04f);
            _impactColor = color;

            foreach (Renderer renderer in GetComponentsInChildren<Renderer>(true))
            {
                // Fireball and rocket hide the prefab mesh and use a primitive built below
                // instead.
                if (_weaponType == WeaponType.FireGun || _weaponType == WeaponType.RocketLauncher)
                {
                    renderer.enabled = false;
                }
                else if (renderer.sharedMaterial != null)
                {
                    // Recolours a per-round copy so the shared prefab material stays unchanged;
                    // emission is tripled for glow.
                    Material material = new Material(renderer.sharedMaterial);
                    if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", color);
                    if (material.HasProperty("_Color")) material.SetColor("_Color", color);
                    if (material.HasProperty("_EmissionColor")) material.SetColor("_EmissionColor", color * 3f);
                    material.EnableKeyword("_EMISSION");
                    renderer.material = material;
                    _materials.Add(material);
                }
            }

            if (_weaponType == WeaponType.FireGun)
                CreatePrimitiveVisual(PrimitiveType.Sphere, "Fireball", new Vector3(0.34f, 0.34f, 0.34f), color);
            else if (_weaponType == WeaponType.RocketLauncher)
                CreatePrimitiveVisual(PrimitiveType.Capsule, "Rocket", new Vector3(0.16f, 0.42f, 0.16f), color);
            else if (_weaponType == WeaponType.ThunderGun)
                CreateBoltVisual(color);

            // Rockets get a wider trail (0.22 against 0.14) and SuperRay a longer one (0.24 s
            // against 0.16 s); SuperRay also gets a thin pink inner trail.
            AddTrail(color, _weaponType == WeaponType.RocketLauncher ? 0.22f : 0.14f,
                _weaponType == WeaponType.SuperRay ? 0.24f : 0.16f);

            if (_weaponType == WeaponType.SuperRay)
                AddTrail(new Color(1f, 0.08f, 0.58f), 0.07f, 0.18f);
        }

        void CreateBoltVisual(Color color)
        {
            // Called before AddTrail, so only trails already in the prefab stay visible; the
            // recoloured mesh is hidden in favour of the bolt.
            foreach (Renderer existing in GetComponentsInChildren<Renderer>(true))
                if (!(existing is TrailRenderer)) existing.enabled = false;
            GameObject bolt = new GameObject("Lightning Bolt");
            bolt.transform.SetParent(transform, false);
            bolt.AddComponent<LightningBoltVisual>().Configure(color, 1.9f);
        }

        void CreatePrimitiveVisual(PrimitiveType type, string visualName, Vector3 scale, Color color)
        {
            GameObject visual = GameObject.CreatePrimitive(type);
            visual.name = visualName;
            visual.transform.SetParent(transform, false);
            visual.transform.localPosition = Vector3.zero;
            // A capsule's long axis is local Y; turning it 90 degrees about X lays it along the
            // flight axis Z.
            visual.transform.localRotation = type == PrimitiveType.Capsule
                ? Quaternion.Euler(90f, 0f, 0f) : Quaternion.identity;
            visual.transform.localScale = scale;
            Collider visualCollider = visual.GetComponent<Collider>();
            // Destroy takes effect at the end of the frame, so the collider is disabled first to
            // keep it out of physics until then.
            if (visualCollider != null) { visualCollider.enabled = false; Destroy(visualCollider); }
            visual.GetComponent<Renderer>().sharedMaterial = CreateUnlitMaterial(color);
        }

        void AddTrail(Color color, float width, float time)
        {
            GameObject trailObj = new GameObject("Weapon Trail");
            trailObj.transform.SetParent(transform, false);
            TrailRenderer trail = trailObj.AddComponent<TrailRenderer>();
            trail.time = time;
            trail.startWidth = width;
            trail.endWidth = 0.01f;
            trail.minVertexDistance = 0.05f;
            trail.sharedMaterial = CreateUnlitMaterial(color);
            trail.startColor = Color.Lerp(color, Color.white, 0.35f);
            trail.endColor = new Color(color.r, color.g, color.b, 0f);
        }

        Material CreateUnlitMaterial(Color color)
        {
            Shader shader = Shader.Find("Universal Render Pipeline/Particles/Unlit");
            // Falls back when the URP particle shader is not available.
            if (shader == null) shader = Shader.Find("Sprites/Default");
            Material material = new Material(shader);
            material.color = color;
            if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", color);
            // On URP materials this selects the transparent surface type so the fading trail alpha
            // can show.
            if (material.HasProperty("_Surface")) material.SetFloat("_Surface", 1f);
            _materials.Add(material);
            return material;
        }

        static void SpawnImpact(GameObject prefab, Vector3 point, Vector3 normal)
        {
            if (prefab == null) return;
            // Points the effect's forward along the surface normal; a near-zero normal gives no
            // rotation.
            Quaternion rotation = normal.sqrMagnitude > 0.001f ? Quaternion.LookRotation(normal) : Quaternion.identity;
            Object.Instantiate(prefab, point, rotation);
        }
    }
}
