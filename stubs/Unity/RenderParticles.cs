// Stand-in of the Unity engine (plain, no renderer): ParticleSystem with its modules (structs whose setters write back
// into the owning system), MinMaxCurve / MinMaxGradient, EmitParams, Burst, ParticleSystemRenderer and the enums.
//
// Particles exist only as a count with ages: Emit adds particles (up to main.maxParticles), each living its start
// lifetime on the system's clock (scaled or unscaled Time, times simulationSpeed, paused while paused). Continuous
// emission (rateOverTime) and bursts are kept as settings and not simulated.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1, Custom = 2 }
    public enum ParticleSystemScalingMode { Hierarchy = 0, Local = 1, Shape = 2 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }
    public enum ParticleSystemStopAction { None = 0, Disable = 1, Destroy = 2, Callback = 3 }
    public enum ParticleSystemCullingMode { Automatic = 0, PauseAndCatchup = 1, Pause = 2, AlwaysSimulate = 3 }
    public enum ParticleSystemEmitterVelocityMode { Transform = 0, Rigidbody = 1, Custom = 2 }
    public enum ParticleSystemRingBufferMode { Disabled = 0, PauseUntilReplaced = 1, LoopUntilReplaced = 2 }
    public enum ParticleSystemCurveMode { Constant = 0, Curve = 1, TwoCurves = 2, TwoConstants = 3 }
    public enum ParticleSystemGradientMode { Color = 0, Gradient = 1, TwoColors = 2, TwoGradients = 3, RandomColor = 4 }
    public enum ParticleSystemCollisionType { Planes = 0, World = 1 }
    public enum ParticleSystemCollisionMode { Collision3D = 0, Collision2D = 1 }
    public enum ParticleSystemCollisionQuality { High = 0, Medium = 1, Low = 2 }
    public enum ParticleSystemRenderMode { Billboard = 0, Stretch = 1, HorizontalBillboard = 2, VerticalBillboard = 3, Mesh = 4, None = 5 }
    public enum ParticleSystemRenderSpace { View = 0, World = 1, Local = 2, Facing = 3, Velocity = 4 }
    public enum ParticleSystemSortMode { None = 0, Distance = 1, OldestInFront = 2, YoungestInFront = 3, Depth = 4 }

    public enum ParticleSystemShapeType
    {
        Sphere = 0,
        Hemisphere = 2,
        Cone = 4,
        Box = 5,
        Mesh = 6,
        ConeVolume = 8,
        Circle = 10,
        SingleSidedEdge = 12,
        MeshRenderer = 13,
        SkinnedMeshRenderer = 14,
        BoxShell = 15,
        BoxEdge = 16,
        Donut = 17,
        Rectangle = 18,
        Sprite = 19,
        SpriteRenderer = 20
    }

    public sealed partial class ParticleSystem : Component
    {
        // ---- value types ----

        [Serializable]
        public struct MinMaxCurve
        {
            [SerializeField] private ParticleSystemCurveMode m_Mode;
            [SerializeField] private float m_CurveMultiplier;
            [SerializeField] private AnimationCurve m_CurveMin;
            [SerializeField] private AnimationCurve m_CurveMax;
            [SerializeField] private float m_ConstantMin;
            [SerializeField] private float m_ConstantMax;

            public MinMaxCurve(float constant)
            {
                m_Mode = ParticleSystemCurveMode.Constant;
                m_CurveMultiplier = 0f;
                m_CurveMin = null;
                m_CurveMax = null;
                m_ConstantMin = 0f;
                m_ConstantMax = constant;
            }

            public MinMaxCurve(float multiplier, AnimationCurve curve)
            {
                m_Mode = ParticleSystemCurveMode.Curve;
                m_CurveMultiplier = multiplier;
                m_CurveMin = null;
                m_CurveMax = curve;
                m_ConstantMin = 0f;
                m_ConstantMax = 0f;
            }

            public MinMaxCurve(float min, float max)
            {
                m_Mode = ParticleSystemCurveMode.TwoConstants;
                m_CurveMultiplier = 0f;
                m_CurveMin = null;
                m_CurveMax = null;
                m_ConstantMin = min;
                m_ConstantMax = max;
            }

            public float Evaluate(float time, float lerpFactor)
            {
                switch (m_Mode)
                {
                    case ParticleSystemCurveMode.Constant:
                        return m_ConstantMax;
                    case ParticleSystemCurveMode.TwoConstants:
                        return Mathf.Lerp(m_ConstantMin, m_ConstantMax, lerpFactor);
                    case ParticleSystemCurveMode.Curve:
                        return (m_CurveMax != null ? m_CurveMax.Evaluate(time) : 0f) * m_CurveMultiplier;
                    default:
                    {
                        float a = m_CurveMin != null ? m_CurveMin.Evaluate(time) : 0f;
                        float b = m_CurveMax != null ? m_CurveMax.Evaluate(time) : 0f;
                        return Mathf.Lerp(a, b, lerpFactor) * m_CurveMultiplier;
                    }
                }
            }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        [Serializable]
        public struct MinMaxGradient
        {
            [SerializeField] private ParticleSystemGradientMode m_Mode;
            [SerializeField] private Gradient m_GradientMin;
            [SerializeField] private Gradient m_GradientMax;
            [SerializeField] private Color m_ColorMin;
            [SerializeField] private Color m_ColorMax;

            public MinMaxGradient(Color color)
            {
                m_Mode = ParticleSystemGradientMode.Color;
                m_GradientMin = null;
                m_GradientMax = null;
                m_ColorMin = Color.black;
                m_ColorMax = color;
            }

            public MinMaxGradient(Color min, Color max)
            {
                m_Mode = ParticleSystemGradientMode.TwoColors;
                m_GradientMin = null;
                m_GradientMax = null;
                m_ColorMin = min;
                m_ColorMax = max;
            }

            public Color Evaluate(float time, float lerpFactor)
            {
                switch (m_Mode)
                {
                    case ParticleSystemGradientMode.Color:
                        return m_ColorMax;
                    case ParticleSystemGradientMode.TwoColors:
                        return Color.Lerp(m_ColorMin, m_ColorMax, lerpFactor);
                    case ParticleSystemGradientMode.TwoGradients:
                    {
                        Color a = m_GradientMin != null ? m_GradientMin.Evaluate(time) : Color.white;
                        Color b = m_GradientMax != null ? m_GradientMax.Evaluate(time) : Color.white;
                        return Color.Lerp(a, b, lerpFactor);
                    }
                    default:
                        return m_GradientMax != null ? m_GradientMax.Evaluate(time) : Color.white;
                }
            }

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
        }

        [Serializable]
        public struct Burst
        {
            [SerializeField] private float m_Time;
            [SerializeField] private MinMaxCurve m_Count;
            [SerializeField] private int m_RepeatCount;
            [SerializeField] private float m_RepeatInterval;
            [SerializeField] private float m_InvProbability;
        }

        public struct EmitParams
        {
            internal Vector3 m_Position;
            internal Vector3 m_Velocity;
            internal float m_StartLifetime;
            internal Vector3 m_StartSize;
            internal Color32 m_StartColor;
            internal Vector3 m_Rotation;
            internal Vector3 m_AngularVelocity;
            internal uint m_RandomSeed;
            internal bool m_PositionSet, m_VelocitySet, m_StartLifetimeSet, m_StartSizeSet, m_StartColorSet,
                m_RotationSet, m_AngularVelocitySet, m_RandomSeedSet, m_Size3D, m_Rotation3D, m_ApplyShapeToPosition;

            public Vector3 position { get => m_Position; set { m_Position = value; m_PositionSet = true; } }
            public Vector3 velocity { get => m_Velocity; set { m_Velocity = value; m_VelocitySet = true; } }
            public float startLifetime { get => m_StartLifetime; set { m_StartLifetime = value; m_StartLifetimeSet = true; } }
            public float startSize { get => m_StartSize.x; set { m_StartSize = new Vector3(value, value, value); m_StartSizeSet = true; m_Size3D = false; } }
            public Color32 startColor { get => m_StartColor; set { m_StartColor = value; m_StartColorSet = true; } }
            public float rotation { get => m_Rotation.z * Mathf.Rad2Deg; set { m_Rotation = new Vector3(0f, 0f, value * Mathf.Deg2Rad); m_RotationSet = true; m_Rotation3D = false; } }
            public Vector3 rotation3D { get => m_Rotation * Mathf.Rad2Deg; set { m_Rotation = value * Mathf.Deg2Rad; m_RotationSet = true; m_Rotation3D = true; } }
        }

        // ---- stored settings (plain serializable data, copied by Instantiate) ----

        [Serializable]
        internal class MainData
        {
            public float duration = 5f;
            public bool loop = true;
            public bool prewarm;
            public MinMaxCurve startDelay = 0f;
            public MinMaxCurve startLifetime = 5f;
            public MinMaxCurve startSpeed = 5f;
            public bool startSize3D;
            public MinMaxCurve startSizeX = 1f, startSizeY = 1f, startSizeZ = 1f;
            public bool startRotation3D;
            public MinMaxCurve startRotationX = 0f, startRotationY = 0f, startRotationZ = 0f;
            public float flipRotation;
            public MinMaxGradient startColor = Color.white;
            public MinMaxCurve gravityModifier = 0f;
            public ParticleSystemSimulationSpace simulationSpace = ParticleSystemSimulationSpace.Local;
            public Transform customSimulationSpace;
            public float simulationSpeed = 1f;
            public bool useUnscaledTime;
            public ParticleSystemScalingMode scalingMode = ParticleSystemScalingMode.Local;
            public bool playOnAwake = true;
            public int maxParticles = 1000;
            public ParticleSystemEmitterVelocityMode emitterVelocityMode = ParticleSystemEmitterVelocityMode.Transform;
            public ParticleSystemStopAction stopAction;
            public ParticleSystemRingBufferMode ringBufferMode;
            public ParticleSystemCullingMode cullingMode = ParticleSystemCullingMode.Automatic;
        }

        [Serializable]
        internal class EmissionData
        {
            public bool enabled = true;
            public MinMaxCurve rateOverTime = 10f;
            public MinMaxCurve rateOverDistance = 0f;
            public List<Burst> bursts = new List<Burst>();
        }

        [Serializable]
        internal class ShapeData
        {
            public bool enabled = true;
            public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
            public float radius = 1f;
            public float radiusThickness = 1f;
            public float angle = 25f;
            public float arc = 360f;
            public float length = 5f;
            public Vector3 position;
            public Vector3 rotation;
            public Vector3 scale = Vector3.one;
            public float randomDirectionAmount;
            public float sphericalDirectionAmount;
            public float randomPositionAmount;
            public bool alignToDirection;
            public Mesh mesh;
            public MeshRenderer meshRenderer;
            public SkinnedMeshRenderer skinnedMeshRenderer;
        }

        [Serializable]
        internal class AxesData
        {
            public bool enabled;
            public bool separateAxes;
            public MinMaxCurve x = 0f, y = 0f, z = 0f;
            public ParticleSystemSimulationSpace space = ParticleSystemSimulationSpace.Local;
        }

        [Serializable]
        internal class CollisionData
        {
            public bool enabled;
            public ParticleSystemCollisionType type = ParticleSystemCollisionType.Planes;
            public ParticleSystemCollisionMode mode = ParticleSystemCollisionMode.Collision3D;
            public MinMaxCurve dampen = 0f;
            public MinMaxCurve bounce = 1f;
            public MinMaxCurve lifetimeLoss = 0f;
            public float minKillSpeed;
            public float maxKillSpeed = 10000f;
            public LayerMask collidesWith = -1;
            public bool enableDynamicColliders = true;
            public int maxCollisionShapes = 256;
            public ParticleSystemCollisionQuality quality = ParticleSystemCollisionQuality.High;
            public float voxelSize = 0.5f;
            public float radiusScale = 1f;
            public bool sendCollisionMessages;
        }

        [Serializable]
        internal class LimitVelocityData
        {
            public bool enabled;
            public bool separateAxes;
            public MinMaxCurve limit = 1f, limitX = 1f, limitY = 1f, limitZ = 1f;
            public float dampen;
            public MinMaxCurve drag = 0f;
            public bool multiplyDragByParticleSize = true;
            public bool multiplyDragByParticleVelocity = true;
            public ParticleSystemSimulationSpace space = ParticleSystemSimulationSpace.Local;
        }

        [SerializeField] internal MainData m_Main = new MainData();
        [SerializeField] internal EmissionData m_Emission = new EmissionData();
        [SerializeField] internal ShapeData m_Shape = new ShapeData();
        [SerializeField] internal AxesData m_SizeOverLifetime = new AxesData { x = 1f, y = 1f, z = 1f };
        [SerializeField] internal AxesData m_RotationOverLifetime = new AxesData { z = 45f * Mathf.Deg2Rad };
        [SerializeField] internal CollisionData m_Collision = new CollisionData();
        [SerializeField] internal LimitVelocityData m_LimitVelocity = new LimitVelocityData();

        // ---- runtime state ----

        struct Live
        {
            public Vector3 position;
            public Vector3 velocity;
            public float lifetime;
            public double born;
            public Vector3 size;
            public Color32 color;
            public Vector3 rotation;
            public Vector3 angularVelocity;
            public uint seed;
        }

        [NonSerialized] private List<Live> m_Particles;
        [NonSerialized] private bool m_Playing;
        [NonSerialized] private bool m_Paused;
        [NonSerialized] private bool m_Emitting;
        [NonSerialized] private double m_SimTime;
        [NonSerialized] private double m_PlayStart;
        [NonSerialized] private double m_LastClock = double.NaN;

        List<Live> Particles => m_Particles ?? (m_Particles = new List<Live>());

        internal override void OnInternalEnable()
        {
            if (m_Main.playOnAwake && !m_Playing) Play(false);
        }

        double Clock => m_Main.useUnscaledTime ? Time.unscaledTime : Time.time;

        /// <summary>Brings the system clock up to the current Time and retires dead particles.</summary>
        void Advance()
        {
            double now = Clock;
            if (double.IsNaN(m_LastClock)) m_LastClock = now;
            double dt = now - m_LastClock;
            m_LastClock = now;
            if (dt > 0 && m_Playing && !m_Paused) Step(dt * m_Main.simulationSpeed);
        }

        void Step(double dt)
        {
            m_SimTime += dt;
            var list = Particles;
            list.RemoveAll(p => m_SimTime - p.born >= p.lifetime);
            if (m_Playing && !m_Main.loop && m_SimTime - m_PlayStart >= m_Main.duration)
            {
                m_Emitting = false;
                if (list.Count == 0) m_Playing = false;
            }
        }

        // ---- public state ----

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
        public RotationOverLifetimeModule rotationOverLifetime => new RotationOverLifetimeModule(this);
        public CollisionModule collision => new CollisionModule(this);
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime => new LimitVelocityOverLifetimeModule(this);

        IEnumerable<ParticleSystem> Family(bool withChildren)
        {
            if (!withChildren) return new[] { this };
            return GetComponentsInChildren<ParticleSystem>(true);
        }

        // ---- control ----

        public void Play() => Play(true);

        public void Play(bool withChildren)
        {
            foreach (var ps in Family(withChildren)) ps.PlaySelf();
        }

        void PlaySelf()
        {
            Advance();
            if (m_Paused)
            {
                m_Paused = false;
                return;
            }
            if (m_Playing && m_Emitting) return;
            m_Playing = true;
            m_Emitting = true;
            m_PlayStart = m_SimTime;
        }

        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (var ps in Family(withChildren))
            {
                ps.Advance();
                ps.m_Playing = false;
                ps.m_Paused = false;
                ps.m_Emitting = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) ps.Particles.Clear();
            }
        }

        public void Pause() => Pause(true);

        public void Pause(bool withChildren)
        {
            foreach (var ps in Family(withChildren))
            {
                ps.Advance();
                if (ps.m_Playing || ps.Particles.Count > 0) ps.m_Paused = true;
            }
        }

        public void Clear(bool withChildren)
        {
            foreach (var ps in Family(withChildren))
            {
                ps.Advance();
                ps.Particles.Clear();
            }
        }

        // ---- emission ----

        public void Emit(EmitParams emitParams, int count)
        {
            for (int i = 0; i < count; i++) EmitOne(emitParams);
        }

        void EmitOne(EmitParams e)
        {
            Advance();
            var list = Particles;
            if (list.Count >= m_Main.maxParticles) return;
            float r = Random.value;
            var live = new Live
            {
                born = m_SimTime,
                lifetime = e.m_StartLifetimeSet ? e.m_StartLifetime : m_Main.startLifetime.Evaluate(0f, r),
                velocity = e.m_VelocitySet ? e.m_Velocity : Vector3.forward * m_Main.startSpeed.Evaluate(0f, r),
                color = e.m_StartColorSet ? e.m_StartColor : (Color32)m_Main.startColor.Evaluate(0f, r),
                rotation = e.m_RotationSet ? e.m_Rotation : new Vector3(m_Main.startRotationX.Evaluate(0f, r), m_Main.startRotationY.Evaluate(0f, r), m_Main.startRotationZ.Evaluate(0f, r)),
                angularVelocity = e.m_AngularVelocitySet ? e.m_AngularVelocity : Vector3.zero,
                seed = e.m_RandomSeedSet ? e.m_RandomSeed : (uint)Random.Range(0, int.MaxValue)
            };
            if (e.m_StartSizeSet) live.size = e.m_StartSize;
            else
            {
                float s = m_Main.startSizeX.Evaluate(0f, r);
                live.size = m_Main.startSize3D ? new Vector3(s, m_Main.startSizeY.Evaluate(0f, r), m_Main.startSizeZ.Evaluate(0f, r)) : new Vector3(s, s, s);
            }
            if (e.m_PositionSet) live.position = e.m_Position;
            else live.position = m_Main.simulationSpace == ParticleSystemSimulationSpace.World && transform != null ? transform.position : Vector3.zero;
            if (live.lifetime <= 0f) return;
            list.Add(live);
            // Emitting into a stopped system makes it live again (as Unity does), without starting emission.
            if (!m_Playing)
            {
                m_Playing = true;
                m_Emitting = false;
                m_PlayStart = m_SimTime;
            }
        }

        // ---- modules ----

        public struct MainModule
        {
            internal ParticleSystem m_ParticleSystem;
            internal MainModule(ParticleSystem ps) { m_ParticleSystem = ps; }
            MainData D => m_ParticleSystem.m_Main;

            public bool loop { get => D.loop; set => D.loop = value; }
            public bool startRotation3D { get => D.startRotation3D; set => D.startRotation3D = value; }
            public MinMaxCurve startRotation { get => D.startRotationZ; set => D.startRotationZ = value; }
            public MinMaxGradient startColor { get => D.startColor; set => D.startColor = value; }
            public MinMaxCurve gravityModifier { get => D.gravityModifier; set => D.gravityModifier = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => D.simulationSpace; set => D.simulationSpace = value; }
            public bool useUnscaledTime
            {
                get => D.useUnscaledTime;
                set
                {
                    m_ParticleSystem.Advance();
                    D.useUnscaledTime = value;
                    m_ParticleSystem.m_LastClock = double.NaN;
                }
            }
            public bool playOnAwake { get => D.playOnAwake; set => D.playOnAwake = value; }
            public int maxParticles { get => D.maxParticles; set => D.maxParticles = Math.Max(0, value); }
        }

        public struct EmissionModule
        {
            internal ParticleSystem m_ParticleSystem;
            internal EmissionModule(ParticleSystem ps) { m_ParticleSystem = ps; }
            EmissionData D => m_ParticleSystem.m_Emission;

            public bool enabled { get => D.enabled; set => D.enabled = value; }
        }

        public struct ShapeModule
        {
            internal ParticleSystem m_ParticleSystem;
            internal ShapeModule(ParticleSystem ps) { m_ParticleSystem = ps; }
            ShapeData D => m_ParticleSystem.m_Shape;

            public bool enabled { get => D.enabled; set => D.enabled = value; }
        }

        public struct SizeOverLifetimeModule
        {
            internal ParticleSystem m_ParticleSystem;
            internal SizeOverLifetimeModule(ParticleSystem ps) { m_ParticleSystem = ps; }
            AxesData D => m_ParticleSystem.m_SizeOverLifetime;

            public bool enabled { get => D.enabled; set => D.enabled = value; }
            public MinMaxCurve size { get => D.x; set => D.x = value; }
        }

        public struct RotationOverLifetimeModule
        {
            internal ParticleSystem m_ParticleSystem;
            internal RotationOverLifetimeModule(ParticleSystem ps) { m_ParticleSystem = ps; }
            AxesData D => m_ParticleSystem.m_RotationOverLifetime;

            public bool enabled { get => D.enabled; set => D.enabled = value; }
            public bool separateAxes { get => D.separateAxes; set => D.separateAxes = value; }
            public MinMaxCurve x { get => D.x; set => D.x = value; }
            public MinMaxCurve y { get => D.y; set => D.y = value; }
            public MinMaxCurve z { get => D.z; set => D.z = value; }
        }

        public struct CollisionModule
        {
            internal ParticleSystem m_ParticleSystem;
            internal CollisionModule(ParticleSystem ps) { m_ParticleSystem = ps; }
            CollisionData D => m_ParticleSystem.m_Collision;

            public bool enabled { get => D.enabled; set => D.enabled = value; }
            public ParticleSystemCollisionType type { get => D.type; set => D.type = value; }
            public ParticleSystemCollisionMode mode { get => D.mode; set => D.mode = value; }
            public MinMaxCurve dampen { get => D.dampen; set => D.dampen = value; }
            public MinMaxCurve bounce { get => D.bounce; set => D.bounce = value; }
            public MinMaxCurve lifetimeLoss { get => D.lifetimeLoss; set => D.lifetimeLoss = value; }
            public LayerMask collidesWith { get => D.collidesWith; set => D.collidesWith = value; }
            public ParticleSystemCollisionQuality quality { get => D.quality; set => D.quality = value; }
        }

        public struct LimitVelocityOverLifetimeModule
        {
            internal ParticleSystem m_ParticleSystem;
            internal LimitVelocityOverLifetimeModule(ParticleSystem ps) { m_ParticleSystem = ps; }
            LimitVelocityData D => m_ParticleSystem.m_LimitVelocity;

            public bool enabled { get => D.enabled; set => D.enabled = value; }
            public bool separateAxes { get => D.separateAxes; set => D.separateAxes = value; }
            public float dampen { get => D.dampen; set => D.dampen = value; }
            public MinMaxCurve drag { get => D.drag; set => D.drag = value; }
            public bool multiplyDragByParticleSize { get => D.multiplyDragByParticleSize; set => D.multiplyDragByParticleSize = value; }
            public bool multiplyDragByParticleVelocity { get => D.multiplyDragByParticleVelocity; set => D.multiplyDragByParticleVelocity = value; }
        }
    }

    /// <summary>AddComponent&lt;ParticleSystem&gt;() brings one of these along, as in Unity.</summary>
    public sealed class ParticleSystemRenderer : Renderer
    {
        [SerializeField] private ParticleSystemRenderMode m_RenderMode = ParticleSystemRenderMode.Billboard;
        [SerializeField] private Mesh m_Mesh;
        [SerializeField] private ParticleSystemRenderSpace m_Alignment = ParticleSystemRenderSpace.View;
        [SerializeField] private ParticleSystemSortMode m_SortMode = ParticleSystemSortMode.None;

        public ParticleSystemRenderMode renderMode { get => m_RenderMode; set => m_RenderMode = value; }
        public Mesh mesh { get => m_Mesh; set => m_Mesh = value; }
        public ParticleSystemRenderSpace alignment { get => m_Alignment; set => m_Alignment = value; }
        public ParticleSystemSortMode sortMode { get => m_SortMode; set => m_SortMode = value; }

        internal override Bounds LocalBoundsInternal() => new Bounds(Vector3.zero, Vector3.zero);
    }

    public sealed partial class ParticleSystem
    {
        internal override void OnInternalCreate()
        {
            if (gameObject != null && gameObject.GetComponent<ParticleSystemRenderer>() == null)
                gameObject.AddComponent<ParticleSystemRenderer>();
        }
    }
}
