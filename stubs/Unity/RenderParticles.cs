// Stand-in of the Unity engine (plain, no renderer): ParticleSystem with the modules, MinMaxCurve / MinMaxGradient and
// EmitParams the game sets, ParticleSystemRenderer and the enums.
//
// No particles are simulated and nothing reads the settings back: a module is a plain struct whose fields take the
// game's writes and keep nothing, and Play / Stop / Clear / Emit do nothing.
namespace UnityEngine
{
    public enum ParticleSystemSimulationSpace { World = 1 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0 }
    public enum ParticleSystemCollisionType { World = 1 }
    public enum ParticleSystemCollisionMode { Collision3D = 0 }
    public enum ParticleSystemCollisionQuality { Medium = 1 }
    public enum ParticleSystemRenderMode { Billboard = 0, Mesh = 4 }
    public enum ParticleSystemRenderSpace { View = 0, World = 1 }
    public enum ParticleSystemSortMode { YoungestInFront = 3 }

    public sealed class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            /// <summary>
            /// Each constructor ignores its arguments, so a curve keeps no constant, range or
            /// curve, unlike Unity's MinMaxCurve, which keeps them and gives them back through its
            /// properties.
            /// </summary>
            public MinMaxCurve(float constant) { }
            public MinMaxCurve(float multiplier, AnimationCurve curve) { }
            public MinMaxCurve(float min, float max) { }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            /// <summary>
            /// Both colours are dropped here, unlike Unity's MinMaxGradient, which keeps them as
            /// colorMin and colorMax.
            /// </summary>
            public MinMaxGradient(Color min, Color max) { }
        }

        public struct EmitParams
        {
            public Vector3 position, velocity, rotation3D;
            public float startLifetime, startSize, rotation;
            public Color32 startColor;
        }

        public MainModule main => default;
        public EmissionModule emission => default;
        public ShapeModule shape => default;
        public SizeOverLifetimeModule sizeOverLifetime => default;
        public RotationOverLifetimeModule rotationOverLifetime => default;
        public CollisionModule collision => default;
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime => default;

        public void Play() { }
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) { }
        public void Clear(bool withChildren) { }
        public void Emit(EmitParams emitParams, int count) { }

        internal override void OnInternalCreate()
        {
            if (gameObject != null && gameObject.GetComponent<ParticleSystemRenderer>() == null)
                gameObject.AddComponent<ParticleSystemRenderer>();
        }

        public struct MainModule
        {
            public bool loop, startRotation3D, useUnscaledTime, playOnAwake;
            public int maxParticles;
            public MinMaxCurve startRotation, gravityModifier;
            public MinMaxGradient startColor;
            public ParticleSystemSimulationSpace simulationSpace;
        }

        public struct EmissionModule
        {
            public bool enabled;
        }

        public struct ShapeModule
        {
            public bool enabled;
        }

        public struct SizeOverLifetimeModule
        {
            public bool enabled;
            public MinMaxCurve size;
        }

        public struct RotationOverLifetimeModule
        {
            public bool enabled, separateAxes;
            public MinMaxCurve x, y, z;
        }

        public struct CollisionModule
        {
            public bool enabled;
            public ParticleSystemCollisionType type;
            public ParticleSystemCollisionMode mode;
            public MinMaxCurve dampen, bounce, lifetimeLoss;
            public LayerMask collidesWith;
            public ParticleSystemCollisionQuality quality;
        }

        public struct LimitVelocityOverLifetimeModule
        {
            public bool enabled, separateAxes, multiplyDragByParticleSize, multiplyDragByParticleVelocity;
            public float dampen;
            public MinMaxCurve drag;
        }
    }

    /// <summary>AddComponent&lt;ParticleSystem&gt;() brings one of these along, as in Unity.</summary>
    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public Mesh mesh { get; set; }
        public ParticleSystemRenderSpace alignment { get; set; }
        public ParticleSystemSortMode sortMode { get; set; }
    }
}
