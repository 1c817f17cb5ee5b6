// Stand-in of the Unity engine (plain, no renderer): Canvas, CanvasGroup, Font and text enums, RectTransformUtility.
//
// Every canvas is a screen overlay. A root Canvas drives its RectTransform: centred on the screen, sized
// Screen.width/height divided by the scale factor (from an enabled CanvasScaler, else 1), scaled by that factor. So
// world positions under a canvas are screen pixels and RectTransformUtility casts screen points straight onto them.
// The layout is refreshed when the canvas is enabled and before every RectTransformUtility / GraphicRaycaster query.
using UnityEngine.UI;

namespace UnityEngine
{
    public enum RenderMode
    {
        ScreenSpaceOverlay = 0
    }

    public enum FontStyle
    {
        Normal = 0,
        Bold = 1,
        Italic = 2
    }

    public enum TextAnchor
    {
        UpperLeft = 0,
        MiddleLeft = 3,
        MiddleCenter = 4,
        LowerCenter = 7,
        LowerRight = 8
    }

    public enum TextAlignment
    {
        Left = 0,
        Center = 1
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
        [SerializeField] private int m_SortingOrder;

        public RenderMode renderMode
        {
            get => m_RenderMode;
            set => m_RenderMode = value;
        }

        /// <summary>Always null: every canvas is a screen overlay.</summary>
        public Camera worldCamera => null;

        public int sortingOrder
        {
            get => m_SortingOrder;
            set => m_SortingOrder = value;
        }

        internal Canvas rootCanvas
        {
            get
            {
                Canvas c = this;
                for (Canvas p = ParentCanvas(); p != null; p = p.ParentCanvas()) c = p;
                return c;
            }
        }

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

        /// <summary>Drives the RectTransform of the root canvas of c over the screen.</summary>
        internal static void RefreshLayout(Canvas c)
        {
            if (c == null || c.gameObject == null) return;
            c = c.rootCanvas;
            var rt = c.transform as RectTransform;
            if (rt == null) return;
            var scaler = c.GetComponent<CanvasScaler>();
            float scale = scaler != null && scaler.enabled ? scaler.ScaleFactor() : 1f;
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
    }

    public sealed class Font : Object
    {
        [SerializeField] private Material m_Material;

        public Material material
        {
            get
            {
                if (m_Material == null) m_Material = new Material(Shader.Find("GUI/Text Shader")) { name = "Font Material" };
                return m_Material;
            }
        }
    }

    /// <summary>Screen points cast straight along +Z onto overlay canvases (the camera argument is always null).</summary>
    public static class RectTransformUtility
    {
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            if (rect == null) return false;
            RefreshCanvasOf(rect);
            var from = new Vector3(screenPoint.x, screenPoint.y, -100f);
            Vector3 normal = rect.rotation * Vector3.back;
            if (Mathf.Abs(normal.z) < 1e-6f) return false;
            float along = Vector3.Dot(normal, rect.position - from) / normal.z;
            // A rectangle behind the starting point is not hit.
            if (along < 0f) return false;
            localPoint = rect.InverseTransformPoint(from + Vector3.forward * along);
            return true;
        }

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint)
            => ScreenPointToLocalPointInRectangle(rect, screenPoint, null, out Vector2 local) && rect.rect.Contains(local);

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
