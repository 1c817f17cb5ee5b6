// Stand-in of the Unity engine (plain, no renderer): ParticleSystem with its modules (structs whose setters write back
// into the owning system), MinMaxCurve / MinMaxGradient, EmitParams, Burst, ParticleSystemRenderer and the enums.
//
// Particles exist only as a count with ages: Emit adds particles (up to main.maxParticles), each living its start
// lifetime on the system's clock (scaled or unscaled Time, times simulationSpeed, paused while paused). Continuous
// emission (rateOverTime) and bursts are kept as settings and not simulated; positions move ballistically with
// gravityModifier only when read through GetParticles.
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

            public MinMaxCurve(float multiplier, AnimationCurve min, AnimationCurve max)
            {
                m_Mode = ParticleSystemCurveMode.TwoCurves;
                m_CurveMultiplier = multiplier;
                m_CurveMin = min;
                m_CurveMax = max;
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

            public ParticleSystemCurveMode mode { get => m_Mode; set => m_Mode = value; }
            public float curveMultiplier { get => m_CurveMultiplier; set => m_CurveMultiplier = value; }
            public AnimationCurve curveMax { get => m_CurveMax; set => m_CurveMax = value; }
            public AnimationCurve curveMin { get => m_CurveMin; set => m_CurveMin = value; }
            public float constantMax { get => m_ConstantMax; set => m_ConstantMax = value; }
            public float constantMin { get => m_ConstantMin; set => m_ConstantMin = value; }
            public float constant { get => m_ConstantMax; set => m_ConstantMax = value; }
            public AnimationCurve curve { get => m_CurveMax; set => m_CurveMax = value; }

            public float Evaluate(float time) => Evaluate(time, 1f);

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

            public MinMaxGradient(Gradient gradient)
            {
                m_Mode = ParticleSystemGradientMode.Gradient;
                m_GradientMin = null;
                m_GradientMax = gradient;
                m_ColorMin = Color.black;
                m_ColorMax = Color.black;
            }

            public MinMaxGradient(Color min, Color max)
            {
                m_Mode = ParticleSystemGradientMode.TwoColors;
                m_GradientMin = null;
                m_GradientMax = null;
                m_ColorMin = min;
                m_ColorMax = max;
            }

            public MinMaxGradient(Gradient min, Gradient max)
            {
                m_Mode = ParticleSystemGradientMode.TwoGradients;
                m_GradientMin = min;
                m_GradientMax = max;
                m_ColorMin = Color.black;
                m_ColorMax = Color.black;
            }

            public ParticleSystemGradientMode mode { get => m_Mode; set => m_Mode = value; }
            public Gradient gradientMax { get => m_GradientMax; set => m_GradientMax = value; }
            public Gradient gradientMin { get => m_GradientMin; set => m_GradientMin = value; }
            public Color colorMax { get => m_ColorMax; set => m_ColorMax = value; }
            public Color colorMin { get => m_ColorMin; set => m_ColorMin = value; }
            public Color color { get => m_ColorMax; set => m_ColorMax = value; }
            public Gradient gradient { get => m_GradientMax; set => m_GradientMax = value; }

            public Color Evaluate(float time) => Evaluate(time, 1f);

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
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        [Serializable]
        public struct Burst
        {
            [SerializeField] private float m_Time;
            [SerializeField] private MinMaxCurve m_Count;
            [SerializeField] private int m_RepeatCount;
            [SerializeField] private float m_RepeatInterval;
            [SerializeField] private float m_InvProbability;

            public Burst(float _time, short _count) : this(_time, new MinMaxCurve(_count), 1, 0.01f) { }
            public Burst(float _time, short _minCount, short _maxCount) : this(_time, new MinMaxCurve(_minCount, _maxCount), 1, 0.01f) { }
            public Burst(float _time, short _minCount, short _maxCount, int _cycleCount, float _repeatInterval) : this(_time, new MinMaxCurve(_minCount, _maxCount), _cycleCount, _repeatInterval) { }
            public Burst(float _time, MinMaxCurve _count) : this(_time, _count, 1, 0.01f) { }
            public Burst(float _time, float _count) : this(_time, new MinMaxCurve(_count), 1, 0.01f) { }

            public Burst(float _time, MinMaxCurve _count, int _cycleCount, float _repeatInterval)
            {
                m_Time = _time;
                m_Count = _count;
                m_RepeatCount = _cycleCount - 1;
                m_RepeatInterval = _repeatInterval;
                m_InvProbability = 0f;
            }

            public float time { get => m_Time; set => m_Time = value; }
            public MinMaxCurve count { get => m_Count; set => m_Count = value; }
            public short minCount { get => (short)m_Count.constantMin; set => m_Count.constantMin = value; }
            public short maxCount { get => (short)m_Count.constantMax; set => m_Count.constantMax = value; }
            public int cycleCount { get => m_RepeatCount + 1; set => m_RepeatCount = value - 1; }
            public float repeatInterval { get => m_RepeatInterval; set => m_RepeatInterval = value; }
            public float probability { get => 1f - m_InvProbability; set => m_InvProbability = 1f - Mathf.Clamp01(value); }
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
            public bool applyShapeToPosition { get => m_ApplyShapeToPosition; set => m_ApplyShapeToPosition = value; }
            public Vector3 velocity { get => m_Velocity; set { m_Velocity = value; m_VelocitySet = true; } }
            public float startLifetime { get => m_StartLifetime; set { m_StartLifetime = value; m_StartLifetimeSet = true; } }
            public float startSize { get => m_StartSize.x; set { m_StartSize = new Vector3(value, value, value); m_StartSizeSet = true; m_Size3D = false; } }
            public Vector3 startSize3D { get => m_StartSize; set { m_StartSize = value; m_StartSizeSet = true; m_Size3D = true; } }
            public Color32 startColor { get => m_StartColor; set { m_StartColor = value; m_StartColorSet = true; } }
            public float rotation { get => m_Rotation.z * Mathf.Rad2Deg; set { m_Rotation = new Vector3(0f, 0f, value * Mathf.Deg2Rad); m_RotationSet = true; m_Rotation3D = false; } }
            public Vector3 rotation3D { get => m_Rotation * Mathf.Rad2Deg; set { m_Rotation = value * Mathf.Deg2Rad; m_RotationSet = true; m_Rotation3D = true; } }
            public float angularVelocity { get => m_AngularVelocity.z * Mathf.Rad2Deg; set { m_AngularVelocity = new Vector3(0f, 0f, value * Mathf.Deg2Rad); m_AngularVelocitySet = true; } }
            public Vector3 angularVelocity3D { get => m_AngularVelocity * Mathf.Rad2Deg; set { m_AngularVelocity = value * Mathf.Deg2Rad; m_AngularVelocitySet = true; } }
            public uint randomSeed { get => m_RandomSeed; set { m_RandomSeed = value; m_RandomSeedSet = true; } }

            public void ResetPosition() => m_PositionSet = false;
            public void ResetVelocity() => m_VelocitySet = false;
            public void ResetStartLifetime() => m_StartLifetimeSet = false;
            public void ResetStartSize() => m_StartSizeSet = false;
            public void ResetStartColor() => m_StartColorSet = false;
            public void ResetRotation() => m_RotationSet = false;
            public void ResetAngularVelocity() => m_AngularVelocitySet = false;
            public void ResetRandomSeed() => m_RandomSeedSet = false;
        }

        public struct Particle
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float remainingLifetime { get; set; }
            public float startLifetime { get; set; }
            public float startSize { get; set; }
            public Vector3 startSize3D { get; set; }
            public Color32 startColor { get; set; }
            public float rotation { get; set; }
            public Vector3 rotation3D { get; set; }
            public float angularVelocity { get; set; }
            public uint randomSeed { get; set; }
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
        internal class ColorData
        {
            public bool enabled;
            public MinMaxGradient color = Color.white;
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
        [SerializeField] internal AxesData m_Velocity = new AxesData();
        [SerializeField] internal ColorData m_ColorOverLifetime = new ColorData();
        [SerializeField] internal AxesData m_SizeOverLifetime = new AxesData { x = 1f, y = 1f, z = 1f };
        [SerializeField] internal AxesData m_RotationOverLifetime = new AxesData { z = 45f * Mathf.Deg2Rad };
        [SerializeField] internal CollisionData m_Collision = new CollisionData();
        [SerializeField] internal LimitVelocityData m_LimitVelocity = new LimitVelocityData();
        [SerializeField] private bool m_AutoRandomSeed = true;
        [SerializeField] private uint m_RandomSeed;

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

        public bool isPlaying { get { Advance(); return m_Playing && !m_Paused; } }
        public bool isEmitting { get { Advance(); return m_Playing && m_Emitting && !m_Paused; } }
        public bool isStopped { get { Advance(); return !m_Playing && !m_Paused && Particles.Count == 0; } }
        public bool isPaused { get { Advance(); return m_Paused; } }
        public int particleCount { get { Advance(); return Particles.Count; } }

        public float time
        {
            get
            {
                Advance();
                float t = (float)(m_SimTime - m_PlayStart);
                return m_Main.loop && m_Main.duration > 0f ? t % m_Main.duration : Mathf.Min(t, m_Main.duration);
            }
            set
            {
                Advance();
                m_PlayStart = m_SimTime - value;
            }
        }

        public float totalTime { get { Advance(); return (float)(m_SimTime - m_PlayStart); } }

        public bool useAutoRandomSeed { get => m_AutoRandomSeed; set => m_AutoRandomSeed = value; }
        public uint randomSeed { get => m_RandomSeed; set => m_RandomSeed = value; }
        public bool proceduralSimulationSupported => true;
        public bool has3DParticleRotations => m_Main.startRotation3D;
        public bool hasNonUniformParticleSizes => m_Main.startSize3D;

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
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

        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren) => Stop(withChildren, ParticleSystemStopBehavior.StopEmitting);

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

        public void Clear() => Clear(true);

        public void Clear(bool withChildren)
        {
            foreach (var ps in Family(withChildren))
            {
                ps.Advance();
                ps.Particles.Clear();
            }
        }

        public bool IsAlive() => IsAlive(true);

        public bool IsAlive(bool withChildren)
        {
            foreach (var ps in Family(withChildren))
            {
                ps.Advance();
                if (ps.m_Playing || ps.Particles.Count > 0) return true;
            }
            return false;
        }

        public void Simulate(float t) => Simulate(t, true, true, true);
        public void Simulate(float t, bool withChildren) => Simulate(t, withChildren, true, true);
        public void Simulate(float t, bool withChildren, bool restart) => Simulate(t, withChildren, restart, true);

        /// <summary>Advances the system by t seconds (restart first clears and rewinds), leaving it paused as Unity does.</summary>
        public void Simulate(float t, bool withChildren, bool restart, bool fixedTimeStep)
        {
            foreach (var ps in Family(withChildren))
            {
                ps.Advance();
                if (restart)
                {
                    ps.Particles.Clear();
                    ps.m_PlayStart = ps.m_SimTime;
                    ps.m_Emitting = true;
                }
                ps.m_Playing = true;
                ps.Step(Math.Max(0f, t));
                ps.m_Paused = true;
            }
        }

        public void TriggerSubEmitter(int subEmitterIndex) { }

        // ---- emission ----

        public void Emit(int count)
        {
            if (count <= 0) return;
            var p = new EmitParams();
            for (int i = 0; i < count; i++) EmitOne(p);
        }

        public void Emit(EmitParams emitParams, int count)
        {
            for (int i = 0; i < count; i++) EmitOne(emitParams);
        }

        [Obsolete("Emit with specific parameters is deprecated. Pass a ParticleSystem.EmitParams parameter instead.")]
        public void Emit(Vector3 position, Vector3 velocity, float size, float lifetime, Color32 color)
        {
            var p = new EmitParams { position = position, velocity = velocity, startSize = size, startLifetime = lifetime, startColor = color };
            EmitOne(p);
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

        /// <summary>The live particles, positions advanced ballistically with gravity since their birth.</summary>
        public int GetParticles(Particle[] particles) => GetParticles(particles, particles != null ? particles.Length : 0, 0);
        public int GetParticles(Particle[] particles, int size) => GetParticles(particles, size, 0);

        public int GetParticles(Particle[] particles, int size, int offset)
        {
            if (particles == null) throw new ArgumentNullException(nameof(particles));
            Advance();
            var list = Particles;
            int n = 0;
            Vector3 g = Physics.gravity * m_Main.gravityModifier.Evaluate(0f, 0.5f);
            for (int i = offset; i < list.Count && n < size && n < particles.Length; i++, n++)
            {
                var l = list[i];
                float age = (float)(m_SimTime - l.born);
                particles[n] = new Particle
                {
                    position = l.position + l.velocity * age + g * (0.5f * age * age),
                    velocity = l.velocity + g * age,
                    remainingLifetime = l.lifetime - age,
                    startLifetime = l.lifetime,
                    startSize = l.size.x,
                    startSize3D = l.size,
                    startColor = l.color,
                    rotation = l.rotation.z * Mathf.Rad2Deg,
                    rotation3D = l.rotation * Mathf.Rad2Deg,
                    angularVelocity = l.angularVelocity.z * Mathf.Rad2Deg,
                    randomSeed = l.seed
                };
            }
            return n;
        }

        public void SetParticles(Particle[] particles) => SetParticles(particles, particles != null ? particles.Length : 0, 0);
        public void SetParticles(Particle[] particles, int size) => SetParticles(particles, size, 0);

        public void SetParticles(Particle[] particles, int size, int offset)
        {
            if (particles == null) throw new ArgumentNullException(nameof(particles));
            Advance();
            var list = Particles;
            list.RemoveRange(Math.Min(offset, list.Count), list.Count - Math.Min(offset, list.Count));
            for (int i = 0; i < size && i < particles.Length; i++)
            {
                var p = particles[i];
                if (p.remainingLifetime <= 0f) continue;
                list.Add(new Live
                {
                    position = p.position,
                    velocity = p.velocity,
                    lifetime = p.startLifetime,
                    born = m_SimTime - (p.startLifetime - p.remainingLifetime),
                    size = p.startSize3D != Vector3.zero ? p.startSize3D : new Vector3(p.startSize, p.startSize, p.startSize),
                    color = p.startColor,
                    rotation = p.rotation3D * Mathf.Deg2Rad,
                    seed = p.randomSeed
                });
            }
        }

        // ---- modules ----

        public struct MainModule
        {
            internal ParticleSystem m_ParticleSystem;
            internal MainModule(ParticleSystem ps) { m_ParticleSystem = ps; }
            MainData D => m_ParticleSystem.m_Main;

            public float duration { get => D.duration; set => D.duration = Mathf.Max(0.05f, value); }
            public bool loop { get => D.loop; set => D.loop = value; }
            public bool prewarm { get => D.prewarm; set => D.prewarm = value; }
            public MinMaxCurve startDelay { get => D.startDelay; set => D.startDelay = value; }
            public float startDelayMultiplier { get => D.startDelay.constant; set { var c = D.startDelay; c.constant = value; D.startDelay = c; } }
            public MinMaxCurve startLifetime { get => D.startLifetime; set => D.startLifetime = value; }
            public float startLifetimeMultiplier { get => D.startLifetime.constant; set { var c = D.startLifetime; c.constant = value; D.startLifetime = c; } }
            public MinMaxCurve startSpeed { get => D.startSpeed; set => D.startSpeed = value; }
            public float startSpeedMultiplier { get => D.startSpeed.constant; set { var c = D.startSpeed; c.constant = value; D.startSpeed = c; } }
            public bool startSize3D { get => D.startSize3D; set => D.startSize3D = value; }
            public MinMaxCurve startSize { get => D.startSizeX; set => D.startSizeX = value; }
            public float startSizeMultiplier { get => D.startSizeX.constant; set { var c = D.startSizeX; c.constant = value; D.startSizeX = c; } }
            public MinMaxCurve startSizeX { get => D.startSizeX; set => D.startSizeX = value; }
            public MinMaxCurve startSizeY { get => D.startSizeY; set => D.startSizeY = value; }
            public MinMaxCurve startSizeZ { get => D.startSizeZ; set => D.startSizeZ = value; }
            public bool startRotation3D { get => D.startRotation3D; set => D.startRotation3D = value; }
            public MinMaxCurve startRotation { get => D.startRotationZ; set => D.startRotationZ = value; }
            public float startRotationMultiplier { get => D.startRotationZ.constant; set { var c = D.startRotationZ; c.constant = value; D.startRotationZ = c; } }
            public MinMaxCurve startRotationX { get => D.startRotationX; set => D.startRotationX = value; }
            public MinMaxCurve startRotationY { get => D.startRotationY; set => D.startRotationY = value; }
            public MinMaxCurve startRotationZ { get => D.startRotationZ; set => D.startRotationZ = value; }
            public float flipRotation { get => D.flipRotation; set => D.flipRotation = value; }
            public MinMaxGradient startColor { get => D.startColor; set => D.startColor = value; }
            public MinMaxCurve gravityModifier { get => D.gravityModifier; set => D.gravityModifier = value; }
            public float gravityModifierMultiplier { get => D.gravityModifier.constant; set { var c = D.gravityModifier; c.constant = value; D.gravityModifier = c; } }
            public ParticleSystemSimulationSpace simulationSpace { get => D.simulationSpace; set => D.simulationSpace = value; }
            public Transform customSimulationSpace { get => D.customSimulationSpace; set => D.customSimulationSpace = value; }
            public float simulationSpeed { get => D.simulationSpeed; set => D.simulationSpeed = value; }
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
            public ParticleSystemScalingMode scalingMode { get => D.scalingMode; set => D.scalingMode = value; }
            public bool playOnAwake { get => D.playOnAwake; set => D.playOnAwake = value; }
            public int maxParticles { get => D.maxParticles; set => D.maxParticles = Math.Max(0, value); }
            public ParticleSystemEmitterVelocityMode emitterVelocityMode { get => D.emitterVelocityMode; set => D.emitterVelocityMode = value; }
            public ParticleSystemStopAction stopAction { get => D.stopAction; set => D.stopAction = value; }
            public ParticleSystemRingBufferMode ringBufferMode { get => D.ringBufferMode; set => D.ringBufferMode = value; }
            public ParticleSystemCullingMode cullingMode { get => D.cullingMode; set => D.cullingMode = value; }
        }

        public struct EmissionModule
        {
            internal ParticleSystem m_ParticleSystem;
            internal EmissionModule(ParticleSystem ps) { m_ParticleSystem = ps; }
            EmissionData D => m_ParticleSystem.m_Emission;

            public bool enabled { get => D.enabled; set => D.enabled = value; }
            public MinMaxCurve rateOverTime { get => D.rateOverTime; set => D.rateOverTime = value; }
            public float rateOverTimeMultiplier { get => D.rateOverTime.constant; set { var c = D.rateOverTime; c.constant = value; D.rateOverTime = c; } }
            public MinMaxCurve rateOverDistance { get => D.rateOverDistance; set => D.rateOverDistance = value; }
            public float rateOverDistanceMultiplier { get => D.rateOverDistance.constant; set { var c = D.rateOverDistance; c.constant = value; D.rateOverDistance = c; } }
            public int burstCount { get => D.bursts.Count; set { while (D.bursts.Count > value) D.bursts.RemoveAt(D.bursts.Count - 1); while (D.bursts.Count < value) D.bursts.Add(new Burst(0f, 30f)); } }

            public void SetBursts(Burst[] bursts) => SetBursts(bursts, bursts != null ? bursts.Length : 0);

            public void SetBursts(Burst[] bursts, int size)
            {
                D.bursts.Clear();
                if (bursts == null) return;
                for (int i = 0; i < size && i < bursts.Length; i++) D.bursts.Add(bursts[i]);
            }

            public int GetBursts(Burst[] bursts)
            {
                int n = Math.Min(bursts.Length, D.bursts.Count);
                for (int i = 0; i < n; i++) bursts[i] = D.bursts[i];
                return n;
            }

            public void SetBurst(int index, Burst burst) => D.bursts[index] = burst;
            public Burst GetBurst(int index) => D.bursts[index];
        }

        public struct ShapeModule
        {
            internal ParticleSystem m_ParticleSystem;
            internal ShapeModule(ParticleSystem ps) { m_ParticleSystem = ps; }
            ShapeData D => m_ParticleSystem.m_Shape;

            public bool enabled { get => D.enabled; set => D.enabled = value; }
            public ParticleSystemShapeType shapeType { get => D.shapeType; set => D.shapeType = value; }
            public float radius { get => D.radius; set => D.radius = value; }
            public float radiusThickness { get => D.radiusThickness; set => D.radiusThickness = value; }
            public float angle { get => D.angle; set => D.angle = value; }
            public float arc { get => D.arc; set => D.arc = value; }
            public float length { get => D.length; set => D.length = value; }
            public Vector3 position { get => D.position; set => D.position = value; }
            public Vector3 rotation { get => D.rotation; set => D.rotation = value; }
            public Vector3 scale { get => D.scale; set => D.scale = value; }
            public float randomDirectionAmount { get => D.randomDirectionAmount; set => D.randomDirectionAmount = value; }
            public float sphericalDirectionAmount { get => D.sphericalDirectionAmount; set => D.sphericalDirectionAmount = value; }
            public float randomPositionAmount { get => D.randomPositionAmount; set => D.randomPositionAmount = value; }
            public bool alignToDirection { get => D.alignToDirection; set => D.alignToDirection = value; }
            public Mesh mesh { get => D.mesh; set => D.mesh = value; }
            public MeshRenderer meshRenderer { get => D.meshRenderer; set => D.meshRenderer = value; }
            public SkinnedMeshRenderer skinnedMeshRenderer { get => D.skinnedMeshRenderer; set => D.skinnedMeshRenderer = value; }
        }

        public struct VelocityOverLifetimeModule
        {
            internal ParticleSystem m_ParticleSystem;
            internal VelocityOverLifetimeModule(ParticleSystem ps) { m_ParticleSystem = ps; }
            AxesData D => m_ParticleSystem.m_Velocity;

            public bool enabled { get => D.enabled; set => D.enabled = value; }
            public MinMaxCurve x { get => D.x; set => D.x = value; }
            public MinMaxCurve y { get => D.y; set => D.y = value; }
            public MinMaxCurve z { get => D.z; set => D.z = value; }
            public ParticleSystemSimulationSpace space { get => D.space; set => D.space = value; }
        }

        public struct ColorOverLifetimeModule
        {
            internal ParticleSystem m_ParticleSystem;
            internal ColorOverLifetimeModule(ParticleSystem ps) { m_ParticleSystem = ps; }
            ColorData D => m_ParticleSystem.m_ColorOverLifetime;

            public bool enabled { get => D.enabled; set => D.enabled = value; }
            public MinMaxGradient color { get => D.color; set => D.color = value; }
        }

        public struct SizeOverLifetimeModule
        {
            internal ParticleSystem m_ParticleSystem;
            internal SizeOverLifetimeModule(ParticleSystem ps) { m_ParticleSystem = ps; }
            AxesData D => m_ParticleSystem.m_SizeOverLifetime;

            public bool enabled { get => D.enabled; set => D.enabled = value; }
            public bool separateAxes { get => D.separateAxes; set => D.separateAxes = value; }
            public MinMaxCurve size { get => D.x; set => D.x = value; }
            public float sizeMultiplier { get => D.x.curveMultiplier; set { var c = D.x; c.curveMultiplier = value; D.x = c; } }
            public MinMaxCurve x { get => D.x; set => D.x = value; }
            public MinMaxCurve y { get => D.y; set => D.y = value; }
            public MinMaxCurve z { get => D.z; set => D.z = value; }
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
            public float zMultiplier { get => D.z.constant; set { var c = D.z; c.constant = value; D.z = c; } }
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
            public float minKillSpeed { get => D.minKillSpeed; set => D.minKillSpeed = value; }
            public float maxKillSpeed { get => D.maxKillSpeed; set => D.maxKillSpeed = value; }
            public LayerMask collidesWith { get => D.collidesWith; set => D.collidesWith = value; }
            public bool enableDynamicColliders { get => D.enableDynamicColliders; set => D.enableDynamicColliders = value; }
            public int maxCollisionShapes { get => D.maxCollisionShapes; set => D.maxCollisionShapes = value; }
            public ParticleSystemCollisionQuality quality { get => D.quality; set => D.quality = value; }
            public float voxelSize { get => D.voxelSize; set => D.voxelSize = value; }
            public float radiusScale { get => D.radiusScale; set => D.radiusScale = value; }
            public bool sendCollisionMessages { get => D.sendCollisionMessages; set => D.sendCollisionMessages = value; }
        }

        public struct LimitVelocityOverLifetimeModule
        {
            internal ParticleSystem m_ParticleSystem;
            internal LimitVelocityOverLifetimeModule(ParticleSystem ps) { m_ParticleSystem = ps; }
            LimitVelocityData D => m_ParticleSystem.m_LimitVelocity;

            public bool enabled { get => D.enabled; set => D.enabled = value; }
            public bool separateAxes { get => D.separateAxes; set => D.separateAxes = value; }
            public MinMaxCurve limit { get => D.limit; set => D.limit = value; }
            public MinMaxCurve limitX { get => D.limitX; set => D.limitX = value; }
            public MinMaxCurve limitY { get => D.limitY; set => D.limitY = value; }
            public MinMaxCurve limitZ { get => D.limitZ; set => D.limitZ = value; }
            public float dampen { get => D.dampen; set => D.dampen = value; }
            public MinMaxCurve drag { get => D.drag; set => D.drag = value; }
            public bool multiplyDragByParticleSize { get => D.multiplyDragByParticleSize; set => D.multiplyDragByParticleSize = value; }
            public bool multiplyDragByParticleVelocity { get => D.multiplyDragByParticleVelocity; set => D.multiplyDragByParticleVelocity = value; }
            public ParticleSystemSimulationSpace space { get => D.space; set => D.space = value; }
        }
    }

    /// <summary>AddComponent&lt;ParticleSystem&gt;() brings one of these along, as in Unity.</summary>
    public sealed class ParticleSystemRenderer : Renderer
    {
        [SerializeField] private ParticleSystemRenderMode m_RenderMode = ParticleSystemRenderMode.Billboard;
        [SerializeField] private Mesh m_Mesh;
        [SerializeField] private ParticleSystemRenderSpace m_Alignment = ParticleSystemRenderSpace.View;
        [SerializeField] private ParticleSystemSortMode m_SortMode = ParticleSystemSortMode.None;
        [SerializeField] private Material m_TrailMaterial;

        public ParticleSystemRenderMode renderMode { get => m_RenderMode; set => m_RenderMode = value; }
        public Mesh mesh { get => m_Mesh; set => m_Mesh = value; }
        public int meshCount => m_Mesh != null ? 1 : 0;
        public ParticleSystemRenderSpace alignment { get => m_Alignment; set => m_Alignment = value; }
        public ParticleSystemSortMode sortMode { get => m_SortMode; set => m_SortMode = value; }
        public Material trailMaterial { get => m_TrailMaterial; set => m_TrailMaterial = value; }
        public float sortingFudge { get; set; }
        public float minParticleSize { get; set; }
        public float maxParticleSize { get; set; } = 0.5f;
        public float lengthScale { get; set; } = 2f;
        public float velocityScale { get; set; }
        public float cameraVelocityScale { get; set; }
        public float normalDirection { get; set; } = 1f;
        public Vector3 pivot { get; set; }
        public Vector3 flip { get; set; }
        public bool enableGPUInstancing { get; set; } = true;
        public bool allowRoll { get; set; } = true;

        public void SetMeshes(Mesh[] meshes) => m_Mesh = meshes != null && meshes.Length > 0 ? meshes[0] : null;
        public void SetMeshes(Mesh[] meshes, int size) => SetMeshes(meshes);

        public int GetMeshes(Mesh[] meshes)
        {
            if (meshes == null || meshes.Length == 0 || m_Mesh == null) return 0;
            meshes[0] = m_Mesh;
            return 1;
        }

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
