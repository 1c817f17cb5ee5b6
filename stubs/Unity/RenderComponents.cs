// Stand-in of the Unity engine (plain, no renderer): Renderer and its kinds (MeshRenderer, SkinnedMeshRenderer,
// SpriteRenderer, LineRenderer, TrailRenderer), MeshFilter, TextMesh, Light, Animator, Gizmos.
// Renderers keep what is set; bounds come from the mesh (or sprite / line points) and the transform;
// Renderer.material / materials make a per-renderer copy on first access, as Unity does. Line and trail widths and
// colours are kept as set. SkinnedMeshRenderer and Animator carry only the members the game calls on ones it finds
// (it never makes one): no skinning, no parameters, no state clock.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Renderer keeps its materials in one array, and every write swaps in a fresh array: the
    /// setters clone, and Instanced copies the array before putting a material copy in a slot. The
    /// copies made by material and materials, and any material assigned through those two setters,
    /// are recorded in m_OwnedMaterials, so a later access hands back the same copy. World bounds
    /// come from the virtual LocalBoundsInternal, moved through TransformBounds; SpriteRenderer
    /// takes its sprite's bounds, and LineRenderer replaces bounds entirely with its points' box.
    /// Most other types here only store what is set, and the Animator and Gizmos methods do
    /// nothing.
    /// </summary>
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

        /// <summary>World-space axis-aligned bounds.</summary>
        public virtual Bounds bounds => TransformBounds(LocalBoundsInternal(), transform.localToWorldMatrix);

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
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; }

        /// <summary>Leaves the mesh as it is (no skinning).</summary>
        public void BakeMesh(Mesh mesh, bool useScale) { }
    }

    public sealed class SpriteRenderer : Renderer
    {
        [SerializeField] private Sprite m_Sprite;
        [SerializeField] private Color m_Color = Color.white;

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

        internal override Bounds LocalBoundsInternal() => m_Sprite != null ? m_Sprite.bounds : new Bounds(Vector3.zero, Vector3.zero);
    }

    /// <summary>Shared colour settings of LineRenderer and TrailRenderer.</summary>
    public abstract class LineLikeRenderer : Renderer
    {
        public Color startColor { get; set; }
        public Color endColor { get; set; }
        public int numCapVertices { get; set; }
    }

    public sealed class LineRenderer : LineLikeRenderer
    {
        [SerializeField] private bool m_UseWorldSpace = true;
        [SerializeField] private List<Vector3> m_Positions = new List<Vector3>();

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

        public float widthMultiplier { get; set; } = 1f;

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

        public void SetPosition(int index, Vector3 position)
        {
            if (index < 0 || index >= m_Positions.Count)
            {
                Debug.LogError("Index out of bounds");
                return;
            }
            m_Positions[index] = position;
        }

        /// <summary>The points' box, widened by the line's width.</summary>
        public override Bounds bounds
        {
            get
            {
                if (m_Positions.Count == 0) return new Bounds(transform.position, Vector3.zero);
                Bounds b;
                if (m_UseWorldSpace) b = PointsBounds(m_Positions, m_Positions.Count);
                else b = TransformBounds(PointsBounds(m_Positions, m_Positions.Count), transform.localToWorldMatrix);
                b.Expand(widthMultiplier);
                return b;
            }
        }
    }

    /// <summary>Keeps its settings; no frame-by-frame recording of movement, as there is no renderer update loop in the stand-in.</summary>
    public sealed class TrailRenderer : LineLikeRenderer
    {
        public float time { get; set; }
        public float minVertexDistance { get; set; }
        public float startWidth { get; set; }
        public float endWidth { get; set; }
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
        Point = 2
    }

    public enum LightShadows
    {
        None = 0
    }

    public enum LightRenderMode
    {
        ForceVertex = 2
    }

    public sealed class Light : Behaviour
    {
        [SerializeField] private LightType m_Type = LightType.Point;
        [SerializeField] private Color m_Color = Color.white;
        [SerializeField] private float m_Intensity = 1f;
        [SerializeField] private float m_Range = 10f;
        [SerializeField] private LightShadows m_Shadows = LightShadows.None;
        [SerializeField] private LightRenderMode m_RenderMode;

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
        Bool = 4,
        Trigger = 9
    }

    public enum AnimatorUpdateMode
    {
        UnscaledTime = 2
    }

    public enum AnimatorCullingMode
    {
        AlwaysAnimate = 0
    }

    public class AnimatorControllerParameter
    {
        public string name = "";
        public AnimatorControllerParameterType type;
    }

    public class RuntimeAnimatorController : Object
    {
    }

    public struct AnimatorStateInfo
    {
        /// <summary>
        /// Both values are fixed at 0 in this stub, unlike Unity, where they give the hash of the
        /// state now playing and how far it has played.
        /// </summary>
        public int shortNameHash => 0;
        public float normalizedTime => 0f;
    }

    /// <summary>
    /// What the game calls on an Animator it finds: there is no controller, so the parameter list is empty, setting a
    /// parameter or playing a state does nothing and the state info is blank.
    /// </summary>
    public class Animator : Behaviour
    {
        /// <summary>A per-name hash (Unity's differs; nothing here compares it with Unity's).</summary>
        public static int StringToHash(string name) => (name ?? "").GetHashCode();

        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        /// <summary>
        /// This starts at 0 here as a plain auto-property default, unlike Unity, where
        /// Animator.speed starts at 1.
        /// </summary>
        public float speed { get; set; }
        public AnimatorUpdateMode updateMode { get; set; }
        public AnimatorCullingMode cullingMode { get; set; }
        public AnimatorControllerParameter[] parameters => new AnimatorControllerParameter[0];

        public void SetFloat(int id, float value) { }
        public void SetFloat(int id, float value, float dampTime, float deltaTime) { }
        public void SetBool(string name, bool value) { }
        public void SetBool(int id, bool value) { }
        public void SetInteger(int id, int value) { }
        public void SetTrigger(string name) { }
        public void SetTrigger(int id) { }
        public void Play(int stateNameHash, int layer, float normalizedTime) { }
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => default;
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
