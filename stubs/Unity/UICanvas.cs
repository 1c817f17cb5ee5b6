// Stand-in of the Unity engine (plain, no renderer): Canvas, CanvasGroup, CanvasRenderer, Font and text enums,
// RectTransformUtility.
//
// A root Canvas in Screen Space - Overlay (or Screen Space - Camera without a camera) drives its RectTransform as
// Unity does: centred on the screen, sized Screen.width/height divided by the scale factor (from a CanvasScaler when
// there is one), scaled by that factor. So world positions under such a canvas are screen pixels and
// RectTransformUtility with a null camera maps screen points onto them. The layout is refreshed when the canvas is
// enabled, when its render mode changes and before every RectTransformUtility / GraphicRaycaster query.
using System;
using System.Collections.Generic;
using UnityEngine.UI;

namespace UnityEngine
{
    public enum RenderMode
    {
        ScreenSpaceOverlay = 0,
        ScreenSpaceCamera = 1,
        WorldSpace = 2
    }

    [Flags]
    public enum AdditionalCanvasShaderChannels
    {
        None = 0,
        TexCoord1 = 1,
        TexCoord2 = 2,
        TexCoord3 = 4,
        Normal = 8,
        Tangent = 16
    }

    public enum FontStyle
    {
        Normal = 0,
        Bold = 1,
        Italic = 2,
        BoldAndItalic = 3
    }

    public enum TextAnchor
    {
        UpperLeft = 0,
        UpperCenter = 1,
        UpperRight = 2,
        MiddleLeft = 3,
        MiddleCenter = 4,
        MiddleRight = 5,
        LowerLeft = 6,
        LowerCenter = 7,
        LowerRight = 8
    }

    public enum TextAlignment
    {
        Left = 0,
        Center = 1,
        Right = 2
    }

    public enum HorizontalWrapMode
    {
        Wrap = 0,
        Overflow = 1
    }

    public enum VerticalWrapMode
    {
        Truncate = 0,
        Overflow = 1
    }

    public enum TouchScreenKeyboardType
    {
        Default = 0,
        ASCIICapable = 1,
        NumbersAndPunctuation = 2,
        URL = 3,
        NumberPad = 4,
        PhonePad = 5,
        NamePhonePad = 6,
        EmailAddress = 7,
        NintendoNetworkAccount = 8,
        Social = 9,
        Search = 10,
        DecimalPad = 11,
        OneTimeCode = 12
    }

    [DisallowMultipleComponent]
    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        [SerializeField] private RenderMode m_RenderMode = RenderMode.ScreenSpaceOverlay;
        [SerializeField] private Camera m_Camera;
        [SerializeField] private float m_PlaneDistance = 100f;
        [SerializeField] private bool m_PixelPerfect;
        [SerializeField] private bool m_OverrideSorting;
        [SerializeField] private int m_SortingOrder;
        [SerializeField] private int m_SortingLayerID;
        [SerializeField] private int m_TargetDisplay;
        [SerializeField] private float m_ReferencePixelsPerUnit = 100f;
        [SerializeField] private float m_ScaleFactor = 1f;
        [SerializeField] private AdditionalCanvasShaderChannels m_AdditionalShaderChannelsFlag;

        public static event WillRenderCanvases preWillRenderCanvases;
        public static event WillRenderCanvases willRenderCanvases;

        public delegate void WillRenderCanvases();

        public RenderMode renderMode
        {
            get => m_RenderMode;
            set
            {
                m_RenderMode = value;
                RefreshLayout(this);
            }
        }

        public Camera worldCamera
        {
            get => m_Camera;
            set => m_Camera = value;
        }

        public float planeDistance { get => m_PlaneDistance; set => m_PlaneDistance = value; }
        public bool pixelPerfect { get => m_PixelPerfect; set => m_PixelPerfect = value; }
        public int targetDisplay { get => m_TargetDisplay; set => m_TargetDisplay = value; }
        public float referencePixelsPerUnit { get => m_ReferencePixelsPerUnit; set => m_ReferencePixelsPerUnit = value; }
        public AdditionalCanvasShaderChannels additionalShaderChannels { get => m_AdditionalShaderChannelsFlag; set => m_AdditionalShaderChannelsFlag = value; }

        /// <summary>A root canvas always sorts by its own order; a nested one only when overrideSorting is on.</summary>
        public bool overrideSorting
        {
            get => m_OverrideSorting;
            set => m_OverrideSorting = value;
        }

        public int sortingOrder
        {
            get => m_SortingOrder;
            set => m_SortingOrder = value;
        }

        public int sortingLayerID
        {
            get => m_SortingLayerID;
            set => m_SortingLayerID = value;
        }

        public string sortingLayerName
        {
            get => m_SortingLayerID == 0 ? "Default" : "Layer" + m_SortingLayerID;
            set => m_SortingLayerID = value == "Default" || string.IsNullOrEmpty(value) ? 0 : m_SortingLayerID;
        }

        public int renderOrder => 0;

        public bool isRootCanvas => ParentCanvas() == null;

        public Canvas rootCanvas
        {
            get
            {
                Canvas c = this;
                for (Canvas p = ParentCanvas(); p != null; p = p.ParentCanvas()) c = p;
                return c;
            }
        }

        public float scaleFactor
        {
            get
            {
                if (!isRootCanvas) return rootCanvas.scaleFactor;
                if (IsScreenSpace)
                {
                    var scaler = GetComponent<CanvasScaler>();
                    if (scaler != null && scaler.enabled) return scaler.ComputeScaleFactor();
                }
                return m_ScaleFactor;
            }
            set => m_ScaleFactor = Mathf.Max(0.0001f, value);
        }

        public Rect pixelRect
        {
            get
            {
                var cam = IsScreenSpace && m_RenderMode == RenderMode.ScreenSpaceCamera ? m_Camera : null;
                return cam != null ? cam.pixelRect : new Rect(0f, 0f, Screen.width, Screen.height);
            }
        }

        bool IsScreenSpace => m_RenderMode == RenderMode.ScreenSpaceOverlay
                              || (m_RenderMode == RenderMode.ScreenSpaceCamera && m_Camera == null);

        Canvas ParentCanvas()
        {
            var t = transform;
            for (Transform p = t != null ? t.parent : null; p != null; p = p.parent)
            {
                var c = p.GetComponent<Canvas>();
                if (c != null && c.enabled && c.gameObject.activeInHierarchy) return c;
            }
            return null;
        }

        public static void ForceUpdateCanvases()
        {
            preWillRenderCanvases?.Invoke();
            foreach (var c in Object.LiveComponents<Canvas>())
                if (c != null && c.isActiveAndEnabled && c.isRootCanvas) RefreshLayout(c);
            willRenderCanvases?.Invoke();
        }

        public static Material GetDefaultCanvasMaterial() => Graphic.defaultGraphicMaterial;
        public static Material GetETC1SupportedCanvasMaterial() => Graphic.defaultGraphicMaterial;

        internal override void OnInternalEnable()
        {
            RefreshLayout(this);
        }

        /// <summary>Drives the RectTransform of the root canvas of c for the screen-space modes.</summary>
        internal static void RefreshLayout(Canvas c)
        {
            if (c == null || c.gameObject == null) return;
            c = c.rootCanvas;
            if (!c.IsScreenSpace) return;
            var rt = c.transform as RectTransform;
            if (rt == null) return;
            float scale = c.scaleFactor;
            if (scale <= 0f) scale = 1f;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.zero;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(Screen.width / scale, Screen.height / scale);
            rt.rotation = Quaternion.identity;
            var parent = rt.parent;
            Vector3 parentScale = parent != null ? parent.lossyScale : Vector3.one;
            rt.localScale = new Vector3(
                scale / (Mathf.Abs(parentScale.x) > 1e-6f ? parentScale.x : 1f),
                scale / (Mathf.Abs(parentScale.y) > 1e-6f ? parentScale.y : 1f),
                scale / (Mathf.Abs(parentScale.z) > 1e-6f ? parentScale.z : 1f));
            rt.position = new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, 0f);
        }
    }

    [DisallowMultipleComponent]
    public sealed class CanvasGroup : Behaviour
    {
        [SerializeField] private float m_Alpha = 1f;
        [SerializeField] private bool m_Interactable = true;
        [SerializeField] private bool m_BlocksRaycasts = true;
        [SerializeField] private bool m_IgnoreParentGroups;

        public float alpha
        {
            get => m_Alpha;
            set => m_Alpha = Mathf.Clamp01(value);
        }

        public bool interactable
        {
            get => m_Interactable;
            set => m_Interactable = value;
        }

        public bool blocksRaycasts
        {
            get => m_BlocksRaycasts;
            set => m_BlocksRaycasts = value;
        }

        public bool ignoreParentGroups
        {
            get => m_IgnoreParentGroups;
            set => m_IgnoreParentGroups = value;
        }

        public bool IsRaycastLocationValid(Vector2 sp, Camera eventCamera) => m_BlocksRaycasts;
    }

    [DisallowMultipleComponent]
    public sealed class CanvasRenderer : Component
    {
        [NonSerialized] private Color m_Color = Color.white;
        [NonSerialized] private Material m_Material;
        [NonSerialized] private Texture m_Texture;

        public bool cull { get; set; }
        public bool cullTransparentMesh { get; set; }
        public bool hasPopInstruction { get; set; }
        public int materialCount { get; set; }
        public int absoluteDepth => 0;

        public void SetColor(Color color) => m_Color = color;
        public Color GetColor() => m_Color;
        public void SetAlpha(float alpha) => m_Color.a = alpha;
        public float GetAlpha() => m_Color.a;
        public float GetInheritedAlpha()
        {
            float a = m_Color.a;
            for (Transform t = transform; t != null; t = t.parent)
                foreach (var g in t.GetComponents<CanvasGroup>())
                    if (g.enabled) a *= g.alpha;
            return a;
        }

        public void SetMaterial(Material material, int index) => m_Material = material;
        public void SetMaterial(Material material, Texture texture) { m_Material = material; m_Texture = texture; }
        public Material GetMaterial() => m_Material;
        public Material GetMaterial(int index) => m_Material;
        public void SetTexture(Texture texture) => m_Texture = texture;
        public void Clear() { }
    }

    public sealed class Font : Object
    {
        [SerializeField] private Material m_Material;
        [SerializeField] private string[] m_FontNames = new string[0];
        [SerializeField] private int m_FontSize = 16;

        public static event Action<Font> textureRebuilt;

        public Font() { }

        public Font(string name)
        {
            this.name = name;
        }

        public Material material
        {
            get
            {
                if (m_Material == null) m_Material = new Material(Shader.Find("GUI/Text Shader")) { name = "Font Material" };
                return m_Material;
            }
            set => m_Material = value;
        }

        public string[] fontNames
        {
            get => m_FontNames;
            set => m_FontNames = value ?? new string[0];
        }

        public bool dynamic => true;
        public int fontSize => m_FontSize;
        public int ascent => (int)(m_FontSize * 0.8f);
        public int lineHeight => (int)(m_FontSize * 1.15f);

        public bool HasCharacter(char c) => true;

        public void RequestCharactersInTexture(string characters) { }
        public void RequestCharactersInTexture(string characters, int size) { }
        public void RequestCharactersInTexture(string characters, int size, FontStyle style) { }

        public static Font CreateDynamicFontFromOSFont(string fontname, int size)
            => new Font(fontname) { m_FontNames = new[] { fontname }, m_FontSize = size };

        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size)
            => new Font(fontnames != null && fontnames.Length > 0 ? fontnames[0] : "") { m_FontNames = fontnames ?? new string[0], m_FontSize = size };

        public static string[] GetOSInstalledFontNames() => new[] { "Arial", "Liberation Sans", "DejaVu Sans" };
    }

    public static class RectTransformUtility
    {
        /// <summary>The ray a screen point casts: through the camera, or straight down +Z for overlay canvases (no camera).</summary>
        public static Ray ScreenPointToRay(Camera cam, Vector2 screenPos)
        {
            if (cam != null) return cam.ScreenPointToRay(screenPos);
            Vector3 pos = screenPos;
            pos.z -= 100f;
            return new Ray(pos, Vector3.forward);
        }

        public static bool ScreenPointToWorldPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector3 worldPoint)
        {
            worldPoint = Vector2.zero;
            if (rect == null) return false;
            RefreshCanvasOf(rect);
            Ray ray = ScreenPointToRay(cam, screenPoint);
            Vector3 normal = rect.rotation * Vector3.back;
            Vector3 origin = rect.position;
            float denom = Vector3.Dot(normal, ray.direction);
            if (Mathf.Abs(denom) < 1e-6f) return false;
            float enter = Vector3.Dot(normal, origin - ray.origin) / denom;
            // A plane behind the ray origin is not hit (Unity's Plane.Raycast).
            if (enter < 0f) return false;
            worldPoint = ray.origin + ray.direction * enter;
            return true;
        }

        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            if (ScreenPointToWorldPointInRectangle(rect, screenPoint, cam, out Vector3 world))
            {
                localPoint = rect.InverseTransformPoint(world);
                return true;
            }
            return false;
        }

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint)
            => RectangleContainsScreenPoint(rect, screenPoint, null);

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            if (rect == null) return false;
            if (!ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out Vector2 local)) return false;
            return rect.rect.Contains(local);
        }

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam, Vector4 offset)
        {
            if (rect == null) return false;
            if (!ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out Vector2 local)) return false;
            Rect r = rect.rect;
            r.xMin -= offset.x;
            r.yMin -= offset.y;
            r.xMax += offset.z;
            r.yMax += offset.w;
            return r.Contains(local);
        }

        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint)
        {
            if (cam == null) return new Vector2(worldPoint.x, worldPoint.y);
            return cam.WorldToScreenPoint(worldPoint);
        }

        public static Vector2 PixelAdjustPoint(Vector2 point, Transform elementTransform, Canvas canvas) => point;

        public static Rect PixelAdjustRect(RectTransform rectTransform, Canvas canvas) => rectTransform != null ? rectTransform.rect : default;

        public static Bounds CalculateRelativeRectTransformBounds(Transform root, Transform child)
        {
            var rt = child as RectTransform;
            if (root == null || rt == null) return new Bounds(Vector3.zero, Vector3.zero);
            var corners = new Vector3[4];
            rt.GetWorldCorners(corners);
            var b = new Bounds(root.InverseTransformPoint(corners[0]), Vector3.zero);
            for (int i = 1; i < 4; i++) b.Encapsulate(root.InverseTransformPoint(corners[i]));
            return b;
        }

        public static Bounds CalculateRelativeRectTransformBounds(Transform trans) => CalculateRelativeRectTransformBounds(trans, trans);

        public static void FlipLayoutOnAxis(RectTransform rect, int axis, bool keepPositioning, bool recursive) { }
        public static void FlipLayoutAxes(RectTransform rect, bool keepPositioning, bool recursive) { }

        static void RefreshCanvasOf(Transform t)
        {
            for (Transform p = t; p != null; p = p.parent)
            {
                var c = p.GetComponent<Canvas>();
                if (c != null && c.enabled)
                {
                    Canvas.RefreshLayout(c);
                    return;
                }
            }
        }
    }
}
