using UnityEngine;
using VRShooter.Core;

namespace VRShooter.Weapons
{
    /// <summary>
    /// One shot's muzzle flash: a bright disc facing back down the barrel and a stretched core
    /// blown forward along the shot, tinted in the weapon's colour. It pops out, fades within a
    /// few frames and destroys itself, so every shot gets its own flash and rapid fire overlaps
    /// instead of restarting a single one.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class MuzzleFlashVFX : MonoBehaviour
    {
        /// Seconds from the shot to gone.
        const float Lifetime = 0.075f;
        /// World size of the flash at size 1; WeaponController asks for 2.2.
        const float BaseSize = 0.1f;

        Transform _disc;
        Transform _core;
        Material _material;
        Color _color = Color.white;
        float _size = 1f;
        float _age;

        /// <summary>
        /// Parents a new, idle flash to the muzzle at its tip. Call <see cref="Play"/> to fire it.
        /// Returns null without a muzzle.
        /// </summary>
        public static MuzzleFlashVFX Attach(Transform muzzle, float size)
        {
            if (muzzle == null) return null;
            var go = new GameObject("Muzzle Flash");
            go.transform.SetParent(muzzle, false);
            go.transform.localPosition = Vector3.zero;
            go.transform.localRotation = Quaternion.identity;
            var flash = go.AddComponent<MuzzleFlashVFX>();
            flash._size = Mathf.Max(0.05f, size);
            return flash;
        }

        /// <summary>Builds the flash in <paramref name="color"/> and starts it burning out.</summary>
        public void Play(Color color)
        {
            _age = 0f;
            _color = color;
            _material = MakeGlowMaterial(color);

            float s = _size * BaseSize;
            _disc = PrimitiveMeshCache.BuildVisual(PrimitiveType.Quad, "Flash Disc", transform).transform;
            _disc.localScale = new Vector3(s, s, 1f);
            // The flash is turned to face along the shot; the quad then faces back at the shooter.
            _disc.localPosition = Vector3.forward * (s * 0.15f);
            _disc.localRotation = Quaternion.Euler(0f, 0f, Random.Range(0f, 90f));
            _disc.GetComponent<MeshRenderer>().sharedMaterial = _material;

            _core = PrimitiveMeshCache.BuildVisual(PrimitiveType.Sphere, "Flash Core", transform).transform;
            _core.localScale = new Vector3(s * 0.45f, s * 0.45f, s * 1.3f);
            _core.localPosition = Vector3.forward * (s * 0.55f);
            _core.GetComponent<MeshRenderer>().sharedMaterial = _material;

            Animate(0f);
        }

        void Update()
        {
            // Unscaled, so a hit-stop landing on the same frame does not freeze the flash open.
            _age += Time.unscaledDeltaTime;
            if (_age >= Lifetime)
            {
                Destroy(gameObject);
                return;
            }
            Animate(_age / Lifetime);
        }

        void Animate(float p)
        {
            // Pops out past full size at once, then shrinks and fades as it burns out.
            float grow = Mathf.Lerp(1.15f, 0.55f, p);
            transform.localScale = Vector3.one * grow;
            float alpha = 1f - p * p;
            if (_material == null) return;
            if (_material.HasProperty("_Alpha")) _material.SetFloat("_Alpha", alpha);
            if (_material.HasProperty("_Color")) _material.SetColor("_Color", new Color(_color.r, _color.g, _color.b, alpha));
        }

        static Material MakeGlowMaterial(Color tint)
        {
            // Prefer the game's glow shader; fall back to a plain unlit tint.
            Shader shader = Shader.Find("VRShooter/ArcadeGlow");
            var mat = new Material(shader != null ? shader : Shader.Find("Unlit/Color")) { name = "Muzzle Flash" };
            if (mat.HasProperty("_GlowColor")) mat.SetColor("_GlowColor", tint);
            if (mat.HasProperty("_EdgeColor")) mat.SetColor("_EdgeColor", Color.Lerp(tint, Color.white, 0.7f));
            if (mat.HasProperty("_Intensity")) mat.SetFloat("_Intensity", 2.2f);
            if (mat.HasProperty("_Color")) mat.SetColor("_Color", tint);
            if (mat.HasProperty("_SrcBlend")) mat.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
            // Additive, so overlapping flashes of rapid fire brighten rather than hide each other.
            if (mat.HasProperty("_DstBlend")) mat.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.One);
            mat.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent + 200;
            return mat;
        }

        void OnDestroy()
        {
            // The material was made with new, so it is freed by hand; the meshes are shared.
            if (_material != null) Destroy(_material);
        }
    }
}
