/*
 * Shows a top-left roster of occupied seats and a bottom-centre line about the first downed
 * player, whenever a GameManager exists with at least two occupied seats. Install creates one
 * persistent host before the first scene loads, and Awake builds its overlay canvas. Each frame,
 * Update refills the reused seat list from GameManager and toggles the texts. It then calls
 * DrawRoster and DrawPrompt, which read seat state and CanStealLife from GameManager and names
 * from NetworkGameState. Nothing is cached between frames except the seat list's storage.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using VRShooter.Core;
using VRShooter.Net;

namespace VRShooter.UI
{
    /// <summary>
    /// Who is still fighting on a shared-machine crew, and whether a downed player
    /// can be saved.
    ///
    /// A self-installing MonoBehaviour - it appears when <see cref="GameManager"/>
    /// exists and a second occupied seat exists, so no scene wiring and nothing to
    /// configure.
    ///
    /// It reads state that GameManager and NetworkGameState already publish; nothing
    /// is computed twice.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class TeamStatusUI : MonoBehaviour
    {
        static readonly Color Alive    = new Color(0.72f, 0.84f, 1f);
        static readonly Color Low      = new Color(1f, 0.78f, 0.22f);
        static readonly Color Out      = new Color(1f, 0.38f, 0.3f);
        /// <summary>
        /// Colour of the prompt when CanStealLife allows a revive. A downed player who cannot be
        /// revived uses Out instead.
        /// </summary>
        static readonly Color Prompt   = new Color(0.28f, 1f, 0.52f);

        static TeamStatusUI _instance;

        Text _roster;
        Text _prompt;

        /// <summary>
        /// Reused every frame by CollectOccupied, and read in the same order by DrawRoster and
        /// DrawPrompt.
        /// </summary>
        readonly List<int> _seats = new List<int>();
        Font _font;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Install()
        {
            if (_instance != null) return;
            var host = new GameObject("~Team Status UI");
            _instance = host.AddComponent<TeamStatusUI>();
            DontDestroyOnLoad(host);
        }

        void Awake()
        {
            _font = Resources.GetBuiltinResource<Font>("Arial.ttf");
            Build();
        }

        void OnDestroy()
        {
            if (_instance == this) _instance = null;
        }

        void Update()
        {
            var gm = GameManager.Instance;

            // No game, or fewer than two occupied seats: no roster to show.
            if (gm == null) { SetShown(false); return; }

            gm.Seats.CollectOccupied(_seats);
            // With one occupied seat there is no crew to report on, so a solo player sees nothing.
            if (_seats.Count < 2) { SetShown(false); return; }

            SetShown(true);
            DrawRoster(gm);
            DrawPrompt(gm);
        }

        void DrawRoster(GameManager gm)
        {
            var sb = new StringBuilder();

            for (int i = 0; i < _seats.Count; i++)
            {
                int seat = _seats[i];
                sb.Append(NameOf(seat));
                sb.Append("  ");
                // An eliminated seat shows "OUT". Any other seat shows Seats.Get with an "x"
                // prefix, e.g. "x2".
                sb.Append(gm.Seats.IsEliminated(seat) ? "OUT" : $"x{gm.Seats.Get(seat)}");
                if (i < _seats.Count - 1) sb.Append('\n');
            }

            _roster.text = sb.ToString();

            bool anyOut = false;
            bool anyLow = false;
            for (int i = 0; i < _seats.Count; i++)
            {
                if (gm.Seats.IsEliminated(_seats[i])) anyOut = true;
                else if (gm.Seats.Get(_seats[i]) <= 1) anyLow = true;
            }
            // One colour for the whole block, worst case first: red if any seat is out, amber if
            // any remaining seat's count is 1 or less, otherwise blue.
            _roster.color = anyOut ? Out : (anyLow ? Low : Alive);
        }

        void DrawPrompt(GameManager gm)
        {
            // The first downed occupied player gets the prompt.
            int downed = -1;
            for (int i = 0; i < _seats.Count; i++)
            {
                if (gm.Seats.IsEliminated(_seats[i])) { downed = _seats[i]; break; }
            }

            // The prompt appears only during GameState.Playing. Between rounds, or when nobody is
            // down, it is emptied, though the text component stays enabled.
            if (downed < 0 || gm.State != GameState.Playing)
            {
                _prompt.text = "";
                return;
            }

            bool canSteal = gm.CanStealLife(downed);
            if (canSteal)
            {
                _prompt.text = $"{NameOf(downed)} IS OUT - HOLD FIRE + START TO STEAL A LIFE";
                _prompt.color = Prompt;
            }
            else
            {
                _prompt.text = $"{NameOf(downed)} IS OUT - BACK AT THE END OF THE ROUND";
                _prompt.color = Out;
            }

            // The revive prompt pulses; the other one stays steady.
            float pulse = canSteal
                ? Mathf.Lerp(0.45f, 1f, 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * PromptBlinkHz * Mathf.PI * 2f))
                : 0.85f;

            // The colours above are set opaque each frame, then only the alpha is replaced, so the
            // pulse never accumulates.
            Color c = _prompt.color;
            c.a = pulse;
            _prompt.color = c;
        }

        const float PromptBlinkHz = 1.6f;

        static string NameOf(int seat)
        {
            var net = NetworkGameState.Instance;
            if (net != null)
            {
                // Looks up the seat in NetworkGameState's standings on every call, so a renamed
                // player shows at once.
                var standings = net.Standings();
                for (int i = 0; i < standings.Count; i++)
                    if (standings[i].Seat == seat) return standings[i].Name.ToString();
            }
            // Falls back to a 1-based label when there is no network state or no matching entry:
            // seat 0 prints "PLAYER 1".
            return $"PLAYER {seat + 1}";
        }

        void SetShown(bool shown)
        {
            // The null checks cover calls made before Build has run, and writes happen only on a
            // change.
            if (_roster != null && _roster.enabled != shown) _roster.enabled = shown;
            if (_prompt != null && _prompt.enabled != shown) _prompt.enabled = shown;
        }

        void Build()
        {
            var canvasGo = new GameObject("Team Status Canvas", typeof(RectTransform));
            canvasGo.transform.SetParent(transform, false);

            var canvas = canvasGo.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // At 850 this sits below the round standings card's 900, so that card covers the
            // roster while it shows.
            canvas.sortingOrder = 850;

            var scaler = canvasGo.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight = 0.5f;

            // Top-left.
            _roster = NewText(canvasGo.transform, 30, new Vector2(0f, 1f),
                              new Vector2(40f, -150f), new Vector2(620f, 160f));
            _roster.alignment = TextAnchor.UpperLeft;

            // Bottom-centre.
            _prompt = NewText(canvasGo.transform, 36, new Vector2(0.5f, 0f),
                              new Vector2(0f, 190f), new Vector2(1500f, 60f));
            _prompt.alignment = TextAnchor.MiddleCenter;
        }

        Text NewText(Transform parent, int size, Vector2 anchor, Vector2 offset, Vector2 dimensions)
        {
            var go = new GameObject("Text", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rect = (RectTransform)go.transform;
            rect.anchorMin = rect.anchorMax = anchor;
            // The pivot equals the anchor, so the offset is measured from that screen point. The
            // roster's top-left corner sits 40 right and 150 down from the top-left in 1920×1080
            // units, and the prompt's bottom edge sits 190 up from the bottom centre.
            rect.pivot = anchor;
            rect.sizeDelta = dimensions;
            rect.anchoredPosition = offset;

            var text = go.AddComponent<Text>();
            text.font = _font;
            text.fontSize = size;
            text.fontStyle = FontStyle.Bold;
            text.color = Alive;
            text.raycastTarget = false;
            text.supportRichText = false;
            text.horizontalOverflow = HorizontalWrapMode.Overflow;
            text.verticalOverflow = VerticalWrapMode.Overflow;
            text.lineSpacing = 1.2f;

            var outline = go.AddComponent<Outline>();
            outline.effectColor = new Color(0f, 0f, 0f, 0.9f);
            outline.effectDistance = new Vector2(2f, -2f);
            return text;
        }
    }
}
