/*
 * Builds and animates a see-through sphere shield around a GameObject. Attach adds at most one
 * component per object and builds a child sphere shell, a smaller inner sphere and a point light,
 * all hidden until SetVisible(true). The owner calls Tick with the seconds left. Tick moves the
 * alpha through a pulse and a flicker, spins both spheres, and blinks faster as the time runs out.
 * Flare adds a brightness spike that Tick fades out. The two materials belong to this instance and
 * are destroyed in OnDestroy.
 */
using UnityEngine;
using VRShooter.Core;

namespace VRShooter.Player
{
    [DisallowMultipleComponent]
    public sealed class ShieldBubbleVFX : MonoBehaviour
    {
        /// <summary>
        /// Once remaining drops below this many seconds, Tick starts blinking the outer shell.
        /// </summary>
        public const float WarnTime = 5f;
        /// <summary>
        /// These three values are written to the matching shader properties only when the material
        /// has them; the inner sphere overrides two of them.
        /// </summary>
        private const float ViewMaskInner = 0.62f;
        private const float ViewMaskOuter = 1.12f;
        private const float ViewMaskFloor = 0.1f;

        private static readonly Color Tint = new Color(0.32f, 0.78f, 1f);
        /// <summary>
        /// Stays null until Build runs, and Tick and SetVisible do nothing until then.
        /// </summary>
        private Transform _shell;
        private Transform _innerShell;
        private Material _material;
        private Material _innerMaterial;
        private Light _light;
        /// <summary>
        /// Flare sets this to 1 and Tick lowers it by 3.5 per second, so a flare fades in about
        /// 0.29 s.
        /// </summary>
        private float _impactFlash;

        /// <summary>
        /// A second call on the same object returns the existing component and does not rebuild, so
        /// that call's radius is ignored; a null target returns null.
        /// </summary>
        public static ShieldBubbleVFX Attach(GameObject target, float radius)
        {
            if (target == null) return null;
            var existing = target.GetComponent<ShieldBubbleVFX>();
            if (existing != null) return existing;
            var vfx = target.AddComponent<ShieldBubbleVFX>();
            vfx.Build(radius);
            return vfx;
        }

        private void Build(float radius)
        {
            Mesh sphere = PrimitiveMeshCache.Sphere;

            var root = new GameObject("Shield Bubble");
            root.transform.SetParent(transform, false);
            root.transform.localPosition = Vector3.zero;
            // The root is scaled by the diameter, so radius 0.5 gives a scale of 1, and the inner
            // sphere and the light inherit this scale.
            root.transform.localScale = Vector3.one * (radius * 2f);
            root.AddComponent<MeshFilter>().sharedMesh = sphere;
            var renderer = root.AddComponent<MeshRenderer>();
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;

            var shader = Shader.Find("VRShooter/ArcadeGlow");
            // If the custom shader is not found, Unlit/Color is used. Every property write below
            // checks HasProperty, so the fallback just skips settings it lacks.
            _material = new Material(shader != null ? shader : Shader.Find("Unlit/Color"));
            _material.name = "ShieldBubbleMat";
            if (_material.HasProperty("_GlowColor")) _material.SetColor("_GlowColor", Tint);
            if (_material.HasProperty("_EdgeColor")) _material.SetColor("_EdgeColor", Color.Lerp(Tint, Color.white, 0.4f));
            if (_material.HasProperty("_Intensity")) _material.SetFloat("_Intensity", 0.55f);
            if (_material.HasProperty("_Alpha")) _material.SetFloat("_Alpha", 0.14f);
            ApplyViewMask(_material);
            // Zero is CullMode.Off, so both faces draw and the bubble stays visible from inside
            // it.
            if (_material.HasProperty("_Cull")) _material.SetFloat("_Cull", 0f);
            if (_material.HasProperty("_SrcBlend")) _material.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
            // SrcAlpha with One gives additive blending, so the shell brightens what is behind it
            // and never darkens it.
            if (_material.HasProperty("_DstBlend")) _material.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.One);
            if (_material.HasProperty("_RimStrength")) _material.SetFloat("_RimStrength", 0.9f);
            if (_material.HasProperty("_RimPower")) _material.SetFloat("_RimPower", 1.6f);
            // Queue 3100 draws after the default Transparent queue of 3000.
            _material.renderQueue = 3100;
            renderer.sharedMaterial = _material;

            var inner = PrimitiveMeshCache.BuildVisual(PrimitiveType.Sphere, "Shield Bubble Inner", root.transform);
            // The inner sphere is parented to the root, so 0.93 is relative to it: 93% of the
            // outer size.
            inner.transform.localScale = Vector3.one * 0.93f;
            // The inner material copies every setting of the outer one, then overrides only the
            // rim and view-mask values.
            _innerMaterial = new Material(_material);
            _innerMaterial.name = "ShieldBubbleInnerMat";
            if (_innerMaterial.HasProperty("_RimStrength")) _innerMaterial.SetFloat("_RimStrength", 1.4f);
            if (_innerMaterial.HasProperty("_RimPower")) _innerMaterial.SetFloat("_RimPower", 2.6f);
            if (_innerMaterial.HasProperty("_ViewMaskInner")) _innerMaterial.SetFloat("_ViewMaskInner", 0.78f);
            if (_innerMaterial.HasProperty("_ViewMaskFloor")) _innerMaterial.SetFloat("_ViewMaskFloor", 0f);
            inner.GetComponent<MeshRenderer>().sharedMaterial = _innerMaterial;
            _innerShell = inner.transform;

            var lightGo = new GameObject("ShieldLight");
            lightGo.transform.SetParent(root.transform, false);
            _light = lightGo.AddComponent<Light>();
            _light.type = LightType.Point;
            _light.color = Tint;
            // The light reach grows with the bubble; for example, a radius of 0.5 gives a range of
            // 4.
            _light.range = radius * 8f;
            _light.intensity = 0.45f;
            _light.shadows = LightShadows.None;
            _light.renderMode = LightRenderMode.ForceVertex;

            _shell = root.transform;
            // The root holds the inner sphere and the light, so hiding it hides all three until a
            // caller shows it.
            SetVisible(false);
        }

        private static void ApplyViewMask(Material material)
        {
            if (material == null) return;
            if (material.HasProperty("_ViewMask")) material.SetFloat("_ViewMask", 1f);
            if (material.HasProperty("_ViewMaskInner")) material.SetFloat("_ViewMaskInner", ViewMaskInner);
            if (material.HasProperty("_ViewMaskOuter")) material.SetFloat("_ViewMaskOuter", ViewMaskOuter);
            if (material.HasProperty("_ViewMaskFloor")) material.SetFloat("_ViewMaskFloor", ViewMaskFloor);
        }

        public void SetVisible(bool visible)
        {
            if (_shell != null) _shell.gameObject.SetActive(visible);
        }

        /// <summary>Extra pop of brightness when a shot hits the bubble.</summary>
        public void Flare() { _impactFlash = 1f; }

        public void Tick(float remaining)
        {
            if (_shell == null || _material == null) return;

            // Time.deltaTime is used here, so the fade speed is only right if Tick runs once per
            // frame.
            _impactFlash = Mathf.MoveTowards(_impactFlash, 0f, Time.deltaTime * 3.5f);
            // pulse swings between 0 and 1 about every 2.4 s (2π/2.6); flicker does the same much
            // faster.
            float pulse = 0.5f + 0.5f * Mathf.Sin(Time.time * 2.6f);
            float flicker = 0.5f + 0.5f * Mathf.Sin(Time.time * 11.3f + 1.7f);
            // For example, at pulse 1 and flicker 1 with no flash the alpha is 0.24 + 0.04 = 0.28;
            // a fresh flare adds 0.35, giving 0.63.
            float alpha = Mathf.Lerp(0.13f, 0.24f, pulse) + flicker * 0.04f + _impactFlash * 0.35f;

            if (remaining < WarnTime)
            {
                // urgency runs from 0 at 5 s left to 1 at 0 s. At 2.5 s it is 0.5, so the rate is
                // 17.5 rad/s, and alpha drops to 18% for half of each sine cycle.
                float urgency = Mathf.InverseLerp(WarnTime, 0f, remaining);
                float rate = Mathf.Lerp(9f, 26f, urgency);
                if (Mathf.Sin(Time.time * rate) < 0f) alpha *= 0.18f;
            }

            _material.SetFloat("_Alpha", Mathf.Clamp01(alpha));
            _shell.localRotation = Quaternion.Euler(0f, Time.time * 26f, 0f);
            if (_innerShell != null && _innerMaterial != null)
            {
                // The inner sphere spins on two axes at other speeds than the outer one, so the
                // two layers never line up.
                _innerShell.localRotation = Quaternion.Euler(Time.time * 17f, Time.time * -41f, 0f);
                _innerMaterial.SetFloat("_Alpha", Mathf.Clamp01(alpha * 0.50f + flicker * 0.06f));
            }
            if (_light != null)
                _light.intensity = Mathf.Lerp(0.45f, 0.85f, pulse) + _impactFlash * 0.8f;
        }

        private void OnDestroy()
        {
            // Both materials were made with new Material in Build, so they are freed here along
            // with the component.
            if (_material != null) Object.Destroy(_material);
            if (_innerMaterial != null) Object.Destroy(_innerMaterial);
        }
    }
}
