using System.Collections.Generic;
using UnityEngine;

namespace VRShooter.Core
{
    /// <summary>
    /// Converts the rendered shape under a root into a coarse voxel model used
    /// as a one-off death-debris effect. It is sampled from the meshes rather
    /// than cutting the loaded asset.
    /// 
    /// Cells are expressed relative to the root, tinted from the diffuse
    /// texture when readable, and the result is cached per key so the build
    /// only happens once.
    /// </summary>
    public static class VoxelShatterSampler
    {
        /// <summary>
        /// Result of one build. Cells and Colours share one order, and Colours is null unless every
        /// cell got a sampled colour.
        /// </summary>
        public sealed class VoxelModel
        {
            public Vector3[] Cells;       // local centres, relative to root
            public Color[] Colours;       // optional, built from the diffuse tex
            /// <summary>
            /// Edge length of each cubic cell, in root-local units.
            /// </summary>
            public float CellSize;
            /// <summary>
            /// Centre of the combined renderer bounds in root space, not the mean of Cells.
            /// </summary>
            public Vector3 Centre;
        }

        /// <summary>
        /// Keyed only by cacheKey, not by root. Entries stay until Clear is called.
        /// </summary>
        private static readonly Dictionary<int, VoxelModel> Cache = new Dictionary<int, VoxelModel>();

        // Target a small fragment cluster, derived from the mesh bounds so a
        // tiny drone and a big boss each break into about this many pieces.
        private const int TargetCells = 420;

        // Cap how many mesh vertices are sampled per renderer, for performance
        // on heavy models.
        private const int SamplesPerRenderer = 2500;

        // Density boost: resample on a finer grid aiming for this many times
        // the first pass's cell count, for visually thicker coverage. The
        // model build is one-off (cached per key).
        private const float DensityBoost = 1.25f;

        /// <summary>
        /// Builds from root on first use of a key. A null build is cached too, so that key keeps
        /// returning null until Clear. A later call with the same key but another root gets the
        /// first model.
        /// </summary>
        public static VoxelModel Get(Transform root, int cacheKey)
        {
            VoxelModel cached;
            if (Cache.TryGetValue(cacheKey, out cached)) return cached;

            VoxelModel built = Build(root);
            Cache[cacheKey] = built;
            return built;
        }

        public static void Clear()
        {
            Cache.Clear();
        }

        /// <summary>
        /// Returns null for a missing root, no sampleable renderers, degenerate bounds or an empty
        /// first sample.
        /// </summary>
        private static VoxelModel Build(Transform root)
        {
            if (root == null) return null;
            Renderer[] renders = root.GetComponentsInChildren<Renderer>(true);
            if (renders == null || renders.Length == 0) return null;

            Matrix4x4 worldToLocal = root.worldToLocalMatrix;
            Bounds bounds = new Bounds(Vector3.zero, Vector3.zero);
            bool any = false;
            foreach (Renderer r in renders)
            {
                if (!IsSampleable(r)) continue;
                Bounds wb = r.bounds;
                Vector3 ce = worldToLocal.MultiplyPoint3x4(wb.center);
                Vector3 ex = RootExtents(worldToLocal, wb.extents);
                Bounds lb = new Bounds(ce, ex * 2f);
                if (!any) { bounds = lb; any = true; }
                else bounds.Encapsulate(lb);
            }
            if (!any) return null;
            float maxExtent = Mathf.Max(bounds.size.x, Mathf.Max(bounds.size.y, bounds.size.z));
            // Guards the cell-size divisions below against a flat or empty shape.
            if (maxExtent <= 0.0001f) return null;

            // Initial guess: about 14 cells across the largest extent.
            float g = maxExtent / 14f;
            Dictionary<long, Color> colours;
            // For example, a model 2.8 units tall starts with 0.2-unit cells.
            Dictionary<long, Vector3> cells = Sample(renders, worldToLocal, g, out colours);
            if (cells.Count == 0) return null;

            // Adjust grid resolution so the cell count lands near TargetCells.
            // If far off, resample once with a square-root correction of the
            // cell size.
            if (cells.Count < (TargetCells / 2) || cells.Count > (TargetCells * 2))
            {
                // The window is 210 to 840 cells. Taking the square root assumes count scales with
                // 1/g². For example, 1680 cells gives factor 2, which doubles g and lands near
                // 420.
                float factor = Mathf.Pow(cells.Count / (float)TargetCells, 0.5f);
                // Keeps between 5 and 26 cells across the largest extent.
                g = Mathf.Clamp(g * factor, maxExtent / 26f, maxExtent / 5f);

                Dictionary<long, Color> resampledColours;
                Dictionary<long, Vector3> resampled = Sample(renders, worldToLocal, g, out resampledColours);
                // If the resample comes back empty, the first pass is kept.
                if (resampled.Count > 0) { cells = resampled; colours = resampledColours; }
            }

            // Density boost pass: probe once at a finer resolution and, if the
            // count is still far from the boosted target, perform one
            // extrapolation step toward it using a log-log slope estimate.
            if (cells.Count > 0)
            {
                // The target is the current count times 1.25, e.g. 400 becomes 500.
                int baseCount = cells.Count;
                float baseG = g;
                float boostTarget = baseCount * DensityBoost;

                // Probe on a grid finer by the square root of the boost.
                float probeG = Mathf.Clamp(baseG / Mathf.Sqrt(DensityBoost), maxExtent / 60f, maxExtent / 5f);
                Dictionary<long, Color> pcolours;
                // Under the 1/g² assumption, dividing g by √1.25 ≈ 1.118 should raise the count
                // 1.25×. The finer bound here allows up to 60 cells across.
                Dictionary<long, Vector3> pcells = Sample(renders, worldToLocal, probeG, out pcolours);
                if (pcells.Count > 0)
                {
                    // The probe replaces the current result whenever it is non-empty, even if it
                    // lands further from the target.
                    g = probeG;
                    cells = pcells;
                    colours = pcolours;

                    // If the count is within 15% of the boosted target, one
                    // sample is enough. Otherwise compute a refined resolution
                    // from the observed count slope.
                    float slopeRange = boostTarget * 0.15f;
                    // A target of 500 accepts 425 to 575. Equal counts would give a zero slope, so
                    // that case stops at the probe.
                    if (Mathf.Abs(pcells.Count - boostTarget) > slopeRange && pcells.Count != baseCount)
                    {
                        // Estimate the log-log slope from two data points
                        // (count at baseG, count at probeG) and extrapolate
                        // toward the boosted target.
                        float logBaseCount = Mathf.Log(baseCount);
                        // logBaseCount above holds the count at baseG; this line takes the probe
                        // count.
                        float logProbeCount = Mathf.Log(pcells.Count);
                        float logGCurrent = Mathf.Log(1f / baseG);
                        float logGProbe = Mathf.Log(1f / probeG);
                        float slope = (logProbeCount - logBaseCount) / (logGProbe - logGCurrent);
                        // Rejects a flat or undefined slope before it is used as a divisor.
                        if (!float.IsNaN(slope) && !float.IsInfinity(slope) && Mathf.Abs(slope) > 0.001f)
                        {
                            // Solves log count = log base count + slope × (log(1/g) −
                            // log(1/baseG)) for the boosted target.
                            float logGTarget = logGCurrent + (Mathf.Log(boostTarget) - logBaseCount) / slope;
                            // Clamped to the same 5 to 60 cells-across range as the probe.
                            float refined = Mathf.Clamp(1f / Mathf.Exp(logGTarget), maxExtent / 60f, maxExtent / 5f);
                            Dictionary<long, Color> rcolours;
                            Dictionary<long, Vector3> rcells = Sample(renders, worldToLocal, refined, out rcolours);
                            if (rcells.Count > 0)
                            {
                                g = refined;
                                cells = rcells;
                                colours = rcolours;
                            }
                        }
                    }
                }
            }

            VoxelModel model = new VoxelModel();
            model.CellSize = g;
            model.Cells = new Vector3[cells.Count];
            model.Centre = bounds.center;

            // Colours are used only when every cell has one. A single bounds-filled or uncoloured
            // renderer drops colour for the whole model.
            bool allColoured = colours.Count == cells.Count;
            Vector3[] outCells = new Vector3[cells.Count];
            Color[] outCols = allColoured ? new Color[cells.Count] : null;
            int i = 0;
            foreach (KeyValuePair<long, Vector3> kv in cells)
            {
                outCells[i] = kv.Value;
                if (allColoured)
                {
                    Color c;
                    if (colours.TryGetValue(kv.Key, out c)) outCols[i] = c;
                    else { allColoured = false; outCols = null; }
                }
                i++;
            }
            model.Cells = outCells;
            model.Colours = outCols;
            return model;
        }

        // Overload for callers that only need the cells.
        private static Dictionary<long, Vector3> Sample(Renderer[] renderers, Matrix4x4 worldToLocal, float cellSize)
        {
            Dictionary<long, Color> colours;
            return Sample(renderers, worldToLocal, cellSize, out colours);
        }

        private static Dictionary<long, Vector3> Sample(Renderer[] renderers, Matrix4x4 worldToLocal,
            float cellSize, out Dictionary<long, Color> colours)
        {
            Dictionary<long, Vector3> cells = new Dictionary<long, Vector3>();
            colours = new Dictionary<long, Color>();
            // The floor on cellSize avoids division by zero. inv turns per-point divisions into
            // multiplies.
            float inv = 1f / Mathf.Max(0.0001f, cellSize);
            // One scratch mesh is reused for every skinned renderer and destroyed after the loop.
            Mesh scratch = null;

            foreach (Renderer r in renderers)
            {
                if (!IsSampleable(r)) continue;
                Mesh mesh = null;
                SkinnedMeshRenderer smr = r as SkinnedMeshRenderer;
                if (smr != null)
                {
                    if (scratch == null) scratch = new Mesh();
                    // Bakes the current pose, so the debris takes the shape at the moment of
                    // death. Baked without scale: localToWorldMatrix below applies it.
                    smr.BakeMesh(scratch, false);
                    mesh = scratch;
                }
                else
                {
                    MeshFilter mf = r.GetComponent<MeshFilter>();
                    // Meshes that can't be read from script fall through to the bounds shell
                    // below.
                    if (mf != null && mf.sharedMesh != null && mf.sharedMesh.isReadable)
                        mesh = mf.sharedMesh;
                }

                if (mesh == null || mesh.vertexCount == 0)
                {
                    // Procedural / non-readable mesh: synthesize a bounded
                    // shell of cells over its bounds (lower fidelity, no
                    // colour).
                    FillBounds(cells, worldToLocal, r.bounds, cellSize, inv);
                    continue;
                }

                Vector3[] vertices = mesh.vertices;
                Matrix4x4 toRoot = worldToLocal * r.transform.localToWorldMatrix;
                // Integer division: 10000 vertices gives step 4 (2500 samples), but 4999 gives
                // step 1, so just under 5000 can be read.
                int step = Mathf.Max(1, vertices.Length / SamplesPerRenderer);

                Texture2D tex = ReadablePalette(r);
                Vector2[] uv = tex != null ? mesh.uv : null;
                // A mesh without UVs returns an empty array. The length check then drops colour
                // for this renderer.
                if (uv != null && uv.Length != vertices.Length) uv = null;
                float albedoGain = 1f;
                Material sm = r.sharedMaterial;
                if (sm != null && sm.HasProperty("_AlbedoGain"))
                    albedoGain = Mathf.Max(0.01f, sm.GetFloat("_AlbedoGain"));

                for (int i = 0; i < vertices.Length; i += step)
                {
                    Vector3 p = toRoot.MultiplyPoint3x4(vertices[i]);
                    long k = Add(cells, p, cellSize, inv);
                    // First vertex per cell wins for the colour; cheaper than
                    // averaging and visually identical at this fragment size.
                    if (uv != null && !colours.ContainsKey(k))
                    {
                        Color c = tex.GetPixelBilinear(uv[i].x, uv[i].y) * albedoGain;
                        c.a = 1f;
                        colours[k] = c;
                    }
                }
            }

            if (scratch != null)
            {
                // Destroy is not allowed outside play mode, so DestroyImmediate is used there.
                if (Application.isPlaying) Object.Destroy(scratch);
                else Object.DestroyImmediate(scratch);
            }
            return cells;
        }

        /// <summary>
        /// Adds a hollow box of points over a renderer's world bounds, mapped into root space. Each
        /// axis gets n+1 points, with n clamped to 1..8. For example, extents 0.5 and cell 0.2 give
        /// n = 5, six points per axis and 152 shell points before bucketing.
        /// </summary>
        private static void FillBounds(Dictionary<long, Vector3> cells, Matrix4x4 worldToLocal,
            Bounds worldBounds, float cellSize, float inv)
        {
            Vector3 centre = worldToLocal.MultiplyPoint3x4(worldBounds.center);
            Vector3 ext = RootExtents(worldToLocal, worldBounds.extents);
            int nx = Mathf.Clamp(Mathf.RoundToInt(ext.x * 2f * inv), 1, 8);
            int ny = Mathf.Clamp(Mathf.RoundToInt(ext.y * 2f * inv), 1, 8);
            int nz = Mathf.Clamp(Mathf.RoundToInt(ext.z * 2f * inv), 1, 8);

            for (int x = 0; x <= nx; x++)
            for (int y = 0; y <= ny; y++)
            for (int z = 0; z <= nz; z++)
            {
                // Only the outer shell of the box.
                if (x != 0 && x != nx && y != 0 && y != ny && z != 0 && z != nz) continue;
                Vector3 p = centre + new Vector3(
                    Mathf.Lerp(-ext.x, ext.x, nx == 0 ? 0.5f : (float)x / nx),
                    Mathf.Lerp(-ext.y, ext.y, ny == 0 ? 0.5f : (float)y / ny),
                    Mathf.Lerp(-ext.z, ext.z, nz == 0 ? 0.5f : (float)z / nz));
                Add(cells, p, cellSize, inv);
            }
        }

        /// <summary>
        /// Root-space half-sizes of world half-sizes. Rotation or mirrored scale mixes the axes, so
        /// each sums every world half-size by the absolute matrix entry and the box still encloses
        /// the bounds.
        /// </summary>
        private static Vector3 RootExtents(Matrix4x4 worldToLocal, Vector3 e)
        {
            return new Vector3(
                Mathf.Abs(worldToLocal.m00) * e.x + Mathf.Abs(worldToLocal.m01) * e.y + Mathf.Abs(worldToLocal.m02) * e.z,
                Mathf.Abs(worldToLocal.m10) * e.x + Mathf.Abs(worldToLocal.m11) * e.y + Mathf.Abs(worldToLocal.m12) * e.z,
                Mathf.Abs(worldToLocal.m20) * e.x + Mathf.Abs(worldToLocal.m21) * e.y + Mathf.Abs(worldToLocal.m22) * e.z);
        }

        /// <summary>
        /// Snaps p to the grid, stores the cell centre and returns the key. Floor keeps negative
        /// coordinates in the right cell. For example, x = 0.45 at size 0.2 gives gx = 2 and centre
        /// 0.5.
        /// </summary>
        private static long Add(Dictionary<long, Vector3> cells, Vector3 p, float cellSize, float inv)
        {
            long gx = (long)Mathf.Floor(p.x * inv);
            long gy = (long)Mathf.Floor(p.y * inv);
            long gz = (long)Mathf.Floor(p.z * inv);
            // Distinct cells can share a hashed key; the first centre stored for a key is kept.
            long key = gx * 73856093L ^ gy * 19349663L ^ gz * 83492791L;
            if (!cells.ContainsKey(key))
                cells[key] = new Vector3((gx + 0.5f) * cellSize, (gy + 0.5f) * cellSize, (gz + 0.5f) * cellSize);
            return key;
        }

        // Return the material's diffuse texture only when it is readable, so
        // cells reuse the model's own palette; a single GetPixelBilinear per
        // sampled vertex at cache time.
        private static Texture2D ReadablePalette(Renderer r)
        {
            Material m = r.sharedMaterial;
            if (m == null || !m.HasProperty("_MainTex")) return null;
            Texture2D tex = m.GetTexture("_MainTex") as Texture2D;
            if (tex == null || !tex.isReadable) return null;
            return tex;
        }

        /// <summary>
        /// Excluded renderers add neither bounds nor samples. Renderers on inactive objects still
        /// count when enabled, because the search includes inactive children.
        /// </summary>
        private static bool IsSampleable(Renderer r)
        {
            if (r == null || !r.enabled) return false;
            if (r is ParticleSystemRenderer) return false;
            if (r is TrailRenderer || r is LineRenderer) return false;
            return true;
        }
    }
}
