// Stand-in of the Unity engine (plain, no renderer): Mesh (real vertex data, sub-meshes of triangles, bounds, normals,
// uv, colours; no skinning data) and BoneWeight, plus the built-in primitive meshes GameObject.CreatePrimitive uses
// (Mesh.CreatePrimitiveMesh: cube, sphere, capsule, cylinder, quad).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Mesh keeps each vertex attribute in a private array and copies it on both get and set, so
    /// callers never share its storage. The attribute setters accept only an empty array or one as
    /// long as vertices, and log an error otherwise. SetTriangles checks that the count is a
    /// multiple of 3 and that every index names a vertex before it replaces a sub-mesh. Each
    /// primitive is built once from lists of positions, normals and uv, with each triangle wound by
    /// comparing its cross product with the normals, and is then cached per type. A module
    /// initializer hands GameObject a hook that gives new primitives this mesh and a shared default
    /// material.
    /// </summary>
    [Serializable]
    public struct BoneWeight
    {
        public float weight0 { get; set; }
        public float weight1 { get; set; }
        public float weight2 { get; set; }
        public float weight3 { get; set; }
        public int boneIndex0 { get; set; }
        public int boneIndex1 { get; set; }
        public int boneIndex2 { get; set; }
        public int boneIndex3 { get; set; }
    }

    public sealed class Mesh : Object
    {
        [SerializeField] private Vector3[] m_Vertices = new Vector3[0];
        [SerializeField] private Vector3[] m_Normals = new Vector3[0];
        [SerializeField] private Color32[] m_Colors = new Color32[0];
        [SerializeField] private Vector2[] m_UV = new Vector2[0];
        [SerializeField] private List<int[]> m_SubMeshes = new List<int[]> { new int[0] };
        [SerializeField] private Bounds m_Bounds;

        /// <summary>
        /// This is always true in this stub, unlike Unity, where a mesh imported without Read/Write
        /// enabled reports false.
        /// </summary>
        public bool isReadable => true;
        public int vertexCount => m_Vertices.Length;
        public int subMeshCount
        {
            get => m_SubMeshes.Count;
            set
            {
                if (value < 0) throw new ArgumentException("subMeshCount can't be negative");
                while (m_SubMeshes.Count > value) m_SubMeshes.RemoveAt(m_SubMeshes.Count - 1);
                while (m_SubMeshes.Count < value) m_SubMeshes.Add(new int[0]);
            }
        }

        public IndexFormat indexFormat { get; set; }

        public Bounds bounds => m_Bounds;

        // ---- vertex attributes (getters return copies, as Unity does) ----

        public Vector3[] vertices
        {
            get => (Vector3[])m_Vertices.Clone();
            set
            {
                var v = value ?? new Vector3[0];
                if (indexFormat == IndexFormat.UInt16 && v.Length > 65535)
                {
                    Debug.LogError("Mesh.vertices is too large. A mesh may not have more than 65535 vertices when using the IndexFormat.UInt16 format.");
                    return;
                }
                bool resized = v.Length != m_Vertices.Length;
                m_Vertices = (Vector3[])v.Clone();
                if (resized)
                {
                    // Other attributes no longer match the vertex count; Unity drops them the same way.
                    if (m_Normals.Length != 0 && m_Normals.Length != m_Vertices.Length) m_Normals = new Vector3[0];
                    if (m_Colors.Length != 0 && m_Colors.Length != m_Vertices.Length) m_Colors = new Color32[0];
                    if (m_UV.Length != 0 && m_UV.Length != m_Vertices.Length) m_UV = new Vector2[0];
                }
                // A mesh with no triangles yet has its bounds follow its vertices.
                if (TotalIndexCount() == 0) RecalculateBounds();
            }
        }

        bool CheckAttributeLength(int length, string what)
        {
            if (length != 0 && length != m_Vertices.Length)
            {
                Debug.LogError("Mesh." + what + " is out of bounds. The supplied array needs to be the same size as the Mesh.vertices array.");
                return false;
            }
            return true;
        }

        public Vector3[] normals
        {
            get => (Vector3[])m_Normals.Clone();
            set { var v = value ?? new Vector3[0]; if (CheckAttributeLength(v.Length, "normals")) m_Normals = (Vector3[])v.Clone(); }
        }

        public Color32[] colors32
        {
            get => (Color32[])m_Colors.Clone();
            set { var v = value ?? new Color32[0]; if (CheckAttributeLength(v.Length, "colors32")) m_Colors = (Color32[])v.Clone(); }
        }

        public Vector2[] uv
        {
            get => (Vector2[])m_UV.Clone();
            set { var v = value ?? new Vector2[0]; if (CheckAttributeLength(v.Length, "uv")) m_UV = (Vector2[])v.Clone(); }
        }

        // Nothing sets skinning data here, so a mesh has none.
        public Matrix4x4[] bindposes => new Matrix4x4[0];
        public BoneWeight[] boneWeights => new BoneWeight[0];

        // ---- indices ----

        int TotalIndexCount()
        {
            int n = 0;
            foreach (var s in m_SubMeshes) n += s.Length;
            return n;
        }

        bool ValidTriangles(int[] indices)
        {
            if (indices.Length % 3 != 0)
            {
                Debug.LogError("Failed setting triangles. The number of supplied triangle indices must be a multiple of 3.");
                return false;
            }
            foreach (int i in indices)
            {
                if (i < 0 || i >= m_Vertices.Length)
                {
                    Debug.LogError("Failed setting triangles. Some indices are referencing out of bounds vertices. IndexCount: "
                                   + indices.Length + ", VertexCount: " + m_Vertices.Length);
                    return false;
                }
            }
            return true;
        }

        void CheckSubmesh(int submesh)
        {
            if (submesh < 0 || submesh >= m_SubMeshes.Count)
                throw new IndexOutOfRangeException("Specified sub mesh (" + submesh + ") is out of range. Must be greater or equal to 0 and less than subMeshCount (" + m_SubMeshes.Count + ").");
        }

        public int[] GetTriangles(int submesh)
        {
            CheckSubmesh(submesh);
            return (int[])m_SubMeshes[submesh].Clone();
        }

        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds)
        {
            CheckSubmesh(submesh);
            var t = (int[])(triangles ?? new int[0]).Clone();
            if (!ValidTriangles(t)) return;
            m_SubMeshes[submesh] = t;
            if (calculateBounds) RecalculateBounds();
        }

        // ---- recalculation ----

        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0)
            {
                m_Bounds = new Bounds(Vector3.zero, Vector3.zero);
                return;
            }
            Vector3 min = m_Vertices[0], max = m_Vertices[0];
            for (int i = 1; i < m_Vertices.Length; i++)
            {
                min = Vector3.Min(min, m_Vertices[i]);
                max = Vector3.Max(max, m_Vertices[i]);
            }
            m_Bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        /// <summary>Area-weighted face normals summed per vertex (vertices are not welded, as in Unity).</summary>
        public void RecalculateNormals()
        {
            var n = new Vector3[m_Vertices.Length];
            foreach (var t in m_SubMeshes)
            {
                for (int i = 0; i + 2 < t.Length; i += 3)
                {
                    Vector3 a = m_Vertices[t[i]], b = m_Vertices[t[i + 1]], c = m_Vertices[t[i + 2]];
                    Vector3 face = Vector3.Cross(b - a, c - a);
                    n[t[i]] += face;
                    n[t[i + 1]] += face;
                    n[t[i + 2]] += face;
                }
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].sqrMagnitude > 1e-20f ? n[i].normalized : Vector3.zero;
            m_Normals = n;
        }

        // ------------------------------------------------------------------
        // Built-in primitives
        // ------------------------------------------------------------------

        static readonly Dictionary<PrimitiveType, Mesh> s_Primitives = new Dictionary<PrimitiveType, Mesh>();

        /// <summary>
        /// The shared built-in mesh of a primitive, with Unity's dimensions: cube 1x1x1, sphere diameter 1,
        /// capsule height 2 / diameter 1, cylinder height 2 / diameter 1, quad 1x1 (XY, facing -Z).
        /// </summary>
        public static Mesh CreatePrimitiveMesh(PrimitiveType type)
        {
            if (s_Primitives.TryGetValue(type, out var m) && m != null) return m;
            switch (type)
            {
                case PrimitiveType.Sphere: m = BuildSphere(); break;
                case PrimitiveType.Capsule: m = BuildCapsule(); break;
                case PrimitiveType.Cylinder: m = BuildCylinder(); break;
                case PrimitiveType.Quad: m = BuildQuad(); break;
                // Every type not listed above gets the cube here, unlike Unity, where
                // PrimitiveType.Plane gives a flat 10 by 10 unit plane.
                default: m = BuildCube(); break;
            }
            m.name = type.ToString();
            s_Primitives[type] = m;
            return m;
        }

        static Material s_DefaultMaterial;

        /// <summary>The material built-in primitives start with.</summary>
        internal static Material DefaultMaterial
        {
            get
            {
                if (s_DefaultMaterial == null) s_DefaultMaterial = new Material(Shader.Find("Standard")) { name = "Default-Material" };
                return s_DefaultMaterial;
            }
        }

#pragma warning disable CA2255 // runs when the engine assembly loads, before any CreatePrimitive
        [ModuleInitializer]
        internal static void InstallPrimitiveHook()
        {
            // GameObject.CreatePrimitive adds a MeshFilter and a MeshRenderer; this gives them the mesh and material.
            GameObject.PrimitiveHook = (go, type) =>
            {
                var mf = go.GetComponent<MeshFilter>();
                if (mf != null) mf.sharedMesh = CreatePrimitiveMesh(type);
                var mr = go.GetComponent<MeshRenderer>();
                if (mr != null && mr.sharedMaterial == null) mr.sharedMaterial = DefaultMaterial;
            };
        }
#pragma warning restore CA2255

        static Mesh Build(List<Vector3> v, List<Vector3> n, List<Vector2> uv, List<int> t)
        {
            var m = new Mesh();
            m.m_Vertices = v.ToArray();
            m.m_Normals = n.ToArray();
            m.m_UV = uv.ToArray();
            m.m_SubMeshes[0] = t.ToArray();
            m.RecalculateBounds();
            return m;
        }

        static Mesh BuildCube()
        {
            var v = new List<Vector3>();
            var n = new List<Vector3>();
            var uv = new List<Vector2>();
            var t = new List<int>();
            Vector3[] normals = { Vector3.forward, Vector3.back, Vector3.up, Vector3.down, Vector3.right, Vector3.left };
            foreach (var normal in normals)
            {
                // Two axes spanning the face.
                Vector3 u = Mathf.Abs(normal.y) > 0.5f ? Vector3.right : Vector3.Cross(Vector3.up, normal);
                Vector3 w = Vector3.Cross(normal, u);
                int start = v.Count;
                Vector3 c = normal * 0.5f;
                v.Add(c - u * 0.5f - w * 0.5f); uv.Add(new Vector2(0f, 0f));
                v.Add(c + u * 0.5f - w * 0.5f); uv.Add(new Vector2(1f, 0f));
                v.Add(c + u * 0.5f + w * 0.5f); uv.Add(new Vector2(1f, 1f));
                v.Add(c - u * 0.5f + w * 0.5f); uv.Add(new Vector2(0f, 1f));
                for (int i = 0; i < 4; i++) n.Add(normal);
                AddQuad(t, start, v, normal);
            }
            return Build(v, n, uv, t);
        }

        /// <summary>
        /// Adds the quad start..start+3 with Unity's winding: clockwise seen from the side the normal faces, which
        /// numerically means cross(b - a, c - a) points along the normal (as in Unity's own quad, 0-3-1).
        /// </summary>
        static void AddQuad(List<int> t, int start, List<Vector3> v, Vector3 normal)
        {
            Vector3 face = Vector3.Cross(v[start + 1] - v[start], v[start + 2] - v[start]);
            if (Vector3.Dot(face, normal) > 0f)
            {
                t.Add(start); t.Add(start + 1); t.Add(start + 2);
                t.Add(start); t.Add(start + 2); t.Add(start + 3);
            }
            else
            {
                t.Add(start); t.Add(start + 2); t.Add(start + 1);
                t.Add(start); t.Add(start + 3); t.Add(start + 2);
            }
        }

        static void AddGridTriangles(List<int> t, int start, int cols, int rows, List<Vector3> v, List<Vector3> n)
        {
            for (int r = 0; r < rows; r++)
            {
                for (int c = 0; c < cols; c++)
                {
                    int a = start + r * (cols + 1) + c;
                    int b = a + 1;
                    int d = a + cols + 1;
                    int e = d + 1;
                    // Each triangle is wound like Unity's front faces, seen from the side its normals face.
                    AddTri(t, a, d, b, v, n);
                    AddTri(t, b, d, e, v, n);
                }
            }
        }

        static void AddTri(List<int> t, int a, int b, int c, List<Vector3> v, List<Vector3> n)
        {
            Vector3 face = Vector3.Cross(v[b] - v[a], v[c] - v[a]);
            Vector3 avg = n[a] + n[b] + n[c];
            if (face.sqrMagnitude < 1e-14f) { t.Add(a); t.Add(b); t.Add(c); return; }
            if (Vector3.Dot(face, avg) > 0f) { t.Add(a); t.Add(b); t.Add(c); }
            else { t.Add(a); t.Add(c); t.Add(b); }
        }

        static Mesh BuildSphere()
        {
            // This sphere is a 25 by 17 vertex grid of the stub's own making, unlike Unity's
            // built-in sphere mesh, so only its size matches and vertex counts and order do not.
            const int lon = 24, lat = 16;
            var v = new List<Vector3>();
            var n = new List<Vector3>();
            var uv = new List<Vector2>();
            var t = new List<int>();
            for (int r = 0; r <= lat; r++)
            {
                float theta = Mathf.PI * r / lat;
                for (int c = 0; c <= lon; c++)
                {
                    float phi = 2f * Mathf.PI * c / lon;
                    var dir = new Vector3(Mathf.Sin(theta) * Mathf.Cos(phi), -Mathf.Cos(theta), Mathf.Sin(theta) * Mathf.Sin(phi));
                    v.Add(dir * 0.5f);
                    n.Add(dir);
                    uv.Add(new Vector2((float)c / lon, (float)r / lat));
                }
            }
            AddGridTriangles(t, 0, lon, lat, v, n);
            return Build(v, n, uv, t);
        }

        static Mesh BuildCapsule()
        {
            // Radius 0.5, total height 2: hemispheres centred at y = +-0.5 joined by a cylinder.
            const int lon = 24, capRings = 8;
            var v = new List<Vector3>();
            var n = new List<Vector3>();
            var uv = new List<Vector2>();
            var t = new List<int>();
            int rows = capRings * 2 + 1;
            for (int r = 0; r <= rows; r++)
            {
                float theta;
                float yOffset;
                if (r <= capRings)
                {
                    theta = Mathf.PI * 0.5f * r / capRings;
                    yOffset = -0.5f;
                }
                else
                {
                    theta = Mathf.PI * 0.5f + Mathf.PI * 0.5f * (r - capRings - 1) / capRings;
                    yOffset = 0.5f;
                }
                for (int c = 0; c <= lon; c++)
                {
                    float phi = 2f * Mathf.PI * c / lon;
                    var dir = new Vector3(Mathf.Sin(theta) * Mathf.Cos(phi), -Mathf.Cos(theta), Mathf.Sin(theta) * Mathf.Sin(phi));
                    var p = dir * 0.5f + new Vector3(0f, yOffset, 0f);
                    v.Add(p);
                    n.Add(dir);
                    uv.Add(new Vector2((float)c / lon, (p.y + 1f) * 0.5f));
                }
            }
            AddGridTriangles(t, 0, lon, rows, v, n);
            return Build(v, n, uv, t);
        }

        static Mesh BuildCylinder()
        {
            // Radius 0.5, height 2 (y from -1 to 1), with capped ends.
            const int seg = 24;
            var v = new List<Vector3>();
            var n = new List<Vector3>();
            var uv = new List<Vector2>();
            var t = new List<int>();
            for (int r = 0; r <= 1; r++)
            {
                float y = r == 0 ? -1f : 1f;
                for (int c = 0; c <= seg; c++)
                {
                    float phi = 2f * Mathf.PI * c / seg;
                    var dir = new Vector3(Mathf.Cos(phi), 0f, Mathf.Sin(phi));
                    v.Add(dir * 0.5f + new Vector3(0f, y, 0f));
                    n.Add(dir);
                    uv.Add(new Vector2((float)c / seg, r));
                }
            }
            AddGridTriangles(t, 0, seg, 1, v, n);
            foreach (float y in new[] { -1f, 1f })
            {
                var normal = new Vector3(0f, y, 0f);
                int centre = v.Count;
                v.Add(new Vector3(0f, y, 0f)); n.Add(normal); uv.Add(new Vector2(0.5f, 0.5f));
                for (int c = 0; c <= seg; c++)
                {
                    float phi = 2f * Mathf.PI * c / seg;
                    v.Add(new Vector3(Mathf.Cos(phi) * 0.5f, y, Mathf.Sin(phi) * 0.5f));
                    n.Add(normal);
                    uv.Add(new Vector2(Mathf.Cos(phi) * 0.5f + 0.5f, Mathf.Sin(phi) * 0.5f + 0.5f));
                }
                for (int c = 0; c < seg; c++) AddTri(t, centre, centre + 1 + c, centre + 2 + c, v, n);
            }
            return Build(v, n, uv, t);
        }

        static Mesh BuildQuad()
        {
            // 1x1 in XY, visible from -Z (normals point at -Z).
            var v = new List<Vector3> { new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f), new Vector3(0.5f, 0.5f, 0f) };
            var n = new List<Vector3> { Vector3.back, Vector3.back, Vector3.back, Vector3.back };
            var uv = new List<Vector2> { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f) };
            var t = new List<int> { 0, 3, 1, 3, 0, 2 };
            return Build(v, n, uv, t);
        }
    }
}
