// Stand-in of the Unity engine (plain, no renderer): Renderer and its kinds (MeshRenderer, SkinnedMeshRenderer,
// SpriteRenderer, LineRenderer, TrailRenderer), MeshFilter, TextMesh, Light, Animator, Gizmos.
// Renderers keep what is set; bounds come from the mesh (or sprite / line points) and the transform;
// Renderer.material / materials and MeshFilter.mesh make a per-renderer copy on first access, as Unity does.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        [SerializeField] private bool m_Enabled = true;
        [SerializeField] private Material[] m_Materials = new Material[0];
        [SerializeField] private ShadowCastingMode m_CastShadows = ShadowCastingMode.On;
        [SerializeField] private bool m_ReceiveShadows = true;
        [SerializeField] private LightProbeUsage m_LightProbeUsage = LightProbeUsage.BlendProbes;
        [SerializeField] private ReflectionProbeUsage m_ReflectionProbeUsage = ReflectionProbeUsage.BlendProbes;

        // Runtime-only state: the property block and which material copies belong to this renderer.
        [NonSerialized] private MaterialPropertyBlock m_PropertyBlock;
        [NonSerialized] private HashSet<Material> m_OwnedMaterials;

        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                UpdateEnabledState();
            }
        }

        internal override bool IsSelfEnabled => m_Enabled;

        public ShadowCastingMode shadowCastingMode { get => m_CastShadows; set => m_CastShadows = value; }
        public bool receiveShadows { get => m_ReceiveShadows; set => m_ReceiveShadows = value; }
        public LightProbeUsage lightProbeUsage { get => m_LightProbeUsage; set => m_LightProbeUsage = value; }
        public ReflectionProbeUsage reflectionProbeUsage { get => m_ReflectionProbeUsage; set => m_ReflectionProbeUsage = value; }

        public Material sharedMaterial
        {
            get => m_Materials.Length > 0 ? m_Materials[0] : null;
            set
            {
                if (m_Materials.Length == 0) m_Materials = new Material[1];
                else m_Materials = (Material[])m_Materials.Clone();
                m_Materials[0] = value;
            }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])m_Materials.Clone();
            set => m_Materials = value != null ? (Material[])value.Clone() : new Material[0];
        }

        Material Instanced(int index)
        {
            var shared = m_Materials[index];
            if (shared == null) return null;
            if (m_OwnedMaterials != null && m_OwnedMaterials.Contains(shared)) return shared;
            var copy = new Material(shared) { name = shared.name + " (Instance)" };
            if (m_OwnedMaterials == null) m_OwnedMaterials = new HashSet<Material>();
            m_OwnedMaterials.Add(copy);
            m_Materials = (Material[])m_Materials.Clone();
            m_Materials[index] = copy;
            return copy;
        }

        /// <summary>The renderer's own copy of its first material, made on first access (Unity's instancing).</summary>
        public Material material
        {
            get => m_Materials.Length > 0 ? Instanced(0) : null;
            set
            {
                sharedMaterial = value;
                if (value != null)
                {
                    if (m_OwnedMaterials == null) m_OwnedMaterials = new HashSet<Material>();
                    m_OwnedMaterials.Add(value);
                }
            }
        }

        public Material[] materials
        {
            get
            {
                for (int i = 0; i < m_Materials.Length; i++) Instanced(i);
                return (Material[])m_Materials.Clone();
            }
            set
            {
                sharedMaterials = value;
                if (value == null) return;
                if (m_OwnedMaterials == null) m_OwnedMaterials = new HashSet<Material>();
                foreach (var m in value) if (m != null) m_OwnedMaterials.Add(m);
            }
        }

        public bool HasPropertyBlock() => m_PropertyBlock != null && !m_PropertyBlock.isEmpty;

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null)
            {
                m_PropertyBlock = null;
                return;
            }
            if (m_PropertyBlock == null) m_PropertyBlock = new MaterialPropertyBlock();
            m_PropertyBlock.CopyFrom(properties);
        }

        public void GetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null) throw new ArgumentNullException(nameof(properties));
            properties.CopyFrom(m_PropertyBlock);
        }

        /// <summary>The bounds in local space (the mesh's own, or a point).</summary>
        internal virtual Bounds LocalBoundsInternal()
        {
            var mf = GetComponent<MeshFilter>();
            if (mf != null && mf.sharedMesh != null) return mf.sharedMesh.bounds;
            return new Bounds(Vector3.zero, Vector3.zero);
        }

        public Bounds localBounds
        {
            get => m_LocalBoundsOverride ?? LocalBoundsInternal();
            set => m_LocalBoundsOverride = value;
        }

        [NonSerialized] private Bounds? m_LocalBoundsOverride;

        /// <summary>World-space axis-aligned bounds.</summary>
        public virtual Bounds bounds
        {
            get => m_WorldBoundsOverride ?? TransformBounds(localBounds, transform.localToWorldMatrix);
            set => m_WorldBoundsOverride = value;
        }

        [NonSerialized] internal Bounds? m_WorldBoundsOverride;

        internal static Bounds TransformBounds(Bounds local, Matrix4x4 m)
        {
            Vector3 c = m.MultiplyPoint3x4(local.center);
            Vector3 e = local.extents;
            // Extents of the transformed box: sum of absolute column contributions.
            Vector3 ax = m.MultiplyVector(new Vector3(e.x, 0f, 0f));
            Vector3 ay = m.MultiplyVector(new Vector3(0f, e.y, 0f));
            Vector3 az = m.MultiplyVector(new Vector3(0f, 0f, e.z));
            var ext = new Vector3(
                Mathf.Abs(ax.x) + Mathf.Abs(ay.x) + Mathf.Abs(az.x),
                Mathf.Abs(ax.y) + Mathf.Abs(ay.y) + Mathf.Abs(az.y),
                Mathf.Abs(ax.z) + Mathf.Abs(ay.z) + Mathf.Abs(az.z));
            return new Bounds(c, ext * 2f);
        }

        internal static Bounds PointsBounds(IList<Vector3> points, int count)
        {
            if (count <= 0) return new Bounds(Vector3.zero, Vector3.zero);
            Vector3 min = points[0], max = points[0];
            for (int i = 1; i < count; i++)
            {
                min = Vector3.Min(min, points[i]);
                max = Vector3.Max(max, points[i]);
            }
            return new Bounds((min + max) * 0.5f, max - min);
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    [DisallowMultipleComponent]
    public sealed class MeshFilter : Component
    {
        [SerializeField] private Mesh m_Mesh;

        public Mesh sharedMesh
        {
            get => m_Mesh;
            set => m_Mesh = value;
        }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        [SerializeField] private Mesh m_Mesh;
        [SerializeField] private Transform[] m_Bones = new Transform[0];
        [SerializeField] private Transform m_RootBone;

        public Mesh sharedMesh { get => m_Mesh; set => m_Mesh = value; }

        public Transform[] bones
        {
            get => (Transform[])m_Bones.Clone();
            set => m_Bones = value != null ? (Transform[])value.Clone() : new Transform[0];
        }

        internal override Bounds LocalBoundsInternal() => m_Mesh != null ? m_Mesh.bounds : new Bounds(Vector3.zero, Vector3.zero);

        public override Bounds bounds
        {
            get
            {
                if (m_WorldBoundsOverride.HasValue) return m_WorldBoundsOverride.Value;
                var t = m_RootBone != null ? m_RootBone : transform;
                return TransformBounds(localBounds, t.localToWorldMatrix);
            }
            set => base.bounds = value;
        }

        /// <summary>
        /// Skins the shared mesh with the current bone poses (linear blend of up to four weights) into the renderer's
        /// space: with useScale the result is relative to the full transform (TransformPoint gives world positions),
        /// without it the renderer's scale is left in the vertices.
        /// </summary>
        public void BakeMesh(Mesh mesh, bool useScale)
        {
            if (mesh == null) throw new ArgumentNullException(nameof(mesh));
            if (m_Mesh == null)
            {
                mesh.Clear();
                return;
            }
            mesh.CopyFrom(m_Mesh);
            var t = transform;
            Matrix4x4 toLocal = useScale
                ? t.worldToLocalMatrix
                : Matrix4x4.TRS(t.position, t.rotation, Vector3.one).inverse;
            var src = m_Mesh.RawVertices;
            var srcN = m_Mesh.RawNormals;
            var weights = m_Mesh.RawBoneWeights;
            var bind = m_Mesh.RawBindposes;
            bool skinned = m_Bones.Length > 0 && bind.Length == m_Bones.Length && weights.Length == src.Length;
            var verts = new Vector3[src.Length];
            var norms = srcN.Length == src.Length ? new Vector3[src.Length] : null;
            if (skinned)
            {
                var skin = new Matrix4x4[m_Bones.Length];
                for (int b = 0; b < skin.Length; b++)
                    skin[b] = m_Bones[b] != null ? toLocal * m_Bones[b].localToWorldMatrix * bind[b] : Matrix4x4.zero;
                for (int i = 0; i < src.Length; i++)
                {
                    var w = weights[i];
                    Vector3 p = Vector3.zero, n = Vector3.zero;
                    Accumulate(skin, w.boneIndex0, w.weight0, src[i], norms != null ? srcN[i] : Vector3.zero, ref p, ref n);
                    Accumulate(skin, w.boneIndex1, w.weight1, src[i], norms != null ? srcN[i] : Vector3.zero, ref p, ref n);
                    Accumulate(skin, w.boneIndex2, w.weight2, src[i], norms != null ? srcN[i] : Vector3.zero, ref p, ref n);
                    Accumulate(skin, w.boneIndex3, w.weight3, src[i], norms != null ? srcN[i] : Vector3.zero, ref p, ref n);
                    verts[i] = p;
                    if (norms != null) norms[i] = n.sqrMagnitude > 1e-12f ? n.normalized : srcN[i];
                }
            }
            else
            {
                // No skeleton: the mesh is rigidly attached to the renderer's transform.
                Matrix4x4 m = toLocal * t.localToWorldMatrix;
                for (int i = 0; i < src.Length; i++)
                {
                    verts[i] = m.MultiplyPoint3x4(src[i]);
                    if (norms != null)
                    {
                        var n = m.MultiplyVector(srcN[i]);
                        norms[i] = n.sqrMagnitude > 1e-12f ? n.normalized : srcN[i];
                    }
                }
            }
            mesh.SetRawVertices(verts, norms);
            mesh.RecalculateBounds();
        }

        static void Accumulate(Matrix4x4[] skin, int bone, float weight, Vector3 v, Vector3 n, ref Vector3 p, ref Vector3 nAcc)
        {
            if (weight <= 0f || bone < 0 || bone >= skin.Length) return;
            p += skin[bone].MultiplyPoint3x4(v) * weight;
            nAcc += skin[bone].MultiplyVector(n) * weight;
        }
    }

    public enum SpriteDrawMode
    {
        Simple = 0,
        Sliced = 1,
        Tiled = 2
    }

    public sealed class SpriteRenderer : Renderer
    {
        [SerializeField] private Sprite m_Sprite;
        [SerializeField] private Color m_Color = Color.white;
        [SerializeField] private SpriteDrawMode m_DrawMode;
        [SerializeField] private Vector2 m_Size = Vector2.one;

        internal override void OnInternalCreate()
        {
            if (sharedMaterial == null) sharedMaterial = DefaultSpriteMaterial;
        }

        static Material s_Default;

        static Material DefaultSpriteMaterial
        {
            get
            {
                if (s_Default == null) s_Default = new Material(Shader.Find("Sprites/Default")) { name = "Sprites-Default" };
                return s_Default;
            }
        }

        public Sprite sprite { get => m_Sprite; set => m_Sprite = value; }
        public Color color { get => m_Color; set => m_Color = value; }

        internal override Bounds LocalBoundsInternal()
        {
            if (m_Sprite == null) return new Bounds(Vector3.zero, Vector3.zero);
            if (m_DrawMode != SpriteDrawMode.Simple) return new Bounds(Vector3.zero, new Vector3(m_Size.x, m_Size.y, 0f));
            return m_Sprite.bounds;
        }
    }

    /// <summary>Shared width / colour settings of LineRenderer and TrailRenderer.</summary>
    public abstract class LineLikeRenderer : Renderer
    {
        [SerializeField] private AnimationCurve m_WidthCurve = new AnimationCurve(new Keyframe(0f, 1f));
        [SerializeField] private float m_WidthMultiplier = 1f;
        [SerializeField] private Gradient m_ColorGradient;
        [SerializeField] private int m_NumCapVertices;
        [SerializeField] protected List<Vector3> m_Positions = new List<Vector3>();

        Gradient Grad
        {
            get
            {
                if (m_ColorGradient == null)
                {
                    m_ColorGradient = new Gradient();
                    m_ColorGradient.SetKeys(
                        new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                        new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) });
                }
                return m_ColorGradient;
            }
        }

        public float widthMultiplier
        {
            get => m_WidthMultiplier;
            set => m_WidthMultiplier = value;
        }

        /// <summary>Unity folds the width multiplier into the curve keys when start / end widths are set.</summary>
        public float startWidth
        {
            get => m_WidthCurve.Evaluate(0f) * m_WidthMultiplier;
            set => SetWidthEnds(value, endWidth);
        }

        public float endWidth
        {
            get => m_WidthCurve.Evaluate(1f) * m_WidthMultiplier;
            set => SetWidthEnds(startWidth, value);
        }

        void SetWidthEnds(float start, float end)
        {
            float m = Mathf.Abs(m_WidthMultiplier) > 1e-6f ? m_WidthMultiplier : 1f;
            if (Mathf.Abs(m_WidthMultiplier) <= 1e-6f) m_WidthMultiplier = 1f;
            m_WidthCurve = Mathf.Approximately(start, end)
                ? new AnimationCurve(new Keyframe(0f, start / m))
                : new AnimationCurve(new Keyframe(0f, start / m), new Keyframe(1f, end / m));
        }

        public Color startColor
        {
            get => Grad.Evaluate(0f);
            set => SetColorEnds(value, endColor);
        }

        public Color endColor
        {
            get => Grad.Evaluate(1f);
            set => SetColorEnds(startColor, value);
        }

        void SetColorEnds(Color start, Color end)
        {
            var g = new Gradient();
            g.SetKeys(
                new[] { new GradientColorKey(start, 0f), new GradientColorKey(end, 1f) },
                new[] { new GradientAlphaKey(start.a, 0f), new GradientAlphaKey(end.a, 1f) });
            m_ColorGradient = g;
        }

        public int numCapVertices { get => m_NumCapVertices; set => m_NumCapVertices = Math.Max(0, value); }

        public void SetPosition(int index, Vector3 position)
        {
            if (index < 0 || index >= m_Positions.Count)
            {
                Debug.LogError("Index out of bounds");
                return;
            }
            m_Positions[index] = position;
        }

        protected virtual bool PositionsInWorldSpace => true;

        internal override Bounds LocalBoundsInternal()
        {
            if (m_Positions.Count == 0) return new Bounds(Vector3.zero, Vector3.zero);
            if (!PositionsInWorldSpace) return PointsBounds(m_Positions, m_Positions.Count);
            var local = new List<Vector3>(m_Positions.Count);
            foreach (var p in m_Positions) local.Add(transform.InverseTransformPoint(p));
            return PointsBounds(local, local.Count);
        }

        public override Bounds bounds
        {
            get
            {
                if (m_WorldBoundsOverride.HasValue) return m_WorldBoundsOverride.Value;
                if (m_Positions.Count == 0) return new Bounds(transform.position, Vector3.zero);
                float pad = Mathf.Max(startWidth, endWidth) * 0.5f;
                Bounds b;
                if (PositionsInWorldSpace) b = PointsBounds(m_Positions, m_Positions.Count);
                else b = TransformBounds(PointsBounds(m_Positions, m_Positions.Count), transform.localToWorldMatrix);
                b.Expand(pad * 2f);
                return b;
            }
            set => base.bounds = value;
        }
    }

    public sealed class LineRenderer : LineLikeRenderer
    {
        [SerializeField] private bool m_UseWorldSpace = true;

        [SerializeField] private bool m_Initialized;

        internal override void OnInternalCreate()
        {
            // A new LineRenderer has two points, (0,0,0) and (0,0,1), as in Unity (a copy keeps its own).
            if (m_Initialized) return;
            m_Initialized = true;
            if (m_Positions.Count == 0)
            {
                m_Positions.Add(Vector3.zero);
                m_Positions.Add(new Vector3(0f, 0f, 1f));
            }
        }

        public bool useWorldSpace { get => m_UseWorldSpace; set => m_UseWorldSpace = value; }

        protected override bool PositionsInWorldSpace => m_UseWorldSpace;

        public int positionCount
        {
            get => m_Positions.Count;
            set
            {
                if (value < 0) value = 0;
                while (m_Positions.Count > value) m_Positions.RemoveAt(m_Positions.Count - 1);
                while (m_Positions.Count < value) m_Positions.Add(Vector3.zero);
            }
        }
    }

    /// <summary>Keeps its settings; no frame-by-frame recording of movement, as there is no renderer update loop in the stand-in.</summary>
    public sealed class TrailRenderer : LineLikeRenderer
    {
        [SerializeField] private float m_Time = 5f;
        [SerializeField] private float m_MinVertexDistance = 0.1f;

        public float time { get => m_Time; set => m_Time = value; }
        public float minVertexDistance { get => m_MinVertexDistance; set => m_MinVertexDistance = value; }
    }

    [RequireComponent(typeof(MeshRenderer))]
    public sealed class TextMesh : Component
    {
        [SerializeField] private string m_Text = "Hello World";
        [SerializeField] private Font m_Font;
        [SerializeField] private int m_FontSize;
        [SerializeField] private FontStyle m_FontStyle = FontStyle.Normal;
        [SerializeField] private TextAlignment m_Alignment = TextAlignment.Left;
        [SerializeField] private TextAnchor m_Anchor = TextAnchor.UpperLeft;
        [SerializeField] private float m_CharacterSize = 1f;
        [SerializeField] private bool m_RichText = true;
        [SerializeField] private Color m_Color = Color.white;

        public string text { get => m_Text; set => m_Text = value; }
        public Font font { get => m_Font; set => m_Font = value; }
        public int fontSize { get => m_FontSize; set => m_FontSize = value; }
        public FontStyle fontStyle { get => m_FontStyle; set => m_FontStyle = value; }
        public TextAlignment alignment { get => m_Alignment; set => m_Alignment = value; }
        public TextAnchor anchor { get => m_Anchor; set => m_Anchor = value; }
        public float characterSize { get => m_CharacterSize; set => m_CharacterSize = value; }
        public bool richText { get => m_RichText; set => m_RichText = value; }
        public Color color { get => m_Color; set => m_Color = value; }
    }

    // ------------------------------------------------------------------
    // Light
    // ------------------------------------------------------------------

    public enum LightType
    {
        Spot = 0,
        Directional = 1,
        Point = 2,
        Area = 3,
        Rectangle = 3,
        Disc = 4
    }

    public enum LightShadows
    {
        None = 0,
        Hard = 1,
        Soft = 2
    }

    public enum LightRenderMode
    {
        Auto = 0,
        ForcePixel = 1,
        ForceVertex = 2
    }

    public sealed class Light : Behaviour
    {
        [SerializeField] private LightType m_Type = LightType.Point;
        [SerializeField] private Color m_Color = Color.white;
        [SerializeField] private float m_Intensity = 1f;
        [SerializeField] private float m_Range = 10f;
        [SerializeField] private LightShadows m_Shadows = LightShadows.None;
        [SerializeField] private LightRenderMode m_RenderMode = LightRenderMode.Auto;

        public LightType type { get => m_Type; set => m_Type = value; }
        public Color color { get => m_Color; set => m_Color = value; }
        public float intensity { get => m_Intensity; set => m_Intensity = Mathf.Max(0f, value); }
        public float range { get => m_Range; set => m_Range = value; }
        public LightShadows shadows { get => m_Shadows; set => m_Shadows = value; }
        public LightRenderMode renderMode { get => m_RenderMode; set => m_RenderMode = value; }
    }

    // ------------------------------------------------------------------
    // Animator
    // ------------------------------------------------------------------

    public enum AnimatorControllerParameterType
    {
        Float = 1,
        Int = 3,
        Bool = 4,
        Trigger = 9
    }

    public enum AnimatorUpdateMode
    {
        Normal = 0,
        AnimatePhysics = 1,
        UnscaledTime = 2
    }

    public enum AnimatorCullingMode
    {
        AlwaysAnimate = 0,
        CullUpdateTransforms = 1,
        CullCompletely = 2
    }

    public class AnimatorControllerParameter
    {
        public string name = "";
        public AnimatorControllerParameterType type = AnimatorControllerParameterType.Float;
        public float defaultFloat;
        public int defaultInt;
        public bool defaultBool;

        public int nameHash => Animator.StringToHash(name);

        public override bool Equals(object o) => o is AnimatorControllerParameter p && p.name == name && p.type == type;
        public override int GetHashCode() => (name ?? "").GetHashCode();
    }

    /// <summary>
    /// A controller asset. Stand-in only: the host lists the parameters and states it declares (parameters,
    /// states with clip lengths); there is no state machine.
    /// </summary>
    public class RuntimeAnimatorController : Object
    {
        public AnimatorControllerParameter[] parameters = new AnimatorControllerParameter[0];

        /// <summary>Stand-in only: state name to clip length in seconds (1 s when absent).</summary>
        public Dictionary<string, float> stateLengths = new Dictionary<string, float>();
    }

    public struct AnimatorStateInfo
    {
        internal int m_FullPath;
        internal int m_Name;
        internal int m_Tag;
        internal float m_NormalizedTime;
        internal float m_Length;
        internal float m_Speed;
        internal bool m_Loop;

        public int shortNameHash => m_Name;
        public float normalizedTime => m_NormalizedTime;
    }

    /// <summary>
    /// Keeps parameter values and the last played state (its normalized time advances with Time at the animator's speed
    /// over the state's length, 1 s unless the controller gives one). No bones are moved.
    /// </summary>
    public class Animator : Behaviour
    {
        [SerializeField] private RuntimeAnimatorController m_Controller;
        [SerializeField] private float m_Speed = 1f;
        [SerializeField] private AnimatorUpdateMode m_UpdateMode = AnimatorUpdateMode.Normal;
        [SerializeField] private AnimatorCullingMode m_CullingMode = AnimatorCullingMode.AlwaysAnimate;

        [NonSerialized] private Dictionary<int, float> m_Floats;
        [NonSerialized] private Dictionary<int, int> m_Ints;
        [NonSerialized] private Dictionary<int, bool> m_Bools;
        [NonSerialized] private HashSet<int> m_Triggers;
        [NonSerialized] private int m_StateHash;
        [NonSerialized] private float m_StateLength = 1f;
        [NonSerialized] private float m_StateStartNormalized;
        [NonSerialized] private double m_StateStartTime;

        static readonly uint[] s_Crc = BuildCrc();

        static uint[] BuildCrc()
        {
            var table = new uint[256];
            for (uint i = 0; i < 256; i++)
            {
                uint c = i;
                for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                table[i] = c;
            }
            return table;
        }

        /// <summary>Unity's name hash: the CRC-32 of the UTF-8 name.</summary>
        public static int StringToHash(string name)
        {
            uint crc = 0xFFFFFFFFu;
            foreach (byte b in System.Text.Encoding.UTF8.GetBytes(name ?? ""))
                crc = s_Crc[(crc ^ b) & 0xFF] ^ (crc >> 8);
            return (int)(crc ^ 0xFFFFFFFFu);
        }

        Dictionary<int, float> Floats => m_Floats ?? (m_Floats = new Dictionary<int, float>());
        Dictionary<int, int> Ints => m_Ints ?? (m_Ints = new Dictionary<int, int>());
        Dictionary<int, bool> Bools => m_Bools ?? (m_Bools = new Dictionary<int, bool>());
        HashSet<int> Triggers => m_Triggers ?? (m_Triggers = new HashSet<int>());

        public RuntimeAnimatorController runtimeAnimatorController
        {
            get => m_Controller;
            set
            {
                m_Controller = value;
                Rebind();
            }
        }

        public float speed { get => m_Speed; set { RebaseState(); m_Speed = value; } }
        public AnimatorUpdateMode updateMode { get => m_UpdateMode; set { RebaseState(); m_UpdateMode = value; } }
        public AnimatorCullingMode cullingMode { get => m_CullingMode; set => m_CullingMode = value; }
        public bool keepAnimatorStateOnDisable { get; set; }

        public AnimatorControllerParameter[] parameters
            => m_Controller != null && m_Controller.parameters != null ? (AnimatorControllerParameter[])m_Controller.parameters.Clone() : new AnimatorControllerParameter[0];

        double Now => m_UpdateMode == AnimatorUpdateMode.UnscaledTime ? Time.unscaledTime : Time.time;

        void RebaseState()
        {
            m_StateStartNormalized = CurrentNormalizedTime();
            m_StateStartTime = Now;
        }

        float CurrentNormalizedTime()
        {
            if (!isActiveAndEnabled) return m_StateStartNormalized;
            double elapsed = Now - m_StateStartTime;
            return m_StateStartNormalized + (float)(elapsed * m_Speed / Math.Max(1e-4f, m_StateLength));
        }

        public void SetFloat(int id, float value) => Floats[id] = value;

        /// <summary>Moves the parameter toward value with an exponential approach of time constant dampTime.</summary>
        public void SetFloat(int id, float value, float dampTime, float deltaTime)
        {
            float current = GetFloat(id);
            if (dampTime <= 0f) { Floats[id] = value; return; }
            float k = 1f - Mathf.Exp(-Mathf.Max(0f, deltaTime) / dampTime);
            Floats[id] = current + (value - current) * k;
        }

        public float GetFloat(int id) => Floats.TryGetValue(id, out var v) ? v : DefaultOf(id)?.defaultFloat ?? 0f;

        public void SetBool(string name, bool value) => SetBool(StringToHash(name), value);
        public void SetBool(int id, bool value) => Bools[id] = value;

        public void SetInteger(int id, int value) => Ints[id] = value;

        public void SetTrigger(string name) => SetTrigger(StringToHash(name));
        public void SetTrigger(int id) => Triggers.Add(id);

        AnimatorControllerParameter DefaultOf(int id)
        {
            if (m_Controller == null || m_Controller.parameters == null) return null;
            foreach (var p in m_Controller.parameters)
                if (p != null && p.nameHash == id) return p;
            return null;
        }

        float LengthOf(int stateHash)
        {
            if (m_Controller != null && m_Controller.stateLengths != null)
                foreach (var kv in m_Controller.stateLengths)
                    if (StringToHash(kv.Key) == stateHash) return Mathf.Max(1e-4f, kv.Value);
            return 1f;
        }

        /// <summary>Hash 0 means the current state; a negative-infinity time restarts it from 0.</summary>
        public void Play(int stateNameHash, int layer, float normalizedTime)
        {
            if (stateNameHash != 0) m_StateHash = stateNameHash;
            m_StateLength = LengthOf(m_StateHash);
            m_StateStartNormalized = float.IsNegativeInfinity(normalizedTime) ? 0f : normalizedTime;
            m_StateStartTime = Now;
        }

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
        {
            return new AnimatorStateInfo
            {
                m_Name = m_StateHash,
                m_FullPath = m_StateHash,
                m_NormalizedTime = CurrentNormalizedTime(),
                m_Length = m_StateLength,
                m_Speed = m_Speed,
                m_Loop = false
            };
        }

        /// <summary>Resets parameters to their defaults and the state to the start.</summary>
        public void Rebind()
        {
            m_Floats = null;
            m_Ints = null;
            m_Bools = null;
            m_Triggers = null;
            m_StateHash = 0;
            m_StateLength = 1f;
            m_StateStartNormalized = 0f;
            m_StateStartTime = Now;
        }

        public void Update(float deltaTime)
        {
            // Moves the state clock forward by deltaTime (Unity evaluates the graph; there is no graph here).
            m_StateStartTime -= deltaTime;
        }

        internal override void OnInternalEnable()
        {
            m_StateStartTime = Now;
        }

        internal override void OnInternalDisable()
        {
            if (!keepAnimatorStateOnDisable)
            {
                m_StateStartNormalized = 0f;
            }
        }
    }

    // ------------------------------------------------------------------
    // Gizmos (editor drawing: no-ops)
    // ------------------------------------------------------------------

    public static class Gizmos
    {
        public static Color color { get; set; } = Color.white;

        public static void DrawWireCube(Vector3 center, Vector3 size) { }
    }
}
