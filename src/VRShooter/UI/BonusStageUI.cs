/*
 * Draws the bonus stage HUD on its own overlay canvas: a pulsing title card with a subtitle line,
 * a countdown clock, a draining timer bar and a tally line. Ensure creates the single instance,
 * and Awake builds every widget and then hides them all. ShowIntro and ShowResult each start a
 * card coroutine that replaces any card still on screen, and they return its duration so the
 * caller can wait it out. During a round the caller calls SetProgress repeatedly to show the
 * clock, the bar and the tally.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using VRShooter.Core;

namespace VRShooter.UI
{
    /// <summary>
    /// The bonus stage HUD, drawn in gold: the centred title card, the live
    /// clock with its draining timer bar, and the caught/missed tally. The
    /// rules live elsewhere; this only draws.
    /// Self-creates its own canvas so it needs no scene wiring.
    /// </summary>
    public sealed class BonusStageUI : MonoBehaviour
    {
        /// <summary>
        /// The single live instance; Awake keeps the first and destroys later copies.
        /// </summary>
        private static BonusStageUI _instance;
        private static readonly Color Gold = new Color(1f, 0.84f, 0.18f);
        private static readonly Color Warn = new Color(1f, 0.34f, 0.22f);

        private Text _title;
        private Text _brief;
        private Text _tally;
        private Text _clock;
        private Image _timerTrack;
        private Image _timerFill;
        /// <summary>
        /// Fetched early in Awake, before any CreateText call, because CreateText reads it.
        /// </summary>
        private Font _font;
        /// <summary>
        /// The card coroutine currently running, or null; it lets a new card stop the old one.
        /// </summary>
        private Coroutine _cardRoutine;

        public static BonusStageUI Ensure()
        {
            if (_instance != null) return _instance;
            GameObject go = new GameObject("Bonus Stage UI", typeof(RectTransform));
            _instance = go.AddComponent<BonusStageUI>();
            return _instance;
        }

        private void Awake()
        {
            if (_instance != null && _instance != this)
            {
                Destroy(gameObject);
                return;
            }
            _instance = this;
            DontDestroyOnLoad(gameObject);
            _font = ArcadeFont.Get();

            Canvas canvas = gameObject.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Below the weapon draft overlay's order of 270, so the draft draws on top of this
            // HUD.
            canvas.sortingOrder = 260;
            CanvasScaler scaler = gameObject.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            scaler.matchWidthOrHeight = 0.5f;

            _title = CreateText("Bonus Title", 74, new Vector2(0.5f, 0.70f), new Vector2(1400, 110));
            _brief = CreateText("Bonus Brief", 30, new Vector2(0.5f, 0.635f), new Vector2(1400, 60));
            _tally = CreateText("Bonus Tally", 34, new Vector2(0.5f, 0.125f), new Vector2(900, 60));
            _clock = CreateText("Bonus Clock", 40, new Vector2(0.5f, 0.185f), new Vector2(400, 60));
            _timerTrack = CreateBar("Bonus Timer Track", new Color(0f, 0f, 0f, 0.55f), new Vector2(620, 14));
            // Track and fill get the same anchor and size from CreateBar. The fill is created
            // second, so as the later sibling it draws over the track.
            _timerFill = CreateBar("Bonus Timer Fill", Gold, new Vector2(620, 14));
            // A horizontal fill from the left means lowering fillAmount drains the bar from right
            // to left. The fill needs a sprite for that, as the shield bar's does.
            _timerFill.sprite = ShieldStatusUI.WhiteSprite();
            _timerFill.type = Image.Type.Filled;
            _timerFill.fillMethod = Image.FillMethod.Horizontal;
            _timerFill.fillOrigin = (int)Image.OriginHorizontal.Left;

            // Nothing shows until a Show method or SetProgress is called.
            HideAll();
        }

        private Text CreateText(string name, int size, Vector2 anchor, Vector2 sizeDelta)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(transform, false);
            Text t = go.AddComponent<Text>();
            t.font = _font;
            t.fontSize = size;
            t.alignment = TextAnchor.MiddleCenter;
            t.color = Color.white;
            t.raycastTarget = false;
            t.horizontalOverflow = HorizontalWrapMode.Overflow;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            RectTransform rt = t.rectTransform;
            rt.anchorMin = rt.anchorMax = anchor;
            rt.sizeDelta = sizeDelta;
            Outline o = go.AddComponent<Outline>();
            o.effectColor = new Color(0f, 0f, 0f, 0.92f);
            o.effectDistance = new Vector2(3, -3);
            return t;
        }

        /// <summary>
        /// Every bar is anchored at 0.155 of the height, between the clock above it (0.185) and the
        /// tally below it (0.125).
        /// </summary>
        private Image CreateBar(string name, Color color, Vector2 size)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(transform, false);
            Image img = go.AddComponent<Image>();
            img.color = color;
            img.raycastTarget = false;
            RectTransform rt = img.rectTransform;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.155f);
            rt.sizeDelta = size;
            return img;
        }

        public void HideAll()
        {
            _title.enabled = _brief.enabled = false;
            _tally.enabled = _clock.enabled = false;
            _timerTrack.enabled = _timerFill.enabled = false;
        }

        /// <summary>Centred mode card. Returns how long the card stays up,
        /// so the caller knows how long to wait before starting the round.</summary>
        public float ShowIntro(BonusStageType type, int roundNumber, int roundCount)
        {
            // Stopping the old coroutine leaves its title on screen, but the new coroutine
            // re-enables and rewrites both lines at once.
            if (_cardRoutine != null) StopCoroutine(_cardRoutine);
            _cardRoutine = StartCoroutine(CardRoutine(
                BonusStageSchedule.TitleOf(type),
                "BONUS " + roundNumber + " OF " + roundCount + "   -   " + BonusStageSchedule.BriefOf(type),
                Gold, 2.4f));
            // Matches the duration passed above; change both together.
            return 2.4f;
        }

        public float ShowResult(string headline, string detail, bool perfect)
        {
            if (_cardRoutine != null) StopCoroutine(_cardRoutine);
            _cardRoutine = StartCoroutine(CardRoutine(headline, detail,
                perfect ? new Color(0.35f, 1f, 0.55f) : Gold, 3.2f));
            // The result card replaces the live round display; a later SetProgress call turns
            // these back on.
            _tally.enabled = _clock.enabled = false;
            _timerTrack.enabled = _timerFill.enabled = false;
            return 3.2f;
        }

        private IEnumerator CardRoutine(string title, string brief, Color color, float duration)
        {
            _title.enabled = _brief.enabled = true;
            _title.text = title;
            _title.color = color;
            _brief.text = brief;
            float elapsed = 0f;
            while (elapsed < duration)
            {
                elapsed += Time.unscaledDeltaTime;
                // For the first quarter second the title shrinks from 1.5x to 1x (at 0.125 s it is
                // 1.25x), then it wobbles ±3.5% around 1x.
                float pulse = elapsed < 0.25f
                    ? Mathf.Lerp(1.5f, 1f, elapsed / 0.25f)
                    : 1f + Mathf.Sin(elapsed * 7f) * 0.035f;
                _title.rectTransform.localScale = Vector3.one * pulse;
                yield return null;
            }
            // Clearing the handle marks that no card is running. A stopped routine never reaches
            // this line; its replacement has already reassigned the handle.
            _title.enabled = _brief.enabled = false;
            _cardRoutine = null;
        }

        public void SetProgress(float remaining, float total, string tally)
        {
            _tally.enabled = _clock.enabled = true;
            _timerTrack.enabled = _timerFill.enabled = true;
            // A zero or negative total gives an empty bar instead of a division by zero. For
            // example, 15 of 30 seconds left gives fillAmount 0.5.
            float ratio = total > 0f ? Mathf.Clamp01(remaining / total) : 0f;
            _timerFill.fillAmount = ratio;
            // At 5 seconds or less, the bar and the clock turn to the warning colour and the clock
            // pulses ±12%. The text is rounded up, so 4.2 seconds shows 5.
            bool low = remaining <= 5f;
            _timerFill.color = low ? Warn : Gold;
            _clock.text = Mathf.CeilToInt(Mathf.Max(0f, remaining)).ToString();
            _clock.color = low ? Warn : Color.white;
            _clock.rectTransform.localScale = low
                ? Vector3.one * (1f + Mathf.Sin(Time.unscaledTime * 14f) * 0.12f)
                : Vector3.one;
            _tally.text = tally;
        }
    }
}
