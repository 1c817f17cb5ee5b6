// Stand-in of the Unity engine (plain, no renderer): colliders and rigidbodies in world space.
using System;

namespace UnityEngine
{
    public enum RigidbodyConstraints { FreezeRotation = 112 }

    public enum CollisionDetectionMode { Discrete = 0, ContinuousDynamic = 2 }

    public enum RigidbodyInterpolation { Interpolate = 1 }

    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    public class Collider : Component
    {
        [SerializeField] bool m_Enabled = true;
        [SerializeField] bool m_IsTrigger;
        // Set once the collider has been fitted to the mesh beside it (as AddComponent does in Unity).
        [SerializeField] bool m_Fitted;

        public bool enabled
        {
            get { return m_Enabled; }
            set { if (m_Enabled != value) { m_Enabled = value; Physics.MarkDirty(); } }
        }

        public bool isTrigger
        {
            get { return m_IsTrigger; }
            set { m_IsTrigger = value; Physics.MarkDirty(); }
        }

        public Rigidbody attachedRigidbody { get { return GetComponentInParent<Rigidbody>(); } }

        /// <summary>Live in the physics scene: not destroyed, enabled, on an active object.</summary>
        internal bool IsLive
        {
            get { return this != null && m_Enabled && gameObject.activeInHierarchy; }
        }

        internal bool TryGetShape(out WorldShape shape)
        {
            Transform t = transform;
            return TryGetShape(t.position, t.rotation, t.lossyScale, out shape);
        }

        internal virtual bool TryGetShape(Vector3 pos, Quaternion rot, Vector3 scale, out WorldShape shape)
        {
            shape = default(WorldShape);
            return false;
        }

        internal static Vector3 Mul(Vector3 a, Vector3 b) { return new Vector3(a.x * b.x, a.y * b.y, a.z * b.z); }

        internal static Vector3 Abs(Vector3 a) { return new Vector3(Math.Abs(a.x), Math.Abs(a.y), Math.Abs(a.z)); }

        /// <summary>Bounds of the mesh on this object, for fitting a new collider; false when there is none.</summary>
        internal bool TryMeshBounds(out Bounds b)
        {
            b = default(Bounds);
            if (m_Fitted) return false;
            m_Fitted = true;
            MeshFilter mf = GetComponent<MeshFilter>();
            if (mf == null || mf.sharedMesh == null) return false;
            b = mf.sharedMesh.bounds;
            return b.size.sqrMagnitude > 1e-10f;
        }

        internal override void OnInternalCreate() { Physics.MarkDirty(); }
        internal override void OnInternalEnable() { Physics.MarkDirty(); }
        internal override void OnInternalDisable() { Physics.MarkDirty(); }
        internal override void OnInternalDestroy() { Physics.MarkDirty(); }
    }

    public class BoxCollider : Collider
    {
        [SerializeField] Vector3 m_Center = Vector3.zero;
        [SerializeField] Vector3 m_Size = Vector3.one;

        internal override void OnInternalCreate()
        {
            if (TryMeshBounds(out Bounds b)) { m_Center = b.center; m_Size = b.size; }
            base.OnInternalCreate();
        }

        internal override bool TryGetShape(Vector3 pos, Quaternion rot, Vector3 scale, out WorldShape shape)
        {
            shape = WorldShape.Box(pos + rot * Mul(m_Center, scale), rot, Abs(Mul(m_Size, scale)) * 0.5f);
            return true;
        }
    }

    public class SphereCollider : Collider
    {
        [SerializeField] Vector3 m_Center = Vector3.zero;
        [SerializeField] float m_Radius = 0.5f;

        public Vector3 center { get { return m_Center; } set { m_Center = value; Physics.MarkDirty(); } }
        public float radius { get { return m_Radius; } set { m_Radius = value; Physics.MarkDirty(); } }

        internal override void OnInternalCreate()
        {
            if (TryMeshBounds(out Bounds b))
            {
                Vector3 e = b.extents;
                m_Center = b.center;
                m_Radius = Math.Max(e.x, Math.Max(e.y, e.z));
            }
            base.OnInternalCreate();
        }

        internal override bool TryGetShape(Vector3 pos, Quaternion rot, Vector3 scale, out WorldShape shape)
        {
            Vector3 s = Abs(scale);
            float r = Math.Abs(m_Radius) * Math.Max(s.x, Math.Max(s.y, s.z));
            shape = WorldShape.Sphere(pos + rot * Mul(m_Center, scale), r);
            return true;
        }
    }

    public class CapsuleCollider : Collider
    {
        [SerializeField] Vector3 m_Center = Vector3.zero;
        [SerializeField] float m_Radius = 0.5f;
        [SerializeField] float m_Height = 2f;
        [SerializeField] int m_Direction = 1;

        public Vector3 center { get { return m_Center; } set { m_Center = value; Physics.MarkDirty(); } }
        public float radius { get { return m_Radius; } set { m_Radius = value; Physics.MarkDirty(); } }
        public float height { get { return m_Height; } set { m_Height = value; Physics.MarkDirty(); } }

        internal override void OnInternalCreate()
        {
            if (TryMeshBounds(out Bounds b))
            {
                Vector3 e = b.extents;
                m_Center = b.center;
                m_Direction = e.y >= e.x && e.y >= e.z ? 1 : (e.x >= e.z ? 0 : 2);
                float along = m_Direction == 0 ? e.x : m_Direction == 1 ? e.y : e.z;
                float r0 = m_Direction == 0 ? Math.Max(e.y, e.z) : m_Direction == 1 ? Math.Max(e.x, e.z) : Math.Max(e.x, e.y);
                m_Radius = r0;
                m_Height = along * 2f;
            }
            base.OnInternalCreate();
        }

        internal override bool TryGetShape(Vector3 pos, Quaternion rot, Vector3 scale, out WorldShape shape)
        {
            Vector3 s = Abs(scale);
            Vector3 axis;
            float axisScale, radial;
            switch (m_Direction)
            {
                case 0: axis = Vector3.right; axisScale = s.x; radial = Math.Max(s.y, s.z); break;
                case 2: axis = Vector3.forward; axisScale = s.z; radial = Math.Max(s.x, s.y); break;
                default: axis = Vector3.up; axisScale = s.y; radial = Math.Max(s.x, s.z); break;
            }
            float r = Math.Abs(m_Radius) * radial;
            float halfLen = Math.Max(0f, Math.Abs(m_Height) * axisScale * 0.5f - r);
            Vector3 c = pos + rot * Mul(m_Center, scale);
            Vector3 w = rot * axis * halfLen;
            shape = WorldShape.Capsule(c - w, c + w, r);
            return true;
        }
    }

    public class Rigidbody : Component
    {
        [SerializeField] bool m_UseGravity = true;
        [SerializeField] bool m_IsKinematic;
        [SerializeField] RigidbodyConstraints m_Constraints;
        [SerializeField] RigidbodyInterpolation m_Interpolation;
        [SerializeField] CollisionDetectionMode m_CollisionDetection;

        [NonSerialized] Vector3 _velocity;
        [NonSerialized] bool _hasMovePos;
        [NonSerialized] Vector3 _movePos;
        // Displacement of the last fixed step, for continuous collision detection.
        [NonSerialized] internal Vector3 stepDelta;

        public bool useGravity { get { return m_UseGravity; } set { m_UseGravity = value; } }
        public bool isKinematic { get { return m_IsKinematic; } set { m_IsKinematic = value; Physics.MarkDirty(); } }
        public RigidbodyConstraints constraints { get { return m_Constraints; } set { m_Constraints = value; } }
        /// <summary>
        /// This is stored only: the transform is never smoothed between fixed steps, whereas
        /// Interpolate does that in Unity.
        /// </summary>
        public RigidbodyInterpolation interpolation { get { return m_Interpolation; } set { m_Interpolation = value; } }
        public CollisionDetectionMode collisionDetectionMode { get { return m_CollisionDetection; } set { m_CollisionDetection = value; } }

        public Vector3 velocity { get { return _velocity; } set { _velocity = value; } }

        public Vector3 position
        {
            // This returns a queued MovePosition target before the step runs. In Unity, position
            // reads the body's current pose, not the pending target.
            get { return _hasMovePos ? _movePos : transform.position; }
            // Setting moves the transform at once and drops any queued MovePosition. In Unity,
            // setting Rigidbody.position leaves the transform as it is until the next simulation
            // step.
            set { _hasMovePos = false; transform.position = value; }
        }

        /// <summary>The body moves there in the next fixed step.</summary>
        public void MovePosition(Vector3 position) { _movePos = position; _hasMovePos = true; }

        internal bool IsDynamic { get { return !m_IsKinematic; } }

        internal bool IsContinuous { get { return !m_IsKinematic && m_CollisionDetection != CollisionDetectionMode.Discrete; } }

        /// <summary>One fixed step: the queued move, then gravity and velocity for dynamic bodies.</summary>
        internal void Step(float dt)
        {
            Transform t = transform;
            Vector3 start = t.position;
            Vector3 pos = start;
            bool moved = false;
            if (_hasMovePos) { pos = _movePos; _hasMovePos = false; moved = true; }
            if (!m_IsKinematic)
            {
                if (m_UseGravity) _velocity += Physics.gravity * dt;
                if (_velocity.sqrMagnitude > 0f) { pos += _velocity * dt; moved = true; }
            }
            if (moved) t.position = pos;
            stepDelta = pos - start;
        }

        internal void ResolveContact(Vector3 normal, float depth)
        {
            transform.position = transform.position + normal * depth;
            float vn = Vector3.Dot(_velocity, normal);
            // Only the inward normal part of the velocity is removed, so there is no bounce and no
            // friction. Unity applies the physic material's bounciness and friction here.
            if (vn < 0f) _velocity -= normal * vn;
        }
    }
}
