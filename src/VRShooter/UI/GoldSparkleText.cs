/*
 * Tints a UI Text with a gold colour that sweeps back and forth, and scatters short-lived star
 * glints over its box. Update runs three steps in order: the shimmer, then a jittered spawn timer
 * that adds a glint only while fewer than maxSparkles are live, then an aging pass that scales,
 * spins, fades and destroys each glint. Glints are child Images under a stretched "Sparkles"
 * object made in Awake, and they share one star sprite that is built on first use and cached in a
 * static field. All timing uses unscaled time, so the effect keeps running while time is paused.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace VRShooter.UI
{
    [RequireComponent(typeof(Text))]
    public sealed class GoldSparkleText : MonoBehaviour
    {
        [Header("Gold")]
        public Color deepGold = new Color(0.85f, 0.62f, 0.11f);
        public Color paleGold = new Color(1f, 0.95f, 0.68f);

        /// <summary>
        /// Angular rate of the sine in radians per second; at 1.6 one full sweep takes about 3.9 s
        /// (2π / 1.6).
        /// </summary>
        public float shimmerSpeed = 1.6f;

        [Header("Sparkles")]
        [Min(0)]
        public int maxSparkles = 5;

        /// <summary>
        /// Mean wait in seconds between spawn attempts; each wait is scaled by a random 0.6–1.4, so
        /// 0.34 gives 0.204 to 0.476 s.
        /// </summary>
        public float spawnInterval = 0.34f;

        /// <summary>
        /// Mean lifetime in seconds, scaled per glint by a random 0.7–1.3.
        /// </summary>
        public float sparkleLife = 0.55f;
        /// <summary>
        /// Base edge length in canvas units, scaled per glint by a random 0.7–1.35.
        /// </summary>
        public float sparkleSize = 15f;

        private Text _label;
        private RectTransform _rect;
        private Transform _sparkleRoot;
        private readonly List<Sparkle> _sparkles = new List<Sparkle>();
        private float _spawnTimer;

        // A tiny four-point star fading out from a bright centre — drawn at runtime so there is no texture
        // asset to keep in sync with the project.
        private static Sprite _starSprite;

        /// <summary>
        /// A value type: Update copies each entry, edits the copy and writes it back into the list.
        /// </summary>
        private struct Sparkle
        {
            public RectTransform Rect;
            public Image Image;
            public float Age;
            public float Life;
            public float Spin;
            public float Size;
        }

        private static Sprite StarSprite
        {
            get
            {
                if (_starSprite != null) return _starSprite;

                // Linear colour space and no mipmaps; HideAndDontSave keeps the texture out of the
                // scene and out of saving.
                var texture = new Texture2D(32, 32, TextureFormat.RGBA32, false, true)
                {
                    name = "UI Gold Glint",
                    filterMode = FilterMode.Bilinear,
                    wrapMode = TextureWrapMode.Clamp,
                    hideFlags = HideFlags.HideAndDontSave
                };

                var pixels = new Color32[32 * 32];
                for (int y = 0; y < 32; y++)
                {
                    for (int x = 0; x < 32; x++)
                    {
                        // Maps pixel centres onto -1..1, e.g. x = 0 gives u = 0.5 / 32 × 2 − 1 =
                        // −0.96875.
                        float u = (x + 0.5f) / 32f * 2f - 1f;
                        float v = (y + 0.5f) / 32f * 2f - 1f;

                        // A soft radial blob plus two thin bars crossing at the centre.
                        float distance = (u * u + v * v);
                        // Falls off fast: at squared distance 0.01 (radius 0.1) the core is e^-1 ≈
                        // 0.37.
                        float core = Mathf.Exp(-distance / 0.010f);
                        // A thin horizontal streak whose strength fades linearly to zero at the
                        // left and right edges.
                        float barH = Mathf.Exp(-(v * v) / 0.0014f) * Mathf.Max(0f, 1f - Mathf.Abs(u));
                        float barV = Mathf.Exp(-(u * u) / 0.0014f) * Mathf.Max(0f, 1f - Mathf.Abs(v));

                        // The terms can sum past 1 near the centre (up to 1 + 0.9 + 0.9 = 2.8),
                        // hence the clamp.
                        float alpha = Mathf.Clamp01(core + barH * 0.9f + barV * 0.9f);
                        pixels[y * 32 + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(alpha * 255f));
                    }
                }

                texture.SetPixels32(pixels);
                // Uploads without mipmaps and marks the texture non-readable, so its CPU-side
                // pixel copy is released.
                texture.Apply(false, true);

                _starSprite = Sprite.Create(texture, new Rect(0, 0, 32, 32), new Vector2(0.5f, 0.5f));
                _starSprite.hideFlags = HideFlags.HideAndDontSave;
                return _starSprite;
            }
        }

        private void Awake()
        {
            _label = GetComponent<Text>();
            _rect = GetComponent<RectTransform>();

            // Sparkles live in their own full-size child so they never inherit the label's alignment or
            // are clipped by it.
            var go = new GameObject("Sparkles", typeof(RectTransform));
            _sparkleRoot = go.transform;
            _sparkleRoot.SetParent(transform, false);
            var r = (RectTransform)_sparkleRoot;
            r.anchorMin = Vector2.zero;
            r.anchorMax = Vector2.one;
            r.offsetMin = Vector2.zero;
            r.offsetMax = Vector2.zero;

            // Stops the glints from catching pointer events meant for anything underneath.
            var group = go.AddComponent<CanvasGroup>();
            group.blocksRaycasts = false;
        }

        private void Update()
        {
            float dt = Time.unscaledDeltaTime;

            // Shimmer: sweep the text colour between deep gold and pale gold, so even between sparkles the
            // words catch the eye as though the light is moving across them.
            if (_label != null)
            {
                float wave = 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * shimmerSpeed);
                // Remapping the wave to 0.3–1 keeps the colour from ever reaching full deepGold.
                _label.color = Color.Lerp(deepGold, paleGold, wave * 0.7f + 0.3f);
            }

            // Spawn. A little jitter on the interval so the glints do not march in lockstep.
            _spawnTimer -= dt;
            if (_spawnTimer <= 0f)
            {
                _spawnTimer = spawnInterval * Random.Range(0.6f, 1.4f);
                // The timer is reset even when the cap is reached, so the next attempt waits a
                // whole new interval.
                if (_sparkles.Count < maxSparkles) SpawnSparkle();
            }

            // Age, grow, fade, spin — and clean up the dead.
            for (int i = _sparkles.Count - 1; i >= 0; i--)
            {
                var s = _sparkles[i];
                s.Age += dt;

                // A null Rect covers a glint object destroyed by something other than this loop.
                if (s.Age >= s.Life || s.Rect == null)
                {
                    if (s.Rect != null) Destroy(s.Rect.gameObject);
                    _sparkles.RemoveAt(i);
                    continue;
                }

                float t = s.Age / s.Life;
                // Grows from 0.1 to full size over the first quarter of its life, then shrinks to
                // 0; t = 0.125 gives 0.55, t = 0.625 gives 0.5.
                float growth = t < 0.25f ? Mathf.Lerp(0.1f, 1f, t / 0.25f) : Mathf.Lerp(1f, 0f, (t - 0.25f) / 0.75f);
                s.Rect.localScale = Vector3.one * growth;
                s.Rect.localRotation = Quaternion.Euler(0f, 0f, s.Spin * s.Age);

                if (s.Image != null)
                {
                    var color = s.Image.color;
                    // Fades slowly at first, then faster: at t = 0.5 alpha is 0.75.
                    color.a = Mathf.Clamp01(1f - t * t);
                    s.Image.color = color;
                }

                _sparkles[i] = s;
            }
        }

        private void SpawnSparkle()
        {
            if (_rect == null || _sparkleRoot == null) return;

            var go = new GameObject("Glint", typeof(RectTransform), typeof(Image));
            var rect = (RectTransform)go.transform;
            rect.SetParent(_sparkleRoot, false);

            // Scatter across the label's own box, kept to the middle of its height.
            var bounds = _rect.rect;
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
            // With centred anchors, positions are offsets from the label's centre; the vertical
            // range is held to 70% of the box.
            rect.anchoredPosition = new Vector2(
                Random.Range(bounds.xMin, bounds.xMax),
                Random.Range(bounds.yMin * 0.7f, bounds.yMax * 0.7f));

            float size = sparkleSize * Random.Range(0.7f, 1.35f);
            rect.sizeDelta = new Vector2(size, size);

            var image = go.GetComponent<Image>();
            image.sprite = StarSprite;
            image.raycastTarget = false;
            image.color = Color.Lerp(paleGold, Color.white, Random.Range(0f, 0.5f));

            _sparkles.Add(new Sparkle
            {
                Rect = rect,
                Image = image,
                Age = 0f,
                Life = sparkleLife * Random.Range(0.7f, 1.3f),
                Spin = Random.Range(-90f, 90f),
                Size = size
            });
        }
    }
}
