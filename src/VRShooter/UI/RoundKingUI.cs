/*
 * Shows a standings card each time a round closes, fading it in over the game and out again a few
 * seconds later. Install creates one persistent host before the first scene loads. Its Awake
 * builds the hidden canvas, and Update keeps a subscription to whichever NetworkGameState is
 * current. HandleRoundClosed fills the heading, crown line and table from the standings it is
 * handed, then restarts ShowRoutine. ShowRoutine drives the CanvasGroup alpha in real time.
 */
using System.Collections;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using VRShooter.Core;
using VRShooter.Net;

namespace VRShooter.UI
{
    /// <summary>
    /// Who won the round: a standings card shown when a round closes, with the
    /// crown only when somebody actually scored.
    ///
    /// A self-installing MonoBehaviour keyed off round close rather than the
    /// level transition, so the victory screen can show it too.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class RoundKingUI : MonoBehaviour
    {
        /// <summary>
        /// Total on-screen time in seconds, fades included: 0.35 in, 3.5 held and 0.35 out make
        /// 4.2.
        /// </summary>
        public const float ShowDuration = 4.2f;
        const float FadeDuration = 0.35f;

        static readonly Color Gold = new Color(1f, 0.84f, 0.22f);
        static readonly Color Panel = new Color(0.03f, 0.02f, 0.09f, 0.93f);
        static readonly Color Rule = new Color(0.35f, 0.55f, 0.95f, 0.5f);

        /// <summary>
        /// Guards Install against making a second host, and is cleared in OnDestroy so a later
        /// Install can run again.
        /// </summary>
        static RoundKingUI _instance;

        /// <summary>
        /// The NetworkGameState whose OnRoundClosed is currently subscribed, kept so the handler
        /// can be removed from exactly that object when the instance changes or this is destroyed.
        /// </summary>
        NetworkGameState _bound;

        CanvasGroup _group;
        Text _heading;
        Text _crown;
        Text _table;
        /// <summary>
        /// The running ShowRoutine, or null once it has finished, so a new round close can stop it
        /// before starting another.
        /// </summary>
        Coroutine _showing;
        Font _font;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Install()
        {
            if (_instance != null) return;
            var host = new GameObject("~Round King UI");
            _instance = host.AddComponent<RoundKingUI>();
            DontDestroyOnLoad(host);
        }

        void Awake()
        {
            _font = Resources.GetBuiltinResource<Font>("Arial.ttf");
            Build();
        }

        void Update()
        {
            var current = NetworkGameState.Instance;
            // Polling rather than subscribing once lets the card follow a NetworkGameState that
            // appears, disappears or is replaced across scene loads, and it costs nothing while
            // the instance is unchanged.
            if (current == _bound) return;

            // Unsubscribing from the old instance first means a replaced state never delivers a
            // second call to HandleRoundClosed.
            if (_bound != null) _bound.OnRoundClosed -= HandleRoundClosed;

            _bound = current;
            if (_bound != null) _bound.OnRoundClosed += HandleRoundClosed;
        }

        void OnDestroy()
        {
            if (_bound != null) _bound.OnRoundClosed -= HandleRoundClosed;
            if (_instance == this) _instance = null;
        }

        void HandleRoundClosed(int levelNumber, List<PlayerSlot> standings)
        {
            // A single player has nobody to rank against.
            if (standings == null || standings.Count < 2) return;

            _heading.text = $"ROUND {levelNumber} STANDINGS";

            // The first entry is taken as the leader as given. Nothing here reorders the list.
            PlayerSlot leader = standings[0];
            bool scored = leader.RoundPoints > 0;
            // A tie is judged only between the first two entries' round points. In that case the
            // first entry is still named, with the "on total" wording.
            bool tied = standings.Count > 1 && standings[1].RoundPoints == leader.RoundPoints;

            // No crown when nobody scored - even with four players in the round.
            _crown.text = !scored ? "NO KING THIS ROUND"
                        : tied    ? $"{leader.Name} TAKES IT ON TOTAL"
                        :           $"{leader.Name} IS KING";
            // A grey crown line when nobody scored, so "NO KING" does not read as a win.
            _crown.color = scored ? Gold : new Color(0.62f, 0.66f, 0.78f);

            var sb = new StringBuilder();
            for (int i = 0; i < standings.Count; i++)
            {
                PlayerSlot p = standings[i];
                // The star marks only row 0, and only when it scored, so a tied second row gets no
                // star.
                bool king = scored && i == 0;
                sb.Append(king ? "* " : "  ");
                // Column widths 13, 10 and 12 plus the two-character marker match the header built
                // in Build, where "  PLAYER" is padded to 15. With the same width per character,
                // the columns line up.
                sb.Append(Pad(p.Name.ToString(), 13));
                sb.Append(Pad(p.RoundPoints.ToString("N0"), 10));
                sb.Append(Pad(p.TotalPoints.ToString("N0"), 12));
                // Crowns show as, for example, "3x", or "-" when there are none.
                sb.Append(p.Crowns > 0 ? $"{p.Crowns}x" : "-");
                // No newline after the last row, so the block has no trailing blank line.
                if (i < standings.Count - 1) sb.Append('\n');
            }
            _table.text = sb.ToString();

            // Stopping a show that is still running and starting a fresh one restarts the fade at
            // alpha 0. The card snaps out and fades back in with the new round's text.
            if (_showing != null) StopCoroutine(_showing);
            _showing = StartCoroutine(ShowRoutine());
        }

        static string Pad(string value, int width)
        {
            if (value == null) value = "";
            // Both truncates and pads, so every cell is exactly width characters. For width 10,
            // "1,250" becomes "1,250" plus five spaces, and a 16-character name cut at 13 loses
            // its last three characters.
            return value.Length >= width ? value.Substring(0, width) : value.PadRight(width);
        }

        IEnumerator ShowRoutine()
        {
            AudioManager.PlaySfx(AudioEvent.LevelClear);

            // Real time: the victory screen may already have frozen the game, and
            // this still has to play.
            float elapsed = 0f;
            // Elapsed starts at 0 and is added after each yield, so the first frame shows alpha 0
            // and the loop ends once about 0.35 s of unscaled time has passed.
            while (elapsed < FadeDuration)
            {
                _group.alpha = Mathf.Clamp01(elapsed / FadeDuration);
                yield return null;
                elapsed += Time.unscaledDeltaTime;
            }
            // Sets exact values after each fade, since the last loop frame stops short of 1 or 0.
            _group.alpha = 1f;

            // Clamped so a ShowDuration shorter than both fades gives no hold at all rather than a
            // negative one.
            float hold = Mathf.Max(0f, ShowDuration - FadeDuration * 2f);
            elapsed = 0f;
            while (elapsed < hold)
            {
                yield return null;
                elapsed += Time.unscaledDeltaTime;
            }

            elapsed = 0f;
            while (elapsed < FadeDuration)
            {
                _group.alpha = 1f - Mathf.Clamp01(elapsed / FadeDuration);
                yield return null;
                elapsed += Time.unscaledDeltaTime;
            }
            _group.alpha = 0f;
            // Cleared so HandleRoundClosed does not try to stop a finished coroutine.
            _showing = null;
        }

        void Build()
        {
            var canvasGo = new GameObject("Round King Canvas", typeof(RectTransform));
            canvasGo.transform.SetParent(transform, false);

            var canvas = canvasGo.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // The overlay sort order 900 is above the team roster's 850, so this card draws over
            // it.
            canvas.sortingOrder = 900;

            var scaler = canvasGo.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            // Scales against 1920×1080, blending width and height equally, so the 1020×560 panel
            // keeps its proportion of the screen at other resolutions.
            scaler.matchWidthOrHeight = 0.5f;

            _group = canvasGo.AddComponent<CanvasGroup>();
            // Starts invisible and never takes input or raycasts, so the card cannot block clicks
            // on anything beneath it, even while shown.
            _group.alpha = 0f;
            _group.interactable = false;
            _group.blocksRaycasts = false;

            var panelGo = new GameObject("Panel", typeof(RectTransform));
            panelGo.transform.SetParent(canvasGo.transform, false);
            var panel = (RectTransform)panelGo.transform;
            panel.anchorMin = panel.anchorMax = new Vector2(0.5f, 0.5f);
            panel.sizeDelta = new Vector2(1020f, 560f);

            panelGo.AddComponent<Image>().color = Panel;
            var outline = panelGo.AddComponent<Outline>();
            outline.effectColor = Rule;
            outline.effectDistance = new Vector2(3f, -3f);

            _heading = NewText(panelGo.transform, 52, new Vector2(0.5f, 0.86f), 960f, 80f);
            _heading.color = new Color(0.72f, 0.84f, 1f);

            _crown = NewText(panelGo.transform, 64, new Vector2(0.5f, 0.7f), 960f, 96f);
            _crown.color = Gold;

            Text header = NewText(panelGo.transform, 30, new Vector2(0.5f, 0.54f), 900f, 46f);
            header.alignment = TextAnchor.MiddleLeft;
            header.color = new Color(0.55f, 0.62f, 0.78f);
            // Padding "  PLAYER" to 15 covers the row marker plus the 13-wide name column.
            header.text = $"{Pad("  PLAYER", 15)}{Pad("ROUND", 10)}{Pad("SCORE", 12)}CROWNS";

            _table = NewText(panelGo.transform, 34, new Vector2(0.5f, 0.3f), 900f, 240f);
            _table.alignment = TextAnchor.UpperLeft;
            _table.lineSpacing = 1.25f;
        }

        Text NewText(Transform parent, int size, Vector2 anchor, float width, float height)
        {
            var go = new GameObject("Text", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rect = (RectTransform)go.transform;
            rect.anchorMin = rect.anchorMax = anchor;
            rect.sizeDelta = new Vector2(width, height);

            var text = go.AddComponent<Text>();
            text.font = _font;
            text.fontSize = size;
            text.fontStyle = FontStyle.Bold;
            text.alignment = TextAnchor.MiddleCenter;
            text.color = Color.white;
            text.raycastTarget = false;
            // Overflow modes keep long lines from wrapping or being clipped by the fixed rect.
            // Rich text is off, so any markup in a player name prints literally.
            text.horizontalOverflow = HorizontalWrapMode.Overflow;
            text.verticalOverflow = VerticalWrapMode.Overflow;
            text.supportRichText = false;

            var outline = go.AddComponent<Outline>();
            outline.effectColor = new Color(0f, 0f, 0f, 0.9f);
            outline.effectDistance = new Vector2(2f, -2f);
            return text;
        }
    }
}
