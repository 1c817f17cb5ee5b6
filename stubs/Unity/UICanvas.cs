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

    [DisallowMultipleComponent]
    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        [SerializeField] private RenderMode m_RenderMode = RenderMode.ScreenSpaceOverlay;
        [SerializeField] private Camera m_Camera;
        [SerializeField] private int m_SortingOrder;
        [SerializeField] private int m_SortingLayerID;
        [SerializeField] private float m_ScaleFactor = 1f;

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
    }

    [DisallowMultipleComponent]
    public sealed class CanvasRenderer : Component
    {
        [NonSerialized] private Color m_Color = Color.white;

        public void SetAlpha(float alpha) => m_Color.a = alpha;
    }

    public sealed class Font : Object
    {
        [SerializeField] private Material m_Material;

        public Font() { }

        public Material material
        {
            get
            {
                if (m_Material == null) m_Material = new Material(Shader.Find("GUI/Text Shader")) { name = "Font Material" };
                return m_Material;
            }
            set => m_Material = value;
        }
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
