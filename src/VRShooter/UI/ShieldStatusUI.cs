using UnityEngine;
using UnityEngine.UI;
using VRShooter.Player;

namespace VRShooter.UI
{
    /// <summary>
    /// How long the rescue shield has left.
    ///
    /// Shown to everyone: for a player it is their own protection, for the rest of
    /// the machine it is how long the downed crew is safe to leave behind.
    ///
    /// Builds its own screen canvas, and reads the shield every frame rather than
    /// running a timer of its own, so it cannot drift from the shield it is
    /// reporting on.
    /// </summary>
    public sealed class ShieldStatusUI : MonoBehaviour
    {
        static ShieldStatusUI _instance;

        static readonly Color Tint = new Color(0.32f, 0.78f, 1f);

        RectTransform _root;
        Text _label;
        Image _barFill;
        Image _barBack;
        /// <summary>
        /// Fallback until NoteDuration is called; only the bar uses it, the seconds label reads the
        /// shield directly.
        /// </summary>
        float _full = 30f;

        public static void Ensure()
        {
            if (_instance != null) return;
            var go = new GameObject("Shield Status UI", typeof(RectTransform));
            // Awake runs inside AddComponent, so it sets _instance before this assignment, which
            // then writes the same value.
            _instance = go.AddComponent<ShieldStatusUI>();
        }

        /// <summary>What a full shield counts as, noted from the pickup itself so the
        /// bar follows content changes instead of a number written here.</summary>
        public static void NoteDuration(float duration)
        {
            Ensure();
            // Floored at 0.1 so a zero or negative duration never becomes a divide by zero in the
            // fill.
            if (_instance != null) _instance._full = Mathf.Max(0.1f, duration);
        }

        void Awake()
        {
            // A duplicate, whether made in a scene or by Ensure, destroys itself so only one
            // canvas draws the shield.
            if (_instance != null && _instance != this)
            {
                Destroy(gameObject);
                return;
            }
            _instance = this;
            // Guarded because DontDestroyOnLoad may only be called while playing.
            if (Application.isPlaying) DontDestroyOnLoad(gameObject);

            var canvas = gameObject.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 240;

            var scaler = gameObject.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight = 0.5f;

            Build();
            // Starts hidden; Update shows it only while some shield has time left.
            SetShown(false);
        }

        void Build()
        {
            Font font = Resources.GetBuiltinResource<Font>("Arial.ttf");

            var rootGo = new GameObject("Shield", typeof(RectTransform));
            rootGo.transform.SetParent(transform, false);
            _root = rootGo.transform as RectTransform;
            _root.anchorMin = new Vector2(0.5f, 0f);
            _root.anchorMax = new Vector2(0.5f, 0f);
            _root.pivot = new Vector2(0.5f, 0f);
            // Anchored bottom-centre 150 units up, below the team prompt at 190.
            _root.anchoredPosition = new Vector2(0f, 150f);
            _root.sizeDelta = new Vector2(420f, 64f);

            var labelGo = new GameObject("Label", typeof(RectTransform));
            labelGo.transform.SetParent(_root, false);
            var label = labelGo.transform as RectTransform;
            label.anchorMin = new Vector2(0f, 0.48f);
            label.anchorMax = Vector2.one;
            label.offsetMax = label.offsetMin = Vector2.zero;

            _label = labelGo.AddComponent<Text>();
            _label.font = font;
            _label.fontSize = 26;
            _label.fontStyle = FontStyle.Bold;
            _label.alignment = TextAnchor.MiddleCenter;
            _label.color = Tint;
            _label.raycastTarget = false;

            var labelOutline = labelGo.AddComponent<Outline>();
            labelOutline.effectColor = new Color(0f, 0f, 0f, 0.9f);
            labelOutline.effectDistance = new Vector2(2f, -2f);

            // A bar as well as a number: a player under fire needs to read the
            // state in peripheral vision, and the seconds only in the centre.
            var barGo = new GameObject("Bar", typeof(RectTransform));
            barGo.transform.SetParent(_root, false);
            var bar = barGo.transform as RectTransform;
            bar.anchorMin = new Vector2(0f, 0f);
            bar.anchorMax = new Vector2(1f, 0.34f);
            bar.offsetMax = bar.offsetMin = Vector2.zero;

            _barBack = barGo.AddComponent<Image>();
            _barBack.color = new Color(0.05f, 0.1f, 0.18f, 0.78f);
            _barBack.raycastTarget = false;

            var fillGo = new GameObject("Fill", typeof(RectTransform));
            fillGo.transform.SetParent(barGo.transform, false);
            var fill = fillGo.transform as RectTransform;
            fill.anchorMin = Vector2.zero;
            fill.anchorMax = Vector2.one;
            fill.offsetMax = fill.offsetMin = Vector2.zero;

            _barFill = fillGo.AddComponent<Image>();
            _barFill.color = Tint;
            _barFill.raycastTarget = false;
            _barFill.sprite = WhiteSprite();
            _barFill.type = Image.Type.Filled;
            _barFill.fillMethod = Image.FillMethod.Horizontal;
            _barFill.fillOrigin = (int)Image.OriginHorizontal.Left;
        }

        void Update()
        {
            float left = 0f;
            // Null entries are skipped; with no players, or none shielded, left stays 0 and the
            // bar hides.
            var players = PlayerRegistry.Players;
            for (int i = 0; i < players.Count; i++)
            {
                PlayerHealth p = players[i];
                if (p == null) continue;
                // One figure is enough: the longest shield left is the one shown.
                if (p.ShieldTimeLeft > left) left = p.ShieldTimeLeft;
            }

            if (left <= 0f)
            {
                SetShown(false);
                return;
            }

            SetShown(true);
            // Clamped, so a shield longer than the noted duration shows a full bar rather than
            // overflowing.
            _barFill.fillAmount = Mathf.Clamp01(left / Mathf.Max(0.1f, _full));
            // Rounded up, so 0.2 s left still reads 1s and the label never shows 0s while visible.
            _label.text = "SHIELD  " + Mathf.CeilToInt(left) + "s";

            // Under five seconds the colour turns orange and pulses faster, so the
            // end of the shield is noticeable in advance.
            bool low = left < 5f;
            // Unscaled time keeps the pulse going while the game is paused or slowed.
            float pulse = 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * (low ? 14f : 3.2f));
            Color accent = low ? new Color(1f, 0.55f, 0.25f) : Color.white;
            // Outside the low band the tint only drifts 35% toward white, so the normal pulse
            // stays faint.
            _label.color = Color.Lerp(Tint, accent, pulse * (low ? 1f : 0.35f));
            _barFill.color = Color.Lerp(Tint, accent, pulse * (low ? 0.85f : 0.2f));
        }

        void SetShown(bool shown)
        {
            if (_root != null && _root.gameObject.activeSelf != shown) _root.gameObject.SetActive(shown);
        }

        /// <summary>
        /// A plain white sprite for a Filled bar: Filled works only on an Image with a sprite (one
        /// without draws a full quad whatever fillAmount says).
        /// </summary>
        internal static Sprite WhiteSprite()
        {
            var white = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            white.SetPixels32(new[] { new Color32(255, 255, 255, 255) });
            white.Apply(false, false);
            return Sprite.Create(white, new Rect(0f, 0f, 1f, 1f), new Vector2(0.5f, 0.5f));
        }
    }
}
