using System;
using UnityEngine;
using UnityEngine.Rendering;
using VRShooter.Core;

namespace VRShooter.Player
{
    /// <summary>
    /// An always-there energy wall around the walkable area.
    ///
    /// Four planes sit on the edges of PlayerController.GetWalkBounds and fade
    /// in as the player comes near them; a band on the floor marks the limit at
    /// all times.
    ///
    /// Built in code rather than authored in the editor. Every plane it creates
    /// is a child of itself, and its materials are destroyed with it.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class PlayerBoundaryField : MonoBehaviour
    {
        /// <summary>How much of the wall survives dead centre. 0 makes the middle fully clear.</summary>
        [Tooltip("How much of the wall survives dead centre. 0 makes the middle fully clear.")]
        [Range(0f, 1f)]
        public float viewHoleFloor;

        private PlayerController _controller;

        /// <summary>Walk bounds captured by the last Rebuild, used to measure the player's distance to each wall.</summary>
        private float _xMin, _xMax, _zMin, _zMax;

        private static readonly Color WallTint = new Color(0.30f, 0.72f, 1.00f);
        private static readonly Color PinnedTint = new Color(1.00f, 0.38f, 0.30f);

        /// <summary>Distance from a wall at which it starts to become visible.</summary>
        [Tooltip("Distance from a wall at which it starts to become visible.")]
        public float fadeDistance = 4.5f;

        /// <summary>Distance at which the wall is at full strength.</summary>
        [Tooltip("Distance at which the wall is at full strength.")]
        public float solidDistance = 0.7f;

        /// <summary>How tall the energy wall stands above the floor.</summary>
        [Tooltip("How tall the energy wall stands above the floor.")]
        public float wallHeight = 5.5f;

        /// <summary>Peak alpha of a wall the player is pressed against.</summary>
        [Tooltip("Peak alpha of a wall the player is pressed against.")]
        [Range(0f, 1f)]
        public float maxAlpha = 0.45f;

        /// <summary>Screen radius of the clear hole. 0 is centre, 1 is a screen edge, 1.41 a corner.</summary>
        [Tooltip("Screen radius of the clear hole. 0 is centre, 1 is a screen edge, 1.41 a corner.")]
        [Range(0f, 2f)]
        public float viewHoleInner = 0.70f;

        /// <summary>Screen radius at which the wall is back to full strength.</summary>
        [Tooltip("Screen radius at which the wall is back to full strength.")]
        [Range(0f, 2f)]
        public float viewHoleOuter = 1.25f;

        /// <summary>Constant alpha of the floor line that marks the limit at all times.</summary>
        [Tooltip("Constant alpha of the floor line that marks the limit at all times.")]
        [Range(0f, 1f)]
        public float floorAlpha = 0.30f;

        private readonly Transform[] _walls = new Transform[4];
        private readonly Material[] _wallMats = new Material[4];
        private readonly Transform[] _lines = new Transform[4];
        private readonly Material[] _lineMats = new Material[4];
        private readonly float[] _flare = new float[4];

        private static Mesh _quadMesh;
        private static Texture2D _gridTexture;
        private static Texture2D _lineTexture;

        /// <summary>
        /// Returns null for a null controller. Every other call creates a new, unparented field
        /// object.
        /// </summary>
        public static PlayerBoundaryField Ensure(PlayerController controller)
        {
            if (controller == null) return null;
            // Left unparented, so the field stays at world positions rather than following the
            // controller.
            var go = new GameObject("~Player Boundary Field");
            var f = go.AddComponent<PlayerBoundaryField>();
            f._controller = controller;
            f.Build();
            return f;
        }

        private void Build()
        {
            for (int i = 0; i < 4; i++)
            {
                _walls[i] = MakePlane("Boundary Wall " + i, WallTint, 1.6f, GridTexture, out _wallMats[i]);
                _lines[i] = MakePlane("Boundary Line " + i, WallTint, 1.35f, LineTexture, out _lineMats[i]);
            }
            Rebuild();
        }

        /// <summary>
        /// Resize every plane to the current walk bounds.
        /// </summary>
        public void Rebuild()
        {
            // With no controller the last captured bounds and plane placements stay as they are.
            if (_controller == null) return;

            _controller.GetWalkBounds(out _xMin, out _xMax, out _zMin, out _zMax);

            float y = _controller.GroundY - 1.7f;
            float cx = (_xMin + _xMax) * 0.5f;
            float cz = (_zMin + _zMax) * 0.5f;
            // The 0.1 minimum keeps each plane at a nonzero scale when the bounds collapse or
            // invert.
            float sizeX = Mathf.Max(0.1f, _xMax - _xMin);
            float sizeZ = Mathf.Max(0.1f, _zMax - _zMin);

            // Order is min-X, max-X, min-Z, max-Z.
            PlaceWall(0, new Vector3(_xMin, y, cz), Quaternion.Euler(0f, 90f, 0f), sizeZ);
            PlaceWall(1, new Vector3(_xMax, y, cz), Quaternion.Euler(0f, -90f, 0f), sizeZ);
            PlaceWall(2, new Vector3(cx, y, _zMin), Quaternion.identity, sizeX);
            PlaceWall(3, new Vector3(cx, y, _zMax), Quaternion.Euler(0f, 180f, 0f), sizeX);

            // Band flat on the floor along each edge.
            // The line texture fades across U, so each band keeps its width on the quad's X: the
            // min-Z and max-Z bands are turned a quarter about Y to lie along X.
            PlaceLine(0, new Vector3(_xMin, y + 0.05f, cz), new Vector3(0.55f, sizeZ, 1f), 0f);
            PlaceLine(1, new Vector3(_xMax, y + 0.05f, cz), new Vector3(0.55f, sizeZ, 1f), 0f);
            PlaceLine(2, new Vector3(cx, y + 0.05f, _zMin), new Vector3(0.55f, sizeX, 1f), 90f);
            PlaceLine(3, new Vector3(cx, y + 0.05f, _zMax), new Vector3(0.55f, sizeX, 1f), 90f);

            SetTiling(_wallMats[0], sizeZ / wallHeight);
            SetTiling(_wallMats[1], sizeZ / wallHeight);
            SetTiling(_wallMats[2], sizeX / wallHeight);
            SetTiling(_wallMats[3], sizeX / wallHeight);
        }

        private void PlaceWall(int index, Vector3 basePos, Quaternion rot, float length)
        {
            var t = _walls[index];
            if (t == null) return;
            // The quad is centred on its pivot, so it is lifted by half its height to stand on the
            // base line.
            t.position = basePos + Vector3.up * (wallHeight * 0.5f);
            t.rotation = rot;
            t.localScale = new Vector3(length, wallHeight, 1f);
        }

        private void PlaceLine(int index, Vector3 pos, Vector3 scale, float yaw)
        {
            var t = _lines[index];
            if (t == null) return;
            t.position = pos;
            // Lays the quad flat on the floor, turned by yaw. The band's length therefore goes in
            // the scale's Y, not Z.
            t.rotation = Quaternion.Euler(90f, yaw, 0f);
            t.localScale = scale;
        }

        private static void SetTiling(Material mat, float xTiles)
        {
            if (mat == null) return;
            // Integer tiles so the lines meet cleanly across the joints.
            var tiling = new Vector2(Mathf.Max(1f, Mathf.Round(xTiles)), 1f);
            if (mat.HasProperty("_BaseMap")) mat.SetTextureScale("_BaseMap", tiling);
            if (mat.HasProperty("_MainTex")) mat.SetTextureScale("_MainTex", tiling);
        }

        private void LateUpdate()
        {
            // Removes itself once the controller is gone. OnDestroy then frees the per-plane
            // materials.
            if (_controller == null)
            {
                Destroy(gameObject);
                return;
            }

            var p = _controller.transform.position;
            // These distances turn negative once the player stands past an edge. That still counts
            // as pinned, and the clamp keeps t at 1.
            float dWest = p.x - _xMin;
            float dEast = _xMax - p.x;
            float dNorth = p.z - _zMin;
            float dSouth = _zMax - p.z;

            // The order must match the wall order used in Rebuild (min-X, max-X, min-Z, max-Z),
            // because the index selects both material arrays.
            float[] dist = { dWest, dEast, dNorth, dSouth };

            for (int i = 0; i < 4; i++)
            {
                // 1 within solidDistance of the wall, 0 from fadeDistance on.
                float t = 1f - Mathf.Clamp01((dist[i] - solidDistance) / Mathf.Max(0.01f, fadeDistance - solidDistance));

                // Snap up hard the instant a wall is being pressed against.
                bool pinned = dist[i] <= 0.05f;
                // Flare climbs at 8 per second, reaching full red in about 0.125 s, and decays at
                // 3 per second, taking about 0.33 s. A quick press therefore still shows a visible
                // red tail.
                _flare[i] = Mathf.MoveTowards(_flare[i], pinned ? 1f : 0f, Time.deltaTime * (pinned ? 8f : 3f));

                var mat = _wallMats[i];
                if (mat != null)
                {
                    // At full flare the pulse swings between 0.65 and 1.35. With maxAlpha 0.45 the
                    // alpha peaks at about 0.61 before the clamp.
                    float pulse = 1f + _flare[i] * 0.35f * Mathf.Sin(Time.time * 14f);
                    mat.SetFloat("_Alpha", Mathf.Clamp01(t * maxAlpha * pulse));
                    if (mat.HasProperty("_ViewMask"))
                    {
                        mat.SetFloat("_ViewMask", Mathf.Clamp01(t));
                        mat.SetFloat("_ViewMaskInner", viewHoleInner);
                        // Keeps the outer radius at least 0.01 above the inner one, so the hole's
                        // ramp never has zero or negative width.
                        mat.SetFloat("_ViewMaskOuter", Mathf.Max(viewHoleInner + 0.01f, viewHoleOuter));
                        mat.SetFloat("_ViewMaskFloor", viewHoleFloor);
                    }
                    var col = Color.Lerp(WallTint, PinnedTint, _flare[i]);
                    if (mat.HasProperty("_GlowColor")) mat.SetColor("_GlowColor", col);
                    if (mat.HasProperty("_EdgeColor")) mat.SetColor("_EdgeColor", Color.Lerp(col, Color.white, 0.5f));
                }

                var line = _lineMats[i];
                if (line != null)
                {
                    // The floor band never drops below floorAlpha. With the defaults it tops out
                    // at 0.30 + 0.4 + 0.25 = 0.95.
                    line.SetFloat("_Alpha", Mathf.Clamp01(floorAlpha + t * 0.4f + _flare[i] * 0.25f));
                    var col = Color.Lerp(WallTint, PinnedTint, _flare[i]);
                    if (line.HasProperty("_GlowColor")) line.SetColor("_GlowColor", col);
                }
            }
        }

        private Transform MakePlane(string name, Color tint, float intensity, Texture2D map, out Material mat)
        {
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            // All eight planes share one mesh and differ only by transform and material.
            go.AddComponent<MeshFilter>().sharedMesh = QuadMesh;

            var mr = go.AddComponent<MeshRenderer>();
            // Shadows and probes are turned off because the planes are pure unlit overlays.
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.receiveShadows = false;
            mr.lightProbeUsage = LightProbeUsage.Off;
            mr.reflectionProbeUsage = ReflectionProbeUsage.Off;

            var shader = Shader.Find("VRShooter/ArcadeGlow");
            // Falls back to a built-in unlit shader when the glow shader is absent. The
            // HasProperty checks below skip whatever that shader lacks.
            mat = new Material(shader != null ? shader : Shader.Find("Unlit/Color")) { name = name + "_Mat" };
            if (mat.HasProperty("_GlowColor")) mat.SetColor("_GlowColor", tint);
            if (mat.HasProperty("_EdgeColor")) mat.SetColor("_EdgeColor", Color.Lerp(tint, Color.white, 0.5f));
            if (mat.HasProperty("_Intensity")) mat.SetFloat("_Intensity", intensity);
            if (mat.HasProperty("_Alpha")) mat.SetFloat("_Alpha", 0f);
            // No culling, so the walls show from both inside and outside the area.
            if (mat.HasProperty("_Cull")) mat.SetFloat("_Cull", (float)CullMode.Off);
            if (mat.HasProperty("_SrcBlend")) mat.SetFloat("_SrcBlend", (float)BlendMode.SrcAlpha);
            // SrcAlpha/One is additive blending: the glow brightens what is behind it and never
            // darkens it.
            if (mat.HasProperty("_DstBlend")) mat.SetFloat("_DstBlend", (float)BlendMode.One);
            if (mat.HasProperty("_ScrollSpeed")) mat.SetVector("_ScrollSpeed", new Vector4(0f, 0.06f, 0f, 0f));
            if (mat.HasProperty("_PulseSpeed")) mat.SetFloat("_PulseSpeed", 1.6f);
            if (mat.HasProperty("_PulseAmount")) mat.SetFloat("_PulseAmount", 0.12f);
            if (mat.HasProperty("_BaseMap")) mat.SetTexture("_BaseMap", map);
            if (mat.HasProperty("_MainTex")) mat.SetTexture("_MainTex", map);

            // Queue 3150 draws after ordinary transparent geometry at 3000.
            mat.renderQueue = (int)RenderQueue.Transparent + 150;
            mr.sharedMaterial = mat;
            return go.transform;
        }

        private void OnDestroy()
        {
            for (int i = 0; i < 4; i++)
            {
                // Materials made with new Material are not released along with the GameObject, so
                // each one is destroyed here.
                if (_wallMats[i] != null) Destroy(_wallMats[i]);
                if (_lineMats[i] != null) Destroy(_lineMats[i]);
            }
        }

        // Textures

        private static Mesh QuadMesh
        {
            get
            {
                // The quad comes from a shared cache and is assigned as a shared mesh, so it is
                // never destroyed here.
                if (_quadMesh == null) _quadMesh = PrimitiveMeshCache.Quad;
                return _quadMesh;
            }
        }

        /// <summary>Hexagonal grid, brightest at the floor.</summary>
        private static Texture2D GridTexture
        {
            get
            {
                if (_gridTexture != null) return _gridTexture;
                _gridTexture = Build(96, (u, v) =>
                {
                    // Hex lines from three axes.
                    float a = Mathf.Abs(Mathf.Sin((u + v * 0.5f) * Mathf.PI * 6f));
                    float b = Mathf.Abs(Mathf.Sin((u - v * 0.5f) * Mathf.PI * 6f));
                    float c = Mathf.Abs(Mathf.Sin(v * Mathf.PI * 6f));
                    float line = Mathf.Max(Mathf.Max(Smear(a), Smear(b)), Smear(c));

                    // Brightest against the floor, thinning with height.
                    float heightFade = Mathf.Pow(1f - v, 2.2f) * 0.55f;

                    // Soft cut at the crown so the wall fades out instead of ending flat.
                    float crown = Mathf.SmoothStep(1f, 0f, Mathf.InverseLerp(0.65f, 1f, v));

                    // Keeps lines at 85% so the height glow can add on top before the clamp.
                    return Mathf.Clamp01((line * 0.85f + heightFade) * crown);
                }, "Boundary Grid");
                return _gridTexture;
            }
        }

        private static Texture2D LineTexture
        {
            get
            {
                if (_lineTexture != null) return _lineTexture;
                _lineTexture = Build(64, (u, v) =>
                {
                    float across = Mathf.Abs(u - 0.5f) * 2f;
                    return Mathf.Clamp01(1f - across * across);
                }, "Boundary Line");
                return _lineTexture;
            }
        }

        private static float Smear(float s)
        {
            // A line shows where |sin| is below 0.14, fading linearly to full strength at 0.
            return Mathf.Clamp01(1f - s / 0.14f);
        }

        /// <summary>U runs around the wall, V runs from floor to crown.</summary>
        private delegate float Sampler(float u, float v);

        private static Texture2D Build(int size, Sampler sampler, string name)
        {
            // The last argument marks the data as linear, so the computed alpha reaches the shader
            // without a gamma conversion.
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false, true);
            tex.name = name;
            tex.filterMode = FilterMode.Bilinear;
            tex.wrapMode = TextureWrapMode.Repeat;
            // The static textures are shared by every instance and outlive scene loads. OnDestroy
            // never destroys them.
            tex.hideFlags = HideFlags.HideAndDontSave;

            var pixels = new Color32[size * size];
            for (int y = 0; y < size; y++)
            {
                // Samples at pixel centres, so u and v stay strictly inside 0..1. Example: size 64
                // gives v = 0.5/64 for the first row.
                float v = (y + 0.5f) / size;
                for (int x = 0; x < size; x++)
                {
                    float u = (x + 0.5f) / size;
                    float a = Mathf.Clamp01(sampler(u, v));
                    pixels[y * size + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(a * 255f));
                }
            }

            tex.SetPixels32(pixels);
            // Uploads without mipmaps and drops the CPU copy. The pixels cannot be read or edited
            // afterwards.
            tex.Apply(false, true);
            return tex;
        }
    }
}
