/*
 * Gives a pickup a pulsing glow made of three children: a point light, a translucent sphere halo
 * around the object, and a flat quad beneath it textured with a radial falloff. Attach adds the
 * component and calls Build, which creates the children and keeps their transforms and materials.
 * Each frame, Update drives the light intensity, the halo scale and both materials' alpha from one
 * sine phase, with the beacon's alpha running opposite to the halo's. Each instance creates its
 * own materials and destroys them in OnDestroy. The falloff texture is static and shared by every
 * instance.
 */
using UnityEngine;
using VRShooter.Core;

namespace VRShooter.Player
{
    [DisallowMultipleComponent]
    public class PickupGlowVFX : MonoBehaviour
    {
        /// <summary>
        /// Returns null for a null target. Otherwise the component is configured and built at once,
        /// so Update finds the children from its first frame.
        /// </summary>
        public static PickupGlowVFX Attach(GameObject target, Color colour, float radius)
        {
            if (target == null)
            {
                return null;
            }

            var vfx = target.AddComponent<PickupGlowVFX>();
            vfx.colour = colour;
            // Keeps every derived size above zero. For example, a radius of 0.02 becomes 0.1,
            // which gives a light range of 1.4.
            vfx.radius = Mathf.Max(0.1f, radius);
            vfx.Build();
            return vfx;
        }

        public Color colour = Color.white;
        public float pulseSpeed = 3.2f;
        public float radius = 0.55f;

        private Light _light;
        private Transform _halo;
        private Transform _beacon;
        private Material _haloMat;
        private Material _beaconMat;
        private float _baseHalo;

        private void Build()
        {
            var lightObj = new GameObject("PickupLight");
            lightObj.transform.SetParent(transform, false);
            lightObj.transform.localPosition = Vector3.up * (radius * 0.4f);

            _light = lightObj.AddComponent<Light>();
            _light.type = LightType.Point;
            _light.color = colour;
            // The range scales with the radius. The default of 0.55 gives 7.7.
            _light.range = radius * 14f;
            _light.intensity = 2.4f;
            _light.shadows = LightShadows.None;
            // ForceVertex makes this a non-important light that is evaluated per vertex, so it
            // never takes a per-pixel light slot.
            _light.renderMode = LightRenderMode.ForceVertex;

            // The halo is scaled to 2.1 radii, which is 1.155 at the default radius. Multiplying a
            // Color by 1.25 also multiplies its alpha channel.
            _halo = MakeShell("Halo", PrimitiveType.Sphere,
                Vector3.one * (radius * 2.1f), Quaternion.identity,
                colour * 1.25f, alpha: 0.3f, out _haloMat);
            // Stores the built scale so Update pulses around a fixed base instead of compounding
            // on the last frame's scale.
            _baseHalo = _halo.localScale.x;

            // Rotating the quad 90 degrees about X lays it flat, so its x and y scale cover the
            // ground and the z scale of 1 has no effect.
            _beacon = MakeShell("Beacon", PrimitiveType.Quad,
                new Vector3(radius * 5.2f, radius * 5.2f, 1f),
                Quaternion.Euler(90f, 0f, 0f),
                colour * 1.05f, alpha: 0.22f, out _beaconMat);
            _beacon.localPosition = Vector3.down * (radius * 0.55f);

            // The texture is set under both common main-texture names, because the custom shader
            // and the Unlit/Color fallback may expose different properties.
            if (_beaconMat.HasProperty("_BaseMap"))
            {
                _beaconMat.SetTexture("_BaseMap", RadialFalloff);
            }

            if (_beaconMat.HasProperty("_MainTex"))
            {
                _beaconMat.SetTexture("_MainTex", RadialFalloff);
            }
        }

        /// <summary>
        /// Built lazily on first access and then reused. HideAndDontSave keeps it out of the
        /// hierarchy and out of saved scenes.
        /// </summary>
        private static Texture2D _radialFalloff;

        private static Texture2D RadialFalloff
        {
            get
            {
                if (_radialFalloff != null)
                {
                    return _radialFalloff;
                }

                const int resolution = 64;
                var pixels = new Color32[resolution * resolution];
                for (var y = 0; y < resolution; y++)
                {
                    for (var x = 0; x < resolution; x++)
                    {
                        // Texel centres map into the range -1 to 1, so distance is 0 at the middle
                        // and reaches 1 at the edge midpoints.
                        var u = ((x + 0.5f) / resolution) * 2f - 1f;
                        var v = ((y + 0.5f) / resolution) * 2f - 1f;
                        var distance = Mathf.Sqrt(u * u + v * v);
                        var falloff = Mathf.Clamp01(1f - distance);
                        // A smoothstep is applied and then squared. At distance 0.5 the falloff is
                        // 0.5, stays 0.5 after the smoothstep, and becomes 0.25 when squared,
                        // giving alpha 64. Corners beyond distance 1 get 0.
                        falloff = falloff * falloff * (3f - 2f * falloff);
                        falloff *= falloff;
                        pixels[y * resolution + x] = new Color32(
                            255, 255, 255, (byte)Mathf.RoundToInt(falloff * 255f));
                    }
                }

                var texture = new Texture2D(resolution, resolution,
                    TextureFormat.RGBA32, false, linear: true)
                {
                    name = "Pickup Beacon Falloff",
                    filterMode = FilterMode.Bilinear,
                    wrapMode = TextureWrapMode.Clamp,
                    hideFlags = HideFlags.HideAndDontSave
                };
                texture.SetPixels32(pixels);
                // Drops the CPU-side copy once the pixels are uploaded. After this the texture
                // can't be read or written from script.
                texture.Apply(updateMipmaps: false, makeNoLongerReadable: true);
                _radialFalloff = texture;
                return _radialFalloff;
            }
        }

        /// <summary>
        /// Creates one child visual with its own new material, handed back through mat so the
        /// caller can destroy it later. Only the properties the chosen shader actually has are set,
        /// and the rim effect is turned on only for the sphere.
        /// </summary>
        private Transform MakeShell(
            string name, PrimitiveType prim, Vector3 scale, Quaternion rot,
            Color tint, float alpha, out Material mat)
        {
            var mesh = PrimitiveMeshCache.Get(prim);
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            go.transform.localScale = scale;
            go.transform.localRotation = rot;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;

            var renderer = go.AddComponent<MeshRenderer>();
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;

            var shader = Shader.Find("VRShooter/ArcadeGlow");
            mat = new Material(shader != null ? shader : Shader.Find("Unlit/Color"))
            {
                name = name + "_GlowMat"
            };
            if (mat.HasProperty("_GlowColor")) mat.SetColor("_GlowColor", tint);
            if (mat.HasProperty("_EdgeColor")) mat.SetColor("_EdgeColor",
                Color.Lerp(tint, Color.white, 0.25f));
            if (mat.HasProperty("_Intensity")) mat.SetFloat("_Intensity", 1.15f);
            if (mat.HasProperty("_Alpha")) mat.SetFloat("_Alpha", alpha);
            if (mat.HasProperty("_Cull")) mat.SetFloat("_Cull", 0f);
            // A source factor of SrcAlpha and a destination factor of One give additive blending,
            // so the glow brightens whatever is behind it.
            if (mat.HasProperty("_SrcBlend")) mat.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
            if (mat.HasProperty("_DstBlend")) mat.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.One);
            if (mat.HasProperty("_RimStrength"))
                mat.SetFloat("_RimStrength", prim == PrimitiveType.Sphere ? 1.4f : 0f);
            if (mat.HasProperty("_RimPower")) mat.SetFloat("_RimPower", 2.2f);
            // 3100 is past the standard transparent queue of 3000, so the glow draws after
            // ordinary transparent objects.
            mat.renderQueue = 3100;
            renderer.sharedMaterial = mat;

            var col = go.GetComponent<Collider>();
            if (col != null)
            {
                Destroy(col);
            }

            return go.transform;
        }

        private void Update()
        {
            // p oscillates between 0 and 1 with a period of 2π/3.2, about 1.96 seconds.
            var p = 0.5f + 0.5f * Mathf.Sin(Time.time * pulseSpeed);

            if (_light != null)
            {
                // Overrides the 2.4 set in Build, swinging between 1.7 and 3.6.
                _light.intensity = Mathf.Lerp(1.7f, 3.6f, p);
            }

            if (_halo != null)
            {
                _halo.localScale = Vector3.one * (_baseHalo * Mathf.Lerp(0.94f, 1.12f, p));
            }

            if (_haloMat != null && _haloMat.HasProperty("_Alpha"))
            {
                _haloMat.SetFloat("_Alpha", Mathf.Lerp(0.20f, 0.42f, p));
            }

            if (_beaconMat != null && _beaconMat.HasProperty("_Alpha"))
            {
                // Using 1 - p makes the beacon brightest while the halo is faintest.
                _beaconMat.SetFloat("_Alpha", Mathf.Lerp(0.14f, 0.32f, 1f - p));
            }

            if (_beacon != null)
            {
                // Sets the world rotation every frame, so the beacon stays flat even if the pickup
                // itself spins or tilts.
                _beacon.rotation = Quaternion.Euler(90f, 0f, 0f);
            }
        }

        /// <summary>
        /// Materials created with new Material are not freed along with the GameObject, so each one
        /// is destroyed here. The shared texture is left alone.
        /// </summary>
        private void OnDestroy()
        {
            if (_haloMat != null) Destroy(_haloMat);
            if (_beaconMat != null) Destroy(_beaconMat);
        }
    }
}
