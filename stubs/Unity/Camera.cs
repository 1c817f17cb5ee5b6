// Stand-in of the Unity engine (plain, no renderer): Camera with Unity's perspective projection (looks down local +Z,
// viewport (0,0) bottom-left, z = distance along the view axis), viewport rects and the camera lists.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1 }

    public class Camera : Behaviour
    {
        [SerializeField] float m_FieldOfView = 60f;
        [SerializeField] float m_NearClipPlane = 0.3f;
        [SerializeField] float m_FarClipPlane = 1000f;
        [SerializeField] float m_Depth;
        [SerializeField] int m_CullingMask = -1;
        [SerializeField] CameraClearFlags m_ClearFlags = CameraClearFlags.Skybox;
        [SerializeField] Color m_BackgroundColor = new Color(0.192f, 0.302f, 0.475f, 0f);
        [SerializeField] Rect m_Rect = new Rect(0f, 0f, 1f, 1f);

        public float fieldOfView { get { return m_FieldOfView; } set { m_FieldOfView = Math.Clamp(value, 1e-5f, 179f); } }
        public float nearClipPlane { get { return m_NearClipPlane; } set { m_NearClipPlane = value; } }
        public float farClipPlane { get { return m_FarClipPlane; } set { m_FarClipPlane = value; } }
        public float depth { get { return m_Depth; } set { m_Depth = value; } }
        public int cullingMask { get { return m_CullingMask; } set { m_CullingMask = value; } }
        public CameraClearFlags clearFlags { get { return m_ClearFlags; } set { m_ClearFlags = value; } }
        public Color backgroundColor { get { return m_BackgroundColor; } set { m_BackgroundColor = value; } }
        /// <summary>
        /// These three flags are only stored and change nothing here, since nothing renders; in
        /// Unity they decide how the camera draws.
        /// </summary>
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public bool useOcclusionCulling { get; set; } = true;

        /// <summary>Normalized viewport rect, clamped to 0..1 like Unity.</summary>
        public Rect rect
        {
            get { return m_Rect; }
            set
            {
                float x0 = Math.Clamp(value.xMin, 0f, 1f), y0 = Math.Clamp(value.yMin, 0f, 1f);
                float x1 = Math.Clamp(value.xMax, 0f, 1f), y1 = Math.Clamp(value.yMax, 0f, 1f);
                m_Rect = new Rect(x0, y0, Math.Max(0f, x1 - x0), Math.Max(0f, y1 - y0));
            }
        }

        public Rect pixelRect
        {
            get
            {
                // The viewport is always measured against the screen size; Unity measures a camera
                // that has a target texture against that texture, and this stub has no such
                // property.
                float w = Screen.width, h = Screen.height;
                return new Rect(m_Rect.x * w, m_Rect.y * h, m_Rect.width * w, m_Rect.height * h);
            }
        }

        /// <summary>Width over height of the viewport.</summary>
        public float aspect
        {
            get
            {
                Rect p = pixelRect;
                return p.height > 0f ? p.width / p.height : 1f;
            }
        }

        public static Camera main
        {
            get
            {
                foreach (Camera c in Object.LiveComponents<Camera>())
                {
                    if (c != null && c.enabled && c.gameObject.activeInHierarchy && c.CompareTag("MainCamera")) return c;
                }
                return null;
            }
        }

        /// <summary>Only set while a camera renders, which never happens here.</summary>
        public static Camera current { get { return null; } }

        public static Camera[] allCameras
        {
            get
            {
                var list = new List<Camera>();
                foreach (Camera c in Object.LiveComponents<Camera>())
                {
                    if (c != null && c.enabled && c.gameObject.activeInHierarchy) list.Add(c);
                }
                // Stable sort by depth.
                return OrderByDepth(list);
            }
        }

        static Camera[] OrderByDepth(List<Camera> list)
        {
            var indexed = new List<KeyValuePair<int, Camera>>();
            for (int i = 0; i < list.Count; i++) indexed.Add(new KeyValuePair<int, Camera>(i, list[i]));
            indexed.Sort((a, b) =>
            {
                int c = a.Value.m_Depth.CompareTo(b.Value.m_Depth);
                return c != 0 ? c : a.Key.CompareTo(b.Key);
            });
            var result = new Camera[indexed.Count];
            for (int i = 0; i < result.Length; i++) result[i] = indexed[i].Value;
            return result;
        }

        // ---------------- Projection

        Vector3 ToView(Vector3 world)
        {
            Transform t = transform;
            return Quaternion.Inverse(t.rotation) * (world - t.position);
        }

        Vector3 FromView(Vector3 view)
        {
            Transform t = transform;
            return t.position + t.rotation * view;
        }

        /// <summary>
        /// Projection is always perspective, built from fieldOfView and aspect; Unity also offers
        /// orthographic cameras and custom projection matrices, which this stub does not have.
        /// </summary>
        float HalfHeightAt(float z) => z * (float)Math.Tan(m_FieldOfView * 0.5f * Math.PI / 180.0);

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 v = ToView(position);
            float hh = HalfHeightAt(v.z);
            float hw = hh * aspect;
            return new Vector3(0.5f + 0.5f * v.x / hw, 0.5f + 0.5f * v.y / hh, v.z);
        }

        public Vector3 ViewportToWorldPoint(Vector3 position)
        {
            float z = position.z;
            float hh = HalfHeightAt(z);
            float hw = hh * aspect;
            return FromView(new Vector3((position.x - 0.5f) * 2f * hw, (position.y - 0.5f) * 2f * hh, z));
        }

        public Vector3 ViewportToScreenPoint(Vector3 position)
        {
            Rect p = pixelRect;
            return new Vector3(p.x + position.x * p.width, p.y + position.y * p.height, position.z);
        }

        public Vector3 ScreenToViewportPoint(Vector3 position)
        {
            Rect p = pixelRect;
            return new Vector3(p.width != 0f ? (position.x - p.x) / p.width : 0f,
                               p.height != 0f ? (position.y - p.y) / p.height : 0f, position.z);
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            return ViewportToScreenPoint(WorldToViewportPoint(position));
        }

        /// <summary>From the near plane, away from the camera through the viewport point.</summary>
        public Ray ViewportPointToRay(Vector3 position)
        {
            Vector3 origin = ViewportToWorldPoint(new Vector3(position.x, position.y, m_NearClipPlane));
            Vector3 dir = origin - transform.position;
            return new Ray(origin, dir.normalized);
        }

        public Ray ScreenPointToRay(Vector3 position)
        {
            return ViewportPointToRay(ScreenToViewportPoint(position));
        }
    }
}
