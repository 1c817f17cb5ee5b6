/*
 * Turns one typed line into a verb and arguments and then either drives InputDriver and steps the
 * engine, or reads the scene and prints it. Every input command steps at least one frame after
 * setting its input, so the game's Update sees it before the next command runs. Click, Set and
 * Screen share the Visible walk over root canvases from back to front. Held touch fingers live in
 * _fingers between commands. Bad numbers, bad key names and missing arguments are printed as a "?"
 * line and do not end the run.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using VRShooter.Core;

namespace VRShooter.Host
{
    /// <summary>
    /// The typed commands: input as a player gives it, simulated time, and what the screen and the
    /// game state show. One command a line; '#' starts a comment.
    /// </summary>
    public sealed class Commands
    {
        readonly TextWriter _out;
        /// <summary>
        /// Fingers still on the screen, by finger id, so a later move works out its delta from the
        /// last position sent.
        /// </summary>
        readonly Dictionary<int, UnityEngine.Touch> _fingers = new Dictionary<int, UnityEngine.Touch>();

        public Commands(TextWriter output) { _out = output; }

        /// <summary>
        /// Invariant culture, so "0.5" reads the same in any locale; text that is not a number
        /// throws FormatException, which Run reports.
        /// </summary>
        static float Num(string s) => float.Parse(s, CultureInfo.InvariantCulture);
        /// <summary>
        /// Case-insensitive, so "space" gives KeyCode.Space; a name that is no KeyCode throws
        /// ArgumentException, which Run reports.
        /// </summary>
        static KeyCode Key(string s) => (KeyCode)Enum.Parse(typeof(KeyCode), s, true);
        static void Frame() => EngineLoop.Frame(1f / Program.FramesPerSecond);

        public void Run(string line)
        {
            // Example: "axis  Horizontal 0.5" gives verb "axis", rest "Horizontal 0.5" and a =
            // ["Horizontal", "0.5"]; the extra space is dropped by RemoveEmptyEntries.
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith("#")) return;
            int space = line.IndexOf(' ');
            string verb = (space < 0 ? line : line.Substring(0, space)).ToLowerInvariant();
            string rest = space < 0 ? "" : line.Substring(space + 1).Trim();
            string[] a = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            try
            {
                switch (verb)
                {
                    case "hold": InputDriver.SetKey(Key(a[0]), true); Frame(); break;
                    case "release": InputDriver.SetKey(Key(a[0]), false); Frame(); break;
                    // Two frames, one with the key down and one with it up, so a press is seen
                    // both going down and coming up.
                    case "press":
                        InputDriver.SetKey(Key(a[0]), true); Frame();
                        InputDriver.SetKey(Key(a[0]), false); Frame();
                        break;
                    case "axis": InputDriver.SetAxis(a[0], Num(a[1])); Frame(); break;
                    case "mouse": InputDriver.SetMousePosition(new Vector3(Num(a[0]), Num(a[1]), 0f)); Frame(); break;
                    // Without an argument the button is 0.
                    case "mousedown": InputDriver.SetMouseButton(a.Length > 0 ? (int)Num(a[0]) : 0, true); Frame(); break;
                    case "mouseup": InputDriver.SetMouseButton(a.Length > 0 ? (int)Num(a[0]) : 0, false); Frame(); break;
                    case "touch": Touch(a); break;
                    case "type": InputDriver.TypeText(rest); Frame(); break;
                    case "click": Click(rest); break;
                    case "set": Set(rest); break;
                    // Runs as many frames as the seconds take at Program.FramesPerSecond.
                    case "wait": EngineLoop.RunFor(Num(a[0]), Program.FramesPerSecond); break;
                    case "screen": Screen(); break;
                    case "state": State(); break;
                    case "find": Find(rest); break;
                    case "quit": EngineLoop.Quit(); break;
                    default: _out.WriteLine("? unknown command: " + verb); break;
                }
            }
            catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is ArgumentException)
            {
                // Only these three failures are reported here; a missing argument shows up as
                // IndexOutOfRangeException from a[0] or a[1], and any other exception propagates
                // to the caller.
                _out.WriteLine("? " + line + ": " + e.Message);
            }
        }

        /// <summary>touch down|move|up &lt;id&gt; [x y]: one finger's phase as the screen reports it.</summary>
        void Touch(string[] a)
        {
            // a[0] is the phase word and a[1] the id; an id not yet held leaves finger as a
            // default Touch at (0, 0).
            int id = (int)Num(a[1]);
            UnityEngine.Touch finger;
            _fingers.TryGetValue(id, out finger);
            // Without x and y the finger stays where it last was.
            Vector2 at = a.Length > 3 ? new Vector2(Num(a[2]), Num(a[3])) : finger.position;
            finger.fingerId = id;
            // Example: a finger last at (100, 100) moved to (130, 90) gets delta (30, -10); a new
            // press always starts with zero delta.
            finger.deltaPosition = a[0] == "down" ? Vector2.zero : at - finger.position;
            finger.position = at;
            // Any word other than "down" or "up" counts as a move.
            finger.phase = a[0] == "down" ? TouchPhase.Began : a[0] == "up" ? TouchPhase.Ended : TouchPhase.Moved;
            _fingers[id] = finger;
            // Every held finger is sent, not only this one, and one frame runs with this phase.
            InputDriver.SetTouches(_fingers.Values.ToArray());
            Frame();
            // A finger that stays down is stationary until it moves again; a lifted one is gone.
            if (finger.phase == TouchPhase.Ended) _fingers.Remove(id);
            else { finger.phase = TouchPhase.Stationary; finger.deltaPosition = Vector2.zero; _fingers[id] = finger; }
            // The second frame reports Stationary, or drops a lifted finger, so Began and Ended
            // each last exactly one frame.
            InputDriver.SetTouches(_fingers.Values.ToArray());
            Frame();
        }

        /// <summary>Visible widgets, in hierarchy order of the canvases from back to front.</summary>
        static IEnumerable<T> Visible<T>() where T : Component
        {
            // Only root canvases are kept, since a nested canvas finds itself as nearest parent
            // Canvas only when it has no canvas above; its widgets come through its root's
            // GetComponentsInChildren. Ascending sortingOrder puts front canvases last.
            foreach (Canvas canvas in UnityEngine.Object.FindObjectsOfType<Canvas>()
                         .Where(c => c.enabled && c.gameObject.activeInHierarchy && c.GetComponentInParent<Canvas>() == c)
                         .OrderBy(c => c.sortingOrder))
                foreach (T item in canvas.GetComponentsInChildren<T>())
                    if (!(item is Behaviour b) || b.isActiveAndEnabled)
                        if (Shown(item.transform)) yield return item;
        }

        /// <summary>
        /// Walks up to the root: any CanvasGroup on the way with alpha at or below 0.01 hides the
        /// widget.
        /// </summary>
        static bool Shown(Transform t)
        {
            for (; t != null; t = t.parent)
            {
                CanvasGroup g = t.GetComponent<CanvasGroup>();
                if (g != null && g.alpha <= 0.01f) return false;
            }
            return true;
        }

        /// <summary>
        /// The first Text on the widget or below it, else the object's name.
        /// </summary>
        static string Label(Component widget)
        {
            Text text = widget.GetComponentInChildren<Text>();
            return text != null ? text.text : widget.name;
        }

        /// <summary>
        /// Trims spaces and angle brackets before comparing, so a button reading "&gt; START &lt;"
        /// matches "start"; the object name matches too.
        /// </summary>
        static bool Matches(Component widget, string label) =>
            string.Equals(Label(widget).Trim(' ', '>', '<'), label, StringComparison.OrdinalIgnoreCase)
            || string.Equals(widget.name, label, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// A pointer click on the visible, interactable button with that label: enter, down, up and click,
        /// as the EventSystem sends them, so EventTrigger entries run too.
        /// </summary>
        void Click(string label)
        {
            // LastOrDefault takes the frontmost match, because Visible yields back to front.
            Button button = Visible<Button>().LastOrDefault(b => b.IsInteractable() && Matches(b, label));
            if (button == null)
            {
                // "(locked)" means a matching button is shown but not interactable.
                _out.WriteLine("? no button \"" + label + "\" to click" + (Visible<Button>().Any(b => Matches(b, label)) ? " (locked)" : ""));
                return;
            }
            // One event data object goes to every handler in turn; each component on the button
            // that takes a phase gets it, so the Button's onClick and any EventTrigger entries
            // both run.
            var data = new PointerEventData(EventSystem.current);
            GameObject go = button.gameObject;
            foreach (var h in go.GetComponents<IPointerEnterHandler>()) h.OnPointerEnter(data);
            foreach (var h in go.GetComponents<IPointerDownHandler>()) h.OnPointerDown(data);
            foreach (var h in go.GetComponents<IPointerUpHandler>()) h.OnPointerUp(data);
            foreach (var h in go.GetComponents<IPointerClickHandler>()) h.OnPointerClick(data);
            foreach (var h in go.GetComponents<IPointerExitHandler>()) h.OnPointerExit(data);
            Frame();
        }

        /// <summary>set &lt;label&gt; &lt;value&gt;: a slider's value, a toggle's on/off, a text field's text.</summary>
        void Set(string rest)
        {
            // The value is the last word and the label everything before it: "set Music Volume
            // 0.8" gives label "Music Volume" and value 0.8.
            int cut = rest.LastIndexOf(' ');
            string label = cut < 0 ? rest : rest.Substring(0, cut);
            string value = cut < 0 ? "" : rest.Substring(cut + 1);
            // Sliders and fields match by object name only; toggles also match by their label
            // text.
            Slider slider = Visible<Slider>().FirstOrDefault(s => s.name.Equals(label, StringComparison.OrdinalIgnoreCase));
            Toggle toggle = Visible<Toggle>().FirstOrDefault(t => Matches(t, label));
            InputField field = Visible<InputField>().FirstOrDefault(f => f.name.Equals(label, StringComparison.OrdinalIgnoreCase));
            // A slider wins over a toggle, and a toggle over a field; a toggle turns on only for
            // "on", "true" or "1".
            if (slider != null) slider.value = Num(value);
            else if (toggle != null) toggle.isOn = value == "on" || value == "true" || value == "1";
            else if (field != null) { field.text = value; field.onEndEdit.Invoke(value); }
            else _out.WriteLine("? no slider, toggle or field \"" + label + "\"");
            // The frame runs even when nothing matched.
            Frame();
        }

        void Screen()
        {
            GameObject selected = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
            _out.WriteLine("--- screen (" + SceneManager.GetActiveScene().name + ")");
            // Button labels go in here when the button is printed, and the button comes before its
            // child text in hierarchy order, so the Text branch does not print them a second time.
            var seen = new HashSet<Text>();
            foreach (Component c in Visible<Component>())
            {
                if (c is Button b)
                {
                    Text label = b.GetComponentInChildren<Text>();
                    if (label != null) seen.Add(label);
                    _out.WriteLine((selected == b.gameObject ? "> " : "  ") + "[" + Label(b) + "]" + (b.IsInteractable() ? "" : " (locked)"));
                }
                else if (c is Slider s) _out.WriteLine("  " + s.name + " = " + s.value.ToString("0.##", CultureInfo.InvariantCulture));
                else if (c is Toggle t) _out.WriteLine("  " + Label(t) + " [" + (t.isOn ? "x" : " ") + "]");
                else if (c is InputField f) _out.WriteLine("  " + f.name + ": " + f.text);
                else if (c is Text text && !seen.Contains(text) && text.GetComponentInParent<Toggle>() == null
                         && text.GetComponentInParent<InputField>() == null && !string.IsNullOrWhiteSpace(text.text))
                    _out.WriteLine("  " + text.text.Replace("\n", "\n  "));
            }
            _out.WriteLine("---");
        }

        /// <summary>find TEXT: the active objects whose name holds TEXT, with where they stand (the editor's hierarchy search).</summary>
        void Find(string text)
        {
            // The count covers every match; only the first 50 are listed.
            GameObject[] found = UnityEngine.Object.FindObjectsOfType<Transform>()
                .Select(t => t.gameObject).Where(g => g.name.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0).ToArray();
            _out.WriteLine("find " + text + ": " + found.Length);
            foreach (GameObject g in found.Take(50))
                _out.WriteLine("  " + g.name + " at " + g.transform.position.ToString("0.0"));
        }

        void State()
        {
            GameManager gm = GameManager.Instance;
            string scene = SceneManager.GetActiveScene().name;
            // Without a GameManager instance, as in a menu scene, only the scene name is printed.
            if (gm == null) { _out.WriteLine("state: scene=" + scene + " (no game)"); return; }
            _out.WriteLine("state: scene=" + scene + " state=" + gm.State + " level=" + gm.CurrentLevelNumber
                + " score=" + gm.Score + " lives=" + gm.Lives + " combo=" + gm.Combo
                + " difficulty=" + gm.CurrentDifficulty + " time=" + Time.time.ToString("0.00", CultureInfo.InvariantCulture));
        }
    }
}
