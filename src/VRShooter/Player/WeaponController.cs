using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using VRShooter.Core;
using VRShooter.InputSystem;
using VRShooter.Net;
using VRShooter.Weapons;

namespace VRShooter.Player
{
    /// <summary>
    /// Weapon handling for the XR Origin rig.
    /// <list type="bullet">
    /// <item><description>Fires projectiles from the muzzles towards the point under the crosshair.</description></item>
    /// <item><description>Temporary power-ups swap the firing parameters and the weapon model, then restore the base weapon.</description></item>
    /// <item><description>Applies recoil to the gun holder and plays a coloured muzzle flash per shot.</description></item>
    /// </list>
    /// </summary>
    public class WeaponController : MonoBehaviour
    {
        [Header("Firing")]
        public WeaponMode mode = WeaponMode.Single;
        public float fireRate  = 0.3f;            // seconds between shots
        public int damage      = 1;
        public float range     = 200f;            // reach of the aim ray and of each projectile
        public LayerMask hitMask = ~0;

        [Header("Projectile")]
        public GameObject projectilePrefab;
        [Tooltip("World units travelled per second. The arena is roughly 74 units deep.")]
        public float projectileSpeed = 38f;

        [Header("Rocket Launcher")]
        [Tooltip("Damage radius of a rocket detonation, in world units. This ONE number " +
                 "drives the OverlapSphere, the shockwave ring and the fireball, so the blast " +
                 "can be retuned without the visuals drifting off the hitbox.")]
        public float rocketBlastRadius = PlayerProjectile.DefaultRocketBlastRadius;

        [Header("Muzzles")]
        public Transform[] muzzles;            // gun tips

        [Header("Spread")]
        [Tooltip("Shots fired per trigger pull in Spread mode.")]
        public int spreadCount = 3;
        public float spreadAngle = 7f;

        [Tooltip("This player's own input source. Empty falls back to the global service.")]
        public InputService input;
        public Camera aimCamera;   // main camera that aimed shots use

        [Header("Presentation")]
        public ParticleSystem muzzleFlash;
        public GameObject impactVFX;
        public GameObject enemyHitVFX;
        public float recoilKick = 0.06f;
        public float recoilRecovery = 12f;
        [Header("Recoil")]
        public Transform recoilTarget;

        [Header("Power-up")]
        [Tooltip("Seconds a temporary weapon upgrade lasts.")] public float powerUpDuration = 12f;

        float _nextFireTime;
        Vector3 _recoilBaseLocalPos;
        Vector3 _recoilOffset;
        WeaponMode _baseMode;
        float _baseFireRate;
        int _baseDamage;
        float _baseProjectileSpeed;
        int _baseSpreadCount;
        float _baseSpreadAngle;
        Coroutine _powerUpRoutine;
        GameObject _weaponVisual;
        WeaponType _activeWeaponType = WeaponType.Raygun;
        bool _weaponVisible = true;
        readonly List<Renderer> _legacyWeaponRenderers = new List<Renderer>();
        PlayerHealth _health;
        bool _healthResolved;

        // Every shot of a volley is aimed at one point, so dual shots land together at any
        // range instead of fanning out. For Spread the mode's own angle adds the pattern.
        const float MinConvergeDistance = 3f;           // ignore the shooter's own rig and muzzle
        /// <summary>
        /// Fixed buffer of 32 hits: beyond that RaycastNonAlloc drops the extra hits, so in a
        /// crowded line of fire the nearest collider might not be among those kept.
        /// </summary>
        readonly RaycastHit[] _aimHits = new RaycastHit[32];
        Vector3 _volleyAimPoint;

        InputService Input => input != null ? input : InputService.Instance;
        PlayerHealth Health
        {
            get
            {
                // Resolved once and then cached, including a null result, so a rig without
                // PlayerHealth does not search the scene again every frame.
                if (!_healthResolved)
                {
                    _healthResolved = true;
                    _health = GetComponentInParent<PlayerHealth>();
                    if (_health == null) _health = FindObjectOfType<PlayerHealth>();
                }
                return _health;
            }
        }

        public WeaponMode CurrentMode => mode;
        public float PowerUpRemaining { get; private set; }
        public WeaponType CurrentWeaponType => _activeWeaponType;

        void Awake()
        {
            if (aimCamera == null) aimCamera = GetComponentInParent<Camera>();
            if (aimCamera == null) aimCamera = Camera.main;
            if (muzzleFlash != null)
            {
                var flashMain = muzzleFlash.main;
                flashMain.playOnAwake = false;
                var flashEmission = muzzleFlash.emission;
                flashEmission.enabled = false;
                muzzleFlash.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                muzzleFlash.Clear(true);
                var flashRenderer = muzzleFlash.GetComponent<ParticleSystemRenderer>();
                if (flashRenderer != null)
                    flashRenderer.enabled = false;
            }
            if (recoilTarget != null)
                _recoilBaseLocalPos = recoilTarget.localPosition;
            // The base weapon is captured from the inspector values here. RestoreBaseWeapon
            // returns to these values, so they must be captured before any upgrade is applied.
            _baseMode = mode;
            _baseFireRate = fireRate;
            _baseDamage = damage;
            _baseProjectileSpeed = projectileSpeed;
            _baseSpreadCount = spreadCount;
            _baseSpreadAngle = spreadAngle;
            PrepareWeaponVisuals();
            ShowWeaponVisual(WeaponType.Raygun);
        }

        void Update()
        {
            // Pause / results: the rig is locomotion-frozen, so a trigger pull here would fire
            // into the underlying play scene and advance a dead run. Hold until play resumes.
            var gm = GameManager.Instance;
            // Recoil still recovers while paused, so the gun does not stay kicked back when play
            // resumes.
            if (gm != null && (gm.State != GameState.Playing || gm.IsPaused)) { RecoverRecoil(); return; }
            // Downed (co-op): the camera no longer aims a gun, so quietly holding a trigger while
            // incapacitated must not fire at anything under the crosshair either.
            var health = Health;
            if (health != null && health.IsDowned) { RecoverRecoil(); return; }

            var svc = Input;
            if (svc != null && (svc.FireHeld || svc.FirePressed) && Time.time >= _nextFireTime)
                Fire();

            RecoverRecoil();

            // PowerUpRemaining is only the countdown for display; the coroutines end the upgrade
            // on their own timers.
            if (PowerUpRemaining > 0) PowerUpRemaining -= Time.deltaTime;
        }

        void Fire()
        {
            // The difficulty's fire-rate multiplier divides the delay between shots.
            var gm = GameManager.Instance;
            float rateMul = gm != null && gm.Difficulty != null ? gm.Difficulty.fireRateMultiplier : 1f;
            // A rate multiplier of 2 halves the delay: fireRate 0.3 gives a shot every 0.15 s. The
            // floor of 0.05 keeps a zero or negative multiplier from dividing by zero or flipping
            // the sign, capping the delay at twenty times fireRate.
            _nextFireTime = Time.time + fireRate / Mathf.Max(0.05f, rateMul);
            ApplyRecoil();
            _volleyAimPoint = ResolveAimPoint();

            switch (mode)
            {
                case WeaponMode.Single:
                    LaunchProjectile(0f, GetMuzzle(0), false);
                    break;
                case WeaponMode.Twin:
                case WeaponMode.Rapid:
                    if (muzzles != null && muzzles.Length >= 2)
                    { LaunchProjectile(0f, muzzles[0], false); LaunchProjectile(0f, muzzles[1], false); }
                    else LaunchProjectile(0f, GetMuzzle(0), false);
                    break;
                case WeaponMode.Spread:
                    for (int i = 0; i < spreadCount; i++)
                    {
                        // Shots are spaced evenly from -spreadAngle to +spreadAngle: with 3 shots
                        // at 7 degrees the yaws are -7, 0 and 7. A single shot takes t = 0.5 and
                        // goes straight, which also keeps (spreadCount - 1) from being zero.
                        float t = spreadCount == 1 ? 0.5f : i / (float)(spreadCount - 1);
                        float yaw = Mathf.Lerp(-spreadAngle, spreadAngle, t);
                        // Shots cycle over the muzzles. Max(1, ...) keeps the modulo from dividing
                        // by zero when there are no muzzles, and GetMuzzle then falls back to this
                        // transform.
                        LaunchProjectile(yaw, GetMuzzle(i % Mathf.Max(1, MuzzleCount)), false);
                    }
                    break;
                case WeaponMode.Laser:
                    LaunchProjectile(0f, GetMuzzle(0), true);
                    break;
            }

            AudioManager.PlaySfx(FireSoundFor(_activeWeaponType));
        }

        static AudioEvent FireSoundFor(WeaponType type)
        {
            switch (type)
            {
                case WeaponType.RocketLauncher: return AudioEvent.RocketLaunch;
                case WeaponType.ThunderGun: return AudioEvent.ThunderShot;
                case WeaponType.FireGun: return AudioEvent.FireShot;
                default: return AudioEvent.PlayerShoot;
            }
        }

        int MuzzleCount => muzzles == null ? 0 : muzzles.Length;

        Transform GetMuzzle(int index)
        {
            if (muzzles != null && muzzles.Length > 0)
            {
                // The index is clamped, so asking for a muzzle past the end returns the last one
                // instead of throwing.
                var muzzle = muzzles[Mathf.Clamp(index, 0, muzzles.Length - 1)];
                if (muzzle != null) return muzzle;
            }
            return transform;
        }

        Ray GetAimRay()
        {
            if (aimCamera == null)
                return new Ray(transform.position, transform.forward);
            return aimCamera.ViewportPointToRay(new Vector3(.5f, .5f, 0f));
        }

        /// <summary>
        /// The nearest collider under the crosshair, so all shots of a volley converge on one
        /// point at any range instead of fanning out by angle.
        ///
        /// Crosshair and shots come from the same camera, so where the crosshair sits on
        /// screen is where the ray hits the scene.
        /// Nothing hit within range means a straight shot along the aim to the end of the range.
        /// </summary>
        Vector3 ResolveAimPoint()
        {
            // Moved colliders only reach the physics scene at the next simulation step, so without
            // this sync the aim ray could test last frame's positions of targets that moved this
            // frame.
            Physics.SyncTransforms();

            Ray ray = GetAimRay();
            Vector3 fallback = ray.origin + ray.direction * range;

            // Non-alloc: this runs on every auto pull, where GC churn would read as a stutter.
            int count = Physics.RaycastNonAlloc(ray, _aimHits, range, hitMask,
                                                QueryTriggerInteraction.Collide);

            // Skip the shooter's own rig, other players and in-flight shots.
            Transform shooterRoot = transform.root;
            float bestDistance = float.MaxValue;
            Vector3 best = fallback;
            for (int i = 0; i < count; i++)
            {
                RaycastHit hit = _aimHits[i];
                // Hits closer than MinConvergeDistance are skipped, so a collider right at the
                // camera cannot pull every shot of the volley into the shooter's face.
                if (hit.collider == null || hit.distance < MinConvergeDistance) continue;
                if (hit.collider.transform.root == shooterRoot) continue;
                if (hit.collider.GetComponentInParent<NetworkPlayer>() != null) continue;
                if (hit.collider.GetComponentInParent<PlayerProjectile>() != null) continue;
                // RaycastNonAlloc returns hits in no particular order, so the nearest one has to
                // be picked by distance rather than taken as the first.
                if (hit.distance >= bestDistance) continue;
                bestDistance = hit.distance; best = hit.point;
            }
            return best;
        }

        void LaunchProjectile(float yawOffset, Transform muzzle, bool piercing)
        {
            Vector3 origin = muzzle != null ? muzzle.position : GetAimRay().origin;
            Vector3 dir = _volleyAimPoint - origin;
            // When the muzzle sits on the aim point the difference is near zero and normalising it
            // would give no usable direction, so the plain aim ray direction is used instead.
            if (dir.sqrMagnitude < 0.0001f) dir = GetAimRay().direction;
            dir.Normalize();

            if (Mathf.Abs(yawOffset) > 0.001f)
            {
                // Yaw about the camera's own vertical.
                Vector3 yawAxis = aimCamera != null ? aimCamera.transform.up : Vector3.up;
                dir = Quaternion.AngleAxis(yawOffset, yawAxis) * dir;
            }

            // Muzzle burst at the end of the barrel in the weapon's own colour. It is a
            // MuzzleFlashVFX, not the muzzle ParticleSystem, so several shots of one trigger
            // pull overlap one another instead of resetting each other.
            PlayMuzzleFlash(muzzle, dir);

            // The projectile starts 8 cm past the muzzle along the shot, just beyond the barrel
            // tip.
            origin += dir * 0.08f;
            GameObject p = projectilePrefab != null
                ? Instantiate(projectilePrefab, origin, Quaternion.LookRotation(dir))
                : CreateFallbackProjectile(origin, dir);
            var pp = p.GetComponent<PlayerProjectile>();
            if (pp == null) pp = p.AddComponent<PlayerProjectile>();
            // Lifetime is range over speed, so a shot dies where the aim ray ends: 200 / 38 is
            // about 5.3 s. The floor of 1 keeps a zero speed from dividing by zero.
            float maxTime = range / Mathf.Max(1f, projectileSpeed);
            pp.Initialise(dir, projectileSpeed, damage, maxTime, hitMask, transform.root, piercing,
                          impactVFX, enemyHitVFX, _activeWeaponType, rocketBlastRadius);
            NetworkPlayer.ReportLocalShot(origin, dir, projectileSpeed, _activeWeaponType);
        }

        /// <summary>
        /// Launches the burst at the muzzle. Several shots share one muzzle (Twin, Rapid, Spread,
        /// Laser), and restarting a single flash each time would mean only the last one shows, so
        /// every shot spawns its own <see cref="MuzzleFlashVFX"/>.
        /// </summary>
        void PlayMuzzleFlash(Transform muzzle, Vector3 direction)
        {
            if (muzzle == null) return;
            MuzzleFlashVFX flash = MuzzleFlashVFX.Attach(muzzle, 2.2f);
            if (flash == null) return;

            if (direction.sqrMagnitude > 1e-6f)
            {
                Vector3 up = aimCamera != null ? aimCamera.transform.up : Vector3.up;
                flash.transform.rotation = Quaternion.LookRotation(direction, up);
            }
            flash.Play(WeaponModelLayout.SignatureColor(_activeWeaponType));
        }

        static GameObject CreateFallbackProjectile(Vector3 origin, Vector3 direction)
        {
            GameObject p = GameObject.CreatePrimitive(PrimitiveType.Capsule);
            p.name = "PlayerProjectile";
            p.transform.position = origin;
            p.transform.rotation = Quaternion.LookRotation(direction) * Quaternion.Euler(90f, 0, 0);
            p.transform.localScale = new Vector3(0.08f, 0.28f, 0.08f);
            p.GetComponent<Collider>().isTrigger = true;
            p.AddComponent<Rigidbody>();
            return p;
        }

        void ApplyRecoil()
        {
            // Kicks accumulate: rapid shots push the holder further back until RecoverRecoil eases
            // the offset back out.
            _recoilOffset -= Vector3.forward * recoilKick;
        }

        void RecoverRecoil()
        {
            if (recoilTarget == null) return;
            // Frame-rate independent easing: each frame keeps exp(-recoilRecovery * dt) of the
            // offset, so at 12 per second about 30% of the kick is left after 0.1 s, whatever the
            // frame rate.
            _recoilOffset = Vector3.Lerp(_recoilOffset, Vector3.zero, 1f - Mathf.Exp(-recoilRecovery * Time.deltaTime));
            recoilTarget.localPosition = _recoilBaseLocalPos + _recoilOffset;
        }

        /// <summary>Apply a temporary upgrade, reverting to the current base weapon after the duration.</summary>
        public void ApplyPowerUp(WeaponMode newMode, float fireRateOverride = -1f)
        {
            // Only one upgrade runs at a time: a new pickup ends the old one, restoring the base
            // weapon, and starts the full duration again instead of stacking.
            if (_powerUpRoutine != null) { StopCoroutine(_powerUpRoutine); RestoreBaseWeapon(); }
            _powerUpRoutine = StartCoroutine(PowerUpRoutine(newMode, fireRateOverride));
        }

        public void ApplyPowerUp(WeaponType weaponType) { ApplyPowerUp(weaponType, powerUpDuration); }

        public void ApplyPowerUp(WeaponType weaponType, float duration)
        {
            // Raygun is the base weapon, so it is not treated as an upgrade.
            if (weaponType == WeaponType.Raygun) return;
            if (_powerUpRoutine != null) StopCoroutine(_powerUpRoutine);
            // Durations under half a second are raised to 0.5 s.
            _powerUpRoutine = StartCoroutine(PowerUpRoutine(weaponType, Mathf.Max(0.5f, duration)));
        }

        public void ClearPowerUp()
        {
            if (_powerUpRoutine != null)
            {
                StopCoroutine(_powerUpRoutine);
                _powerUpRoutine = null;
            }
            RestoreBaseWeapon();
            PowerUpRemaining = 0f;
        }

        /// <summary>
        /// This mode-only upgrade always lasts powerUpDuration and restores just mode and fireRate;
        /// damage, speed and weapon type are left as they are.
        /// </summary>
        IEnumerator PowerUpRoutine(WeaponMode newMode, float fireRateOverride)
        {
            mode = newMode;
            if (fireRateOverride > 0f) fireRate = fireRateOverride;
            PowerUpRemaining = powerUpDuration;

            yield return new WaitForSeconds(powerUpDuration);

            mode = _baseMode;
            fireRate = _baseFireRate;
            PowerUpRemaining = 0f;
            _powerUpRoutine = null;
        }

        /// <summary>Replace the player's base weapon (e.g. Rapid Fire unlocked permanently).</summary>
        public void UpgradeBaseWeapon(WeaponMode newBase)
        {
            _baseMode = newBase;
            // While an upgrade is running, the new base only takes effect when that upgrade ends
            // and the base is restored.
            if (_powerUpRoutine == null) mode = newBase;
        }

        IEnumerator PowerUpRoutine(WeaponType weaponType, float duration)
        {
            ConfigureWeapon(weaponType);
            ShowWeaponVisual(weaponType);
            PowerUpRemaining = duration;

            yield return new WaitForSeconds(duration);

            RestoreBaseWeapon();
            PowerUpRemaining = 0f;
            _powerUpRoutine = null;
        }

        /// <summary>
        /// Every value set here is overwritten by RestoreBaseWeapon with the values captured in
        /// Awake, so an upgrade never changes the base weapon.
        /// </summary>
        void ConfigureWeapon(WeaponType weaponType)
        {
            _activeWeaponType = weaponType;
            switch (weaponType)
            {
                case WeaponType.SuperRay:
                    mode = WeaponMode.Rapid;
                    fireRate = 0.13f;
                    damage = 1;
                    projectileSpeed = 48f;
                    break;
                case WeaponType.FireGun:
                    mode = WeaponMode.Spread;
                    fireRate = 0.38f;
                    damage = 2;
                    projectileSpeed = 30f;
                    spreadCount = 3;
                    spreadAngle = 7f;
                    break;
                case WeaponType.ThunderGun:
                    mode = WeaponMode.Single;
                    fireRate = 0.34f;
                    damage = 2;
                    projectileSpeed = 52f;
                    break;
                case WeaponType.RocketLauncher:
                    mode = WeaponMode.Single;
                    fireRate = 0.62f;
                    damage = 6;
                    projectileSpeed = 26f;
                    break;
                default:
                    RestoreBaseWeapon();
                    break;
            }
        }

        void RestoreBaseWeapon()
        {
            _activeWeaponType = WeaponType.Raygun;
            mode = _baseMode;
            fireRate = _baseFireRate;
            damage = _baseDamage;
            projectileSpeed = _baseProjectileSpeed;
            spreadCount = _baseSpreadCount;
            spreadAngle = _baseSpreadAngle;
            ShowWeaponVisual(WeaponType.Raygun);
        }

        void PrepareWeaponVisuals()
        {
            var parent = recoilTarget != null ? recoilTarget : transform;
            // Models placed by hand under the holder are hidden up front. They are only shown
            // again when a weapon has no model in Resources, so some gun is always visible.
            foreach (var renderer in parent.GetComponentsInChildren<Renderer>(true))
            {
                // Particle and trail renderers are left alone so muzzle and projectile effects
                // keep working.
                if (renderer is ParticleSystemRenderer || renderer is TrailRenderer) continue;
                _legacyWeaponRenderers.Add(renderer);
                renderer.enabled = false;
                renderer.gameObject.SetActive(false);
            }
        }

        void ShowWeaponVisual(WeaponType weaponType)
        {
            // Destroy runs at the end of the frame, so for that frame the old and new models both
            // exist.
            if (_weaponVisual != null) Destroy(_weaponVisual);
            var prefab = Resources.Load<GameObject>("Weapons/" + weaponType + "/voxel_model");
            if (prefab == null)
            {
                foreach (var renderer in _legacyWeaponRenderers)
                    if (renderer != null) { renderer.enabled = true; renderer.gameObject.SetActive(true); }
                return;
            }
            var parent = recoilTarget != null ? recoilTarget : transform;
            _weaponVisual = Instantiate(prefab, parent, false);
            _weaponVisual.name = weaponType + "_Visual";
            _weaponVisual.SetActive(_weaponVisible);
            _weaponVisual.transform.localPosition = Vector3.zero;
            // Each model is turned by the shared layout so its barrel runs along the holder's forward.
            _weaponVisual.transform.localRotation = WeaponModelLayout.MuzzleRotation(weaponType);
            _weaponVisual.transform.localScale = Vector3.one;

            const float ReferenceGunLength = 1.22f;
            const float MuzzleDistanceFromChest = 0.46f;
            var weaponMaterial = Resources.Load<Material>(
                "Weapons/" + weaponType + "/" + weaponType + "_URP");
            var visualRenderers = _weaponVisual.GetComponentsInChildren<Renderer>(true);
            foreach (var renderer in visualRenderers)
                if (weaponMaterial != null) renderer.sharedMaterial = weaponMaterial;
            // Colliders on the model are disabled so the shooter's own gun cannot block its shots
            // or the aim ray.
            foreach (var collider in _weaponVisual.GetComponentsInChildren<Collider>(true))
                collider.enabled = false;
            Bounds modelBounds = CalculateLocalBounds(parent, visualRenderers);
            if (modelBounds.size.z > 0.001f)
                _weaponVisual.transform.localScale *= ReferenceGunLength / modelBounds.size.z;

            // Measure after scaling, then place the actual model bounds relative to the authored
            // chest/tray mount instead of relying on a prefab's private root pivot. The small X/Y
            // offsets keep the weapon on the player's right shoulder; Z is the model's nose.
            modelBounds = CalculateLocalBounds(parent, visualRenderers);
            _weaponVisual.transform.localPosition +=
                new Vector3(0.13f, -0.08f, MuzzleDistanceFromChest) - modelBounds.center;
        }

        /// <summary>Measures actual renderer bounds in the gun holder's coordinate space.</summary>
        static Bounds CalculateLocalBounds(Transform space, Renderer[] renderers)
        {
            bool hasBounds = false;
            Bounds localBounds = default;
            foreach (Renderer renderer in renderers)
            {
                if (renderer == null) continue;
                MeshFilter meshFilter = renderer.GetComponent<MeshFilter>();
                Mesh mesh = meshFilter != null ? meshFilter.sharedMesh : null;
                if (mesh == null && renderer is SkinnedMeshRenderer skinned) mesh = skinned.sharedMesh;
                if (mesh == null) continue;

                Bounds source = mesh.bounds;
                // The bits of corner pick the min or max of each axis, covering all 8 corners of
                // the mesh box, which are taken into the holder's space. This gives a tight box
                // even when the model is rotated.
                for (int corner = 0; corner < 8; corner++)
                {
                    var point = new Vector3(
                        (corner & 1) == 0 ? source.min.x : source.max.x,
                        (corner & 2) == 0 ? source.min.y : source.max.y,
                        (corner & 4) == 0 ? source.min.z : source.max.z);
                    var transformedPoint = space.InverseTransformPoint(
                        renderer.transform.TransformPoint(point));
                    if (!hasBounds) { localBounds = new Bounds(transformedPoint, Vector3.zero); hasBounds = true; }
                    else localBounds.Encapsulate(transformedPoint);
                }
            }
            // With no measurable mesh this returns zero-size bounds at the origin, which the
            // caller's size check treats as not to be scaled.
            return localBounds;
        }

        /// <summary>Encapsulates the world-space bounds of all given renderers.</summary>
        static Bounds CalculateBounds(Renderer[] renderers)
        {
            bool hasBounds = false;
            Bounds bounds = default;
            foreach (var renderer in renderers)
            {
                if (renderer == null) continue;
                if (!hasBounds) { bounds = renderer.bounds; hasBounds = true; }
                else bounds.Encapsulate(renderer.bounds);
            }
            return bounds;
        }

        /// <summary>Show or hide the first-person weapon visual without breaking first-person input/fire.</summary>
        public void SetWeaponVisible(bool visible)
        {
            _weaponVisible = visible;
            if (_weaponVisual != null) _weaponVisual.SetActive(visible);
            // Particle renderers under the weapon follow the same visibility.
            foreach (var r in GetComponentsInChildren<ParticleSystemRenderer>(true)) r.enabled = visible;
        }
    }

    /// <summary>
    /// Shared mounting layout for the weapon models: the yaw that turns each model's +Z onto
    /// the gun holder's forward, and the colour each weapon shows at its muzzle.
    /// </summary>
    public static class WeaponModelLayout
    {
        /// <summary>Yaw taking a model's +Z onto the gun holder's +Z, in parent space.</summary>
        public static float MuzzleYaw(WeaponType type)
        {
            switch (type)
            {
                case WeaponType.FireGun:
                case WeaponType.ThunderGun: return 90f;
                default: return -90f;
            }
        }

        /// <summary>
        /// Only yaw is applied; FireGun and ThunderGun are turned the opposite way from the other
        /// models.
        /// </summary>
        public static Quaternion MuzzleRotation(WeaponType type)
        {
            return Quaternion.Euler(0f, MuzzleYaw(type), 0f);
        }

        /// <summary>The neon a fired weapon throws at its muzzle, so a shot reads as coming FROM the
        /// weapon rather than from a generic white flash.</summary>
        public static Color SignatureColor(WeaponType type)
        {
            switch (type)
            {
                case WeaponType.SuperRay: return new Color(0.85f, 0.18f, 1.00f);
                case WeaponType.FireGun: return new Color(1.00f, 0.25f, 0.03f);
                case WeaponType.ThunderGun: return new Color(0.20f, 0.80f, 1.00f);
                case WeaponType.RocketLauncher: return new Color(1.00f, 0.65f, 0.12f);
                default: return new Color(0.35f, 1.00f, 0.85f);
            }
        }
    }
}
