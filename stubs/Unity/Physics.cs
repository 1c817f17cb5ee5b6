// Stand-in of the Unity engine (plain, no renderer): physics queries (raycasts, overlaps), the fixed-step
// simulation (rigidbodies, push-out contacts) and trigger/collision messages.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public struct RaycastHit
    {
        Collider m_Collider;
        Vector3 m_Point;
        float m_Distance;

        internal RaycastHit(Collider collider, Vector3 point, float distance)
        {
            m_Collider = collider; m_Point = point; m_Distance = distance;
        }

        public Collider collider { get { return m_Collider; } }
        public Vector3 point { get { return m_Point; } }
        public float distance { get { return m_Distance; } }
    }

    public struct ContactPoint
    {
        Vector3 m_Point;
        Vector3 m_Normal;

        internal ContactPoint(Vector3 point, Vector3 normal)
        {
            m_Point = point; m_Normal = normal;
        }

        public Vector3 point { get { return m_Point; } }
        public Vector3 normal { get { return m_Normal; } }
    }

    /// <summary>What OnCollisionEnter/Stay/Exit receive: the other collider and the contacts.</summary>
    public class Collision
    {
        internal Collider m_Collider;
        internal ContactPoint[] m_Contacts = new ContactPoint[0];

        public Collider collider { get { return m_Collider; } }
        /// <summary>
        /// This gives the other collider's own object. Unity's Collision.gameObject gives the
        /// object of the other side's rigidbody when there is one, so the two differ when the
        /// rigidbody sits on a parent.
        /// </summary>
        public GameObject gameObject { get { return m_Collider != null ? m_Collider.gameObject : null; } }
        public int contactCount { get { return m_Contacts.Length; } }
        public ContactPoint GetContact(int index) { return m_Contacts[index]; }
    }

    public static class Physics
    {
        public const int IgnoreRaycastLayer = 1 << 2;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;
        public const int AllLayers = ~0;

        public static Vector3 gravity = new Vector3(0f, -9.81f, 0f);

        // ---------------- Query scene (world shapes of the live colliders, rebuilt when stale)

        struct Entry
        {
            public Collider col;
            public WorldShape shape;
        }

        static readonly List<Entry> s_Entries = new List<Entry>();
        static bool s_Dirty = true;
        static int s_EntriesFrame = -1;

        internal static void MarkDirty() { s_Dirty = true; }

        /// <summary>Transforms are read afresh at the next query (queries also refresh once a frame).</summary>
        public static void SyncTransforms() { s_Dirty = true; }

        static List<Entry> Entries()
        {
            int frame = Time.frameCount;
            if (!s_Dirty && frame == s_EntriesFrame) return s_Entries;
            s_Dirty = false;
            s_EntriesFrame = frame;
            s_Entries.Clear();
            foreach (Collider c in Object.LiveComponents<Collider>())
            {
                if (!c.IsLive) continue;
                if (c.TryGetShape(out WorldShape s)) s_Entries.Add(new Entry { col = c, shape = s });
            }
            return s_Entries;
        }

        static bool Accept(Collider c, int layerMask, QueryTriggerInteraction q)
        {
            if (!c.IsLive) return false;
            if ((layerMask & (1 << c.gameObject.layer)) == 0) return false;
            return !c.isTrigger || q != QueryTriggerInteraction.Ignore;
        }

        static int RayQuery(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q,
            List<RaycastHit> results)
        {
            results.Clear();
            float len = direction.magnitude;
            if (len < 1e-12f || maxDistance < 0f || float.IsNaN(maxDistance)) return 0;
            Vector3 dir = direction / len;
            float reach = float.IsInfinity(maxDistance) ? 1e7f : maxDistance;
            Vector3 end = origin + dir * reach;
            Vector3 rmin = Vector3.Min(origin, end), rmax = Vector3.Max(origin, end);
            List<Entry> entries = Entries();
            for (int i = 0; i < entries.Count; i++)
            {
                Entry e = entries[i];
                if (!e.shape.AabbOverlaps(rmin, rmax)) continue;
                if (!Accept(e.col, layerMask, q)) continue;
                if (e.shape.Raycast(origin, dir, maxDistance, out float t))
                    results.Add(new RaycastHit(e.col, origin + dir * t, t));
            }
            return results.Count;
        }

        [ThreadStatic] static List<RaycastHit> t_Hits;
        static List<RaycastHit> Hits { get { return t_Hits ?? (t_Hits = new List<RaycastHit>()); } }

        static bool Closest(List<RaycastHit> hits, out RaycastHit hitInfo)
        {
            hitInfo = default(RaycastHit);
            if (hits.Count == 0) return false;
            int best = 0;
            for (int i = 1; i < hits.Count; i++) if (hits[i].distance < hits[best].distance) best = i;
            hitInfo = hits[best];
            return true;
        }

        // ---------------- Raycast

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            List<RaycastHit> hits = Hits;
            RayQuery(origin, direction, maxDistance, layerMask, queryTriggerInteraction, hits);
            return Closest(hits, out hitInfo);
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return RayQuery(origin, direction, maxDistance, layerMask, queryTriggerInteraction, Hits) > 0;
        }

        /// <summary>Hits in no particular order, at most results.Length of them.</summary>
        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            List<RaycastHit> hits = Hits;
            RayQuery(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction, hits);
            int n = Math.Min(hits.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = hits[i];
            return n;
        }

        // ---------------- Overlaps

        static void SphereQuery(Vector3 position, float radius, int layerMask, QueryTriggerInteraction q, List<Collider> results)
        {
            results.Clear();
            Vector3 r = new Vector3(radius, radius, radius);
            Vector3 qmin = position - r, qmax = position + r;
            List<Entry> entries = Entries();
            float r2 = radius * radius;
            for (int i = 0; i < entries.Count; i++)
            {
                Entry e = entries[i];
                if (!e.shape.AabbOverlaps(qmin, qmax)) continue;
                if (!Accept(e.col, layerMask, q)) continue;
                if (e.shape.SqrDistance(position) <= r2) results.Add(e.col);
            }
        }

        [ThreadStatic] static List<Collider> t_Cols;
        static List<Collider> Cols { get { return t_Cols ?? (t_Cols = new List<Collider>()); } }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            List<Collider> cols = Cols;
            SphereQuery(position, radius, layerMask, queryTriggerInteraction, cols);
            return cols.ToArray();
        }

        /// <summary>
        /// Overlap of two colliders placed at the given poses (their own scales). direction and distance
        /// move colliderA out of colliderB.
        /// </summary>
        public static bool ComputePenetration(Collider colliderA, Vector3 positionA, Quaternion rotationA,
            Collider colliderB, Vector3 positionB, Quaternion rotationB, out Vector3 direction, out float distance)
        {
            direction = Vector3.zero; distance = 0f;
            if (colliderA == null || colliderB == null) return false;
            if (!colliderA.TryGetShape(positionA, rotationA, colliderA.transform.lossyScale, out WorldShape a)) return false;
            if (!colliderB.TryGetShape(positionB, rotationB, colliderB.transform.lossyScale, out WorldShape b)) return false;
            if (!a.Penetrate(ref b, out Vector3 n, out float depth, out _)) return false;
            direction = n; distance = depth;
            return true;
        }

        // ---------------- Simulation

        sealed class Body
        {
            public Collider col;
            public WorldShape shape;
            public Rigidbody rb;       // attached rigidbody or null (static)
            public Vector3 sweep;      // continuous bodies: displacement of this step
            public float sortMin, sortMax;
        }

        sealed class Pair
        {
            public Collider a, b;
            public Rigidbody rbA, rbB;
            public bool trigger;
            public Collision forA, forB;
        }

        static Dictionary<long, Pair> s_Pairs = new Dictionary<long, Pair>();
        static Dictionary<long, Pair> s_NextPairs = new Dictionary<long, Pair>();
        static readonly List<Body> s_Bodies = new List<Body>();
        static readonly List<Rigidbody> s_Rigidbodies = new List<Rigidbody>();

        static long Key(Collider a, Collider b)
        {
            return ((long)a.GetInstanceID() << 32) ^ (uint)b.GetInstanceID();
        }

        internal static void FixedStep(float dt)
        {
            // 1. Integrate the bodies.
            s_Rigidbodies.Clear();
            foreach (Rigidbody rb in Object.LiveComponents<Rigidbody>())
            {
                if (rb != null && rb.gameObject.activeInHierarchy) s_Rigidbodies.Add(rb);
            }
            // Bodies are only translated in this stub. There is no rotation, drag, mass or
            // sleeping as in Unity.
            for (int i = 0; i < s_Rigidbodies.Count; i++) s_Rigidbodies[i].Step(dt);

            // 2. World shapes of the live colliders.
            s_Bodies.Clear();
            foreach (Collider c in Object.LiveComponents<Collider>())
            {
                if (!c.IsLive || !c.TryGetShape(out WorldShape s)) continue;
                Rigidbody rb = c.attachedRigidbody;
                var body = new Body { col = c, shape = s, rb = rb };
                if (rb != null && rb.IsContinuous) body.sweep = rb.stepDelta;
                s_Bodies.Add(body);
            }
            // Sort along whichever of x and z the colliders spread over more (the play field is a corridor).
            float x0 = float.MaxValue, x1 = float.MinValue, z0 = float.MaxValue, z1 = float.MinValue;
            for (int i = 0; i < s_Bodies.Count; i++)
            {
                Vector3 c = s_Bodies[i].shape.center;
                x0 = Math.Min(x0, c.x); x1 = Math.Max(x1, c.x); z0 = Math.Min(z0, c.z); z1 = Math.Max(z1, c.z);
            }
            bool alongZ = z1 - z0 > x1 - x0;
            for (int i = 0; i < s_Bodies.Count; i++)
            {
                Body b = s_Bodies[i];
                float mn = alongZ ? b.shape.min.z : b.shape.min.x, mx = alongZ ? b.shape.max.z : b.shape.max.x;
                float sw = alongZ ? b.sweep.z : b.sweep.x;
                b.sortMin = Math.Min(mn, mn - sw);
                b.sortMax = Math.Max(mx, mx - sw);
            }
            s_Bodies.Sort((p, q) => p.sortMin.CompareTo(q.sortMin));

            // 3. Pairs (sweep and prune along the sort axis).
            s_NextPairs.Clear();
            for (int i = 0; i < s_Bodies.Count; i++)
            {
                Body A = s_Bodies[i];
                for (int j = i + 1; j < s_Bodies.Count; j++)
                {
                    Body B = s_Bodies[j];
                    if (B.sortMin > A.sortMax) break;
                    if (ReferenceEquals(A.rb, null) && ReferenceEquals(B.rb, null)) continue;
                    if (ReferenceEquals(A.rb, B.rb)) continue;
                    bool trigger = A.col.isTrigger || B.col.isTrigger;
                    bool dynA = A.rb != null && A.rb.IsDynamic, dynB = B.rb != null && B.rb.IsDynamic;
                    if (!trigger && !dynA && !dynB) continue;
                    TestPair(A, B, trigger, dynA, dynB);
                }
            }

            // 4. Messages: Enter/Stay for the pairs touching now, Exit for those that parted.
            Dictionary<long, Pair> prev = s_Pairs;
            s_Pairs = s_NextPairs;
            s_NextPairs = prev;
            s_Dirty = true;

            var events = new List<KeyValuePair<Pair, int>>();  // 0 enter, 1 stay, 2 exit
            foreach (var kv in s_Pairs)
            {
                Pair old;
                if (prev.TryGetValue(kv.Key, out old) && old.trigger == kv.Value.trigger) events.Add(new KeyValuePair<Pair, int>(kv.Value, 1));
                else
                {
                    if (old != null) events.Add(new KeyValuePair<Pair, int>(old, 2));
                    events.Add(new KeyValuePair<Pair, int>(kv.Value, 0));
                }
            }
            foreach (var kv in prev)
            {
                if (s_Pairs.ContainsKey(kv.Key)) continue;
                Pair p = kv.Value;
                // Like Unity, a collider that was disabled, deactivated or destroyed gets no Exit.
                if (!p.a.IsLive || !p.b.IsLive) continue;
                events.Add(new KeyValuePair<Pair, int>(p, 2));
            }
            prev.Clear();
            for (int i = 0; i < events.Count; i++) Dispatch(events[i].Key, events[i].Value);
        }

        static void TestPair(Body A, Body B, bool trigger, bool dynA, bool dynB)
        {
            // Boxes around each shape's path over the step must meet.
            Vector3 aMin = Vector3.Min(A.shape.min, A.shape.min - A.sweep), aMax = Vector3.Max(A.shape.max, A.shape.max - A.sweep);
            Vector3 bMin = Vector3.Min(B.shape.min, B.shape.min - B.sweep), bMax = Vector3.Max(B.shape.max, B.shape.max - B.sweep);
            if (aMin.x > bMax.x || aMax.x < bMin.x || aMin.y > bMax.y || aMax.y < bMin.y || aMin.z > bMax.z || aMax.z < bMin.z) return;

            // The faster continuous side is tested along its path, from the start of the step on.
            bool sweepA = A.sweep.sqrMagnitude >= B.sweep.sqrMagnitude;
            Body S = sweepA ? A : B;
            Vector3 sweep = S.sweep;
            int samples = 1;
            float len = sweep.magnitude;
            if (len > 0f)
            {
                float stepLen = Math.Max(0.02f, 0.5f * S.shape.MinExtent);
                samples = Math.Clamp((int)Math.Ceiling(len / stepLen), 1, 64);
            }

            Vector3 n = Vector3.up, point = Vector3.zero, back = Vector3.zero;
            float depth = 0f;
            bool hit = false;
            for (int k = 1; k <= samples && !hit; k++)
            {
                back = sweep * -(1f - (float)k / samples);
                WorldShape moved = S.shape;
                moved.Translate(back);
                if (sweepA) hit = moved.Penetrate(ref B.shape, out n, out depth, out point);
                else
                {
                    WorldShape a = A.shape;
                    hit = a.Penetrate(ref moved, out n, out depth, out point);
                }
            }
            if (!hit) return;

            var pair = new Pair { a = A.col, b = B.col, rbA = A.rb, rbB = B.rb, trigger = trigger };
            if (!trigger)
            {
                // Stop a continuous body where it first touched, then push the dynamic side(s) out.
                if (back.sqrMagnitude > 0f && S.rb != null && S.rb.IsDynamic)
                {
                    S.rb.transform.position = S.rb.transform.position + back;
                    MoveBodies(S.rb, back);
                }
                // Contacts are resolved only by moving dynamic bodies out along a single normal,
                // split evenly when both sides are dynamic and with no mass ratio. Unity's solver
                // weighs the bodies' masses.
                Vector3 moveA = Vector3.zero, moveB = Vector3.zero;
                // A sliver of overlap is left so resting contacts persist (Stay) instead of flickering.
                float push = Math.Max(0f, depth - ContactSlop);
                if (dynA && dynB) { moveA = n * (push * 0.5f); moveB = -n * (push * 0.5f); }
                else if (dynA) moveA = n * push;
                else moveB = -n * push;
                if (dynA) { A.rb.ResolveContact(n, moveA.magnitude); MoveBodies(A.rb, moveA); }
                if (dynB) { B.rb.ResolveContact(-n, moveB.magnitude); MoveBodies(B.rb, moveB); }

                // Each side gets exactly one contact point per touching pair and step, with no
                // impulse or relative velocity. Unity can report several contact points for one
                // pair.
                pair.forA = new Collision
                {
                    m_Collider = B.col,
                    m_Contacts = new[] { new ContactPoint(point, n) }
                };
                pair.forB = new Collision
                {
                    m_Collider = A.col,
                    m_Contacts = new[] { new ContactPoint(point, -n) }
                };
            }
            s_NextPairs[PairKey(A.col, B.col)] = pair;
        }

        const float ContactSlop = 0.005f;

        static long PairKey(Collider a, Collider b)
        {
            return a.GetInstanceID() < b.GetInstanceID() ? Key(a, b) : Key(b, a);
        }

        static void MoveBodies(Rigidbody rb, Vector3 d)
        {
            if (d.sqrMagnitude == 0f) return;
            for (int i = 0; i < s_Bodies.Count; i++)
            {
                if (ReferenceEquals(s_Bodies[i].rb, rb)) s_Bodies[i].shape.Translate(d);
            }
        }

        static void Dispatch(Pair p, int phase)
        {
            if (p.trigger)
            {
                string msg = phase == 0 ? "OnTriggerEnter" : phase == 1 ? "OnTriggerStay" : "OnTriggerExit";
                Send(p.a, p.rbA, msg, p.b);
                Send(p.b, p.rbB, msg, p.a);
            }
            else
            {
                string msg = phase == 0 ? "OnCollisionEnter" : phase == 1 ? "OnCollisionStay" : "OnCollisionExit";
                Send(p.a, p.rbA, msg, p.forA);
                Send(p.b, p.rbB, msg, p.forB);
            }
        }

        /// <summary>To the collider's object, and to its rigidbody's object when that is another one.</summary>
        static void Send(Collider self, Rigidbody rb, string msg, object arg)
        {
            if (self == null) return;
            GameObject go = self.gameObject;
            if (go != null) go.SendMessage(msg, arg, SendMessageOptions.DontRequireReceiver);
            if (rb != null && rb.gameObject != go) rb.gameObject.SendMessage(msg, arg, SendMessageOptions.DontRequireReceiver);
        }

        internal static void ResetState()
        {
            s_Pairs.Clear();
            s_NextPairs.Clear();
            s_Bodies.Clear();
            s_Rigidbodies.Clear();
            s_Entries.Clear();
            s_Dirty = true;
        }
    }
}
