using System.Collections;
using UnityEngine;

namespace VRShooter.Core
{
    /// <summary>
    /// The explosion's SHOCKWAVE, broken out from the particle burst on purpose.
    ///
    /// A ring that WALKS to the blast radius is what sells "the area around is filled", and it has
    /// to be a mesh we scale ourselves so we control the path. So it lives on its own GameObject and
    /// is driven by a coroutine: a ground ring plus an expanding translucent shell.
    ///
    /// The ring is a QUAD lying flat rather than a torus mesh - a procedural alpha texture reads
    /// cleaner at range than chunky tube geometry and needs no second asset.
    ///
    /// Everything here is spawned at runtime and destroys itself once the wave has faded.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class ExplosionShockwaveVFX : MonoBehaviour
    {
        /// Time for the wave to reach its full radius. The rest is the fade.
        const float SweepTime = 0.34f;
        /// Time the ring takes to dissolve after the sweep.
        const float HoldTime = 0.2f;

        /// <summary>
        /// Shared by every shockwave and built once on first use; they are never destroyed per
        /// instance.
        /// </summary>
        static Mesh _quadMesh;
        static Mesh _sphereMesh;
        static Texture2D _ringTexture;

        /// <param name="radius">Final world radius of the ring, i.e. the blast's reach, NOT a diameter.</param>
        public static void Spawn(Vector3 position, float radius, Color tint)
        {
            // Clamped so a zero or negative radius still produces a visible ring.
            radius = Mathf.Max(0.25f, radius);
            var go = new GameObject("Explosion Shockwave");
            go.transform.position = position;
            var vfx = go.AddComponent<ExplosionShockwaveVFX>();
            // The coroutine runs on the new object, so destroying that object stops the animation
            // too.
            vfx.StartCoroutine(vfx.Run(position, radius, tint));
        }

        IEnumerator Run(Vector3 position, float radius, Color tint)
        {
            // Lie the ring on the GROUND, not wherever the flak burst chose to pop: a ring floating
            // at chest height reads as a hoop, and the whole point is that the floor gets filled.
            float groundY = position.y;
            // If no layer is named Ground the raycast is skipped and the ring stays at the blast
            // height.
            int groundLayer = LayerMask.NameToLayer("Ground");
            // Starts half a unit above the blast so a burst sitting just under the surface still
            // finds it; reach grows with radius, e.g. radius 2 probes 16 units.
            if (groundLayer >= 0 && Physics.Raycast(position + Vector3.up * 0.5f, Vector3.down,
                    out RaycastHit hit, radius * 4f + 8f, 1 << groundLayer, QueryTriggerInteraction.Ignore))
            {
                groundY = hit.point.y;
            }

            Material ringMat;
            // Lifted slightly off the hit point to avoid z-fighting with the floor.
            Transform ring = BuildQuad("Ground Ring", new Vector3(position.x, groundY + 0.06f, position.z), tint, out ringMat);

            Material shellMat;
            Transform shell = BuildSphere("Blast Shell", position, tint, out shellMat);

            float elapsed = 0f;
            float total = SweepTime + HoldTime;
            while (elapsed < total)
            {
                elapsed += Time.deltaTime;
                // p reaches 1 at SweepTime and stays there through the hold, so scale freezes
                // during the fade.
                float p = Mathf.Clamp01(elapsed / SweepTime);
                // Ease-out: the wave is fastest right after it forms and decelerates as it thins,
                // which is how a real blast front reads. Linear expansion looks mechanical.
                float eased = 1f - Mathf.Pow(1f - p, 3f);

                if (ring != null)
                {
                    // x2: the quad spans -0.5..0.5, so a scale of 2r puts its edge at r.
                    float r = radius * 2f * eased;
                    // Z stays 1 because the quad is flat; rotation lays its X and Y on the ground
                    // plane.
                    ring.localScale = new Vector3(r, r, 1f);
                }

                if (shell != null)
                {
                    // A unit sphere has radius 0.5, so scale 2r again gives world radius r.
                    shell.localScale = Vector3.one * (radius * 2f * eased);
                }

                // The sweep RUNS to full radius first and only fades after.
                float fade = elapsed <= SweepTime
                    ? 1f
                    : 1f - Mathf.Clamp01((elapsed - SweepTime) / Mathf.Max(0.01f, HoldTime));

                if (ringMat != null)
                {
                    // Ring alpha holds at 0.85 during the sweep, then drops to 0 across HoldTime.
                    ringMat.SetFloat("_Alpha", Mathf.Clamp01(0.85f * fade));
                }
                if (shellMat != null)
                {
                    // Thins as it grows: the shell is the air the ball throws off, and dispersing
                    // air is what makes a blast feel violent rather than just bright.
                    shellMat.SetFloat("_Alpha", Mathf.Clamp01(0.42f * (1f - eased * 0.75f) * fade));
                }
                yield return null;
            }

            // Materials were created with new, so they are destroyed by hand; destroying the
            // object does not free them.
            if (ringMat != null) Destroy(ringMat);
            if (shellMat != null) Destroy(shellMat);
            Destroy(gameObject);
        }

        Transform BuildQuad(string name, Vector3 worldPos, Color tint, out Material mat)
        {
            var go = new GameObject(name);
            // Parented so one Destroy on the root removes the ring and shell together.
            go.transform.SetParent(transform, true);
            go.transform.position = worldPos;
            // A Unity quad faces along Z; rotating 90 degrees about X lays it flat facing up.
            go.transform.rotation = Quaternion.Euler(90f, 0f, 0f);
            // Starts at zero so nothing shows before the first frame scales it.
            go.transform.localScale = Vector3.zero;
            go.AddComponent<MeshFilter>().sharedMesh = QuadMesh;

            var renderer = AddRenderer(go);
            mat = MakeGlowMaterial(tint, 1.55f);
            // Both names are set so the texture binds whichever main-texture property the shader
            // exposes.
            if (mat.HasProperty("_BaseMap")) mat.SetTexture("_BaseMap", RingTexture);
            if (mat.HasProperty("_MainTex")) mat.SetTexture("_MainTex", RingTexture);
            renderer.sharedMaterial = mat;

            return go.transform;
        }

        Transform BuildSphere(string name, Vector3 worldPos, Color tint, out Material mat)
        {
            var go = new GameObject(name);
            go.transform.SetParent(transform, true);
            go.transform.position = worldPos;
            go.transform.localScale = Vector3.zero;
            go.AddComponent<MeshFilter>().sharedMesh = SphereMesh;

            // Cull-off with a rim glow gives a transparent shell rather than a solid sphere that
            // swallows the player's view while the shell is still small.
            var renderer = AddRenderer(go);
            mat = MakeGlowMaterial(tint, 1.20f);
            // Zero turns off culling, so the shell's inside faces render once the camera is
            // enclosed.
            if (mat.HasProperty("_Cull")) mat.SetFloat("_Cull", 0f);
            if (mat.HasProperty("_RimStrength")) mat.SetFloat("_RimStrength", 2.4f);
            if (mat.HasProperty("_RimPower")) mat.SetFloat("_RimPower", 1.5f);
            renderer.sharedMaterial = mat;

            return go.transform;
        }

        static MeshRenderer AddRenderer(GameObject go)
        {
            var r = go.AddComponent<MeshRenderer>();
            // Shadows and probes are off because the effect is a glow that should neither cast nor
            // take lighting.
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            r.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            r.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
            return r;
        }

        static Material MakeGlowMaterial(Color tint, float intensity)
        {
            // Prefer the game's glow shader; fall back to a plain unlit tint.
            Shader shader = Shader.Find("VRShooter/ArcadeGlow");
            // If both shader lookups fail, the Material constructor receives null.
            var mat = new Material(shader != null ? shader : Shader.Find("Unlit/Color"));

            if (mat.HasProperty("_GlowColor")) mat.SetColor("_GlowColor", tint);
            if (mat.HasProperty("_EdgeColor")) mat.SetColor("_EdgeColor", Color.Lerp(tint, Color.white, 0.55f));
            if (mat.HasProperty("_Intensity")) mat.SetFloat("_Intensity", intensity);
            if (mat.HasProperty("_Alpha")) mat.SetFloat("_Alpha", 0.8f);
            if (mat.HasProperty("_SrcBlend")) mat.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
            // Source alpha with destination one is additive blending, so overlapping blasts
            // brighten instead of hiding each other.
            if (mat.HasProperty("_DstBlend")) mat.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.One);
            if (mat.HasProperty("_PulseAmount")) mat.SetFloat("_PulseAmount", 0f);
            // Drawn after ordinary transparent objects so the glow sits over them.
            mat.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent + 200;

            return mat;
        }

        static Mesh QuadMesh
        {
            get
            {
                if (_quadMesh == null) _quadMesh = PrimitiveMesh(PrimitiveType.Quad);
                return _quadMesh;
            }
        }

        static Mesh SphereMesh
        {
            get
            {
                if (_sphereMesh == null) _sphereMesh = PrimitiveMesh(PrimitiveType.Sphere);
                return _sphereMesh;
            }
        }

        static Mesh PrimitiveMesh(PrimitiveType type)
        {
            // Meshes come from a shared cache, so the shockwave never owns or destroys them.
            return PrimitiveMeshCache.Get(type);
        }

        /// <summary>
        /// The ring's soft circular alpha, in code so no second asset has to ship. White, with a
        /// feathered band - the tint comes from the material, not from baking colour in here.
        /// </summary>
        static Texture2D RingTexture
        {
            get
            {
                if (_ringTexture != null) return _ringTexture;

                // 128 by 128 pixels, built once and kept across scene loads by the hide flags.
                const int size = 128;
                var tex = new Texture2D(size, size, TextureFormat.RGBA32, mipChain: false, linear: true)
                {
                    name = "Shockwave Ring",
                    filterMode = FilterMode.Bilinear,
                    wrapMode = TextureWrapMode.Clamp,
                    hideFlags = HideFlags.HideAndDontSave,
                };

                var pixels = new Color32[size * size];
                for (int y = 0; y < size; y++)
                {
                    for (int x = 0; x < size; x++)
                    {
                        // Maps pixel centres to -1..1, so d equals 1 at the quad's inscribed
                        // circle.
                        float nx = (x + 0.5f) / size * 2f - 1f;
                        float ny = (y + 0.5f) / size * 2f - 1f;
                        float d = Mathf.Sqrt(nx * nx + ny * ny);

                        // A TORUS, not a filled disc: full only in a band hugging the rim,
                        // falling off both inward and out, plus a faint glow toward the middle.
                        float band = d > 1f ? 0f : Mathf.Clamp01(1f - Mathf.Abs(d - 0.93f) / 0.17f);
                        float rimCore = band * band;
                        float glow = Mathf.Clamp01(1f - d) * 0.16f;
                        float a = Mathf.Clamp01(rimCore + glow);

                        pixels[y * size + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(a * 255f));
                    }
                }

                tex.SetPixels32(pixels);
                // Uploaded without mips and made unreadable, so the pixel data cannot be read back
                // afterwards.
                tex.Apply(updateMipmaps: false, makeNoLongerReadable: true);
                _ringTexture = tex;
                return _ringTexture;
            }
        }
    }
}
