/*
 * Drives one piece of enemy fire from spawn to impact. Spawn builds or instantiates the object,
 * sets its kind and speed, calls Launch and broadcasts the launch, and Launch fixes a straight
 * velocity, an expiry time, the visuals and the collider setup. Each frame Update moves the shot
 * and tests it in code against every registered player, so physics contacts do not decide player
 * hits. Every ending except timing out goes through Burst, whose _spent flag lets a shot settle
 * only once. Enabled shots are listed in the static Live list, and the materials a shot creates
 * are destroyed with it.
 */
using System.Collections.Generic;
using UnityEngine;
using VRShooter.Core;
using VRShooter.Net;
using VRShooter.Player;

namespace VRShooter.Enemies
{
    /// <summary>
    /// Two kinds of enemy fire:
    ///
    ///  - Shootable bolts are small, bright slivers that fly straight from where an enemy stood
    ///    at the moment it fired. There is no homing, so the player can lead a shot.
    ///
    ///  - Unshootable fire is a wide, flat shot the player cannot destroy and has to avoid.
    /// </summary>
    [DisallowMultipleComponent]
    public class EnemyProjectile : MonoBehaviour, IDamageable
    {
        // Cyan/magenta is the established visual language for this enemy fire.
        static readonly Color ShootableColor   = new Color(0.20f, 1f, 0.95f);
        static readonly Color UnshootableColor = new Color(1f, 0.12f, 0.62f);

        /// <summary>
        /// Applies only to Wide shots. With the default hitRadius of 0.85 the reach becomes about
        /// 1.32, measured as a sphere rather than the bolt's vertical column.
        /// </summary>
        const float WideHitScale = 1.55f;

        [Header("Type")]
        [Tooltip("Can the player destroy this with their own fire?")]
        public bool shootable = true;
        /// <summary>
        /// Only Wide changes behaviour in this class: it gets a longer minimum lifetime in Spawn
        /// and the spherical test in TestAgainst. Every other value takes the bolt path.
        /// </summary>
        public ShotAim aim = ShotAim.Body;

        [Header("Flight")]
        public float speed = 16f;
        /// <summary>
        /// Launch floors this at 0.2 seconds, and Spawn raises it to at least 8 for Wide shots.
        /// </summary>
        public float lifetime = 6f;
        [Tooltip("Radius around the player's centre line that counts as a hit.")]
        public float hitRadius = 0.85f;

        /// <summary>
        /// Counts down in Hurt; only shootable, non-cosmetic shots ever lose health.
        /// </summary>
        [Header("Health")]
        [Min(1), Tooltip("Player hits needed to pop a shootable bolt.")]
        public int health = 1;

        /// <summary>
        /// Set once in Launch and only read after that, so the path is a straight line.
        /// </summary>
        private Vector3 _velocity;
        private Transform _player;
        private PlayerController _controller;
        private PlayerHealth _health;
        private float _expireTime;
        /// <summary>
        /// Set by Burst. Once true, Update no longer moves or hit-tests the shot and Hurt ignores
        /// damage, for the rest of the frame before the deferred Destroy takes effect.
        /// </summary>
        private bool _spent;
        /// <summary>
        /// Set by SpawnCosmetic after Launch. It turns off hit tests and breaking by player fire,
        /// but leaves the visuals and collider setup as built.
        /// </summary>
        private bool _cosmetic;
        // The materials this shot makes for itself; they go with it in OnDestroy.
        private readonly List<Material> _materials = new List<Material>();

        /// <summary>
        /// OnEnable adds each shot and OnDisable removes it, so disabled or destroyed shots drop
        /// out of the list.
        /// </summary>
        public static readonly List<EnemyProjectile> Live = new List<EnemyProjectile>();
        static int _projectileLayer = -1;

        static int ProjectileLayer
        {
            get
            {
                // Resolved once and cached. If no layer named Projectiles exists, NameToLayer
                // returns -1, layer 0 is stored instead, and the lookup does not repeat.
                if (_projectileLayer < 0)
                {
                    int layer = LayerMask.NameToLayer("Projectiles");
                    _projectileLayer = layer >= 0 ? layer : 0;
                }
                return _projectileLayer;
            }
        }

        /// <summary>
        /// Spawn one bolt at a point, aimed along a direction. The bolt never re-aims afterwards.
        /// The launch is also announced over the network.
        /// </summary>
        public static EnemyProjectile Spawn(GameObject prefab, Vector3 origin, Vector3 direction, float speed, bool shootable, ShotAim aim, Transform player)
        {
            GameObject go;
            // Without a prefab a bare object is made; Launch later gives it a fallback primitive,
            // a trail and the collider setup.
            if (prefab != null)
            {
                go = Instantiate(prefab, origin, Quaternion.LookRotation(direction));
            }
            else
            {
                go = new GameObject("EnemyShot");
                go.transform.position = origin;
                go.transform.rotation = Quaternion.LookRotation(direction);
            }

            EnemyProjectile projectile = go.GetComponent<EnemyProjectile>();
            // A prefab without this component gets one added, so any model can serve as a shot.
            if (projectile == null) projectile = go.AddComponent<EnemyProjectile>();
            projectile.shootable = shootable;
            projectile.aim = aim;
            projectile.speed = speed;
            if (aim == ShotAim.Wide)
            {
                // Wide shots last at least 8 seconds, whatever lifetime the prefab carried.
                projectile.lifetime = Mathf.Max(projectile.lifetime, 8f);
            }
            // Launch must come after the fields above, because BuildVisuals and ConfigureCollision
            // read shootable, and the velocity and expiry are computed from speed and lifetime.
            projectile.Launch(direction, player);

            // The arguments are broadcast as passed in, with the direction not yet normalized.
            NetworkGameState.BroadcastEnemyShot(prefab, origin, direction, speed, shootable, aim);
            return projectile;
        }

        /// <summary>A purely visual bolt: flies, draws its visuals and expires, but never
        /// hit-tests.</summary>
        public static EnemyProjectile SpawnCosmetic(GameObject prefab, Vector3 origin, Vector3 direction, float speed, bool shootable, ShotAim aim)
        {
            // Goes through Spawn with a null player, so this shot is broadcast as well. The flag
            // is set only after Launch, so its visuals and colliders are configured the same way
            // as a real shot's.
            EnemyProjectile projectile = Spawn(prefab, origin, direction, speed, shootable, aim, null);
            if (projectile == null) return null;
            projectile._cosmetic = true;
            return projectile;
        }

        public void Launch(Vector3 direction, Transform player)
        {
            _player = player;
            if (player != null)
            {
                _controller = player.GetComponentInParent<PlayerController>();
                _health = player.GetComponentInChildren<PlayerHealth>(true);
                if (_health == null) _health = player.GetComponentInParent<PlayerHealth>();
            }

            // A direction whose squared length is 0.0001 or less falls back to Vector3.back, so
            // the rotation and velocity stay defined.
            direction = direction.sqrMagnitude > 0.0001f ? direction.normalized : Vector3.back;
            transform.rotation = Quaternion.LookRotation(direction, Vector3.up);
            // Speed is floored at 1: a speed of 0.5 along (0,0,-1) still gives a velocity of
            // (0,0,-1).
            _velocity = direction * Mathf.Max(1f, speed);
            _expireTime = Time.time + Mathf.Max(0.2f, lifetime);
            // Visuals are built before the collision setup, so a fallback primitive created in
            // BuildVisuals also passes through ConfigureCollision.
            BuildVisuals();
            ConfigureCollision();
        }

        void Update()
        {
            if (_spent) return;

            transform.position += _velocity * Time.deltaTime;

            // A hit has already run Burst, so the rest of the frame's work is skipped.
            if (TestPlayerHit()) return;

            // Timing out destroys the shot directly, without Burst, so no hit effect plays.
            if (Time.time >= _expireTime)
            {
                Destroy(gameObject);
            }
        }

        /// <summary>
        /// Hit-test against every registered player. Only the locally-owned player is hurt here;
        /// a network proxy reports the impact to its owner instead.
        /// </summary>
        bool TestPlayerHit()
        {
            if (_cosmetic) return false;

            IList<PlayerHealth> players = PlayerRegistry.Players;
            for (int i = 0; i < players.Count; i++)
            {
                PlayerHealth health = players[i];
                // Downed players are always skipped. Invulnerable players are skipped only when
                // local, so network proxies are tested regardless.
                if (health == null || health.IsDowned) continue;
                if (!health.IsNetworkProxy && health.IsInvulnerable) continue;

                // Returns on the first hit, so one shot lands on at most one player.
                if (TestAgainst(health)) return true;
            }
            return false;
        }

        bool TestAgainst(PlayerHealth health)
        {
            Transform playerTransform = health.transform;
            Vector3 origin = transform.position;
            Vector3 playerPos = playerTransform.position;

            // Only horizontal offsets are computed here; how height is tested depends on aim.
            float dx = origin.x - playerPos.x;
            float dz = origin.z - playerPos.z;

            if (aim == ShotAim.Wide)
            {
                // Spherical reach around the player's chest, larger than the small bolt's.
                float reach = hitRadius * WideHitScale;
                // Example: with the player at y 0 and the shot at y 1.5, dy is 0.6. With dx and dz
                // both 0.5, the squared distance is 0.86, which is under about 1.74 (1.3175
                // squared), so the shot lands.
                float dy = (origin.y - (playerPos.y + 0.9f));
                if (dx * dx + dz * dz + dy * dy > reach * reach) return false;
                Land(health, 0f, true);
                return true;
            }

            // A bolt must first lie inside a vertical column of radius hitRadius around the
            // player; its height is checked afterwards.
            if (dx * dx + dz * dz > hitRadius * hitRadius) return false;

            if (health.IsNetworkProxy)
            {
                // A remote copy reports the impact as a height relative to the player's origin.
                Land(health, origin.y - playerPos.y, false);
                return true;
            }

            float feet, head;
            // The body span comes from a PlayerController found above or below the health
            // component, with fixed offsets around the transform used when there is none.
            PlayerController bodyController = health.GetComponentInParent<PlayerController>();
            if (bodyController == null) bodyController = health.GetComponentInChildren<PlayerController>(true);
            if (bodyController != null)
            {
                bodyController.GetBodySpan(out feet, out head);
            }
            else
            {
                feet = playerPos.y - 1.7f;
                head = playerPos.y + 1.7f;
            }
            // A margin of 0.12 trims each end: with feet at 0 and head at 1.8, only heights from
            // 0.12 to 1.68 count as a hit.
            if (origin.y < feet + 0.12f || origin.y > head - 0.12f) return false;
            Land(health, 0f, true);
            return true;
        }

        void Land(PlayerHealth health, float heightAboveOrigin, bool ignoreSpan)
        {
            // A proxy is reported to through its NetworkPlayer, while a local player takes the hit
            // directly. Either way the shot bursts, even when a proxy has no NetworkPlayer to
            // report through.
            if (health.IsNetworkProxy)
            {
                NetworkPlayer netPlayer = health.GetComponent<NetworkPlayer>();
                if (netPlayer != null)
                {
                    netPlayer.NotifyOwnerShotHit(heightAboveOrigin, ignoreSpan);
                }
            }
            else
            {
                health.TakeHit(gameObject, "ENEMY FIRE");
            }
            Burst();
        }

        void OnEnable()
        {
            // The Contains check keeps each shot in the list only once.
            if (!Live.Contains(this)) Live.Add(this);
        }

        void OnDisable()
        {
            Live.Remove(this);
        }

        void OnDestroy()
        {
            // Materials made with new Material are not freed together with the GameObject, so
            // every one tracked in _materials is destroyed here.
            foreach (Material m in _materials) Destroy(m);
        }

        /// <summary>Player fire reaching a shootable bolt.</summary>
        public void Hurt(int damage)
        {
            if (_spent || !shootable) return;
            // A purely visual bolt cannot be broken.
            if (_cosmetic) return;

            // Each hit removes at least 1. A bolt with health 2 hit with damage 0 drops to 1 and
            // survives; a second hit brings it to 0, awards 25 points at its position and bursts
            // it.
            health -= Mathf.Max(1, damage);
            if (health > 0) return;

            var gm = GameManager.Instance;
            if (gm != null)
            {
                gm.AddScoreAt(25, transform.position, ShootableColor);
            }
            Burst();
        }

        void Burst()
        {
            if (_spent) return;
            _spent = true;
            // The hit effect sprays back against the direction of travel and is tinted by the
            // shot's kind.
            MobilePixelFirework.SpawnHit(transform.position, -transform.forward, true, shootable ? ShootableColor : UnshootableColor);
            Destroy(gameObject);
        }

        void ConfigureCollision()
        {
            // The shot owns its own hit handling, so it must not be treated as an
            // enemy-projectile contact by tag.
            if (CompareTag("ProjectileE")) gameObject.tag = "Untagged";
            // Children are untagged too, including inactive ones, so no part of the shot keeps the
            // tag.
            foreach (Transform t in GetComponentsInChildren<Transform>(true))
            {
                if (t.CompareTag("ProjectileE")) t.gameObject.tag = "Untagged";
            }

            // The hit test is done in code, not by physics: shootable bolts keep trigger
            // colliders for player fire, unshootable fire has its colliders disabled.
            foreach (Collider c in GetComponentsInChildren<Collider>(true))
            {
                if (shootable) c.isTrigger = true;
                else c.enabled = false;
            }
            foreach (Rigidbody rb in GetComponentsInChildren<Rigidbody>(true))
            {
                // Rigidbodies become kinematic with no gravity, so physics never moves the shot;
                // only Update does.
                rb.isKinematic = true;
                rb.useGravity = false;
            }

            // Unshootable fire stops here, with its colliders disabled and its layer left as it
            // was.
            if (!shootable) return;

            gameObject.layer = ProjectileLayer;
            foreach (Collider c in GetComponentsInChildren<Collider>(true))
            {
                c.gameObject.layer = ProjectileLayer;
            }

            // Any collider counts here, including the fallback primitive's, so the 0.34 trigger
            // sphere is added only when a shootable shot has no collider at all.
            if (GetComponentInChildren<Collider>(true) != null) return;

            SphereCollider sphere = gameObject.AddComponent<SphereCollider>();
            sphere.radius = 0.34f;
            sphere.isTrigger = true;
        }

        void BuildVisuals()
        {
            Color color = shootable ? ShootableColor : UnshootableColor;

            bool hasRenderer = false;
            foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
            {
                // Trail renderers keep their own material; AddTrail adds a trail only when none
                // exists.
                if (r is TrailRenderer) continue;
                hasRenderer = true;

                // Each renderer gets its own copy, so the tint never changes a shared asset. With
                // no shared material, an unlit material is made and then copied, and both are
                // tracked.
                Material mat = new Material(r.sharedMaterial != null ? r.sharedMaterial : UnlitMaterial(color));
                if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", color);
                if (mat.HasProperty("_Color")) mat.SetColor("_Color", color);
                // Emission is four times the tint, so a channel of 0.2 becomes 0.8.
                if (mat.HasProperty("_EmissionColor")) mat.SetColor("_EmissionColor", color * 4f);
                mat.EnableKeyword("_EMISSION");
                r.material = mat;
                _materials.Add(mat);
            }

            if (!hasRenderer)
            {
                // A primitive is added only when no renderer other than a trail was found.
                BuildFallbackVisual(color);
            }

            AddTrail(color);
        }

        /// <summary>No authored art: a sphere for the bolt, a wide flat cylinder for unshootable fire.</summary>
        void BuildFallbackVisual(Color color)
        {
            GameObject core = GameObject.CreatePrimitive(shootable ? PrimitiveType.Sphere : PrimitiveType.Cylinder);
            core.name = "Shot Visual";
            core.transform.SetParent(transform, false);
            core.transform.localPosition = Vector3.zero;
            // Shootable shots get a uniform 0.38 sphere; unshootable fire gets a cylinder
            // flattened to 0.16 in height.
            core.transform.localScale = shootable
                ? new Vector3(0.38f, 0.38f, 0.38f)
                : new Vector3(0.62f, 0.16f, 0.62f);
            // The primitive's collider follows the same rule as the rest of the shot: a trigger on
            // the projectile layer when shootable, disabled otherwise.
            Collider col = core.GetComponent<Collider>();
            if (col != null)
            {
                if (shootable)
                {
                    col.isTrigger = true;
                    core.layer = ProjectileLayer;
                }
                else
                {
                    col.enabled = false;
                }
            }
            core.GetComponent<Renderer>().sharedMaterial = UnlitMaterial(color);
        }

        void AddTrail(Color color)
        {
            // A trail anywhere under the shot, even an inactive one, is kept, and no second trail
            // is added.
            if (GetComponentInChildren<TrailRenderer>(true) != null) return;

            var trail = new GameObject("Shot Trail");
            trail.transform.SetParent(transform, false);
            TrailRenderer tr = trail.AddComponent<TrailRenderer>();
            // The trail lasts 0.18 seconds, is wider for unshootable fire, and fades from a
            // whitened tint to fully transparent.
            tr.time = 0.18f;
            tr.startWidth = shootable ? 0.22f : 0.34f;
            tr.endWidth = 0.01f;
            tr.minVertexDistance = 0.05f;
            tr.sharedMaterial = UnlitMaterial(color);
            tr.startColor = Color.Lerp(color, Color.white, 0.4f);
            tr.endColor = new Color(color.r, color.g, color.b, 0f);
        }

        Material UnlitMaterial(Color color)
        {
            Shader shader = Shader.Find("Universal Render Pipeline/Particles/Unlit");
            // Shader.Find returns null when the URP unlit particle shader is not found, so
            // Sprites/Default is used instead.
            if (shader == null) shader = Shader.Find("Sprites/Default");
            Material mat = new Material(shader);
            mat.color = color;
            if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", color);
            if (mat.HasProperty("_Surface")) mat.SetFloat("_Surface", 1f);
            // Every material made here is tracked for OnDestroy, including one that only serves as
            // the source for a copy.
            _materials.Add(mat);
            return mat;
        }
    }
}
