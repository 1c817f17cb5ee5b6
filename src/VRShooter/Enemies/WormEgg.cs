/*
 * Runs a worm egg's life: hidden in a mushroom, loose on the field, carried by an enemy, then
 * hatching into a minion unless it is popped first. Factory methods instantiate the shared prefab
 * and set the starting state, and Release is the one entry into hatching, running at most once.
 * While hatching, the egg counts as pending on the wave director, and ResolveRegistration clears
 * that exactly once, whether the egg hatches, is popped or is destroyed some other way. A static
 * list holds the loose eggs that carriers look for; each egg is removed from it on claim, release
 * or destruction.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using VRShooter.Core;

namespace VRShooter.Enemies
{
    /// <summary>
    /// Hidden eggs wait in mushrooms; carried eggs wait until their carrier drops them;
    /// released eggs hatch into a minion after a short timer unless they are smashed first,
    /// which awards PopScore points.
    /// </summary>
    public sealed class WormEgg : MonoBehaviour, IDamageable
    {
        /// <summary>
        /// Shared by all eggs; holds live eggs currently in the Loose state.
        /// </summary>
        public static readonly List<WormEgg> LooseEggs = new List<WormEgg>();
        public const int PopScore = 150;

        /// <summary>
        /// _released stops a second hatch countdown, _registered records whether the director still
        /// counts this egg as pending, and _popped ignores repeat hits before destruction.
        /// </summary>
        WaveDirector _director;
        int _level;
        bool _released;
        bool _registered;
        Vector3 _baseScale;
        EnemyBase _carrier;
        Collider _hitbox;
        bool _popped;
        const float HitRadius = 0.6f;

        public EggState State { get; private set; }

        public bool IsLoose { get { return State == EggState.Loose; } }

        public static WormEgg Spawn(Vector3 position, WaveDirector director, int level, bool hidden)
        {
            // Returns null when the prefab resource is missing. The egg gets a random rotation
            // around the vertical axis.
            var prefab = Resources.Load<GameObject>("Enemies/WormEgg");
            if (prefab == null) return null;
            var go = Object.Instantiate(prefab, position, Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
            go.name = hidden ? "Hidden Worm Egg" : "Dropped Worm Egg";
            var e = go.GetComponent<WormEgg>();
            if (e == null) e = go.AddComponent<WormEgg>();
            // The base scale is captured before any pulsing so later resets return to it.
            // BuildHitbox leaves the collider disabled, so a hidden egg cannot be hit until
            // Release.
            e._director = director; e._level = level; e._baseScale = go.transform.localScale;
            e.BuildHitbox();
            e.State = EggState.Hidden;
            if (!hidden) e.Release();
            return e;
        }

        /// <summary>Places an egg visually inside a mushroom (parented, renderers disabled).</summary>
        public static WormEgg HideIn(Transform mushroom, WaveDirector director, int level)
        {
            // Placed 0.1 below the mushroom's origin and parented with its world position kept, so
            // it follows the mushroom until Release unparents it.
            var pos = mushroom.position + Vector3.down * 0.1f;
            var e = Spawn(pos, director, level, hidden: true);
            if (e == null) return null;
            e.transform.SetParent(mushroom, true);
            foreach (var r in e.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
            return e;
        }

        /// <summary>Creates a carryable egg. It is visible and damageable, but not part of
        /// the current wave until it is released.</summary>
        public static WormEgg SpawnLoose(Vector3 position, WaveDirector director, int level)
        {
            var prefab = Resources.Load<GameObject>("Enemies/WormEgg");
            if (prefab == null) return null;
            var go = Object.Instantiate(prefab, position, Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
            go.name = "Loose Worm Egg";
            var e = go.GetComponent<WormEgg>();
            if (e == null) e = go.AddComponent<WormEgg>();
            e._director = director; e._level = level; e._baseScale = go.transform.localScale;
            e.BuildHitbox();
            // Goes straight to Loose without Release, so the egg neither hatches nor counts for
            // the director until a carrier drops it.
            e.BecomeLoose();
            return e;
        }

        void BecomeLoose()
        {
            State = EggState.Loose;
            transform.SetParent(null, true);
            foreach (var r in GetComponentsInChildren<Renderer>(true)) r.enabled = true;
            SetHittable(true);
            // The Contains check keeps the egg from being listed twice.
            if (!LooseEggs.Contains(this)) LooseEggs.Add(this);
        }

        /// <summary>Attaches a loose egg to a carrier, which later releases it through DropAt.</summary>
        public bool TryClaim(EnemyBase carrier, Transform attachPoint)
        {
            // Only a loose egg can be claimed, and only once: claiming removes it from LooseEggs,
            // so other carriers no longer find it.
            if (State != EggState.Loose || carrier == null) return false;
            LooseEggs.Remove(this);
            State = EggState.Carried;
            _carrier = carrier;
            // Parented without keeping its world transform, then zeroed, so it sits exactly at the
            // attach point.
            transform.SetParent(attachPoint, false);
            transform.localPosition = Vector3.zero;
            transform.localRotation = Quaternion.identity;
            // The carrier supplies the real world scale through its parent hierarchy.
            transform.localScale = _baseScale;
            foreach (var r in GetComponentsInChildren<Renderer>(true)) r.enabled = true;
            SetHittable(true);
            return true;
        }

        /// <summary>Detaches the egg at a surface position and starts its hatch countdown.</summary>
        public void DropAt(Vector3 groundPosition)
        {
            _carrier = null;
            transform.SetParent(null, true);
            transform.position = groundPosition;
            transform.localScale = _baseScale;
            // Set to Hidden before Release moves it to Hatching; for an egg released earlier,
            // Release does nothing and the egg is only moved.
            State = EggState.Hidden;
            Release();
        }

        /// <summary>Reveals and starts the hatch countdown.</summary>
        public void Release()
        {
            if (_released) return;
            _released = true;
            State = EggState.Hatching;
            LooseEggs.Remove(this);
            // Registers only when a director exists; without one, the egg still runs its timer but
            // spawns nothing.
            if (_director != null) { _director.RegisterPendingEgg(); _registered = true; }
            transform.SetParent(null, true);
            foreach (var r in GetComponentsInChildren<Renderer>(true)) r.enabled = true;
            SetHittable(true);
            StartCoroutine(HatchRoutine());
        }

        IEnumerator HatchRoutine()
        {
            // Hatch time is a random 1.4 to 3.8 s of scaled time, so it stops while timeScale is
            // 0. Meanwhile the egg pulses within about ±8% of its base scale and spins at 55° per
            // second.
            float duration = Random.Range(1.4f, 3.8f), t = 0f;
            while (t < duration)
            {
                t += Time.deltaTime;
                float pulse = 1f + Mathf.Sin(t * Random.Range(9f, 14f)) * 0.08f;
                transform.localScale = _baseScale * pulse;
                transform.Rotate(0f, 55f * Time.deltaTime, 0f);
                yield return null;
            }
            if (_director != null)
            {
                // From level 8 on, 28% of hatches produce the Frequency archetype; all others
                // produce Mini.
                var type = (_level >= 8 && Random.value < 0.28f) ? EnemyArchetype.Frequency : EnemyArchetype.Mini;
                _director.SpawnMinion(type, transform.position);
            }
            // The pending count is cleared after SpawnMinion has been called.
            ResolveRegistration();
            MobilePixelFirework.SpawnSurfaceDust(transform.position, Vector3.up);
            Destroy(gameObject);
        }

        void BuildHitbox()
        {
            // An existing child collider is reused as it is; otherwise a sphere is fitted.
            _hitbox = GetComponentInChildren<Collider>(true);
            if (_hitbox == null)
            {
                var sc = gameObject.AddComponent<SphereCollider>();
                // A sphere collider's radius scales with the largest absolute axis scale, so
                // dividing by it keeps the intended world radius. Example: base scale 2 and visual
                // extents of length 1 give max(0.6, 0.8) = 0.8 in world space, 0.4 local.
                float scale = Mathf.Max(0.01f, Mathf.Max(Mathf.Abs(_baseScale.x), Mathf.Max(Mathf.Abs(_baseScale.y), Mathf.Abs(_baseScale.z))));
                if (TryGetVisualBounds(out var bounds))
                {
                    sc.center = transform.InverseTransformPoint(bounds.center);
                    sc.radius = Mathf.Max(HitRadius, bounds.extents.magnitude * 0.8f) / scale;
                }
                else
                {
                    sc.center = new Vector3(0, HitRadius, 0);
                    sc.radius = HitRadius / scale;
                }
                _hitbox = sc;
            }
            // A trigger with a kinematic, gravity-free body lets hits register through trigger
            // events without physics moving the egg. The collider starts disabled, and each state
            // that shows the egg enables it.
            _hitbox.isTrigger = true;
            var rb = GetComponent<Rigidbody>();
            if (rb == null) rb = gameObject.AddComponent<Rigidbody>();
            rb.isKinematic = true; rb.useGravity = false;
            SetHittable(false);
        }

        /// <summary>Encapsulates the actual renderers in world space, ignoring particle systems.</summary>
        bool TryGetVisualBounds(out Bounds bounds)
        {
            bounds = default;
            bool found = false;
            foreach (var renderer in GetComponentsInChildren<Renderer>(true))
            {
                if (renderer == null || renderer is ParticleSystemRenderer) continue;
                if (!found) { bounds = renderer.bounds; found = true; }
                else bounds.Encapsulate(renderer.bounds);
            }
            // Fails when no renderer other than particle renderers exists, or when the combined
            // size is near zero; BuildHitbox then uses its fixed fallback sphere.
            return found && bounds.size.sqrMagnitude > 0.000001f;
        }

        void SetHittable(bool hittable)
        {
            if (_hitbox != null) _hitbox.enabled = hittable;
        }

        /// <summary>Normal manual destruction: stop the hatch timer and award immediate points.</summary>
        public void Hurt(int damage)
        {
            // Any damage amount pops the egg. A disabled hitbox, as on a hidden egg, makes it
            // immune, and _popped ignores further hits before Destroy takes effect.
            if (_popped) return;
            if (_hitbox == null || !_hitbox.enabled) return;
            _popped = true;
            _carrier = null;
            var gm = GameManager.Instance;
            if (gm != null) gm.AddScoreAt(PopScore, transform.position + Vector3.up * 0.4f, new Color(0.55f, 1f, 0.45f));
            AudioManager.PlaySfxAt(AudioEvent.EnemyHit, transform.position);
            MobilePixelFirework.SpawnFirework(transform.position, 0.5f);
            GameplayFeedback.HitStop(0.045f, 0.02f);
            // Resolved before Destroy; OnDestroy calls it again, but the cleared flag makes that
            // call do nothing.
            ResolveRegistration();
            Destroy(gameObject);
        }

        void ResolveRegistration()
        {
            if (!_registered) return;
            _registered = false;
            if (_director != null) _director.ResolvePendingEgg();
        }

        /// <summary>
        /// Covers destruction by any other route, such as a parent object being destroyed, so
        /// LooseEggs and the director's pending count stay consistent.
        /// </summary>
        void OnDestroy() { LooseEggs.Remove(this); ResolveRegistration(); }
    }
}
