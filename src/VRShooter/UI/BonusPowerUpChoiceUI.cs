/*
 * Runs a timed three-card weapon draft as a coroutine on an overlay canvas it builds itself.
 * Ensure returns the single instance and creates it on demand. Awake builds the heading, the timer
 * line and three card widgets once, then hides the canvas. Choose deals three distinct weapons and
 * shows the canvas. Each frame it polls keys, the axis, touch and the mouse to move the highlight
 * or confirm, until a pick is made or eight unscaled seconds pass. The highlighted card's weapon
 * is then stored in Chosen and the canvas hides, so callers should run Choose to completion before
 * reading Chosen.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using VRShooter.Core;
using VRShooter.Player;

namespace VRShooter.UI
{
    /// <summary>
    /// The end-of-bonus-wave draft. Three cards, each one weapon (all
    /// different - no point offering the same gun twice), a visible eight-
    /// second countdown, and a player who pays attention gets to keep what
    /// he chose.
    /// Keyboard or gamepad left / right (or A / D) to browse, Space /
    /// Enter / Ctrl / Shift, a gamepad button, a mouse click or a tap on a
    /// card to take it. If the timer runs out, the highlighted card is
    /// taken for them - the draft never stalls waiting on an answer that
    /// isn't coming.
    /// Auto-creates its own tiny canvas so scenes need no saved prefab.
    /// </summary>
    public sealed class BonusPowerUpChoiceUI : MonoBehaviour
    {
        /// <summary>
        /// The card positions in BuildCards centre on the middle card only when this count is
        /// three, and DealHand stops dealing at this many weapons.
        /// </summary>
        private const int CardCount = 3;
        /// <summary>
        /// Countdown length in unscaled seconds; when it runs out, the highlighted card is taken.
        /// </summary>
        private const float DecisionSeconds = 8f;

        /// <summary>
        /// Widgets and the dealt weapon for one card slot. BuildCards creates the widgets once and
        /// every draft reuses them, while Choose overwrites Type on each deal.
        /// </summary>
        private sealed class Card
        {
            public WeaponType Type;
            public RectTransform Root;
            public Image Frame;
            public Image Glow;
            public Text Name;
            public Text Subtitle;
        }

        /// <summary>
        /// The single live instance. Awake sets it, Ensure hands it out, and Awake destroys any
        /// second copy.
        /// </summary>
        private static BonusPowerUpChoiceUI _instance;
        private readonly List<Card> _cards = new List<Card>();
        private Canvas _canvas;
        private Text _heading;
        private Text _timerText;
        /// <summary>
        /// Index into _cards of the highlighted card. Move keeps it within 0..CardCount-1, and
        /// touch and mouse hits set it directly.
        /// </summary>
        private int _index;

        /// <summary>
        /// Written only at the end of Choose, so until that coroutine finishes it holds the
        /// previous draft's weapon or the enum default.
        /// </summary>
        public WeaponType Chosen { get; private set; }

        /// <summary>
        /// AddComponent runs Awake immediately, which stores _instance and builds the UI, so the
        /// returned component is ready for Choose.
        /// </summary>
        public static BonusPowerUpChoiceUI Ensure()
        {
            if (_instance != null) return _instance;
            GameObject go = new GameObject("Bonus Power-Up Draft", typeof(RectTransform));
            _instance = go.AddComponent<BonusPowerUpChoiceUI>();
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
            // Survives scene loads, so this one instance keeps serving later Ensure calls.
            DontDestroyOnLoad(gameObject);

            _canvas = gameObject.AddComponent<Canvas>();
            _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Sorts above the bonus stage HUD canvas (order 260), so the draft covers it.
            _canvas.sortingOrder = 270;

            CanvasScaler scaler = gameObject.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            scaler.matchWidthOrHeight = 0.5f;

            Font font = ArcadeFont.Get();

            _heading = NewText("Draft Heading", font, 54, new Vector2(0.5f, 0.74f), new Vector2(1600, 90));
            _heading.text = "PICK YOUR WEAPON";
            _timerText = NewText("Draft Timer", font, 30, new Vector2(0.5f, 0.22f), new Vector2(1600, 50));

            BuildCards(font);
            _canvas.enabled = false;
        }

        /// <summary>
        /// Creates a centred, outlined label under this canvas at the given anchor, with raycasts
        /// off. Callers may reparent and re-anchor it afterwards, as BuildCards does.
        /// </summary>
        private Text NewText(string name, Font font, int size, Vector2 anchor, Vector2 sizeDelta)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(transform, false);
            Text t = go.AddComponent<Text>();
            t.font = font;
            t.fontSize = size;
            t.alignment = TextAnchor.MiddleCenter;
            t.color = Color.white;
            t.raycastTarget = false;
            t.horizontalOverflow = HorizontalWrapMode.Overflow;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            Outline o = go.AddComponent<Outline>();
            o.effectColor = new Color(0, 0, 0, 0.92f);
            o.effectDistance = new Vector2(3, -3);
            RectTransform rt = t.rectTransform;
            rt.anchorMin = rt.anchorMax = anchor;
            rt.sizeDelta = sizeDelta;
            return t;
        }

        /// <summary>
        /// Lays the cards out in a row. anchoredPosition x = (i - 1) * 440 gives -440, 0 and 440,
        /// so the 400-wide cards leave 40-unit gaps and the middle card sits at the centre.
        /// </summary>
        private void BuildCards(Font font)
        {
            for (int i = 0; i < CardCount; i++)
            {
                GameObject root = new GameObject("Card " + (i + 1), typeof(RectTransform));
                root.transform.SetParent(transform, false);
                RectTransform rect = (RectTransform)root.transform;
                rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.48f);
                rect.sizeDelta = new Vector2(400, 260);
                rect.anchoredPosition = new Vector2((i - 1) * 440f, 0);

                // Glow is added before Frame, so as the earlier sibling it draws behind it. Its
                // offsets of 10 make it stick out 10 units past each edge of the frame as a
                // coloured border.
                Image glow = new GameObject("Glow", typeof(RectTransform)).AddComponent<Image>();
                glow.transform.SetParent(root.transform, false);
                glow.rectTransform.anchorMin = Vector2.zero;
                glow.rectTransform.anchorMax = Vector2.one;
                glow.rectTransform.offsetMin = new Vector2(-10, -10);
                glow.rectTransform.offsetMax = new Vector2(10, 10);
                glow.raycastTarget = false;

                Image frame = new GameObject("Frame", typeof(RectTransform)).AddComponent<Image>();
                frame.transform.SetParent(root.transform, false);
                frame.rectTransform.anchorMin = Vector2.zero;
                frame.rectTransform.anchorMax = Vector2.one;
                frame.rectTransform.offsetMin = Vector2.zero;
                frame.rectTransform.offsetMax = Vector2.zero;
                frame.color = new Color(0, 0, 0, 0.8f);
                frame.raycastTarget = false;

                // NewText parents the label to the canvas. It is then moved under the card root
                // with local placement, and its anchor is reset to the upper part of the card.
                Text name = NewText("Name", font, 40, new Vector2(0.5f, 0.5f), new Vector2(380, 70));
                name.transform.SetParent(root.transform, false);
                name.rectTransform.anchorMin = name.rectTransform.anchorMax = new Vector2(0.5f, 0.62f);
                name.rectTransform.anchoredPosition = Vector2.zero;

                Text subtitle = NewText("Subtitle", font, 20, new Vector2(0.5f, 0.5f), new Vector2(360, 90));
                subtitle.transform.SetParent(root.transform, false);
                subtitle.rectTransform.anchorMin = subtitle.rectTransform.anchorMax = new Vector2(0.5f, 0.3f);
                subtitle.rectTransform.anchoredPosition = Vector2.zero;
                subtitle.horizontalOverflow = HorizontalWrapMode.Wrap;

                _cards.Add(new Card { Root = rect, Frame = frame, Glow = glow, Name = name, Subtitle = subtitle });
            }
        }

        /// <summary>Deal a hand, run the eight-second countdown.</summary>
        public IEnumerator Choose()
        {
            // Filling the cards by index needs DealHand to return at least _cards.Count weapons.
            List<WeaponType> hand = DealHand();
            for (int i = 0; i < _cards.Count; i++)
            {
                _cards[i].Type = hand[i];
                _cards[i].Name.text = DisplayName(hand[i]);
                _cards[i].Subtitle.text = Blurb(hand[i]);
                Color col = WeaponModelLayout.SignatureColor(hand[i]);
                _cards[i].Name.color = col;
                // This glow alpha lasts only until the first Highlight call in the loop replaces
                // it with 0.55 or 0.16.
                _cards[i].Glow.color = new Color(col.r, col.g, col.b, 0.35f);
            }
            // The starting highlight is random, so the card taken on timeout is not always the
            // same slot.
            _index = Random.Range(0, _cards.Count);
            _canvas.enabled = true;
            AudioManager.PlaySfx(AudioEvent.PowerUpSpawn);

            float left = DecisionSeconds;
            bool taken = false;
            int lastAxis = 0;
            // Exits after the first frame in which any input marks a pick, or once left drops to
            // zero; either way the highlighted card is taken below.
            while (!taken && left > 0f)
            {
                // Unscaled, so a paused time scale doesn't freeze the countdown.
                left -= Time.unscaledDeltaTime;
                // Shows the remaining time rounded up: with 7.3 seconds left it reads 8. It reads
                // 0 only on the last frame, after time has run out.
                _timerText.text = "TAKING " + DisplayName(_cards[_index].Type) + " IN "
                                  + Mathf.CeilToInt(Mathf.Max(0f, left));

                // Movement is read before any pick, so in a frame with both a step and a confirm,
                // the card taken is the one after the step.
                int dir = ReadDirection(ref lastAxis);
                if (dir != 0) Move(dir);
                // A touch that ends on a card selects it and takes it at once; a touch that ends
                // elsewhere does nothing here.
                if (ReadTouchPick()) taken = true;
                // A click on a card (or a tap's simulated click) moves the highlight to it first, so
                // the confirm below takes the clicked card.
                if (Input.GetMouseButtonDown(0))
                    for (int i = 0; i < _cards.Count; i++)
                        if (RectTransformUtility.RectangleContainsScreenPoint(_cards[i].Root, Input.mousePosition)) _index = i;
                // ReadConfirm also accepts any left click, so a click outside every card takes the
                // card that is already highlighted.
                if (ReadConfirm()) taken = true;
                // Runs every frame, so the pulse keeps animating and any index change made above
                // shows at once.
                Highlight();
                yield return null;
            }
            Chosen = _cards[_index].Type;
            AudioManager.PlaySfx(AudioEvent.PowerUpCollect);
            // Hidden before the coroutine returns, so the caller reads Chosen with the overlay
            // already gone.
            _canvas.enabled = false;
        }

        /// <summary>
        /// Hides the overlay only; Chosen and any running Choose coroutine are left as they are.
        /// </summary>
        public void Dismiss()
        {
            if (_canvas != null) _canvas.enabled = false;
        }

        /// <summary>
        /// Clamps rather than wraps: from the leftmost card a step of -1 keeps index 0, yet the
        /// click sound still plays.
        /// </summary>
        private void Move(int step)
        {
            _index = Mathf.Clamp(_index + step, 0, _cards.Count - 1);
            AudioManager.PlaySfx(AudioEvent.UIClick);
        }

        private void Highlight()
        {
            for (int i = 0; i < _cards.Count; i++)
            {
                bool on = i == _index;
                // The highlighted card pulses between 1.05 and 1.11 scale (1.08 plus a 0.03 sine
                // at 6 rad/s of unscaled time), and the others sit at 0.94.
                float s = on ? 1.08f + Mathf.Sin(Time.unscaledTime * 6f) * 0.03f : 0.94f;
                _cards[i].Root.localScale = Vector3.one * s;
                _cards[i].Frame.color = on
                    ? new Color(0.06f, 0.07f, 0.12f, 0.95f)
                    : new Color(0f, 0f, 0f, 0.62f);
                Color col = WeaponModelLayout.SignatureColor(_cards[i].Type);
                _cards[i].Glow.color = new Color(col.r, col.g, col.b, on ? 0.55f : 0.16f);
            }
        }

        /// <summary>
        /// Returns -1, 0 or +1, with at most one step per press. A key counts on its down frame and
        /// also sets lastAxis, so if the Horizontal axis reads that same key, later frames treat
        /// the press as already handled. The analog axis counts only when it crosses ±0.6 into a
        /// new direction: held right it gives +1 once, then 0 until it returns past the threshold
        /// and is pushed again.
        /// </summary>
        private static int ReadDirection(ref int lastAxis)
        {
            if (Input.GetKeyDown(KeyCode.LeftArrow) || Input.GetKeyDown(KeyCode.A)) { lastAxis = -1; return -1; }
            if (Input.GetKeyDown(KeyCode.RightArrow) || Input.GetKeyDown(KeyCode.D)) { lastAxis = 1; return 1; }
            float axis = Input.GetAxisRaw("Horizontal");
            int dir = axis > 0.6f ? 1 : axis < -0.6f ? -1 : 0;
            if (dir == lastAxis) return 0;
            lastAxis = dir;
            return dir;
        }

        /// <summary>
        /// True on the frame that any listed key, the left mouse button or one of three gamepad
        /// buttons goes down; holding the button does not repeat the confirm.
        /// </summary>
        private static bool ReadConfirm()
        {
            return Input.GetKeyDown(KeyCode.Space)
                   || Input.GetKeyDown(KeyCode.Return)
                   || Input.GetKeyDown(KeyCode.LeftControl)
                   || Input.GetKeyDown(KeyCode.RightControl)
                   || Input.GetKeyDown(KeyCode.LeftShift)
                   || Input.GetKeyDown(KeyCode.RightShift)
                   || Input.GetMouseButtonDown(0)
                   || Input.GetKeyDown(KeyCode.JoystickButton0)
                   || Input.GetKeyDown(KeyCode.JoystickButton1)
                   || Input.GetKeyDown(KeyCode.JoystickButton5);
        }

        /// <summary>
        /// Looks only at the first touch, and only on the frame it lifts. It returns true and moves
        /// the highlight only when the lift point is inside a card's rectangle.
        /// </summary>
        private bool ReadTouchPick()
        {
            if (Input.touchCount == 0) return false;
            Touch t = Input.GetTouch(0);
            if (t.phase != TouchPhase.Ended) return false;
            for (int i = 0; i < _cards.Count; i++)
            {
                if (RectTransformUtility.RectangleContainsScreenPoint(_cards[i].Root, t.position))
                {
                    _index = i;
                    return true;
                }
            }
            return false;
        }

        /// <summary>Three cards, three different weapons. Tries the weighted
        /// roll first, then fills whatever is left in order.</summary>
        private static List<WeaponType> DealHand()
        {
            // Rolls the weighted roll, skipping repeats, until three distinct weapons are in hand
            // or 200 rolls have been made. The cap ends the loop if the roll keeps returning types
            // already held.
            List<WeaponType> hand = new List<WeaponType>();
            int guards = 0;
            while (hand.Count < CardCount && guards++ < 200)
            {
                WeaponType t = WeaponPowerUpPickup.RollWeapon();
                if (!hand.Contains(t)) hand.Add(t);
            }
            // Fills any remaining slots by walking the enum values numerically from SuperRay to
            // RocketLauncher, adding each type not yet held, in that order.
            for (WeaponType t = WeaponType.SuperRay; hand.Count < CardCount && (int)t <= (int)WeaponType.RocketLauncher; t++)
            {
                if (!hand.Contains(t)) hand.Add(t);
            }
            return hand;
        }

        /// <summary>
        /// Any type without its own case shows as RAY GUN. Both the card names and the timer line
        /// use this.
        /// </summary>
        public static string DisplayName(WeaponType type)
        {
            switch (type)
            {
                case WeaponType.SuperRay: return "SUPER RAY";
                case WeaponType.FireGun: return "FIRE GUN";
                case WeaponType.ThunderGun: return "THUNDER GUN";
                case WeaponType.RocketLauncher: return "ROCKET";
                default: return "RAY GUN";
            }
        }

        /// <summary>
        /// Card subtitle text; as in DisplayName, types without their own case get the default
        /// line.
        /// </summary>
        public static string Blurb(WeaponType type)
        {
            switch (type)
            {
                case WeaponType.SuperRay: return "RAPID IRIDESCENT LASERS";
                case WeaponType.FireGun: return "INCENDIARY SPREAD";
                case WeaponType.ThunderGun: return "CHAIN LIGHTNING";
                case WeaponType.RocketLauncher: return "EXPLOSIVE ROCKETS";
                default: return "STANDARD ISSUE";
            }
        }
    }
}
