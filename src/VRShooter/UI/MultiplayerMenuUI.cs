using System.Collections;
using System.Collections.Generic;
using System.Text;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using VRShooter.Core;
using VRShooter.Net;

namespace VRShooter.UI
{
    /// <summary>
    /// Builds the whole multiplayer flow from code, so adding it never asks you to fiddle with the
    /// MainMenu prefab. The menu's own buttons are reused for the entry point, so it looks like it
    /// was always meant to be there.
    ///
    /// How it finds them, because the prefab's hierarchy was not authored here:
    ///  - the entry button goes into whichever transform under the main panel holds the most
    ///    buttons, rather than into a guessed path;
    ///  - and the button is cloned, so it inherits the exact size, colour and hover behaviour of the
    ///    buttons around it instead of being hand-built and mismatched.
    /// </summary>
    public sealed class MultiplayerMenuUI : MonoBehaviour
    {
        Font _font;
        GameObject _root;
        RectTransform _body;
        Text _title;
        Text _status;

        InputField _codeField;
        InputField _nameField;
        Text _friendCode;
        Text _splitCountLabel;
        Text _codeCaption;
        Text _localCode;
        Text _roster;
        Text _gatewayNote;
        Button _startButton;
        Text _startLabel;
        bool _launching;
        int _lastSeenPlayers = -1;
        string _lastSeenNames = "";
        int _localPlayers = 2;

        // Which of the host's addresses is displayed. A machine on more than one network, or on a
        // VPN as well as Wi-Fi, has several, and a person cannot tell which is right without being
        // able to look at each.
        bool _lobbyEstablished;
        int _addressChoice;
        int _addressCount;
        Text _addressCounter;

        // Which path a hosted game is reachable over now. Relay is the default whenever it is
        // configured, because direct mode needs both machines on one network.
        bool _relayMode;
        Button _modeButton;
        Text _modeLabel;
        Button _cycleButton;
        Coroutine _relayBooking;

        static readonly Color Accent = new Color(0.30f, 0.85f, 1.00f);
        static readonly Color Warn = new Color(1.00f, 0.45f, 0.30f);
        static readonly Color Good = new Color(0.42f, 1.00f, 0.55f);

        Page _page;    // the panel currently being shown

        MainMenuUI _menu;

        enum Page { Modes, Split, Host, Join, Lobby }

        public static MultiplayerMenuUI Ensure(MainMenuUI menu)
        {
            // An existing instance is returned as it is, and its _menu is not replaced by the menu
            // passed in.
            var existing = FindObjectOfType<MultiplayerMenuUI>();
            if (existing != null)
            {
                return existing;
            }

            var go = new GameObject("Multiplayer Menu", typeof(RectTransform));
            var ui = go.AddComponent<MultiplayerMenuUI>();
            ui._menu = menu;
            return ui;
        }

        void Awake()
        {
            _font = Resources.GetBuiltinResource<Font>("Arial.ttf");

            // The panel gets its own overlay canvas and scaler, and the raycaster is what lets its
            // buttons receive clicks at all.
            var canvas = gameObject.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // A sorting order of 400 draws this overlay above any overlay canvas with a lower
            // order.
            canvas.sortingOrder = 400;

            var scaler = gameObject.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            // A value of 0.5 blends width and height matching equally, so the layout scales
            // between the two when the aspect ratio differs from 16:9.
            scaler.matchWidthOrHeight = 0.5f;

            gameObject.AddComponent<GraphicRaycaster>();

            Build();
            // The panel is built once here and stays hidden until Open is called.
            Close();
        }

        void Start()
        {
            // Deferred to Start rather than Awake so the menu is found even when this was created
            // before it.
            InjectEntryButton();
        }

        // ------------------------------------------------------------------
        // Entry point, added to the menu without touching the menu prefab.
        // ------------------------------------------------------------------

        void InjectEntryButton()
        {
            if (_menu == null)
            {
                _menu = FindObjectOfType<MainMenuUI>();
            }

            if (_menu == null || _menu.mainPanel == null)
            {
                return;
            }

            // The strip is whichever transform has the most buttons directly beneath it.
            Transform strip = null;
            int most = 0;
            // Passing true includes inactive children. GetComponentsInChildren also returns
            // mainPanel itself, so the panel can win. On a tie, the first transform found keeps
            // the place, because only a strictly greater count replaces it.
            foreach (var candidate in _menu.mainPanel.GetComponentsInChildren<Transform>(true))
            {
                int count = 0;
                foreach (Transform child in candidate)
                {
                    if (child.GetComponent<Button>() != null)
                    {
                        count++;
                    }
                }

                if (count > most)
                {
                    most = count;
                    strip = candidate;
                }
            }

            // This is reached only when no transform under the panel has a Button child at all.
            if (strip == null)
            {
                strip = _menu.mainPanel.transform;
            }

            // Clone the level buttons rather than building a new one, so this entry matches the
            // others exactly. The first child that is a Button is the template; the rest of them
            // stay as they are, and only this clone gets ours wired to it.
            Button template = null;
            foreach (Transform child in strip)
            {
                var button = child.GetComponent<Button>();
                if (button != null)
                {
                    template = button;
                    break;
                }
            }

            GameObject entry;
            if (template != null)
            {
                entry = Instantiate(template.gameObject, strip);
                entry.name = "MultiplayerButton";

                // Silence the clone completely before wiring it, and keep it interactable.
                // AddListener does not remove the listeners the template already carries, it only
                // appends, so without this both its old handler and ours would fire.
                var clone = entry.GetComponent<Button>();
                SilenceClick(clone);
                clone.interactable = true;
                clone.onClick.AddListener(Open);

                foreach (var text in entry.GetComponentsInChildren<Text>(true))
                {
                    text.text = "MULTIPLAYER";
                }
            }
            else
            {
                // No template to copy, so fall back to a freshly built button rather than nothing.
                entry = NewButton("MULTIPLAYER", strip, Open).gameObject;
            }

            Reflow(strip, entry.GetComponent<RectTransform>());
        }

        /// <summary>
        /// Removes every listener on a button, including the ones defined in the prefab itself.
        /// Cloning gives us the prefab's own wiring, which is exactly what we do not want for a new
        /// entry, so it has to be stripped off the clone before ours is attached.
        /// </summary>
        static void SilenceClick(Button button)
        {
            if (button == null)
            {
                return;
            }

            // Persistent listeners, the ones stored in the prefab, cannot be removed at runtime,
            // only switched off. The loop turns each one Off, and RemoveAllListeners then clears
            // the runtime ones. Both steps are needed to silence the clone fully.
            for (int i = button.onClick.GetPersistentEventCount() - 1; i >= 0; i--)
            {
                button.onClick.SetPersistentListenerState(i, UnityEventCallState.Off);
            }

            button.onClick.RemoveAllListeners();
        }

        /// <summary>
        /// Restacks the level buttons so MULTIPLAYER sits just above QUIT, rather than floating over
        /// the top of the last entry. Gathers every Button in the strip that shares our size, so it
        /// covers however many levels the menu grows to without being told.
        /// </summary>
        void Reflow(Transform strip, RectTransform entry)
        {
            if (entry == null)
            {
                return;
            }

            var buttons = new List<RectTransform>();
            float width = entry.sizeDelta.x;

            foreach (Transform child in strip)
            {
                var rect = child as RectTransform;
                if (rect == null || child.GetComponent<Button>() == null)
                {
                    continue;
                }

                // Only buttons within 1 unit of the clone's width count as part of the list. That
                // keeps differently sized buttons out of the restack.
                if (Mathf.Abs(rect.sizeDelta.x - width) > 1f)
                {
                    continue;
                }

                buttons.Add(rect);
            }

            // With fewer than two matches there is no list to restack beyond the clone itself.
            if (buttons.Count < 2)
            {
                return;
            }

            // Remove the clone from the stack first, so its own slot does not count towards the
            // spacing of the others.
            buttons.Remove(entry);

            // Sorted by descending y, so index 0 is the top button and the last index is the
            // bottom one.
            buttons.Sort((a, b) => b.anchoredPosition.y.CompareTo(a.anchoredPosition.y));

            float topY = buttons[0].anchoredPosition.y;
            float bottomY = buttons[buttons.Count - 1].anchoredPosition.y;
            // The spacing is taken from the gap between the top two buttons. If they overlap, or
            // only one is left, it falls back to the button height plus 12. For example, an
            // 84-high button gives a spacing of 96.
            float spacing = buttons.Count > 1
                ? Mathf.Abs(buttons[0].anchoredPosition.y - buttons[1].anchoredPosition.y)
                : entry.sizeDelta.y + 12f;
            if (spacing < 1f)
            {
                spacing = entry.sizeDelta.y + 12f;
            }

            // Into QUIT's slot, where the eye expects the last entry to be.
            int slot = buttons.Count;
            for (int i = 0; i < buttons.Count; i++)
            {
                foreach (var text in buttons[i].GetComponentsInChildren<Text>(true))
                {
                    if (text.text != null && text.text.ToUpperInvariant().Contains("QUIT"))
                    {
                        slot = Mathf.Min(slot, i);
                        break;
                    }
                }
            }

            buttons.Insert(Mathf.Clamp(slot, 0, buttons.Count), entry);

            for (int i = 0; i < buttons.Count; i++)
            {
                var p = buttons[i].anchoredPosition;
                buttons[i].anchoredPosition = new Vector2(p.x, topY - (spacing * i));
                buttons[i].SetSiblingIndex(i);
            }

            // Whatever else sits below the level list shifts down by the same amount the list grew,
            // otherwise the extra button overlaps it.
            float newBottom = topY - (spacing * (buttons.Count - 1));
            // The shift is how far the bottom of the list moved down. For example, with top 0 and
            // spacing 100, four buttons end at -300 and five end at -400, so the shift is 100. If
            // the list did not grow, nothing below it moves.
            float shift = bottomY - newBottom;

            if (shift <= 0f)
            {
                return;
            }

            var canvas = strip.GetComponentInParent<Canvas>();
            var canvasRect = canvas != null ? canvas.GetComponent<RectTransform>() : null;
            // If there is no canvas rect, -540 is used as the bottom edge. That is half the 1080
            // reference height, with the origin at the centre.
            float bottomEdge = canvasRect != null ? -canvasRect.rect.height * 0.5f : -540f;

            foreach (Transform child in strip)
            {
                var rect = child as RectTransform;
                // Only non-button rects at or below the old bottom of the list are moved. Anything
                // above it, or anything that is part of the list, stays where it is.
                if (rect == null || buttons.Contains(rect) || rect.anchoredPosition.y > bottomY)
                {
                    continue;
                }

                // Then pushed back up if it would fall off the bottom of the screen, because moving
                // it a few pixels closer to the QUIT button is the safer trade than moving it off
                // the edge of the display.
                float target = rect.anchoredPosition.y - shift;
                // The floor keeps the whole rect, plus a 16-unit margin, above the bottom edge.
                // Its centre can sit no lower than half its height above that edge.
                float floor = bottomEdge + (rect.sizeDelta.y * 0.5f) + 16f;
                rect.anchoredPosition = new Vector2(rect.anchoredPosition.x, Mathf.Max(target, floor));
            }
        }

        // ------------------------------------------------------------------
        // The panel. Built from scratch, because nothing in the scene is reusable as-is.
        // ------------------------------------------------------------------

        void Build()
        {
            _root = new GameObject("Panel", typeof(RectTransform));
            _root.transform.SetParent(transform, false);

            var rect = (RectTransform)_root.transform;
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = rect.offsetMax = Vector2.zero;

            var dim = _root.AddComponent<Image>();
            dim.color = new Color(0.02f, 0.01f, 0.06f, 0.93f);

            _title = NewText("Title", _root.transform, 62, FontStyle.Bold, new Vector2(0.5f, 0.86f), 1200f, 90f);
            _title.color = Accent;

            var body = new GameObject("Body", typeof(RectTransform));
            body.transform.SetParent(_root.transform, false);
            _body = (RectTransform)body.transform;
            _body.anchorMin = _body.anchorMax = new Vector2(0.5f, 0.5f);
            _body.sizeDelta = new Vector2(900f, 560f);

            _status = NewText("Status", _root.transform, 26, FontStyle.Normal, new Vector2(0.5f, 0.14f), 1400f, 90f);
            _status.color = new Color(0.8f, 0.85f, 0.95f);
        }

        void ClearBody()
        {
            // Children are walked backwards by index. Destroy only takes effect at the end of the
            // frame, so the old objects are still present in the hierarchy for the rest of this
            // frame.
            for (int i = _body.childCount - 1; i >= 0; i--)
            {
                Destroy(_body.GetChild(i).gameObject);
            }

            _codeField = null;
            _friendCode = null;
            _nameField = null;
            _splitCountLabel = null;
            _codeCaption = null;
            _localCode = null;
            _roster = null;
            _gatewayNote = null;
            _startButton = null;
            _startLabel = null;
            _addressCounter = null;
            _addressCount = 0;
            _modeButton = null;
            _modeLabel = null;
            _cycleButton = null;
            // A relay booking belongs to the host page it was started from; once that page is left
            // or rebuilt, its fallback to a direct host must not run.
            if (_relayBooking != null)
            {
                StopCoroutine(_relayBooking);
                _relayBooking = null;
            }

            // Setting this to -1 forces the next RefreshLobby to rebuild the roster and stops that
            // rebuild from being treated as a join.
            _lastSeenPlayers = -1;
        }

        // ------------------------------------------------------------------
        // Pages
        // ------------------------------------------------------------------

        public void Open()
        {
            _root.SetActive(true);
            AudioManager.PlaySfx(AudioEvent.UIClick);
            ShowModes();
        }

        public void Close()
        {
            if (_root != null)
            {
                _root.SetActive(false);
            }
        }

        void ShowModes()
        {
            _page = Page.Modes;
            _title.text = "MULTIPLAYER";
            SetStatus("", Color.white);

            ClearBody();

            // One name, shown once, used by whichever of the three ways in is picked. It is read here
            // rather than on each page so a name typed for a wifi game is not lost by the time the
            // host builds its roster.
            var nameCaption = NewText("NameCaption", _body, 26, FontStyle.Bold, new Vector2(0.5f, 0.5f), 660f, 40f);
            nameCaption.GetComponent<RectTransform>().anchoredPosition = new Vector2(0f, 268f);
            nameCaption.text = "YOUR NAME";
            nameCaption.color = new Color(0.62f, 0.70f, 0.88f);

            _nameField = NewInputField("NameField", new Vector2(0f, 208f), PlayerIdentity.DefaultName, 12);
            // When no name has been stored, the field is left empty so the placeholder shows the
            // default name instead of it being pre-typed.
            _nameField.text = PlayerIdentity.HasName ? PlayerIdentity.Name : "";

            // Stored the moment it is committed, not whenever a game happens to start, so playing
            // split screen first and backing out does not need to remember to save it.
            _nameField.onEndEdit.AddListener(CommitName);

            NewButton("SPLIT SCREEN", _body, () => { CaptureName(); ShowSplit(); }).GetComponent<RectTransform>().anchoredPosition = new Vector2(0f, 110f);
            NewButton("HOST OVER WI-FI", _body, () => { CaptureName(); ShowHost(); }).GetComponent<RectTransform>().anchoredPosition = new Vector2(0f, 20f);
            NewButton("JOIN A FRIEND", _body, () => { CaptureName(); ShowJoin(); }).GetComponent<RectTransform>().anchoredPosition = new Vector2(0f, -70f);
            NewButton("BACK", _body, CloseWithSound).GetComponent<RectTransform>().anchoredPosition = new Vector2(0f, -190f);
        }

        void CommitName(string typed)
        {
            PlayerIdentity.Name = typed;
        }

        void CaptureName()
        {
            if (_nameField == null)
            {
                return;
            }

            string typed = _nameField.text;
            // A name is only stored here if it is still non-empty after sanitising, so an empty or
            // blank field does not overwrite the saved name. CommitName, by contrast, stores
            // whatever was typed when editing ends.
            if (!string.IsNullOrEmpty(PlayerIdentity.Sanitise(typed)))
            {
                PlayerIdentity.Name = typed;
            }
        }

        /// <summary>
        /// Keeps the host and lobby pages fresh, and lets Esc step back to the first page, leaving
        /// any session, or close the window from there.
        /// </summary>
        void Update()
        {
            if (_root == null || !_root.activeSelf)
            {
                return;
            }

            // The host screen is read-only but keeps its roster fed until something starts or leaves.
            // The cheap path writes nothing, so calling this every frame is fine.
            if (_page == Page.Host || _page == Page.Lobby)
            {
                RefreshLobby(false);
                WatchForDroppedSession();
            }

            if (!Input.GetKeyDown(KeyCode.Escape))
            {
                return;
            }

            // Esc only means "back" on an inner page. On the root page it closes the window, which is
            // what the BACK button there does.
            if (_page == Page.Modes)
            {
                CloseWithSound();
                return;
            }

            // Leaving a page with Esc also ends any session it started, the same as the page's own
            // BACK or CANCEL.
            AudioManager.PlaySfx(AudioEvent.UIBack);

            LeaveAnySession();
            ShowModes();
        }

        /// <summary>
        /// Once a session that had connected drops, goes back to the first page and says why,
        /// unless the game is being launched.
        /// </summary>
        void WatchForDroppedSession()
        {
            if (_launching)
            {
                return;
            }

            var session = NetworkGameSession.Instance;
            if (session == null)
            {
                return;
            }

            if (session.IsConnected)
            {
                // This latches once the session has connected. A session that never connected is
                // left to its own page's error handling rather than being reported as dropped.
                _lobbyEstablished = true;
                return;
            }

            if (!_lobbyEstablished)
            {
                return;
            }

            // ShowModes is called before SetStatus because ShowModes clears the status. In the
            // other order the reason would be wiped.
            ShowModes();
            SetStatus(string.IsNullOrEmpty(session.LastError) ? "The session ended." : session.LastError, Warn);
        }

        void CloseWithSound()
        {
            AudioManager.PlaySfx(AudioEvent.UIBack);
            LeaveAnySession();
            Close();
        }

        void ShowSplit()
        {
            _page = Page.Split;
            _title.text = "SPLIT SCREEN";
            SetStatus("Player 1 uses the keyboard and mouse. Players 2-4 need gamepads.", Color.white);

            ClearBody();

            _splitCountLabel = NewText("Count", _body, 46, FontStyle.Bold, new Vector2(0.5f, 0.72f), 800f, 80f);
            RefreshSplitCount();

            NewButton("FEWER PLAYERS", _body, () => AdjustSplit(-1)).GetComponent<RectTransform>().anchoredPosition = new Vector2(-230f, 60f);
            NewButton("MORE PLAYERS", _body, () => AdjustSplit(+1)).GetComponent<RectTransform>().anchoredPosition = new Vector2(230f, 60f);
            NewButton("START", _body, StartSplitScreen).GetComponent<RectTransform>().anchoredPosition = new Vector2(0f, -60f);
            NewButton("BACK", _body, ShowModes).GetComponent<RectTransform>().anchoredPosition = new Vector2(0f, -170f);
        }

        void AdjustSplit(int delta)
        {
            // The count is clamped to 2 to 4, the split-screen range. Extra presses at either end
            // do nothing except play the sound.
            _localPlayers = Mathf.Clamp(_localPlayers + delta, 2, 4);
            AudioManager.PlaySfx(AudioEvent.UIHover);
            RefreshSplitCount();
        }

        void RefreshSplitCount()
        {
            if (_splitCountLabel == null)
            {
                return;
            }
            _splitCountLabel.text = _localPlayers + " PLAYERS";
            _splitCountLabel.color = Accent;
        }

        void StartSplitScreen()
        {
            LeaveAnySession();
            // The last argument carries the local player count. A hosted game passes 1 here
            // instead.
            RunConfig.Set(CurrentDifficulty(), 1, _localPlayers);
            AudioManager.PlaySfx(AudioEvent.UIClick);
            SceneManager.LoadScene(GameSceneName());
        }

        void ShowHost()
        {
            _page = Page.Host;
            _launching = false;
            _lobbyEstablished = false;
            _title.text = "HOST A GAME";

            ClearBody();

            var session = NetworkGameSession.Ensure();
            // Each visit to the host page starts in relay mode whenever relay is configured,
            // whatever mode was picked last time.
            _relayMode = RelayLink.IsConfigured;

            BuildHostPage(session);
            RefreshLobby(true);
        }

        /// <summary>
        /// Lays out the host's page for whichever transport is selected. Rebuilt on demand rather than
        /// left visible-or-hidden, because direct and relay need different controls and, more
        /// importantly, starting one must not leave the other holding a live port.
        /// </summary>
        void BuildHostPage(NetworkGameSession session)
        {
            ClearBody();

            // Switching modes has to drop whatever is already up. Otherwise toggling after the wifi
            // host had started leaves the port held by two sessions at once. The drop watch re-arms
            // once the new session is up, so the one left here is not reported as ended.
            LeaveAnySession();
            _lobbyEstablished = false;

            _modeButton = NewButton(" ", _body, ToggleHostMode);
            var modeRect = _modeButton.GetComponent<RectTransform>();
            modeRect.anchoredPosition = new Vector2(0f, 250f);
            modeRect.sizeDelta = new Vector2(560f, 52f);
            _modeLabel = _modeButton.GetComponentInChildren<Text>(true);
            _modeLabel.fontSize = 22;

            _codeCaption = NewText("CodeCaption", _body, 26, FontStyle.Normal, new Vector2(0.5f, 0.95f), 900f, 44f);
            _codeCaption.text = "FINDING YOUR INTERNET ADDRESS...";
            _codeCaption.color = new Color(0.75f, 0.80f, 0.90f);

            _friendCode = NewText("Code", _body, 66, FontStyle.Bold, new Vector2(0.5f, 0.84f), 900f, 96f);
            _friendCode.text = "- - - -";
            _friendCode.color = Accent;

            _localCode = NewText("LocalCode", _body, 24, FontStyle.Normal, new Vector2(0.5f, 0.74f), 900f, 40f);
            _localCode.color = new Color(0.68f, 0.74f, 0.86f);

            _gatewayNote = NewText("GatewayNote", _body, 20, FontStyle.Italic, new Vector2(0.5f, 0.655f), 860f, 56f);
            _gatewayNote.color = new Color(0.60f, 0.66f, 0.80f);

            _addressCounter = NewText("AddressCounter", _body, 20, FontStyle.Normal, new Vector2(0.5f, 0.585f), 860f, 36f);
            _addressCounter.color = new Color(0.55f, 0.60f, 0.74f);

            // The cycle button is an alternative address, which relay mode does not have: a relay
            // gives one code that works over any network, so there is nothing to skip through.
            _cycleButton = NewButton("SHOW ANOTHER ADDRESS", _body, NextAddress);
            var cycleGo = _cycleButton.gameObject;
            var cycleRect = cycleGo.GetComponent<RectTransform>();
            cycleRect.anchoredPosition = new Vector2(0f, 30f);
            cycleRect.sizeDelta = new Vector2(420f, 56f);
            foreach (var text in cycleGo.GetComponentsInChildren<Text>(true))
            {
                text.fontSize = 24;
            }

            _roster = NewText("Roster", _body, 28, FontStyle.Bold, new Vector2(0.5f, 0.28f), 860f, 130f);
            _roster.color = Good;

            _startButton = NewButton("START THE GAME", _body, StartHostedGame);
            _startButton.GetComponent<RectTransform>().anchoredPosition = new Vector2(0f, -130f);
            _startLabel = _startButton.GetComponentInChildren<Text>(true);

            NewButton("CANCEL", _body, () => { LeaveAnySession(); ShowModes(); }).GetComponent<RectTransform>().anchoredPosition = new Vector2(0f, -230f);

            _addressChoice = 0;
            UpdateModeButton();

            if (_relayMode)
            {
                SetStatus("Booking a relay...", Accent);
                // The relay booking runs in the background. The RefreshLobby call below still
                // happens immediately, and the code shows dashes until the booking is Ready.
                _relayBooking = StartCoroutine(StartRelayHost(session));
            }
            else if (!session.HostWifi(7777))
            {
                SetStatus(session.LastError, Warn);
                return;
            }

            RefreshLobby(true);
        }

        IEnumerator StartRelayHost(NetworkGameSession session)
        {
            // The capacity of 4 matches the "/ 4" shown in the roster.
            yield return session.HostViaRelay(PlayerSeats.MaxSeats);

            if (session.Relay.State == RelayLink.Status.Ready)
            {
                RefreshLobby(true);
                yield break;
            }

            // No relay could be booked, so offer the direct path rather than leaving nobody able to
            // host at all. The reason is shown so it is clear why.
            SetStatus(session.Relay.Detail, Warn);
            _relayMode = false;
            UpdateModeButton();

            // This is the fallback after a failed booking. The page is not rebuilt, so the relay
            // controls switch over to direct mode through RefreshAddresses on the next refresh.
            if (!session.HostWifi(7777))
            {
                SetStatus(session.LastError, Warn);
            }

            RefreshLobby(true);
        }

        void ToggleHostMode()
        {
            // Refuse rather than switch to something that cannot work. And point at why, because a
            // silent no-op here is one more way for someone to never find relay mode at all.
            if (!_relayMode && !RelayLink.IsConfigured)
            {
                SetStatus("Relay is not set up yet. In Unity: Edit > Project Settings > Services, link a free Unity project, then enable Relay in the Unity Cloud dashboard.", Warn);
                return;
            }

            AudioManager.PlaySfx(AudioEvent.UIClick);
            _relayMode = !_relayMode;

            var session = NetworkGameSession.Ensure();
            BuildHostPage(session);
        }

        void UpdateModeButton()
        {
            if (_modeLabel == null)
            {
                return;
            }

            _modeLabel.text = _relayMode
                ? "MODE: ANY NETWORK  (switch to direct)"
                : "MODE: DIRECT / SAME WI-FI  (switch to any network)";
            _modeLabel.color = _relayMode ? Good : Accent;
        }

        /// <summary>
        /// Refreshes the waiting room without rebuilding it, because the host's START button and the
        /// joiner's status both need to react to something that can happen at any moment: another
        /// player connecting, or the host starting the level.
        ///
        /// Only rebuilds the roster text when the count or the names change, which is cheap enough
        /// to call every frame while this panel is open.
        /// </summary>
        void RefreshLobby(bool force)
        {
            var session = NetworkGameSession.Instance;
            if (session == null)
            {
                return;
            }

            bool isHost = _page == Page.Host;
            int count = session.ConnectedPlayers;

            // Fills whichever addresses have turned up since the page was built: direct ones appear
            // the instant the transport binds, and the relay join code only once the booking returns.
            if (isHost && _codeCaption != null)
            {
                // Addresses are refreshed every frame, ahead of the early return below, because
                // they can change while the player count stays the same.
                RefreshAddresses(session);
            }

            // A name reaches the table a moment after its player, so a change of names refreshes the roster too.
            var table = NetworkGameState.Instance;
            string directory = table != null ? string.Join("\n", table.Standings().ConvertAll(s => s.Name.ToString())) : "";
            if (!force && count == _lastSeenPlayers && directory == _lastSeenNames)
            {
                return;
            }
            _lastSeenNames = directory;

            // A rise in the count only counts as a join once a count has already been seen. After
            // ClearBody resets _lastSeenPlayers to -1, the first refresh of a page never plays the
            // join sound.
            bool playerJoined = count > _lastSeenPlayers && _lastSeenPlayers >= 0;
            _lastSeenPlayers = count;

            if (_roster != null)
            {
                // Names rather than a count, because a count tells the host somebody is there while
                // hiding who.
                var builder = new StringBuilder();
                builder.Append("PLAYERS  ").Append(count).Append(" / 4\n");

                // The directory lives on the replicated game state, so clients see it too.
                var state = NetworkGameState.Instance;
                List<PlayerSlot> names = state != null ? state.Standings() : null;

                ulong mine = NetworkManager.Singleton != null ? NetworkManager.Singleton.LocalClientId : 0UL;

                int named = 0;
                if (names != null)
                {
                    // The loop stops after count names, so a directory that holds more entries
                    // than there are connected players never shows extra lines.
                    for (int i = 0; i < names.Count && named < count; i++)
                    {
                        named++;
                        builder.Append(named).Append(". ").Append(names[i].Name.ToString());
                        if (names[i].ClientId == mine)
                        {
                            builder.Append("  (YOU)");
                        }
                        // Client id 0 is the server's own client id in Netcode for GameObjects, so
                        // this entry is the host.
                        if (names[i].ClientId == 0UL)
                        {
                            builder.Append("  (HOST)");
                        }
                        builder.Append('\n');
                    }
                }

                // Somebody is connected but has not reported their name yet, which is brief at most.
                for (int i = named; i < count; i++)
                {
                    // On the host, an unnamed first slot is the host itself.
                    builder.Append(i + 1).Append(isHost && i == 0 ? ". YOU (HOST)\n" : ". CONNECTING...\n");
                }

                // With fewer than two players, a placeholder line is added for the friend the host
                // is waiting on.
                if (count < 2)
                {
                    builder.Append("2. WAITING FOR A FRIEND...\n");
                }

                _roster.text = builder.ToString();
                _roster.color = count >= 2 ? Good : new Color(0.72f, 0.78f, 0.9f);
            }

            if (playerJoined)
            {
                AudioManager.PlaySfx(AudioEvent.PowerUpCollect);
            }

            if (isHost && _startButton != null)
            {
                bool enough = count >= 2;
                // Start unlocks at two or more players. StartHostedGame checks the same threshold
                // again in case it is reached some other way.
                _startButton.interactable = enough;
                if (_startLabel != null)
                {
                    _startLabel.text = enough ? "START THE GAME" : "WAITING FOR A FRIEND";
                    _startLabel.color = enough ? Color.white : new Color(0.6f, 0.62f, 0.7f);
                }

                // A host that failed to start keeps its reason on screen.
                if (string.IsNullOrEmpty(session.LastError))
                {
                    SetStatus(enough
                        ? "Everyone is in. Start when you are ready."
                        : "Read the code to your friend. START unlocks the moment they connect.",
                        enough ? Good : Color.white);
                }
            }
            else if (!isHost)
            {
                // Once the host presses start there is nothing useful to do here except wait for the
                // server to pull this client across, and saying so is what stops it looking frozen.
                var state = NetworkGameState.Instance;
                bool starting = state != null && state.Launched;
                SetStatus(starting ? "The host started the level. Loading..." : "Connected. Waiting for the host to start the level...", Good);
            }
        }

        /// <summary>
        /// Puts the current address option on screen: its code, what kind of address it is, and which
        /// of the set is being shown. Asks the session for the set every time, so an address that
        /// turns up after the page was opened appears without reopening.
        /// </summary>
        void RefreshAddresses(NetworkGameSession session)
        {
            // Relay mode has one code and it is not a choice: it works over any network and from
            // anywhere, so cycling through gateways would have nothing to choose between.
            if (_relayMode)
            {
                if (_cycleButton != null && _cycleButton.gameObject.activeSelf)
                {
                    _cycleButton.gameObject.SetActive(false);
                }

                var relay = session.Relay;

                _codeCaption.text = "FRIEND CODE - WORKS ON ANY NETWORK";
                _codeCaption.color = Good;

                _friendCode.text = relay.State == RelayLink.Status.Ready ? relay.JoinCode : "- - - -";
                _friendCode.color = relay.State == RelayLink.Status.Ready ? Good : Accent;

                _gatewayNote.text = string.IsNullOrEmpty(relay.Detail) ? "Booking a relay..." : relay.Detail;
                _gatewayNote.color = relay.State == RelayLink.Status.Failed ? Warn : new Color(0.55f, 0.8f, 0.65f);

                _localCode.text = "";
                _addressCounter.text = "";
                return;
            }

            if (_cycleButton != null && !_cycleButton.gameObject.activeSelf)
            {
                _cycleButton.gameObject.SetActive(true);
            }

            var hosts = session.GetHostOptions();
            _addressCount = hosts.Count;

            if (hosts.Count == 0)
            {
                _codeCaption.text = "NO NETWORK FOUND";
                _friendCode.text = "- - - -";
                _friendCode.color = Warn;
                _localCode.text = "";
                _gatewayNote.text = "This machine is not on any network, so there is nothing to share. Split screen still works.";
                _gatewayNote.color = Warn;
                _addressCounter.text = "";
                return;
            }

            // The double modulo keeps the index in range even if _addressChoice has grown past the
            // list or the list has shrunk since the last click. For example, a choice of 5 with 3
            // addresses shows index 2, and the result is never negative.
            int index = ((_addressChoice % hosts.Count) + hosts.Count) % hosts.Count;
            var shown = hosts[index];

            _codeCaption.text = "FRIEND CODE - " + shown.Label;
            _codeCaption.color = shown.Kind == AddressKind.Vpn ? Good : new Color(0.75f, 0.8f, 0.9f);

            _friendCode.text = shown.Code;
            _friendCode.color = shown.Kind == AddressKind.Vpn ? Good : Accent;

            _gatewayNote.text = shown.Advice;
            _gatewayNote.color = shown.Kind == AddressKind.Vpn ? new Color(0.55f, 0.8f, 0.65f) : new Color(0.72f, 0.76f, 0.88f);

            // With more than one address, say which is shown and what comes next.
            if (hosts.Count > 1)
            {
                // The "next" label wraps around to the first address after the last one.
                var next = hosts[(index + 1) % hosts.Count];
                _addressCounter.text = "Address " + (index + 1) + " of " + hosts.Count + "   (next: " + next.Label + ")";
            }
            else
            {
                _addressCounter.text = "";
            }

            // A local address other than the one shown, for a friend on the same Wi-Fi.
            string primaryLocal = "";
            for (int i = 0; i < hosts.Count; i++)
            {
                // The search skips the address already shown, so the same-Wi-Fi line never repeats
                // the main code.
                if (i != index && hosts[i].Kind == AddressKind.LocalNetwork)
                {
                    primaryLocal = "Same Wi-Fi: " + hosts[i].Code;
                    break;
                }
            }
            _localCode.text = primaryLocal;
        }

        void NextAddress()
        {
            // Only moves when there is another code to move to.
            if (_addressCount <= 1)
            {
                return;
            }

            _addressChoice++;
            AudioManager.PlaySfx(AudioEvent.UIHover);

            var session = NetworkGameSession.Instance;
            if (session != null)
            {
                RefreshAddresses(session);
            }
        }

        void StartHostedGame()
        {
            var session = NetworkGameSession.Instance;
            if (session == null || session.ConnectedPlayers < 2)
            {
                return;
            }

            _launching = true;
            // A hosted game runs one local player per machine.
            RunConfig.Set(CurrentDifficulty(), 1, 1);
            AudioManager.PlaySfx(AudioEvent.UIClick);

            // The server loads the level for every connected client at once.
            var manager = NetworkManager.Singleton;
            var state = NetworkGameState.Instance;

            // Marked before the load below, which on the host happens from here.
            if (state != null)
            {
                state.MarkLaunched();
            }

            // Only the server can drive the networked scene load, which moves every connected
            // client along with it. In any other case only this machine loads.
            if (manager != null && manager.IsServer && manager.SceneManager != null)
            {
                manager.SceneManager.LoadScene(GameSceneName(), LoadSceneMode.Single);
            }
            else
            {
                SceneManager.LoadScene(GameSceneName());
            }
        }

        void ShowJoin()
        {
            _page = Page.Join;
            _title.text = "JOIN A FRIEND";
            SetStatus("Enter whatever code your friend read out. Short codes, long codes and IP addresses all work here.", Color.white);

            ClearBody();

            _codeField = NewInputField("CodeField", new Vector2(0f, 120f), "CODE OR XXXX-XXXX-XXXX", 24);

            NewButton("CONNECT", _body, AttemptJoin).GetComponent<RectTransform>().anchoredPosition = new Vector2(0f, -30f);
            NewButton("BACK", _body, () => { LeaveAnySession(); ShowModes(); }).GetComponent<RectTransform>().anchoredPosition = new Vector2(0f, -150f);
        }

        void AttemptJoin()
        {
            if (_codeField == null)
            {
                return;
            }

            // The input is trimmed, so a code read out with stray spaces still matches, and a
            // field holding only spaces counts as empty.
            string typed = _codeField.text != null ? _codeField.text.Trim() : "";

            if (typed.Length == 0)
            {
                SetStatus("Enter a code or an IP address first.", Warn);
                return;
            }

            var session = NetworkGameSession.Ensure();

            // Friend codes are tried first; anything else with a dot is taken as an IP address, and
            // the rest as a relay join code.
            if (FriendCode.IsValid(typed))
            {
                if (!session.JoinWithFriendCode(typed))
                {
                    SetStatus(session.LastError, Warn);
                    return;
                }
            }
            else if (typed.Contains("."))
            {
                if (!session.JoinWifi(typed, 7777))
                {
                    SetStatus(session.LastError, Warn);
                    return;
                }
            }
            else
            {
                SetStatus("Finding that game...", Accent);
                StartCoroutine(JoinViaRelay(session, typed));
                return;
            }

            SetStatus("Connecting...", Accent);
            StartCoroutine(WatchConnection(session));
        }

        IEnumerator JoinViaRelay(NetworkGameSession session, string joinCode)
        {
            yield return session.JoinViaRelay(joinCode);

            if (session.Relay.State != RelayLink.Status.Ready)
            {
                SetStatus(string.IsNullOrEmpty(session.Relay.Detail) ? "That code did not work." : session.Relay.Detail, Warn);
                yield break;
            }

            SetStatus("Connecting...", Accent);
            yield return WatchConnection(session);
        }

        IEnumerator WatchConnection(NetworkGameSession session)
        {
            // The 12-second limit is counted in unscaled time, so a time scale of zero cannot
            // stretch the wait.
            const float Timeout = 12f;
            float waited = 0f;
            var manager = NetworkManager.Singleton;

            while (waited < Timeout)
            {
                if (manager != null && manager.IsConnectedClient)
                {
                    ShowWaitingRoom();
                    yield break;
                }

                if (session.Role == NetRole.Offline)
                {
                    // The session has already given up; show its reason when it gives one.
                    SetStatus(string.IsNullOrEmpty(session.LastError) ? "The host refused the connection." : session.LastError, Warn);
                    yield break;
                }

                waited += Time.unscaledDeltaTime;
                yield return null;
            }

            // Out of time, so drop the connection that is still in progress rather than leaving one
            // attempt retrying in the background forever.
            session.Leave();

            SetStatus("No answer from that host.\n" +
                      "Same Wi-Fi? Check you both used the Same Wi-Fi code.\n" +
                      "Different places? Both of you run a free VPN like Radmin or ZeroTier, join the same network in it, and the host reads out their VPN code.\n" +
                      "Otherwise the host must forward UDP " + 7777 + " to their machine.",
                      Warn);
        }

        /// <summary>
        /// Shown once the connection is up, so the joiner has something to look at while the host
        /// decides when to start. The level change itself does not need doing here: the server
        /// loads the level for every connected client.
        /// </summary>
        void ShowWaitingRoom()
        {
            _page = Page.Lobby;
            // This is reset so that the drop watch only arms after the joined session is seen to
            // be connected from the lobby page.
            _lobbyEstablished = false;
            _title.text = "CONNECTED";

            ClearBody();

            var label = NewText("Joined", _body, 34, FontStyle.Bold, new Vector2(0.5f, 0.78f), 900f, 70f);
            label.text = "YOU ARE IN THE GAME";
            label.color = Good;

            _roster = NewText("Roster", _body, 30, FontStyle.Bold, new Vector2(0.5f, 0.52f), 860f, 150f);
            _roster.color = Good;

            var hint = NewText("Hint", _body, 24, FontStyle.Italic, new Vector2(0.5f, 0.30f), 860f, 60f);
            hint.text = "The level starts when the host does. Sit tight.";
            hint.color = new Color(0.66f, 0.72f, 0.85f);

            NewButton("LEAVE", _body, () => { LeaveAnySession(); ShowModes(); }).GetComponent<RectTransform>().anchoredPosition = new Vector2(0f, -180f);

            AudioManager.PlaySfx(AudioEvent.PowerUpCollect);
            RefreshLobby(true);
        }

        static void LeaveAnySession()
        {
            if (NetworkGameSession.Instance != null)
            {
                NetworkGameSession.Instance.Leave();
            }
        }

        static Difficulty CurrentDifficulty()
        {
            // The saved difficulty is clamped to 0 to 2 before the cast, so a bad saved value
            // still maps to a defined Difficulty.
            return (Difficulty)Mathf.Clamp(SaveSystem.Data.difficulty, 0, 2);
        }

        string GameSceneName()
        {
            // If there is no menu, or its scene name is empty, "Game" is loaded.
            return _menu != null && !string.IsNullOrEmpty(_menu.gameSceneName) ? _menu.gameSceneName : "Game";
        }

        void SetStatus(string message, Color color)
        {
            if (_status == null)
            {
                return;
            }
            _status.text = message;
            _status.color = color;
        }

        // ------------------------------------------------------------------
        // Small factories, so the flow above reads as intent rather than UI plumbing.
        // ------------------------------------------------------------------

        Button NewButton(string caption, Transform parent, UnityAction onClick)
        {
            var go = new GameObject("Button " + caption, typeof(RectTransform));
            go.transform.SetParent(parent, false);

            var rect = (RectTransform)go.transform;
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = new Vector2(560f, 84f);

            var image = go.AddComponent<Image>();
            image.color = new Color(0.08f, 0.04f, 0.18f, 0.85f);

            var outline = go.AddComponent<Outline>();
            outline.effectColor = new Color(Accent.r, Accent.g, Accent.b, 0.5f);
            outline.effectDistance = new Vector2(2.5f, -2.5f);

            var button = go.AddComponent<Button>();
            button.targetGraphic = image;

            // The caller's handler is the only listener on the button, because the button is newly
            // built and carries no prefab wiring.
            button.onClick.AddListener(onClick);

            var colours = button.colors;
            colours.highlightedColor = new Color(0.25f, 0.55f, 0.80f, 1f);
            colours.pressedColor = new Color(0.15f, 0.35f, 0.55f, 1f);
            button.colors = colours;

            var label = NewText("Label", go.transform, 34, FontStyle.Bold, new Vector2(0.5f, 0.5f), 540f, 70f);
            label.text = caption;

            return button;
        }

        InputField NewInputField(string name, Vector2 position, string placeholderText, int limit)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(_body, false);

            var rect = (RectTransform)go.transform;
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = new Vector2(660f, 90f);
            rect.anchoredPosition = position;

            var image = go.AddComponent<Image>();
            image.color = new Color(0.06f, 0.04f, 0.14f, 0.95f);

            var outline = go.AddComponent<Outline>();
            outline.effectColor = new Color(Accent.r, Accent.g, Accent.b, 0.55f);
            outline.effectDistance = new Vector2(2.5f, -2.5f);

            var text = NewText("Text", go.transform, 44, FontStyle.Bold, new Vector2(0.5f, 0.5f), 600f, 70f);
            text.alignment = TextAnchor.MiddleCenter;
            // Rich text is off so that typed angle brackets show up as typed rather than being
            // read as markup.
            text.supportRichText = false;

            var placeholder = NewText("Placeholder", go.transform, 36, FontStyle.Italic, new Vector2(0.5f, 0.5f), 600f, 70f);
            placeholder.text = placeholderText;
            placeholder.color = new Color(0.5f, 0.55f, 0.68f);

            var field = go.AddComponent<InputField>();
            field.textComponent = text;
            field.placeholder = placeholder;
            field.characterLimit = limit;
            return field;
        }

        Text NewText(string name, Transform parent, int size, FontStyle style, Vector2 anchor, float width, float height)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);

            var rect = (RectTransform)go.transform;
            rect.anchorMin = rect.anchorMax = anchor;
            rect.sizeDelta = new Vector2(width, height);

            var text = go.AddComponent<Text>();
            text.font = _font;
            text.fontSize = size;
            text.fontStyle = style;
            text.alignment = TextAnchor.MiddleCenter;
            text.color = Color.white;
            // Labels ignore raycasts so that text laid over a button never takes its click.
            text.raycastTarget = false;
            text.horizontalOverflow = HorizontalWrapMode.Wrap;
            text.verticalOverflow = VerticalWrapMode.Overflow;

            var outline = go.AddComponent<Outline>();
            outline.effectColor = new Color(0f, 0f, 0f, 0.9f);
            outline.effectDistance = new Vector2(2f, -2f);

            return text;
        }
    }
}
