// Stand-in of the Unity engine (plain, no renderer): Mesh (real vertex data, sub-meshes, bounds, normals) and
// BoneWeight, plus the built-in primitive meshes GameObject.CreatePrimitive uses (Mesh.CreatePrimitiveMesh).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine.Rendering;

namespace UnityEngine
{
    [Serializable]
    public struct BoneWeight : IEquatable<BoneWeight>
    {
        [SerializeField] private float m_Weight0;
        [SerializeField] private float m_Weight1;
        [SerializeField] private float m_Weight2;
        [SerializeField] private float m_Weight3;
        [SerializeField] private int m_BoneIndex0;
        [SerializeField] private int m_BoneIndex1;
        [SerializeField] private int m_BoneIndex2;
        [SerializeField] private int m_BoneIndex3;

        public float weight0 { get => m_Weight0; set => m_Weight0 = value; }
        public float weight1 { get => m_Weight1; set => m_Weight1 = value; }
        public float weight2 { get => m_Weight2; set => m_Weight2 = value; }
        public float weight3 { get => m_Weight3; set => m_Weight3 = value; }
        public int boneIndex0 { get => m_BoneIndex0; set => m_BoneIndex0 = value; }
        public int boneIndex1 { get => m_BoneIndex1; set => m_BoneIndex1 = value; }
        public int boneIndex2 { get => m_BoneIndex2; set => m_BoneIndex2 = value; }
        public int boneIndex3 { get => m_BoneIndex3; set => m_BoneIndex3 = value; }

        public bool Equals(BoneWeight other)
            => m_BoneIndex0 == other.m_BoneIndex0 && m_BoneIndex1 == other.m_BoneIndex1 && m_BoneIndex2 == other.m_BoneIndex2
               && m_BoneIndex3 == other.m_BoneIndex3 && m_Weight0 == other.m_Weight0 && m_Weight1 == other.m_Weight1
               && m_Weight2 == other.m_Weight2 && m_Weight3 == other.m_Weight3;

        public override bool Equals(object other) => other is BoneWeight b && Equals(b);
        public override int GetHashCode() => m_BoneIndex0 ^ (m_BoneIndex1 << 2) ^ m_Weight0.GetHashCode();
    }

    public sealed class Mesh : Object
    {
        [SerializeField] private Vector3[] m_Vertices = new Vector3[0];
        [SerializeField] private Vector3[] m_Normals = new Vector3[0];
        [SerializeField] private Vector4[] m_Tangents = new Vector4[0];
        [SerializeField] private Color[] m_Colors = new Color[0];
        [SerializeField] private Vector2[][] m_UVs = NewUVs();
        [SerializeField] private Matrix4x4[] m_Bindposes = new Matrix4x4[0];
        [SerializeField] private BoneWeight[] m_BoneWeights = new BoneWeight[0];
        [SerializeField] private List<int[]> m_SubMeshes = new List<int[]> { new int[0] };
        [SerializeField] private List<MeshTopology> m_Topologies = new List<MeshTopology> { MeshTopology.Triangles };
        [SerializeField] private Bounds m_Bounds;
        [SerializeField] private IndexFormat m_IndexFormat = IndexFormat.UInt16;
        [SerializeField] private bool m_Readable = true;

        public Mesh() { }

        static Vector2[][] NewUVs()
        {
            var uvs = new Vector2[8][];
            for (int i = 0; i < uvs.Length; i++) uvs[i] = new Vector2[0];
            return uvs;
        }

        void CheckReadable()
        {
            if (!m_Readable)
                throw new UnityException("Not allowed to access vertices on mesh '" + name + "' (isReadable is false; Read/Write must be enabled in import settings)");
        }

        public bool isReadable => m_Readable;
        public int vertexCount => m_Vertices.Length;
        public int subMeshCount
        {
            get => m_SubMeshes.Count;
            set
            {
                if (value < 0) throw new ArgumentException("subMeshCount can't be negative");
                while (m_SubMeshes.Count > value) { m_SubMeshes.RemoveAt(m_SubMeshes.Count - 1); m_Topologies.RemoveAt(m_Topologies.Count - 1); }
                while (m_SubMeshes.Count < value) { m_SubMeshes.Add(new int[0]); m_Topologies.Add(MeshTopology.Triangles); }
            }
        }

        public IndexFormat indexFormat
        {
            get => m_IndexFormat;
            set => m_IndexFormat = value;
        }

        public Bounds bounds
        {
            get => m_Bounds;
            set => m_Bounds = value;
        }

        // ---- vertex attributes (getters return copies, as Unity does) ----

        public Vector3[] vertices
        {
            get { CheckReadable(); return (Vector3[])m_Vertices.Clone(); }
            set
            {
                CheckReadable();
                var v = value ?? new Vector3[0];
                if (m_IndexFormat == IndexFormat.UInt16 && v.Length > 65535)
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
                    if (m_Tangents.Length != 0 && m_Tangents.Length != m_Vertices.Length) m_Tangents = new Vector4[0];
                    if (m_Colors.Length != 0 && m_Colors.Length != m_Vertices.Length) m_Colors = new Color[0];
                    for (int i = 0; i < m_UVs.Length; i++)
                        if (m_UVs[i].Length != 0 && m_UVs[i].Length != m_Vertices.Length) m_UVs[i] = new Vector2[0];
                    if (m_BoneWeights.Length != 0 && m_BoneWeights.Length != m_Vertices.Length) m_BoneWeights = new BoneWeight[0];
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
            get { CheckReadable(); return (Vector3[])m_Normals.Clone(); }
            set { var v = value ?? new Vector3[0]; if (CheckAttributeLength(v.Length, "normals")) m_Normals = (Vector3[])v.Clone(); }
        }

        public Vector4[] tangents
        {
            get { CheckReadable(); return (Vector4[])m_Tangents.Clone(); }
            set { var v = value ?? new Vector4[0]; if (CheckAttributeLength(v.Length, "tangents")) m_Tangents = (Vector4[])v.Clone(); }
        }

        public Color[] colors
        {
            get { CheckReadable(); return (Color[])m_Colors.Clone(); }
            set { var v = value ?? new Color[0]; if (CheckAttributeLength(v.Length, "colors")) m_Colors = (Color[])v.Clone(); }
        }

        public Color32[] colors32
        {
            get
            {
                CheckReadable();
                var r = new Color32[m_Colors.Length];
                for (int i = 0; i < r.Length; i++) r[i] = m_Colors[i];
                return r;
            }
            set
            {
                var v = value ?? new Color32[0];
                if (!CheckAttributeLength(v.Length, "colors32")) return;
                var c = new Color[v.Length];
                for (int i = 0; i < c.Length; i++) c[i] = v[i];
                m_Colors = c;
            }
        }

        Vector2[] GetUV(int channel) { CheckReadable(); return (Vector2[])m_UVs[channel].Clone(); }

        void SetUV(int channel, Vector2[] value)
        {
            var v = value ?? new Vector2[0];
            if (CheckAttributeLength(v.Length, channel == 0 ? "uv" : "uv" + (channel + 1))) m_UVs[channel] = (Vector2[])v.Clone();
        }

        public Vector2[] uv { get => GetUV(0); set => SetUV(0, value); }

        public Matrix4x4[] bindposes
        {
            get => (Matrix4x4[])m_Bindposes.Clone();
            set => m_Bindposes = value != null ? (Matrix4x4[])value.Clone() : new Matrix4x4[0];
        }

        public BoneWeight[] boneWeights
        {
            get { CheckReadable(); return (BoneWeight[])m_BoneWeights.Clone(); }
            set { var v = value ?? new BoneWeight[0]; if (CheckAttributeLength(v.Length, "boneWeights")) m_BoneWeights = (BoneWeight[])v.Clone(); }
        }

        // ---- indices ----

        int TotalIndexCount()
        {
            int n = 0;
            foreach (var s in m_SubMeshes) n += s.Length;
            return n;
        }

        public int[] triangles
        {
            get
            {
                CheckReadable();
                var all = new List<int>();
                for (int i = 0; i < m_SubMeshes.Count; i++)
                    if (m_Topologies[i] == MeshTopology.Triangles) all.AddRange(m_SubMeshes[i]);
                return all.ToArray();
            }
            set
            {
                CheckReadable();
                var t = value ?? new int[0];
                if (!ValidIndices(t, 3, "triangles")) return;
                m_SubMeshes.Clear();
                m_Topologies.Clear();
                m_SubMeshes.Add((int[])t.Clone());
                m_Topologies.Add(MeshTopology.Triangles);
                RecalculateBounds();
            }
        }

        bool ValidIndices(int[] indices, int multiple, string what)
        {
            if (multiple > 1 && indices.Length % multiple != 0)
            {
                Debug.LogError("Failed setting " + what + ". The number of supplied " + what + " indices must be a multiple of " + multiple + ".");
                return false;
            }
            foreach (int i in indices)
            {
                if (i < 0 || i >= m_Vertices.Length)
                {
                    Debug.LogError("Failed setting " + what + ". Some indices are referencing out of bounds vertices. IndexCount: "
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
            CheckReadable();
            CheckSubmesh(submesh);
            return m_Topologies[submesh] == MeshTopology.Triangles ? (int[])m_SubMeshes[submesh].Clone() : new int[0];
        }

        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds) => SetTriangles(triangles, submesh, calculateBounds, 0);

        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds, int baseVertex)
            => SetIndices(triangles, MeshTopology.Triangles, submesh, calculateBounds, baseVertex);

        public void SetIndices(int[] indices, MeshTopology topology, int submesh, bool calculateBounds, int baseVertex)
        {
            CheckReadable();
            CheckSubmesh(submesh);
            var t = (int[])(indices ?? new int[0]).Clone();
            if (baseVertex != 0) for (int i = 0; i < t.Length; i++) t[i] += baseVertex;
            int multiple = topology == MeshTopology.Triangles ? 3 : topology == MeshTopology.Quads ? 4 : topology == MeshTopology.Lines ? 2 : 1;
            if (!ValidIndices(t, multiple, "indices")) return;
            m_SubMeshes[submesh] = t;
            m_Topologies[submesh] = topology;
            if (calculateBounds) RecalculateBounds();
        }

        // ---- recalculation ----

        public void RecalculateBounds() => RecalculateBounds(MeshUpdateFlags.Default);

        public void RecalculateBounds(MeshUpdateFlags flags)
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
        public void RecalculateNormals() => RecalculateNormals(MeshUpdateFlags.Default);

        public void RecalculateNormals(MeshUpdateFlags flags)
        {
            var n = new Vector3[m_Vertices.Length];
            for (int s = 0; s < m_SubMeshes.Count; s++)
            {
                if (m_Topologies[s] != MeshTopology.Triangles) continue;
                var t = m_SubMeshes[s];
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

        public void Clear() => Clear(true);

        public void Clear(bool keepVertexLayout)
        {
            m_Vertices = new Vector3[0];
            m_Normals = new Vector3[0];
            m_Tangents = new Vector4[0];
            m_Colors = new Color[0];
            m_UVs = NewUVs();
            m_BoneWeights = new BoneWeight[0];
            m_SubMeshes = new List<int[]> { new int[0] };
            m_Topologies = new List<MeshTopology> { MeshTopology.Triangles };
            m_Bounds = new Bounds(Vector3.zero, Vector3.zero);
        }

        /// <summary>Stand-in helper: a shallow data copy (used by SkinnedMeshRenderer.BakeMesh).</summary>
        internal void CopyFrom(Mesh src)
        {
            m_Vertices = (Vector3[])src.m_Vertices.Clone();
            m_Normals = (Vector3[])src.m_Normals.Clone();
            m_Tangents = (Vector4[])src.m_Tangents.Clone();
            m_Colors = (Color[])src.m_Colors.Clone();
            m_UVs = new Vector2[8][];
            for (int i = 0; i < 8; i++) m_UVs[i] = (Vector2[])src.m_UVs[i].Clone();
            m_SubMeshes = new List<int[]>();
            foreach (var s in src.m_SubMeshes) m_SubMeshes.Add((int[])s.Clone());
            m_Topologies = new List<MeshTopology>(src.m_Topologies);
            m_Bounds = src.m_Bounds;
            m_IndexFormat = src.m_IndexFormat;
        }

        internal Vector3[] RawVertices => m_Vertices;
        internal Vector3[] RawNormals => m_Normals;
        internal BoneWeight[] RawBoneWeights => m_BoneWeights;
        internal Matrix4x4[] RawBindposes => m_Bindposes;

        internal void SetRawVertices(Vector3[] v, Vector3[] n)
        {
            m_Vertices = v;
            if (n != null) m_Normals = n;
        }

        // ------------------------------------------------------------------
        // Built-in primitives
        // ------------------------------------------------------------------

#pragma warning disable CA2255 // runs when the engine assembly loads, before any CreatePrimitive
#pragma warning restore CA2255
    }
}
