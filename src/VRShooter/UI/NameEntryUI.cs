/*
 * Shows a modal overlay where the player picks three characters to file with a score, and passes
 * the result back through a callback. Request creates the single component if needed; its Awake
 * builds the canvas hidden, and Begin seeds the slots from the last saved initials, fills the
 * score and rank lines and opens the panel. While open, Update counts down on unscaled time and
 * reads typed characters first, then up/down and left/right steps. It ends through Finish when the
 * countdown reaches zero or when confirm is pressed on the last slot. Finish closes the panel
 * before invoking the callback once with the sanitised name.
 */
using System;
using System.Text;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using VRShooter.Core;

namespace VRShooter.UI
{
    /// <summary>
    /// Arcade-cabinet name entry for a qualifying score: three letter slots, a slot caret that
    /// blinks, and a countdown that confirms whatever is showing when it runs out – a score is
    /// worth keeping whether or not the player spells their name.
    /// </summary>
    public sealed class NameEntryUI : MonoBehaviour
    {
        /// <summary>
        /// The one live component. Awake and OnDestroy keep it pointing at the survivor, so IsOpen
        /// and Request always reach the same panel.
        /// </summary>
        private static NameEntryUI _instance;

        public static bool IsOpen => _instance != null && _instance._open;

        private Canvas _canvas;
        private GameObject _panel;
        private Text[] _slotLabels = new Text[Slots];
        private Text[] _slotCarets = new Text[Slots];
        private Text _heading;
        private Text _rankLine;
        private Text _scoreLine;
        private Text _timerLine;
        /// <summary>
        /// Each entry is an index into Charset for the matching slot, so 0 shows 'A'. Seeding,
        /// typing and vertical steps all keep it within 0 to Charset.Length - 1.
        /// </summary>
        private int[] _chars = new int[Slots];
        /// <summary>
        /// The slot the caret is on. Every path that moves it clamps it to 0..Slots-1, and it never
        /// wraps.
        /// </summary>
        private int _slot;
        private bool _open;
        private float _remaining;
        private float _openedAt;
        private float _blinkPhase;
        /// <summary>
        /// Set once a key or axis push has produced a step, and cleared only when that axis drops
        /// back into its dead zone. Holding a stick therefore moves one step, not one per frame.
        /// </summary>
        private bool _axisLatchedV;
        private bool _axisLatchedH;
        private Font _font;
        private Action<string> _onDone;

        public const float EntrySeconds = 20f;

        /// <summary>
        /// The order here is the cycling order for up/down and the set of characters typing
        /// accepts. The trailing space lets a slot read as blank. With 26 letters, 10 digits and 4
        /// symbols the length is 40.
        /// </summary>
        private const string Charset = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789.-_ ";

        private const int Slots = 3;

        private static readonly Color Accent = new Color(1f, 0.84f, 0.18f);
        private static readonly Color Idle = new Color(0.55f, 0.62f, 0.85f);

        /// <summary>
        /// AddComponent runs Awake at once on the new active object, and Awake assigns _instance
        /// and builds the UI, so the assignment after it only repeats that.
        /// </summary>
        public static void Ensure()
        {
            if (_instance != null) return;
            var go = new GameObject("Name Entry", typeof(RectTransform));
            _instance = go.AddComponent<NameEntryUI>();
        }

        /// <param name="score">The score being filed – shown back to the player on screen.</param>
        /// <param name="provisionalRank">Board position 0-based; 0 is announced as a new high score.</param>
        /// <param name="onDone">Called once with the sanitised initials, after the panel has closed.</param>
        public static void Request(int score, int provisionalRank, Action<string> onDone)
        {
            // Makes sure the component exists before Begin touches the text fields that Build
            // creates.
            Ensure();
            _instance.Begin(score, provisionalRank, onDone);
        }

        private void Awake()
        {
            // A second copy removes itself, so only one panel and one canvas ever exist.
            if (_instance != null && _instance != this)
            {
                Destroy(gameObject);
                return;
            }

            _instance = this;
            _font = ArcadeFont.Get();
            Build();
            // Starts hidden. Nothing shows until Begin opens it.
            SetOpen(false);
        }

        private void OnDestroy()
        {
            if (_instance == this) _instance = null;
        }

        private void Begin(int score, int provisionalRank, Action<string> onDone)
        {
            _onDone = onDone;

            // previous[i] is read for each of the three slots, so LastInitials must have at least
            // Slots characters. Each character is uppercased first; one still not in Charset seeds
            // index 0, 'A'.
            string previous = SaveSystem.LastInitials;
            for (int i = 0; i < Slots; i++)
            {
                int index = Charset.IndexOf(char.ToUpperInvariant(previous[i]));
                _chars[i] = index < 0 ? 0 : index;
            }
            _slot = 0;
            _remaining = EntrySeconds;

            // Negative scores show as zero, and D6 pads to six digits, e.g. 4200 becomes "SCORE
            // 004200".
            _scoreLine.text = "SCORE  " + Mathf.Max(0, score).ToString("D6");
            // The rank is 0-based, so provisional rank 3 shows as "RANK  04". Rank 0 gets the
            // headline text and the accent colour instead.
            _rankLine.text = provisionalRank == 0
                ? "NEW HIGH SCORE"
                : "RANK  " + (provisionalRank + 1).ToString("D2");
            _rankLine.color = provisionalRank == 0 ? Accent : new Color(0.72f, 0.82f, 1f);

            SetOpen(true);
            // Runs after SetOpen so the slots show the seeded characters and the caret sits on
            // slot 0 on the first open frame.
            RefreshSlots();
        }

        private void SetOpen(bool open)
        {
            _open = open;
            if (_panel != null) _panel.SetActive(open);
            if (_canvas != null) _canvas.enabled = open;

            if (open)
            {
                // Update measures its input lockout from this timestamp.
                _openedAt = Time.unscaledTime;
                // Free the cursor so the player is not left hunting for it while the countdown runs.
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
                // Clears any UI selection, so no other selectable element reacts to the confirm
                // keys this panel reads itself.
                if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(null);
            }
        }

        private void Finish(bool confirmed)
        {
            // Finish can be reached from both the timeout and the confirm paths. Returning when
            // closed, and clearing _onDone before the call, means the callback runs at most once
            // per Begin.
            if (!_open) return;
            var done = _onDone;
            _onDone = null;
            // The panel closes before the callback, so a callback that calls Request again opens a
            // new entry that this call will not close.
            SetOpen(false);

            // A timeout plays the back sound and a confirm plays the high-score sound, but the
            // name is delivered either way.
            AudioManager.PlaySfx(confirmed ? AudioEvent.HighScore : AudioEvent.UIBack);
            done?.Invoke(CurrentName());
        }

        private string CurrentName()
        {
            var sb = new StringBuilder(Slots);
            for (int i = 0; i < Slots; i++) sb.Append(Charset[_chars[i]]);
            // The raw three characters, which may include the space, are passed through
            // SaveSystem.Sanitise before leaving this class.
            return SaveSystem.Sanitise(sb.ToString());
        }

        private void Update()
        {
            if (!_open) return;

            // Unscaled, so the countdown keeps running when the death left the game paused.
            _blinkPhase += Time.unscaledDeltaTime;
            _remaining -= Time.unscaledDeltaTime;
            // Rounding up keeps the display at 01 until time really runs out: 0.2 s left shows 01.
            // Max stops it going below 00.
            _timerLine.text = Mathf.CeilToInt(Mathf.Max(0f, _remaining)).ToString("D2");
            // The timer turns red for the last five seconds.
            _timerLine.color = _remaining <= 5f ? new Color(1f, 0.3f, 0.35f) : Idle;

            // A timeout files whatever is on the slots, seeded or edited.
            if (_remaining <= 0f)
            {
                Finish(false);
                return;
            }

            // Short lockout so a button still held from the death cannot confirm the default
            // initials on the first entry frame.
            if (Time.unscaledTime - _openedAt < 0.35f)
            {
                // The slots are still refreshed during the lockout, so the caret keeps blinking
                // while input is ignored.
                RefreshSlots();
                return;
            }

            // Typing wins over the D-pad when both arrive in the same frame.
            if (ReadTypedCharacter())
            {
                RefreshSlots();
                return;
            }

            int vertical = ReadStep(KeyCode.UpArrow, KeyCode.W, KeyCode.DownArrow, KeyCode.S,
                "Vertical", ref _axisLatchedV);
            if (vertical != 0)
            {
                // Adding Charset.Length before the modulo keeps the result non-negative. From 'A'
                // (0), a down step (-1) gives (0 - 1 + 40) % 40 = 39, the space; an up step gives
                // 'B'.
                _chars[_slot] = (_chars[_slot] + vertical + Charset.Length) % Charset.Length;
                AudioManager.PlaySfx(AudioEvent.UIHover);
            }

            int horizontal = ReadStep(KeyCode.RightArrow, KeyCode.D, KeyCode.LeftArrow, KeyCode.A,
                "Horizontal", ref _axisLatchedH);
            if (horizontal != 0)
            {
                // Left and right clamp at the ends instead of wrapping.
                _slot = Mathf.Clamp(_slot + horizontal, 0, Slots - 1);
                AudioManager.PlaySfx(AudioEvent.UIHover);
            }

            // Backspace only moves the caret back a slot. It leaves the character there as it is.
            if (Input.GetKeyDown(KeyCode.Backspace))
            {
                _slot = Mathf.Max(0, _slot - 1);
                AudioManager.PlaySfx(AudioEvent.UIHover);
            }

            if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter) ||
                Input.GetKeyDown(KeyCode.Space) || Input.GetKeyDown(KeyCode.JoystickButton0))
            {
                // Confirm advances through the slots and files the name only when pressed on the
                // last one, so three presses from slot 0 are needed.
                if (_slot < Slots - 1)
                {
                    _slot++;
                    AudioManager.PlaySfx(AudioEvent.UIClick);
                }
                else
                {
                    Finish(true);
                    return;
                }
            }

            RefreshSlots();
        }

        /// <summary>
        /// Applies each character typed this frame in order, uppercased. Each match fills the
        /// current slot and advances, except on the last slot, where later matches overwrite it.
        /// Typing "ab7" from slot 0 gives A, B, 7 with the caret left on slot 2. It returns true if
        /// any character matched.
        /// </summary>
        private bool ReadTypedCharacter()
        {
            string typed = Input.inputString;
            if (string.IsNullOrEmpty(typed)) return false;

            bool used = false;
            for (int c = 0; c < typed.Length; c++)
            {
                char key = char.ToUpperInvariant(typed[c]);
                int index = Charset.IndexOf(key);
                if (index < 0) continue;

                _chars[_slot] = index;
                used = true;
                if (_slot < Slots - 1) _slot++;
            }

            if (used) AudioManager.PlaySfx(AudioEvent.UIHover);
            return used;
        }

        /// <summary>
        /// Returns +1, -1 or 0. A key press wins and returns at once, and it also sets the latch so
        /// the axis will not add a step while that push is held. Otherwise the axis steps once when
        /// it leaves the dead zone. With the stick at 0.8 it returns +1 on the first frame, then 0
        /// until the value falls to 0.35 or below.
        /// </summary>
        private static int ReadStep(KeyCode positiveKey, KeyCode positiveAlt, KeyCode negativeKey,
            KeyCode negativeAlt, string axis, ref bool latched)
        {
            if (Input.GetKeyDown(positiveKey) || Input.GetKeyDown(positiveAlt))
            {
                latched = true;
                return 1;
            }

            if (Input.GetKeyDown(negativeKey) || Input.GetKeyDown(negativeAlt))
            {
                latched = true;
                return -1;
            }

            float value = Input.GetAxisRaw(axis);
            const float deadZone = 0.35f;
            if (Mathf.Abs(value) <= deadZone)
            {
                latched = false;
                return 0;
            }

            if (latched) return 0;
            latched = true;
            return value > 0f ? 1 : -1;
        }

        private void RefreshSlots()
        {
            // The caret blinks on a 0.6 s cycle and is visible for the first 0.36 s. At a phase of
            // 1.0, 1.0 % 0.6 = 0.4, so it is hidden.
            bool caretVisible = _blinkPhase % 0.6f < 0.36f;
            for (int i = 0; i < Slots; i++)
            {
                bool selected = i == _slot;
                _slotLabels[i].text = Charset[_chars[i]].ToString();
                _slotLabels[i].color = selected ? Accent : Idle;

                // The caret is hidden by zero alpha rather than by disabling it, so its "^" text
                // and layout stay in place.
                _slotCarets[i].color = selected && caretVisible ? Accent : new Color(Accent.r, Accent.g, Accent.b, 0f);
            }
        }

        private void Build()
        {
            // The overlay persists across scene loads.
            if (Application.isPlaying) DontDestroyOnLoad(gameObject);

            _canvas = gameObject.AddComponent<Canvas>();
            _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Above PauseMenuUI (390) and RunSummaryUI because death can open this over either of
            // them, which both draw their own full-screen dim.
            _canvas.sortingOrder = 450;

            var scaler = gameObject.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight = 0.5f;
            gameObject.AddComponent<GraphicRaycaster>();

            _panel = new GameObject("Panel", typeof(RectTransform));
            _panel.transform.SetParent(transform, false);
            Stretch(_panel.transform as RectTransform);

            var dim = new GameObject("Dim", typeof(RectTransform)).AddComponent<Image>();
            dim.transform.SetParent(_panel.transform, false);
            dim.color = new Color(0.02f, 0f, 0.06f, 0.92f);
            // The full-screen dim takes raycasts, so pointer clicks land on it rather than on UI
            // beneath this canvas.
            dim.raycastTarget = true;
            Stretch(dim.rectTransform);

            _heading = NewText("Heading", 70, FontStyle.Bold, new Vector2(0.5f, 0.80f), 1500f, 110f);
            _heading.text = "ENTER YOUR INITIALS";
            _heading.color = Accent;

            _rankLine = NewText("Rank", 44, FontStyle.Bold, new Vector2(0.5f, 0.705f), 1200f, 70f);
            _scoreLine = NewText("Score", 34, FontStyle.Normal, new Vector2(0.5f, 0.645f), 1200f, 60f);
            _scoreLine.color = new Color(1f, 0.88f, 0.28f);

            // The three slots sit at the centre and 0.085 of the screen width to either side.
            float[] slotX = { 0.5f - 0.085f, 0.5f, 0.5f + 0.085f };
            for (int i = 0; i < Slots; i++)
            {
                _slotLabels[i] = NewText("Slot " + i, 130, FontStyle.Bold, new Vector2(slotX[i], 0.44f), 180f, 190f);
                _slotCarets[i] = NewText("Caret " + i, 46, FontStyle.Bold, new Vector2(slotX[i], 0.335f), 180f, 60f);
                _slotCarets[i].text = "^";
            }

            var hint = NewText("Hint", 26, FontStyle.Normal, new Vector2(0.5f, 0.195f), 1600f, 46f);
            hint.text = "TYPE, OR UP/DOWN TO PICK AND LEFT/RIGHT TO MOVE";
            hint.color = new Color(0.5f, 0.56f, 0.78f);

            var confirm = NewText("Confirm", 26, FontStyle.Normal, new Vector2(0.5f, 0.145f), 1600f, 46f);
            confirm.text = "ENTER / A TO CONFIRM";
            confirm.color = new Color(0.5f, 0.56f, 0.78f);

            _timerLine = NewText("Timer", 54, FontStyle.Bold, new Vector2(0.5f, 0.065f), 300f, 80f);
            // This matches EntrySeconds until Update first rewrites it.
            _timerLine.text = "20";
        }

        /// <summary>
        /// Places a centred text at a single anchor point with a fixed size. Overflow is allowed so
        /// large glyphs are not clipped, and raycasts are off so labels never catch the pointer.
        /// </summary>
        private Text NewText(string name, int size, FontStyle style, Vector2 anchor,
            float width, float height)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(_panel.transform, false);
            var text = go.AddComponent<Text>();
            text.font = _font;
            text.fontSize = size;
            text.fontStyle = style;
            text.alignment = TextAnchor.MiddleCenter;
            text.color = Idle;
            text.raycastTarget = false;
            text.horizontalOverflow = HorizontalWrapMode.Overflow;
            text.verticalOverflow = VerticalWrapMode.Overflow;

            var rect = text.rectTransform;
            rect.anchorMin = rect.anchorMax = anchor;
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = new Vector2(width, height);
            rect.anchoredPosition = Vector2.zero;
            return text;
        }

        /// <summary>
        /// Fills the parent rect completely, with no margins.
        /// </summary>
        private static void Stretch(RectTransform rect)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
        }
    }
}
