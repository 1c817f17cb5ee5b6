using System;
using UnityEngine;
using VRShooter.Core;
using VRShooter.Paths;

namespace VRShooter.Enemies
{
    /// <summary>
    /// A bonus ship that crosses the field without attacking. Hitting it awards
    /// its points; if it reaches the end of its flight it escapes.
    /// </summary>
    public sealed class BonusFlyer : MonoBehaviour, IDamageable
    {
        public event Action<BonusFlyer, int> OnClaimed;
        public event Action<BonusFlyer> OnEscaped;

        FlightPath _path;
        float _distance;
        float _speed = 14f;
        float _height = 2.4f;
        float _bobAmplitude = 0.35f;
        int _points = 300;
        Color _tint = new Color(1f, 0.86f, 0.2f);
        float _bobPhase;
        bool _claimed;
        bool _finished;

        // Straight-line bonuses carry a velocity instead of walking a path.
        float _life;
        float _maxLife = 40f;
        Vector3 _drift;
        bool _straight;

        public bool Claimed => _claimed;

        /// <summary>
        /// Turns a spawned prefab into a harmless bonus body: its AI, highlight
        /// and bonus behaviours are removed, it carries no Enemy tag, and its
        /// colliders are triggers on a kinematic body so it can still be hit.
        /// </summary>
        public static GameObject MakeHarmless(GameObject body)
        {
            if (body == null) return null;
            var ai = body.GetComponentInChildren<EnemyBase>(true);
            // DestroyImmediate rather than Destroy, so the removed behaviours are gone before
            // AddComponent and Spawn run in this same frame and never get an Update of their own.
            if (ai != null) { ai.enabled = false; UnityEngine.Object.DestroyImmediate(ai); }
            // Outside a network session the sync component has nothing to do.
            if (!Net.EnemyNetworkSync.SessionActive)
            {
                var id = body.GetComponentInChildren<Net.EnemyNetworkSync>(true);
                if (id != null) { id.enabled = false; UnityEngine.Object.DestroyImmediate(id); }
            }
            var highlight = body.GetComponentInChildren<AttackHighlight>(true);
            if (highlight != null) { highlight.enabled = false; UnityEngine.Object.DestroyImmediate(highlight); }
            var fly = body.GetComponentInChildren<UapBonusFlyby>(true);
            if (fly != null) { fly.enabled = false; UnityEngine.Object.DestroyImmediate(fly); }
            var pips = body.GetComponentInChildren<BonusTarget>(true);
            if (pips != null) { pips.enabled = false; UnityEngine.Object.DestroyImmediate(pips); }
            // Untag so nothing that searches by tag treats it as an enemy.
            foreach (var t in body.GetComponentsInChildren<Transform>(true))
                if (t.CompareTag("Enemy")) t.tag = "Untagged";
            // Triggers still report hits without pushing anything, so a bonus body never shoves
            // players or other ships.
            foreach (var col in body.GetComponentsInChildren<Collider>(true))
                col.isTrigger = true;
            // A prefab with no collider at all could never be hit, so it gets a default sphere.
            if (body.GetComponentInChildren<Collider>(true) == null)
            {
                var col = body.AddComponent<SphereCollider>();
                col.radius = 0.8f;
                col.isTrigger = true;
            }
            // The kinematic body lets trigger contacts register on a body that is moved by its
            // transform, and it stays unaffected by gravity and physics forces.
            var rb = body.GetComponent<Rigidbody>();
            if (rb == null) rb = body.AddComponent<Rigidbody>();
            rb.isKinematic = true;
            rb.useGravity = false;
            return body;
        }

        /// <summary>
        /// Silences an existing enemy in place: its behaviours are disabled, the
        /// Enemy tag is removed and its colliders become triggers.
        /// </summary>
        public static void Neutralise(GameObject body)
        {
            if (body == null) return;

            var ai = body.GetComponentInChildren<EnemyBase>(true);
            if (ai != null) ai.enabled = false;

            var highlight = body.GetComponentInChildren<AttackHighlight>(true);
            if (highlight != null) highlight.enabled = false;

            var fly = body.GetComponentInChildren<UapBonusFlyby>(true);
            if (fly != null) fly.enabled = false;

            var pips = body.GetComponentInChildren<BonusTarget>(true);
            if (pips != null) pips.enabled = false;

            foreach (var t in body.GetComponentsInChildren<Transform>(true))
                if (t.CompareTag("Enemy")) t.tag = "Untagged";

            foreach (var col in body.GetComponentsInChildren<Collider>(true))
                col.isTrigger = true;
        }

        /// <summary>
        /// On a listening server, marks the body as a bonus actor and spawns its
        /// NetworkObject so clients receive it. Does nothing if it is already
        /// spawned or has no NetworkObject.
        /// </summary>
        static void PublishToSession(GameObject body)
        {
            if (body == null) return;
            var nm = Unity.Netcode.NetworkManager.Singleton;
            // Only a listening server spawns network objects; on clients and outside a session the
            // body stays local.
            if (nm == null || !nm.IsListening || !nm.IsServer) return;
            var no = body.GetComponent<Unity.Netcode.NetworkObject>();
            // Spawning twice would throw, so an already spawned object is left alone.
            if (no == null || no.IsSpawned) return;

            var sync = body.GetComponent<Net.EnemyNetworkSync>();
            // Marked before Spawn so the bonus flag is set when the object is first sent to
            // clients.
            if (sync != null) sync.MarkBonusActor();

            no.Spawn();
        }

        public static BonusFlyer SpawnOnPath(GameObject prefab, FlightPath path, float height, float speed, int points, Color tint)
        {
            if (prefab == null || path == null) return null;
            var start = path.GetPointAtDistance(0f);
            // Path points are 2D on the ground plane: x maps to world x and y to world z, and the
            // height is supplied separately.
            var go = UnityEngine.Object.Instantiate(prefab, new Vector3(start.x, height, start.y), Quaternion.identity);
            go.name = "Bonus Flyer";
            // The bonus must be harmless before it is published, so clients never receive a live
            // enemy.
            MakeHarmless(go);
            var flyer = go.AddComponent<BonusFlyer>();
            flyer._path = path;
            flyer._height = height;
            flyer._speed = speed;
            flyer._points = points;
            flyer._tint = tint;
            // A random phase keeps several flyers from bobbing in step.
            flyer._bobPhase = UnityEngine.Random.value * Mathf.PI * 2f;
            flyer.FaceAlongPath();
            PublishToSession(go);
            return flyer;
        }

        /// <summary>
        /// A bonus ship flying in a straight line rather than along a path. It
        /// drifts until it is hit or its lifetime runs out.
        /// </summary>
        public static BonusFlyer SpawnDrifting(GameObject prefab, Vector3 position, Vector3 velocity, int points, Color tint, float lifetime)
        {
            if (prefab == null) return null;
            var go = UnityEngine.Object.Instantiate(prefab, position,
                Quaternion.LookRotation(velocity.sqrMagnitude > 0.001f ? velocity.normalized : Vector3.forward, Vector3.up));
            go.name = "Bonus Flyer";
            MakeHarmless(go);
            var flyer = go.AddComponent<BonusFlyer>();
            flyer._straight = true;
            flyer._drift = velocity;
            // Recorded for consistency, though the straight branch of Update moves only by the
            // drift and never applies bob or height.
            flyer._height = position.y;
            flyer._points = points;
            flyer._tint = tint;
            flyer._maxLife = lifetime;
            flyer._bobPhase = UnityEngine.Random.value * Mathf.PI * 2f;
            PublishToSession(go);
            return flyer;
        }

        /// <summary>
        /// Puts the flyer on a straight heading with a new velocity and a fresh
        /// lifetime.
        /// </summary>
        public void Redirect(Vector3 velocity, float lifetime)
        {
            _straight = true;
            // Clearing the path keeps FaceAlongPath from turning the ship back toward its old
            // route.
            _path = null;
            _drift = velocity;
            // The lifetime restarts, so a redirect near expiry still flies for the full new
            // duration.
            _life = 0f;
            _maxLife = lifetime;
        }

        /// <summary>
        /// Overrides the hover bob amplitude.
        /// </summary>
        public void SetBob(float amplitude)
        {
            _bobAmplitude = amplitude;
        }

        /// <summary>
        /// Overrides the score awarded when this flyer is hit.
        /// </summary>
        public void SetPoints(int points)
        {
            _points = points;
        }

        void Update()
        {
            // Once claimed or escaped the object is being destroyed; this stops a second escape or
            // movement in the same frame.
            if (_finished) return;
            float delta = Time.deltaTime;
            _life += delta;

            // Straight flyers never bob and escape only on lifetime, not on distance.
            if (_straight)
            {
                transform.position += _drift * delta;
                // Nose toward where it is going.
                if (_drift.sqrMagnitude > 0.001f)
                    transform.rotation = Quaternion.Slerp(transform.rotation,
                        Quaternion.LookRotation(_drift.normalized, Vector3.up), 6f * delta);
                if (_life >= _maxLife)
                    Escape();
                return;
            }

            // A path flyer whose path is lost escapes at once instead of standing still.
            if (_path == null) { Escape(); return; }

            _distance += _speed * delta;
            // Reaching the end counts as an escape, not a claim, so no score is awarded.
            if (_distance >= _path.TotalLength)
            {
                Escape();
                return;
            }

            Vector2 point = _path.GetPointAtDistance(_distance);
            // The bob runs on Time.time plus a per-flyer phase, giving about 0.38 cycles per
            // second at 2.4 rad/s and ±0.35 units by default.
            float bob = _height + Mathf.Sin(Time.time * 2.4f + _bobPhase) * _bobAmplitude;
            transform.position = new Vector3(point.x, bob, point.y);
            FaceAlongPath();
        }

        void FaceAlongPath()
        {
            if (_path == null) return; // Straight flyers keep their own heading.
            Vector2 dir = _path.GetDirectionAtDistance(_distance);
            Vector3 flat = new Vector3(dir.x, 0f, dir.y);
            // A zero direction has no heading for LookRotation, so the rotation is kept.
            if (flat.sqrMagnitude < 0.0001f) return;
            transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(flat, Vector3.up), 10f * Time.deltaTime);
        }

        void Escape()
        {
            if (_finished) return;
            _finished = true;
            OnEscaped?.Invoke(this);
            Destroy(gameObject);
        }

        public void Hurt(int damage)
        {
            // Both flags are set before scoring and destruction, so a second hit in the same frame
            // awards nothing.
            if (_claimed || _finished) return;
            _claimed = true;
            _finished = true;
            var gm = GameManager.Instance;
            int points = _points;
            if (gm != null)
            {
                // The scaled score is the one shown and passed to OnClaimed; with no difficulty
                // the raw points are used.
                if (gm.Difficulty != null) points = gm.Difficulty.ScaleScore(_points);
                gm.AddScoreAt(points, transform.position + Vector3.up * 0.5f, _tint);
            }
            AudioManager.PlaySfxAt(AudioEvent.CoinCollect, transform.position);
            MobilePixelFirework.SpawnFirework(transform.position, 0.5f);
            GameplayFeedback.HitStop(0.05f, 0.02f);
            // Listeners run before Destroy, which only takes effect at the end of the frame, so
            // the flyer is still readable inside the handler.
            OnClaimed?.Invoke(this, points);
            Destroy(gameObject);
        }
    }
}
