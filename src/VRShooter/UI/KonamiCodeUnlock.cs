using UnityEngine;
using VRShooter.Core;

namespace VRShooter.UI
{
    /// <summary>
    /// A cheat code on the menu: <b>up up down down left right left right shoot shoot jump jump</b> unlocks
    /// every stage. The detector understands a keyboard (cursor keys or WASD for the directions), a gamepad's
    /// stick/D-pad and face buttons, mouse clicks, and phone swipes followed by taps.
    /// </summary>
    public sealed class KonamiCodeUnlock : MonoBehaviour
    {
        /// <summary>
        /// One note of the code; every input source below is reduced to these six before matching.
        /// </summary>
        private enum Beat { Up, Down, Left, Right, Shoot, Jump }

        /// <summary>up up down down left right left right shoot shoot jump jump</summary>
        private static readonly Beat[] Code =
        {
            Beat.Up, Beat.Up, Beat.Down, Beat.Down,
            Beat.Left, Beat.Right, Beat.Left, Beat.Right,
            Beat.Shoot, Beat.Shoot, Beat.Jump, Beat.Jump,
        };

        /// <summary>Seconds of stillness before a started run is abandoned and progress forgotten.</summary>
        private const float Patience = 3.5f;

        /// <summary>
        /// A touch must travel this fraction of the smaller screen axis to count as a SWIPE; shorter, it is a tap.
        /// </summary>
        private const float SwipeFraction = 0.06f;

        private MainMenuUI _menu;
        /// <summary>
        /// Count of notes matched so far, from 0 to Code.Length - 1; Complete resets it, so it
        /// never equals Code.Length when Push indexes Code.
        /// </summary>
        private int _index;
        private float _lastBeatTime;
        /// <summary>
        /// Last stepped axis values (-1, 0 or 1), kept so a stick held over several frames sends
        /// one note, not one per frame.
        /// </summary>
        private int _lastHorizontal;
        private int _lastVertical;
        private Vector2 _touchStart;
        private float _touchStartTime;

        /// <summary>
        /// Binds the detector to a menu, idempotently.
        /// </summary>
        public static KonamiCodeUnlock Attach(MainMenuUI menu)
        {
            // A null menu attaches nothing and returns null.
            if (menu == null) return null;
            KonamiCodeUnlock existing = menu.GetComponent<KonamiCodeUnlock>();
            if (existing != null) return existing;
            KonamiCodeUnlock unlock = menu.gameObject.AddComponent<KonamiCodeUnlock>();
            unlock._menu = menu;
            return unlock;
        }

        /// <summary>
        /// The timeout check runs before input is read, so a note arriving after a long pause
        /// starts from index 0 instead of extending the old run.
        /// </summary>
        void Update()
        {
            // A half-typed code forgets itself after a pause; the unscaled clock keeps counting while time is frozen.
            if (_index > 0 && Time.unscaledTime - _lastBeatTime > Patience)
                Reset();

            ReadKeyboard();
            ReadPad();
            ReadTouch();
        }

        private void ReadKeyboard()
        {
            // The left mouse button also counts as shoot, so a click on a menu button can advance
            // or break a run. The click a touch simulates is not one: ReadTouch reads the finger.
            if (Input.GetKeyDown(KeyCode.LeftControl) || Input.GetKeyDown(KeyCode.RightShift)
                || Input.GetKeyDown(KeyCode.Return) || (Input.GetMouseButtonDown(0) && Input.touchCount == 0))
                Push(Beat.Shoot);
            if (Input.GetKeyDown(KeyCode.Space) || Input.GetKeyDown(KeyCode.RightControl))
                Push(Beat.Jump);
        }

        private void ReadPad()
        {
            // An axis counts once per deflection past 0.6; it must return to centre before it counts again.
            int horizontal = AxisStep(Input.GetAxisRaw("Horizontal"));
            // Only a change of step sends a note; going back to 0 just records the centre, which
            // lets the next push past 0.6 count again.
            if (horizontal != _lastHorizontal)
            {
                if (horizontal > 0) Push(Beat.Right);
                else if (horizontal < 0) Push(Beat.Left);
                _lastHorizontal = horizontal;
            }

            int vertical = AxisStep(Input.GetAxisRaw("Vertical"));
            if (vertical != _lastVertical)
            {
                if (vertical > 0) Push(Beat.Up);
                else if (vertical < 0) Push(Beat.Down);
                _lastVertical = vertical;
            }

            // Face and shoulder buttons by raw joystick index; their layout depends on the pad and
            // platform.
            if (Input.GetKeyDown(KeyCode.JoystickButton1) || Input.GetKeyDown(KeyCode.JoystickButton5))
                Push(Beat.Shoot);
            if (Input.GetKeyDown(KeyCode.JoystickButton0)) Push(Beat.Jump);
        }

        private static int AxisStep(float value)
        {
            if (value > 0.6f) return 1;
            if (value < -0.6f) return -1;
            return 0;
        }

        private void ReadTouch()
        {
            // Only the first finger is tracked; other touches are ignored.
            if (Input.touchCount == 0) return;
            Touch touch = Input.GetTouch(0);

            if (touch.phase == TouchPhase.Began)
            {
                _touchStart = touch.position;
                _touchStartTime = Time.unscaledTime;
                return;
            }

            // Moved and Stationary frames are ignored, and a Canceled touch never sends a note.
            if (touch.phase != TouchPhase.Ended) return;

            Vector2 travel = touch.position - _touchStart;
            // On a 1080 x 1920 screen the threshold is 1080 * 0.06 = 64.8 pixels.
            float needed = Mathf.Min(Screen.width, Screen.height) * SwipeFraction;
            if (travel.magnitude >= needed)
            {
                // The dominant axis decides the direction; an exact diagonal counts as vertical.
                if (Mathf.Abs(travel.x) > Mathf.Abs(travel.y)) Push(travel.x > 0f ? Beat.Right : Beat.Left);
                else Push(travel.y > 0f ? Beat.Up : Beat.Down); // Unity Y points up the screen
                return;
            }

            // A short tap counts only once the eight swipes are done: the left half of the screen is shoot,
            // the right half is jump.
            if (_index < 8 || Time.unscaledTime - _touchStartTime > 0.6f) return;
            // Only taps released within 0.6 s of touching down reach here; index 8 is where shoot
            // starts in Code.
            Push(touch.position.x < Screen.width * 0.5f ? Beat.Shoot : Beat.Jump);
        }

        private void Push(Beat beat)
        {
            _lastBeatTime = Time.unscaledTime;

            // Every note, right or wrong, refreshes the patience timer above.
            if (Code[_index] == beat)
            {
                _index++;
                if (_index >= Code.Length) Complete();
                return;
            }

            // A wrong note abandons the run; if it happens to BE the opening note, the run restarts on it rather
            // than making the player wait out the patience timer before trying again.
            Reset();
            // Code starts with Up, so a stray Up starts a new run at index 1.
            if (Code[0] == beat) _index = 1;
        }

        private void Reset()
        {
            _index = 0;
        }

        private void Complete()
        {
            // Progress is cleared before unlocking, so one more note after completion starts a
            // fresh run.
            Reset();
            // False when every stage was already open; only the text of the banner changes.
            bool changed = SaveSystem.UnlockAllLevels();

            AudioManager.PlaySfx(AudioEvent.ExtendScore);
            ArcadeFeedbackUI.ShowWeapon(
                changed ? "ALL STAGES OPEN" : "ALL STAGES ALREADY OPEN",
                changed ? "LEVEL SELECT UNLOCKED" : "CHEAT ALREADY ACTIVE",
                new Color(1f, 0.84f, 0.18f));

            // The level-select buttons show the newly opened stages at once.
            if (_menu != null)
            {
                // ShowLevelSelect also refreshes; calling this first keeps the buttons right even
                // if that order changes.
                _menu.RefreshLevelButtons();
                _menu.ShowLevelSelect();
            }
        }
    }
}
