/*
 * Shows a full-screen pause overlay whose open state follows GameManager.IsPaused, polled each
 * Update. On opening it resets the highlight to the first row, refreshes the score and level lines
 * and frees the cursor. While open, it hides GameHUD's pause panel, moves the highlight from keys
 * or the Vertical axis after a short guard, and runs the highlighted row on confirm. Mouse hover
 * writes the same _selected index and clicks call the same Activate, so keyboard, stick and
 * pointer share one selection. Activate closes the panel and, unless a spectating client picked a
 * host-only row, resumes the game and then runs the chosen action.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using VRShooter.Core;

namespace VRShooter.UI
{
    /// <summary>
    /// Resume / Retry Level / Restart Game / Quit to Main Menu, shown while the game is paused,
    /// with the highlighted row moving on the arrow keys, on a gamepad stick and on mouse
    /// hover/click. Unscaled all the way through.
    ///
    /// Retry Level and Restart Game are host-only: both stop and replay a run every player
    /// shares. A spectating client's copy of this menu therefore greys those two rows out
    /// rather than leaving them looking pressable.
    /// </summary>
    public sealed class PauseMenuUI : MonoBehaviour
    {
        private static PauseMenuUI _instance;

        /// <summary>
        /// These row indices match the order of _captions and _hints and the order Build creates
        /// buttons, so _buttons[i], _labels[i] and _hints[i] all describe the same row.
        /// </summary>
        private const int ResumeRun = 0;
        private const int RetryLevel = 1;
        private const int RestartGame = 2;
        private const int QuitToMenu = 3;

        private Canvas _canvas;
        private GameObject _panel;
        private Text _scoreLine;
        private Text _levelLine;
        private Text _hintLine;
        private readonly List<Text> _labels = new List<Text>();
        private readonly List<Button> _buttons = new List<Button>();
        private readonly string[] _captions = { "RESUME", "RETRY LEVEL", "RESTART GAME", "QUIT TO MAIN MENU" };
        private readonly string[] _hints =
        {
            "back to the game",
            "replay this level with a full set of lives",
            "throw this run away and start from level 1",
            "leave the run and go back to the title screen",
        };

        private Font _font;
        private int _selected;
        private bool _open;
        private float _openedAt;
        /// <summary>
        /// Set once a key or stick push has moved the highlight, and cleared only when the stick
        /// returns to its dead zone, so a held push moves exactly one row.
        /// </summary>
        private bool _axisLatched;
        /// <summary>
        /// Found lazily on first need and looked up again if that object is destroyed.
        /// </summary>
        private GameHUD _hud;

        private static readonly Color Accent = new Color(0.3f, 0.85f, 1f);
        private static readonly Color Idle = new Color(0.72f, 0.78f, 0.95f);
        private static readonly Color Locked = new Color(0.38f, 0.4f, 0.5f);

        public static void Ensure()
        {
            if (_instance != null) return;
            var go = new GameObject("Pause Menu", typeof(RectTransform));
            _instance = go.AddComponent<PauseMenuUI>();
        }

        private void Awake()
        {
            if (_instance != null && _instance != this)
            {
                Destroy(gameObject);
                return;
            }

            _instance = this;
            // Uses Unity's built-in Arial, so the menu needs no font asset of its own.
            _font = Resources.GetBuiltinResource<Font>("Arial.ttf");
            Build();
            SetOpen(false);
        }

        private void OnDestroy()
        {
            if (_instance == this) _instance = null;
        }

        private void Update()
        {
            var gm = GameManager.Instance;
            // The menu opens or closes whenever IsPaused changes, whatever paused the game. With
            // no GameManager it stays closed.
            bool shouldBeOpen = gm != null && gm.IsPaused;
            if (shouldBeOpen != _open) SetOpen(shouldBeOpen);
            if (!_open) return;

            // Suppress GameHUD's own pause card so both overlays never stack after Escape.
            SuppressHudCard();

            // For 0.25 s after opening, navigation and confirm are ignored, so a confirm press in
            // those first frames does not activate Resume at once.
            if (Time.unscaledTime - _openedAt < 0.25f) return;

            int step = 0;
            // Keys also set the latch, so the Vertical axis the same held key drives does not step
            // a second row on the next frame.
            if (KeyDown(KeyCode.DownArrow) || KeyDown(KeyCode.S)) { step = 1; _axisLatched = true; }
            else if (KeyDown(KeyCode.UpArrow) || KeyDown(KeyCode.W)) { step = -1; _axisLatched = true; }
            else
            {
                float vertical = Input.GetAxisRaw("Vertical");
                const float deadZone = 0.35f;
                // A step needs the stick past 0.6, but the latch only releases at 0.35 or below. A
                // stick hovering at 0.5 after a step never repeats. Stick up reads positive and
                // moves the highlight up a row.
                if (Mathf.Abs(vertical) > 0.6f && !_axisLatched)
                {
                    step = vertical < 0 ? 1 : -1;
                    _axisLatched = true;
                }
                else if (Mathf.Abs(vertical) <= deadZone)
                {
                    _axisLatched = false;
                }
            }

            if (step != 0)
            {
                // Navigation wraps. Pressing up from Resume gives (0 - 1 + 4) % 4 = 3, the Quit
                // row.
                _selected = (_selected + step + _buttons.Count) % _buttons.Count;
                RefreshSelection();
                AudioManager.PlaySfx(AudioEvent.UIHover);
            }

            if (KeyDown(KeyCode.Return) || KeyDown(KeyCode.KeypadEnter) ||
                KeyDown(KeyCode.Space) || KeyDown(KeyCode.JoystickButton0))
            {
                // Confirm acts on the highlighted row even when it is greyed out. Activate handles
                // the host-only refusal.
                Activate(_selected);
            }
        }

        private static bool KeyDown(KeyCode key) => Input.GetKeyDown(key);

        private void SuppressHudCard()
        {
            // Hides GameHUD's panel every open frame rather than once, since anything that
            // reactivates it is undone on the next Update.
            if (_hud == null) _hud = FindObjectOfType<GameHUD>();
            if (_hud == null || _hud.pausePanel == null) return;
            if (_hud.pausePanel.activeSelf) _hud.pausePanel.SetActive(false);
        }

        private void SetOpen(bool open)
        {
            _open = open;
            if (_panel != null) _panel.SetActive(open);
            if (_canvas != null) _canvas.enabled = open;

            if (open)
            {
                _openedAt = Time.unscaledTime;
                // Opening resets both the latch and the highlight, so every pause starts on Resume
                // with no leftover stick state.
                _axisLatched = false;
                _selected = 0;

                var gm = GameManager.Instance;
                if (gm != null)
                {
                    // Score and level are read only when the menu opens, and are not refreshed
                    // while it stays open.
                    _scoreLine.text = "SCORE   " + gm.Score.ToString("D6");
                    _levelLine.text = "LEVEL   " + gm.CurrentLevelNumber;
                }

                RefreshSelection();
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
                // Clear the EventSystem's selection so nothing stale stays selected: Update steps and
                // submits the highlighted row itself, and a selected button would be moved and
                // submitted apart from it, past the opening guard.
                if (EventSystem.current != null && _buttons.Count > 0)
                    EventSystem.current.SetSelectedGameObject(null);
            }
        }

        private void RefreshSelection()
        {
            // A locked row keeps its grey colour even when highlighted, but it still takes the
            // arrow markers and shows its hint.
            bool spectating = Net.NetworkGameState.IsSpectatingClient;
            for (int i = 0; i < _labels.Count; i++)
            {
                bool selected = i == _selected;
                bool locked = spectating && HostOnly(i);
                _labels[i].color = locked ? Locked : (selected ? Accent : Idle);
                _labels[i].text = (selected ? "> " : "  ") + _captions[i] + (selected ? " <" : "  ");
            }

            // Spell out what the highlighted row will do.
            if (_hintLine != null && _selected >= 0 && _selected < _hints.Length)
                _hintLine.text = _hints[_selected].ToUpperInvariant();
        }

        private void Activate(int index)
        {
            // Resume plays the back sound and every other row plays the click sound, even one that
            // is then refused as host-only.
            AudioManager.PlaySfx(index == ResumeRun ? AudioEvent.UIBack : AudioEvent.UIClick);
            // The panel closes before the action. If the game stays paused, Update reopens it on
            // the next frame, since it follows IsPaused.
            SetOpen(false);

            var gm = GameManager.Instance;
            if (gm == null) return;

            if (HostOnly(index) && Net.NetworkGameState.IsSpectatingClient)
            {
                // Re-open the panel and say why, instead of silently doing nothing.
                SetOpen(true);
                ArcadeFeedbackUI.ShowWeapon("HOST ONLY", "ONLY THE HOST CAN RESTART THE RUN",
                    new Color(1f, 0.62f, 0.16f));
                return;
            }

            switch (index)
            {
                // Every branch calls Resume first and only then runs its restart or menu call.
                case ResumeRun:
                    gm.Resume();
                    break;

                case RetryLevel:
                    gm.Resume();
                    gm.RestartLevel();
                    break;

                case RestartGame:
                    gm.Resume();
                    gm.RestartGame();
                    break;

                case QuitToMenu:
                    gm.Resume();
                    gm.ReturnToMenu();
                    break;
            }
        }

        /// <summary>
        /// Retry Level and Restart Game are the only rows a spectating client is refused.
        /// </summary>
        private static bool HostOnly(int index) => index == RetryLevel || index == RestartGame;

        private void Build()
        {
            if (Application.isPlaying) DontDestroyOnLoad(gameObject);

            _canvas = gameObject.AddComponent<Canvas>();
            _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // 390: above RunSummaryUI, below NameEntryUI.
            _canvas.sortingOrder = 390;

            var scaler = gameObject.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight = 0.5f;
            gameObject.AddComponent<GraphicRaycaster>();

            // This must run before the buttons exist so that pointer hover and click reach them.
            EnsureEventSystem();

            _panel = new GameObject("Panel", typeof(RectTransform));
            _panel.transform.SetParent(transform, false);
            Stretch(_panel.transform as RectTransform);

            var dim = NewImage("Dim", _panel.transform, new Color(0.02f, 0.01f, 0.07f, 0.72f));
            Stretch(dim.rectTransform);

            var heading = NewText("Heading", _panel.transform, 90, FontStyle.Bold,
                new Vector2(0.5f, 0.75f), 1400f, 130f);
            heading.text = "PAUSED";
            heading.color = Accent;

            _scoreLine = NewText("Score", _panel.transform, 36, FontStyle.Normal,
                new Vector2(0.5f, 0.655f), 1000f, 56f);
            _scoreLine.color = new Color(1f, 0.88f, 0.28f);

            _levelLine = NewText("Level", _panel.transform, 28, FontStyle.Normal,
                new Vector2(0.5f, 0.608f), 1000f, 48f);
            _levelLine.color = new Color(0.62f, 0.7f, 0.92f);

            // Rows run down the screen 0.095 apart, at 0.50, 0.405, 0.31 and 0.215.
            float firstY = 0.50f;
            for (int i = 0; i < _captions.Length; i++)
            {
                _buttons.Add(NewButton(_captions[i], _panel.transform,
                    new Vector2(0.5f, firstY - i * 0.095f), i));
            }

            _hintLine = NewText("Selection Hint", _panel.transform, 26, FontStyle.Normal,
                new Vector2(0.5f, 0.12f), 1400f, 44f);
            _hintLine.color = new Color(0.68f, 0.74f, 0.95f);

            var hint = NewText("Hint", _panel.transform, 24, FontStyle.Normal,
                new Vector2(0.5f, 0.06f), 1400f, 44f);
            hint.text = "ARROWS / STICK TO CHOOSE      ENTER / A TO CONFIRM      ESC TO RESUME";
            hint.color = new Color(0.45f, 0.5f, 0.68f);

            // Gives the labels their markers and colours before the first open.
            RefreshSelection();
        }

        /// <summary>
        /// The scene does not guarantee an EventSystem; without one, mouse hover/click on these
        /// rows would be dead.
        /// </summary>
        private static void EnsureEventSystem()
        {
            if (EventSystem.current != null) return;
            var go = new GameObject("EventSystem");
            go.AddComponent<EventSystem>();
            go.AddComponent<StandaloneInputModule>();
            // The created EventSystem persists across scene loads, like the menu itself.
            if (Application.isPlaying) DontDestroyOnLoad(go);
        }

        /// <summary>
        /// Builds one row: an Image as the click target, a Button that calls Activate, and a
        /// pointer-enter trigger that moves the highlight. Each handler captures its own row index.
        /// </summary>
        private Button NewButton(string caption, Transform parent, Vector2 anchor, int index)
        {
            var go = new GameObject("Button " + caption, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rect = go.transform as RectTransform;
            rect.anchorMin = rect.anchorMax = anchor;
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = new Vector2(720f, 78f);

            var image = go.AddComponent<Image>();
            image.color = new Color(0.06f, 0.04f, 0.16f, 0.8f);

            var outline = go.AddComponent<Outline>();
            outline.effectColor = new Color(Accent.r, Accent.g, Accent.b, 0.5f);
            outline.effectDistance = new Vector2(2.5f, -2.5f);

            var button = go.AddComponent<Button>();
            button.targetGraphic = image;
            button.onClick.AddListener(() => Activate(index));

            var trigger = go.AddComponent<EventTrigger>();
            var entry = new EventTrigger.Entry { eventID = EventTriggerType.PointerEnter };
            entry.callback.AddListener(data =>
            {
                // Hover is ignored while the menu is closed, so the pointer cannot move the
                // selection while it is hidden.
                if (!_open) return;
                _selected = index;
                RefreshSelection();
            });
            trigger.triggers.Add(entry);

            var label = NewText("Label", go.transform, 36, FontStyle.Bold,
                new Vector2(0.5f, 0.5f), 700f, 66f);
            label.text = caption;
            // Labels are added in build order, so their indices match _buttons and the row
            // constants.
            _labels.Add(label);

            return button;
        }

        private Text NewText(string name, Transform parent, int size, FontStyle style,
            Vector2 anchor, float width, float height)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var text = go.AddComponent<Text>();
            text.font = _font;
            text.fontSize = size;
            text.fontStyle = style;
            text.alignment = TextAnchor.MiddleCenter;
            text.color = Idle;
            // Labels take no raycasts, so the pointer hits the row's Image and reaches its Button.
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

        private static Image NewImage(string name, Transform parent, Color color)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var image = go.AddComponent<Image>();
            image.color = color;
            // Images from this helper catch raycasts, which lets the full-screen dim stop clicks
            // reaching UI beneath this canvas.
            image.raycastTarget = true;
            return image;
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
