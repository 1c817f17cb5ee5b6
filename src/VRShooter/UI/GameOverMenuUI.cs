using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using VRShooter.Core;

namespace VRShooter.UI
{
    /// <summary>
    /// The run's-end menu, shown once the game has been over or won for the gameOverDelay beat, so the end
    /// itself plays out first. It builds its own screen-space canvas and EventSystem, so it does not depend
    /// on whatever scene is active.
    /// </summary>
    public sealed class GameOverMenuUI : MonoBehaviour
    {
        /// <summary>Colour of the defeated panel — a hot crimson.</summary>
        static readonly Color Accent = new Color(1.0f, 0.18f, 0.42f);

        /// <summary>The victorious panel's hue — a cool green.</summary>
        static readonly Color VictoryAccent = new Color(0.25f, 1f, 0.75f);
        static readonly Color Idle = new Color(0.72f, 0.78f, 0.95f);

        /// <summary>
        /// The one live menu. Awake destroys any later copy, and OnDestroy clears this only when it
        /// is the one being destroyed.
        /// </summary>
        private static GameOverMenuUI _instance;
        readonly List<Text> _labels = new List<Text>();
        readonly List<Button> _buttons = new List<Button>();
        GameManager _gm;
        Canvas _canvas;
        GameObject _panel;
        Text _heading;
        Text _scoreLine;
        Text _bestLine;
        Text _hintLine;
        Font _font;
        Color _accent = Accent;
        /// <summary>
        /// The zero-based row this run was filed at on the score table, or -1 when it was not filed
        /// this run. Present shows the "RANKED" line only when this is 0 or more.
        /// </summary>
        int _placement = -1;
        int _selected;
        bool _open;
        float _openedAt;
        bool _axisLatched;
        bool _dismissed;
        bool _awaitingName;
        /// <summary>
        /// Seconds spent in an ended state, counted on unscaled time. -1 means the count has not
        /// started. Every non-ended state resets it to -1.
        /// </summary>
        float _endElapsed = -1f;

        const int RetryLevel = 0, RestartGame = 1, QuitToMenu = 2;
        readonly string[] _captions = { "RETRY LEVEL", "RESTART GAME", "QUIT TO MAIN MENU" };

        /// <summary>What each choice will actually do, shown under the panel as the cursor lands on it.
        /// Without it "RESTART GAME" is ambiguous about how much it throws away.</summary>
        readonly string[] _hints =
        {
            "replay this level with a full set of lives",
            "start the campaign over from level 1",
            "back to the title screen",
        };

        /// <summary>
        /// The name-entry screen is ensured on every call, even when the menu already exists, so
        /// PollGameState can always request initials.
        /// </summary>
        public static void Ensure()
        {
            NameEntryUI.Ensure();
            if (_instance != null) return;
            var go = new GameObject("Game Over Menu", typeof(RectTransform));
            _instance = go.AddComponent<GameOverMenuUI>();
        }

        void Awake()
        {
            // A second copy, from a scene object or a repeat Ensure, removes its whole GameObject
            // so only one canvas and one set of handlers survive.
            if (_instance != null && _instance != this)
            {
                Destroy(gameObject);
                return;
            }
            _instance = this;
            _font = Resources.GetBuiltinResource<Font>("Arial.ttf");
            Build();
            SetOpen(false);
        }

        /// <summary>
        /// Bind runs from both Start and OnEnable because GameManager.Instance may not exist yet
        /// when OnEnable first runs. The gm == _gm check makes repeat calls harmless.
        /// </summary>
        void Start() => Bind();
        void OnEnable() => Bind();

        void Bind()
        {
            var gm = GameManager.Instance;
            if (gm == null || gm == _gm) return;
            // Detach from any earlier manager first, so a replaced GameManager can no longer call
            // HandleState.
            Unbind();
            _gm = gm;
            _gm.OnStateChanged += HandleState;
        }

        void Unbind()
        {
            if (_gm == null) return;
            _gm.OnStateChanged -= HandleState;
            _gm = null;
        }

        void OnDestroy()
        {
            Unbind();
            if (_instance == this) _instance = null;
        }

        void HandleState(GameState state)
        {
            if (state == GameState.GameOver || state == GameState.Victory)
            {
                _accent = state == GameState.Victory ? VictoryAccent : Accent;
                // Start the count only if it is not already running, so a repeated end-state event
                // does not restart the delay.
                if (_endElapsed < 0f) _endElapsed = 0f;
                return;
            }

            // Any other state — a restart, the title screen, a fresh level — ends the showing of the panel.
            _endElapsed = -1f;
            if (_open) SetOpen(false);
        }

        void Present(GameManager gm)
        {
            bool victory = gm.State == GameState.Victory;
            // A demo build's victory is announced as the end of the demo.
            _heading.text = victory ? (GameFlavor.IsDemo ? "DEMO COMPLETE" : "YOU WIN") : "GAME OVER";
            _heading.color = _accent;
            // D6 pads to six digits, e.g. 4250 shows as "004250".
            _scoreLine.text = "SCORE   " + gm.Score.ToString("D6");

            // _placement is zero-based, so row 0 shows as "01".
            _bestLine.text = _placement >= 0
                ? "RANKED  " + (_placement + 1).ToString("D2") + "  AS  " + SaveSystem.LastInitials
                : "BEST    " + SaveSystem.GetBestScore().ToString("D6");
            _bestLine.color = _placement >= 0 ? new Color(1f, 0.84f, 0.18f) : new Color(0.62f, 0.7f, 0.92f);

            foreach (var b in _buttons)
            {
                var o = b.GetComponent<Outline>();
                if (o != null) o.effectColor = new Color(_accent.r, _accent.g, _accent.b, 0.5f);
            }

            SetOpen(true);
        }

        void SetOpen(bool open)
        {
            _open = open;
            if (_panel != null) _panel.SetActive(open);
            // Disabling the canvas hides everything at once without tearing down the hierarchy, so the
            // panel can be reopened instantly.
            if (_canvas != null) _canvas.enabled = open;
            if (!open) return;

            // Stamps the opening time for the 0.35 s input guard in Update.
            _openedAt = Time.unscaledTime;
            _selected = 0;
            RefreshSelection();

            // Unlock and show the cursor so the buttons can be clicked with the mouse.
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;

            // No button is left selected in the EventSystem: Update steps and submits the highlighted
            // row itself, and a selected button would be moved and submitted apart from it, past the
            // opening guard.
            if (EventSystem.current != null && _buttons.Count > 0)
                EventSystem.current.SetSelectedGameObject(null);
        }

        void Update()
        {
            PollGameState();
            if (!_open) return;

            // Nothing is accepted this close to the moment the panel opened, so a press meant for the
            // game does not land on a menu choice.
            if (Time.unscaledTime - _openedAt < 0.35f) return;

            int step = 0;
            // Keys also set the latch, so the stick has to come back within 0.35 of centre before
            // it can step again.
            if (KeyDown(KeyCode.DownArrow) || KeyDown(KeyCode.S)) { step = 1; _axisLatched = true; }
            else if (KeyDown(KeyCode.UpArrow) || KeyDown(KeyCode.W)) { step = -1; _axisLatched = true; }
            else
            {
                float axis = Input.GetAxisRaw("Vertical");
                // Hysteresis: a step needs more than 0.6 of deflection, and the latch clears only
                // at 0.35 or less. A stick resting near 0.5 therefore cannot repeat.
                if (Mathf.Abs(axis) > 0.6f && !_axisLatched) { step = axis < 0f ? 1 : -1; _axisLatched = true; }
                else if (Mathf.Abs(axis) <= 0.35f) { _axisLatched = false; }
            }
            if (step != 0)
            {
                // Adding Count keeps the result non-negative before the modulo. With three
                // buttons, going up from 0 gives (0 - 1 + 3) % 3 = 2, the last row.
                _selected = (_selected + step + _buttons.Count) % _buttons.Count;
                RefreshSelection();
                AudioManager.PlaySfx(AudioEvent.UIHover);
            }

            if (KeyDown(KeyCode.Return) || KeyDown(KeyCode.KeypadEnter) || KeyDown(KeyCode.Space)
                || KeyDown(KeyCode.JoystickButton0))
            {
                Activate(_selected);
            }
        }

        void PollGameState()
        {
            // Binding again every frame picks up a GameManager created after this menu.
            Bind();
            var gm = GameManager.Instance;
            if (gm == null) return;

            // Both losing and winning the game end the run and bring up this panel.
            bool over = gm.State == GameState.GameOver || gm.State == GameState.Victory;
            if (!over)
            {
                _endElapsed = -1f;
                _dismissed = false;
                _awaitingName = false;
                _placement = -1;
                if (_open) SetOpen(false);
                return;
            }

            // A panel already declined this run must stay declined; the latch is cleared once the run ends,
            // so a restart is asked again.
            if (_open || _dismissed) return;

            if (_endElapsed < 0f) _endElapsed = 0f;
            _endElapsed += Time.unscaledDeltaTime;
            // The panel waits for the manager's own gameOverDelay plus 0.7 s. With a delay of 2 s
            // it opens 2.7 s into the end.
            if (_endElapsed < gm.gameOverDelay + 0.7f) return;
            // Initials are still being entered. The panel opens only after the callback clears
            // this flag.
            if (_awaitingName) return;

            // A score that places on the table and has not been filed yet asks for initials before the
            // panel is shown.
            if (!gm.RunFiled && SaveSystem.WouldPlace(gm.Score))
            {
                _awaitingName = true;
                // The callback files the run with the manager that made the request, even if
                // Instance changes before the initials come back.
                NameEntryUI.Request(
                    gm.Score,
                    SaveSystem.ProvisionalRank(gm.Score),
                    initials =>
                    {
                        _placement = gm.FileRun(initials);
                        _awaitingName = false;
                    });
                return;
            }

            // The accent is set here as well as in HandleState, so the colour is right even if the
            // state event was missed.
            _accent = gm.State == GameState.Victory ? VictoryAccent : Accent;
            Present(gm);
        }

        /// <summary>An edge read from the keyboard.</summary>
        static bool KeyDown(KeyCode key) => Input.GetKeyDown(key);

        void RefreshSelection()
        {
            for (int i = 0; i < _labels.Count; i++)
            {
                bool on = i == _selected;
                _labels[i].color = on ? _accent : Idle;
                _labels[i].text = (on ? "> " : "  ") + _captions[i] + (on ? " <" : "  ");
            }
            if (_hintLine != null && _selected >= 0 && _selected < _hints.Length)
                _hintLine.text = _hints[_selected].ToUpperInvariant();
        }

        void Activate(int index)
        {
            AudioManager.PlaySfx(AudioEvent.UIClick);
            // Latch before closing. Otherwise the next PollGameState would see the game still over
            // and open the panel again.
            _dismissed = true;
            SetOpen(false);

            var gm = GameManager.Instance;
            if (gm == null) return;

            switch (index)
            {
                case RetryLevel:   gm.RestartLevel();  break;
                case RestartGame:  gm.RestartGame();   break;
                case QuitToMenu:   gm.ReturnToMenu();  break;
            }
        }

        void Build()
        {
            // Persists across scene loads, so the panel and its handlers survive RestartLevel and
            // ReturnToMenu.
            if (Application.isPlaying) DontDestroyOnLoad(gameObject);

            _canvas = gameObject.AddComponent<Canvas>();
            _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Draws over screen-space canvases that have a lower sorting order.
            _canvas.sortingOrder = 400;

            var scaler = gameObject.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            // 0.5 weighs width and height equally when screens differ from 1920x1080.
            scaler.matchWidthOrHeight = 0.5f;

            gameObject.AddComponent<GraphicRaycaster>();

            EnsureEventSystem();

            _panel = new GameObject("Panel", typeof(RectTransform));
            _panel.transform.SetParent(transform, false);
            Stretch(_panel.transform as RectTransform);
            // The dim layer keeps raycastTarget on, so clicks land on it and do not reach UI
            // behind the panel.
            var dim = NewImage("Dim", _panel.transform, new Color(0.02f, 0f, 0.06f, 0.82f));
            Stretch(dim.rectTransform);

            _heading = NewText("Heading", _panel.transform, 96, FontStyle.Bold, new Vector2(0.5f, 0.74f), 1400f, 130f);
            _scoreLine = NewText("Score", _panel.transform, 40, FontStyle.Normal, new Vector2(0.5f, 0.645f), 1000f, 60f);
            _scoreLine.color = new Color(1f, 0.88f, 0.28f);
            _bestLine = NewText("Best", _panel.transform, 30, FontStyle.Normal, new Vector2(0.5f, 0.595f), 1000f, 50f);
            _bestLine.color = new Color(0.62f, 0.7f, 0.92f);

            float y = 0.44f;
            for (int i = 0; i < _captions.Length; i++)
            {
                // Rows step down by 0.105 of the screen height: 0.44, 0.335, 0.23.
                _buttons.Add(NewButton(_captions[i], _panel.transform, new Vector2(0.5f, y - i * 0.105f), i));
            }

            // A second legend under the panel, for the row the cursor is ON rather than for all of them —
            // "RESTART GAME" reads the same whether it wipes one level or the whole campaign.
            RefreshSelection();
            _hintLine = NewText("Selection Hint", _panel.transform, 26, FontStyle.Normal,
                new Vector2(0.5f, 0.155f), 1400f, 44f);
            _hintLine.color = new Color(0.68f, 0.74f, 0.95f);

            var hint = NewText("Hint", _panel.transform, 24, FontStyle.Normal, new Vector2(0.5f, 0.085f), 1400f, 44f);
            hint.text = "ARROWS / STICK TO CHOOSE      ENTER / A TO CONFIRM";
            hint.color = new Color(0.45f, 0.5f, 0.68f);
            RefreshSelection();
        }

        /// <summary>Own-built screens silently do nothing when no <see cref="EventSystem"/> exists, so one
        /// is created here when the scene has none.</summary>
        static void EnsureEventSystem()
        {
            if (EventSystem.current != null) return;
            var go = new GameObject("EventSystem");
            go.AddComponent<EventSystem>();
            go.AddComponent<StandaloneInputModule>();
            if (Application.isPlaying) DontDestroyOnLoad(go);
        }

        Button NewButton(string caption, Transform parent, Vector2 anchor, int index)
        {
            var go = new GameObject("Button " + caption, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rect = go.transform as RectTransform;
            rect.anchorMin = rect.anchorMax = anchor;
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = new Vector2(720f, 84f);

            var image = go.AddComponent<Image>();
            image.color = new Color(0.08f, 0.04f, 0.18f, 0.78f);
            var outline = go.AddComponent<Outline>();
            outline.effectColor = new Color(Accent.r, Accent.g, Accent.b, 0.5f);
            outline.effectDistance = new Vector2(2.5f, -2.5f);

            var button = go.AddComponent<Button>();
            button.targetGraphic = image;
            button.onClick.AddListener(() => Activate(index));

            // Hovering with the mouse should move the cursor's idea of where it is, so keyboard and
            // mouse never disagree about which line is selected.
            var trigger = go.AddComponent<EventTrigger>();
            var entry = new EventTrigger.Entry { eventID = EventTriggerType.PointerEnter };
            entry.callback.AddListener(_ =>
            {
                // Ignored while closed, so a pointer left over a hidden button cannot move the
                // selection.
                if (_open) { _selected = index; RefreshSelection(); }
            });
            trigger.triggers.Add(entry);

            var label = NewText("Label", go.transform, 38, FontStyle.Bold, new Vector2(0.5f, 0.5f), 700f, 70f);
            label.text = caption;
            _labels.Add(label);
            return button;
        }

        Text NewText(string name, Transform parent, int size, FontStyle style, Vector2 anchor, float width, float height)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var text = go.AddComponent<Text>();
            text.font = _font;
            text.fontSize = size;
            text.fontStyle = style;
            text.alignment = TextAnchor.MiddleCenter;
            text.color = Idle;
            // Labels stay out of raycasts, so clicks reach the button's Image underneath.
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

        static Image NewImage(string name, Transform parent, Color color)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var image = go.AddComponent<Image>();
            image.color = color;
            image.raycastTarget = true;
            return image;
        }

        static void Stretch(RectTransform rect)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
        }
    }
}
