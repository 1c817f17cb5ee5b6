using UnityEngine;
using UnityEngine.UI;

namespace VRShooter.UI
{
    /// <summary>
    /// Soft violet halo for the main menu's "Infestation" title logo.
    /// A pre-baked glow (Resources/UI/Logo_Infest_Glow) is laid over the
    /// logo's rect and breathes slowly.
    ///
    /// AUTHORING: add this component to the GameObject that carries the Image
    /// ("Infestation") in ModernMainCanvas. It adds a full-rect child image,
    /// placed first among the logo's children, that shows the halo.
    /// </summary>
    [RequireComponent(typeof(Image))]
    public sealed class MenuLogoGlow : MonoBehaviour
    {
        [Tooltip("Halo colour. Defaults to the logo's magenta/violet.")]
        public Color glowColor = new Color(0.86f, 0.24f, 1f);

        [Tooltip("Extra spread past the logo's rect. The baked glow already " +
                 "contains its own falloff inside the source image's padding, " +
                 "so this stays at 0.")]
        public float spread;

        [Tooltip("Resources path of the pre-baked silhouette glow.")]
        public string glowSpritePath = "UI/Logo_Infest_Glow";

        [Range(0f, 2f)]
        public float baseOpacity = 0.85f;

        [Range(0f, 1f)]
        public float pulseAmount = 0.14f;

        public float pulseSpeed = 1.1f;

        private Image _halo;
        /// <summary>
        /// Static, so every instance shares one sprite and the load or build runs once per domain.
        /// </summary>
        private static Sprite _glowSprite;
        /// <summary>
        /// Remembers a failed load so the warning is logged once and later instances skip the
        /// lookups.
        /// </summary>
        private static bool _glowSpriteMissing;

        private void Start()
        {
            // With no glow, _halo stays null and Update does nothing.
            var glow = GlowSprite();
            if (glow == null) return;

            var rt = (RectTransform)transform;
            var go = new GameObject("Logo Glow", typeof(RectTransform), typeof(Image));
            var holderRt = (RectTransform)go.transform;
            holderRt.SetParent(rt, false);
            holderRt.anchorMin = Vector2.zero;
            holderRt.anchorMax = Vector2.one;
            // spread is a fraction of the logo's size: 0.1 on a 400x100 rect adds 40 and 10 on
            // each side.
            var extraX = rt.rect.width * spread;
            var extraY = rt.rect.height * spread;
            holderRt.offsetMin = new Vector2(-extraX, -extraY);
            holderRt.offsetMax = new Vector2(extraX, extraY);
            // First sibling draws before the logo's other children, so the halo sits behind them.
            holderRt.SetAsFirstSibling();

            _halo = go.GetComponent<Image>();
            _halo.sprite = glow;
            _halo.raycastTarget = false; // buttons always win

            _halo.color = new Color(glowColor.r, glowColor.g, glowColor.b, Mathf.Clamp01(baseOpacity));
        }

        private void Update()
        {
            if (_halo == null) return;
            var opacity = baseOpacity +
                          Mathf.Sin(Time.unscaledTime * pulseSpeed) * pulseAmount * baseOpacity;
            _halo.color = new Color(glowColor.r, glowColor.g, glowColor.b, Mathf.Clamp01(opacity));
        }

        private Sprite GlowSprite()
        {
            if (_glowSprite != null) return _glowSprite;
            if (_glowSpriteMissing) return null;

            // Import as Sprite (2D and UI); a Texture2D import is also handled.
            _glowSprite = Resources.Load<Sprite>(glowSpritePath);
            if (_glowSprite != null) return _glowSprite;

            var texture = Resources.Load<Texture2D>(glowSpritePath);
            if (texture == null)
            {
                _glowSpriteMissing = true;
                Debug.LogWarning($"[MenuLogoGlow] No glow sprite at " +
                                 $"Resources/{glowSpritePath} - the logo will " +
                                 $"render without its halo.");
                return null;
            }
            // A Texture2D-only import gets a sprite over the whole texture with a centred pivot.
            _glowSprite = Sprite.Create(texture,
                new Rect(0f, 0f, texture.width, texture.height),
                new Vector2(0.5f, 0.5f));
            _glowSprite.name = "Logo Silhouette Glow";
            return _glowSprite;
        }
    }
}
