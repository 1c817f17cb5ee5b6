using UnityEngine;

namespace VRShooter.InputSystem
{
    /// <summary>
    /// Converts whichever input device is active into one normalised command set.
    /// </summary>
    public class InputService : MonoBehaviour
    {
        /// <summary>Requested scheme. Leave on Auto to keep the original single-player behaviour.</summary>
        [Header("Scheme")]
        public ControlScheme scheme = ControlScheme.Auto;

        /// <summary>
        /// Which devices this instance reads. <c>Auto</c> keeps the original single-player
        /// behaviour; the others scope one instance to one player's hardware.
        /// </summary>
        [Tooltip("Which devices this instance reads. Auto keeps the original single-player " +
                 "behaviour; the others scope one instance to one player's hardware.")]
        public InputBinding binding = InputBinding.Auto;

        [Header("Sensitivity")]
        public float mouseSensitivity = 3.0f;
        public float gamepadSensitivity = 140.0f;
        public float touchSensitivity = 0.12f;
        public float gyroSensitivity = 1.6f;

        public bool invertY;

        [Header("Touch")]
        [Range(0.2f, 0.6f)]
        [Tooltip("Fraction of screen width used by the virtual movement stick (left edge).")]
        public float virtualStickZone = 0.42f;
        [Tooltip("Drag distance in pixels for the stick to read as fully deflected.")]
        public float virtualStickRadius = 130f;
        [Tooltip("Tap shorter than this counts as a fire tap rather than an aim drag.")]
        public float tapMaxDuration = 0.25f;

        [Tooltip("Resolved scheme when 'Auto' - read-only, shown for debugging.")]
        [SerializeField]
        private ControlScheme _active = ControlScheme.KeyboardMouse;

        [Header("Gamepad Axes")]
        [Tooltip("Axis names must exist in the Input Manager or they are skipped safely.")]
        public string rightStickXAxis = "RightStickX";
        public string rightStickYAxis = "RightStickY";

        private int _stickFingerId = -1;
        private int _aimFingerId = -1;
        private Vector2 _lastAimPos;
        private float _aimTouchStartTime;
        private Vector2 _aimTouchStartPos;
        private bool _gyroAvailable;
        private bool _gyroInitialised;
        private Vector3 _lastGyroEuler;
        private Quaternion _gyroReference = Quaternion.identity;
        private bool _uiFireHeld;
        private bool _uiFireQueued;
        private bool _uiJumpQueued;
        private bool _uiCrouchHeld;
        private bool _uiPauseQueued;
        private readonly System.Collections.Generic.Dictionary<string, bool> _axisExists =
            new System.Collections.Generic.Dictionary<string, bool>();
        private bool _axesChecked;
        private bool _rightStickAvailable;

        public ControlScheme ActiveScheme { get { return _active; } }
        public static InputService Instance { get; private set; }
        public float Move { get; private set; }
        public float MoveDepth { get; private set; }
        public Vector2 AimDelta { get; private set; }
        public bool FireHeld { get; private set; }
        public bool FirePressed { get; private set; }
        public bool JumpPressed { get; private set; }
        public bool CrouchHeld { get; private set; }
        public bool PausePressed { get; private set; }
        public bool IsTouchScheme
        {
            get { return _active == ControlScheme.TouchVirtual || _active == ControlScheme.TouchGyro; }
        }
        public bool StickActive { get; private set; }
        public Vector2 StickOrigin { get; private set; }
        public Vector2 StickCurrent { get; private set; }

        void Awake()
        {
            // A device-bound instance must not claim the static Instance slot, or two co-op
            // players would overwrite each other. Only the Auto instance keeps the old behaviour.
            if (binding == InputBinding.Auto)
            {
                // Only one Auto instance may hold the static slot, so a second Auto instance
                // destroys the earlier component and takes over.
                if (Instance != null && Instance != this) { Destroy(Instance); }
                Instance = this;
            }

            _gyroAvailable = SystemInfo.supportsGyroscope;

            VRShooter.Core.SaveData data = VRShooter.Core.SaveSystem.Data;
            // Saved scheme values outside 0 to 3 are clamped onto a defined scheme, so a corrupt
            // or out-of-range save still resolves to a readable device.
            ApplySettings(
                data.lookSensitivity,
                data.invertY,
                (ControlScheme)Mathf.Clamp(data.controlScheme, 0, 3),
                data.gyroEnabled);
        }

        void OnDestroy()
        {
            if (Instance == this) { Instance = null; }
        }

        public void SetScheme(ControlScheme s)
        {
            scheme = s;
            // Finger ids and the UI latches are cleared so a touch or button held under the old
            // scheme cannot stay owned or stuck after switching.
            _stickFingerId = -1;
            _aimFingerId = -1;
            _uiFireHeld = false;
            _uiFireQueued = false;
            FireHeld = false;
            _uiJumpQueued = false;
            _uiCrouchHeld = false;
            CrouchHeld = false;
            ResolveScheme();
        }

        private void ResolveScheme()
        {
            // A device-bound instance is always a desktop scheme; it never reads touch/gyro.
            if (binding != InputBinding.Auto)
            {
                // A bound instance ignores the requested scheme: keyboard bindings read as
                // KeyboardMouse and every joystick binding reads as Gamepad.
                _active = (binding == InputBinding.KeyboardLeft || binding == InputBinding.KeyboardRight)
                    ? ControlScheme.KeyboardMouse
                    : ControlScheme.Gamepad;
                DisableGyro();
                return;
            }

            if (scheme != ControlScheme.Auto)
            {
                _active = scheme;
            }
            else
            {
                // Auto starts on KeyboardMouse and never resolves to a touch scheme here;
                // AutoDetectDesktop may switch it to Gamepad each frame.
                _active = ControlScheme.KeyboardMouse;
            }

            if (_active == ControlScheme.TouchGyro) { EnableGyro(); } else { DisableGyro(); }
        }

        private void EnableGyro()
        {
            if (!_gyroAvailable)
            {
                // Without a gyroscope TouchGyro falls back to TouchVirtual, so the tilt scheme is
                // never active on hardware that cannot serve it.
                _active = ControlScheme.TouchVirtual;
                return;
            }
            Input.gyro.enabled = true;
            // Clearing the flag makes the next gyro read only record a reference attitude instead
            // of returning a delta.
            _gyroInitialised = false;
        }

        private void DisableGyro()
        {
            // Input.gyro is only touched when the device reports a gyroscope.
            if (_gyroAvailable) { Input.gyro.enabled = false; }
            _gyroInitialised = false;
        }

        /// <summary>Re-zero the gyro reference attitude.</summary>
        public void RecentreGyro() { _gyroInitialised = false; }

        void Update()
        {
            // One-frame presses and per-frame axes are reset before reading; FireHeld is left
            // alone because every reader assigns it.
            FirePressed = false;
            JumpPressed = false;
            CrouchHeld = false;
            PausePressed = false;
            AimDelta = Vector2.zero;
            Move = 0.0f;
            MoveDepth = 0.0f;

            if (binding != InputBinding.Auto)
            {
                ReadBoundDevice();
            }
            else
            {
                // Detection runs only for an Auto instance left on Auto that is not on a touch
                // scheme, so an explicit choice is never overridden.
                if (scheme == ControlScheme.Auto && !IsTouchScheme)
                {
                    AutoDetectDesktop();
                }

                switch (_active)
                {
                    case ControlScheme.KeyboardMouse: ReadKeyboardMouse(); break;
                    case ControlScheme.Gamepad: ReadGamepad(); break;
                    case ControlScheme.TouchVirtual: ReadTouch(false); break;
                    case ControlScheme.TouchGyro: ReadTouch(true); break;
                }
            }

            // On-screen buttons are merged after the device read so they add to device input
            // rather than being overwritten by it.
            if (_uiFireHeld) { FireHeld = true; }
            if (_uiFireQueued) { FirePressed = true; _uiFireQueued = false; }
            if (_uiJumpQueued) { JumpPressed = true; _uiJumpQueued = false; }
            if (_uiCrouchHeld) { CrouchHeld = true; }
            if (_uiPauseQueued) { PausePressed = true; _uiPauseQueued = false; }

            // Escape and the pad Start button pause for the Auto and left-keyboard instances.
            if (binding == InputBinding.Auto || binding == InputBinding.KeyboardLeft)
            {
                // JoystickButton7 is the Start button on any pad here, so a bound joystick
                // instance leaves pausing to the Auto or left-keyboard instance.
                if (Input.GetKeyDown(KeyCode.Escape) || Input.GetKeyDown(KeyCode.JoystickButton7))
                {
                    PausePressed = true;
                }
            }
        }

        private void AutoDetectDesktop()
        {
            string[] pads = Input.GetJoystickNames();
            bool padConnected = false;
            for (int i = 0; i < pads.Length; i++)
            {
                // Unplugged pads can remain in the list as empty names, so only a non-empty name
                // counts as connected.
                if (!string.IsNullOrEmpty(pads[i])) { padConnected = true; break; }
            }

            if (!padConnected) { _active = ControlScheme.KeyboardMouse; return; }

            // The 0.35 threshold keeps stick drift from pulling the scheme to Gamepad; with no
            // fresh input from either device the current scheme is kept. Horizontal also reads A/D
            // and the arrows, so it counts for the pad only while none of those keys is held.
            bool keyStrafe = Input.GetKey(KeyCode.A) || Input.GetKey(KeyCode.D) ||
                             Input.GetKey(KeyCode.LeftArrow) || Input.GetKey(KeyCode.RightArrow);
            if ((Mathf.Abs(Input.GetAxisRaw("Horizontal")) > 0.35f && !keyStrafe) ||
                Input.GetKey(KeyCode.JoystickButton0) || Input.GetKey(KeyCode.JoystickButton5))
            {
                _active = ControlScheme.Gamepad;
            }
            else if (Input.GetAxis("Mouse X") != 0.0f || Input.GetMouseButton(0))
            {
                _active = ControlScheme.KeyboardMouse;
            }
        }

        // ---------------- Desktop readers

        private void ReadKeyboardMouse()
        {
            // The left keyboard reads its own keys only: the shared axes and buttons also read the
            // arrows and every pad, which belong to the other seats.
            bool left = binding == InputBinding.KeyboardLeft;
            Move = left ? KeyAxis(KeyCode.D, KeyCode.A) : Input.GetAxisRaw("Horizontal");
            MoveDepth = left ? KeyAxis(KeyCode.W, KeyCode.S) : Input.GetAxisRaw("Vertical");

            float x = Input.GetAxis("Mouse X") * mouseSensitivity;
            float y = Input.GetAxis("Mouse Y") * mouseSensitivity;
            AimDelta = new Vector2(x, invertY ? -y : y);

            FireHeld = (left ? Input.GetKey(KeyCode.LeftControl) : Input.GetButton("Fire1")) || Input.GetMouseButton(0);
            FirePressed = (left ? Input.GetKeyDown(KeyCode.LeftControl) : Input.GetButtonDown("Fire1")) || Input.GetMouseButtonDown(0);
            JumpPressed = left ? Input.GetKeyDown(KeyCode.Space) : Input.GetButtonDown("Jump");
            CrouchHeld = Input.GetKey(KeyCode.LeftControl) || (!left && Input.GetKey(KeyCode.RightControl)) || Input.GetKey(KeyCode.C);
        }

        private static float KeyAxis(KeyCode positive, KeyCode negative)
        {
            return (Input.GetKey(positive) ? 1f : 0f) - (Input.GetKey(negative) ? 1f : 0f);
        }

        private void ReadBoundDevice()
        {
            switch (binding)
            {
                case InputBinding.KeyboardLeft: ReadKeyboardMouse(); break;
                case InputBinding.KeyboardRight: ReadKeyboardRight(); break;
                // Any binding other than the two keyboards reads a joystick; an unmatched binding
                // yields joystick number 0.
                default: ReadJoystick(JoystickNumber); break;
            }
        }

        private int JoystickNumber
        {
            get
            {
                switch (binding)
                {
                    case InputBinding.Joystick1: return 1;
                    case InputBinding.Joystick2: return 2;
                    case InputBinding.Joystick3: return 3;
                    case InputBinding.Joystick4: return 4;
                    default: return 0;
                }
            }
        }

        /// <summary>
        /// Right keyboard: the arrow keys move, IJKL aims, right shift or Enter fires, right control
        /// jumps and slash crouches. No mouse input is read at all, so both players can use the
        /// keyboard simultaneously.
        /// </summary>
        private void ReadKeyboardRight()
        {
            float h = 0.0f, v = 0.0f;
            if (Input.GetKey(KeyCode.RightArrow)) { h += 1f; }
            if (Input.GetKey(KeyCode.LeftArrow)) { h -= 1f; }
            if (Input.GetKey(KeyCode.UpArrow)) { v += 1f; }
            if (Input.GetKey(KeyCode.DownArrow)) { v -= 1f; }
            Move = h;
            MoveDepth = v;

            float aimX = 0.0f, aimY = 0.0f;
            if (Input.GetKey(KeyCode.L)) { aimX += 1f; }
            if (Input.GetKey(KeyCode.J)) { aimX -= 1f; }
            if (Input.GetKey(KeyCode.I)) { aimY += 1f; }
            if (Input.GetKey(KeyCode.K)) { aimY -= 1f; }
            // Keys give a constant rate rather than a per-frame delta, so the aim is scaled by
            // frame time like the gamepad stick: at 140 and 60 fps one key turns about 2.3 per
            // frame.
            float scale = gamepadSensitivity * Time.deltaTime;
            AimDelta = new Vector2(aimX * scale, (invertY ? -aimY : aimY) * scale);

            FireHeld = Input.GetKey(KeyCode.RightShift) || Input.GetKey(KeyCode.Return);
            FirePressed = Input.GetKeyDown(KeyCode.RightShift) || Input.GetKeyDown(KeyCode.Return);
            JumpPressed = Input.GetKeyDown(KeyCode.RightControl);
            CrouchHeld = Input.GetKey(KeyCode.Slash);
        }

        /// <summary>
        /// Reads one specific joystick through JN-prefixed copies of the default axes.
        /// Every read goes through SafeAxisRaw so a missing per-joystick binding degrades to 0
        /// rather than throwing on every frame.
        /// </summary>
        private void ReadJoystick(int joystick)
        {
            // For joystick 2 this builds names such as "J2Horizontal" and "J2RightStickX".
            string prefix = "J" + joystick;

            // A missing per-joystick axis falls back to the shared axis, which reads every
            // connected pad, not just this one.
            Move = SafeAxisRaw(prefix + "Horizontal", "Horizontal");
            MoveDepth = SafeAxisRaw(prefix + "Vertical", "Vertical");

            float lookX = SafeAxis(prefix + "RightStickX", rightStickXAxis);
            float lookY = SafeAxis(prefix + "RightStickY", rightStickYAxis);
            // A 0.15 dead zone stops resting-stick drift from turning the camera.
            if (Mathf.Abs(lookX) < 0.15f) { lookX = 0.0f; }
            if (Mathf.Abs(lookY) < 0.15f) { lookY = 0.0f; }
            float scale = gamepadSensitivity * Time.deltaTime;
            AimDelta = new Vector2(lookX * scale, (invertY ? -lookY : lookY) * scale);

            FireHeld = PadKey(joystick, 5) || PadKey(joystick, 1);
            FirePressed = PadKeyDown(joystick, 5) || PadKeyDown(joystick, 1);
            JumpPressed = PadKeyDown(joystick, 0);
            CrouchHeld = PadKey(joystick, 2);
        }

        /// <summary>
        /// Joystick number 0 gives 330 plus the button, which lands below the Joystick1 range.
        /// </summary>
        private static KeyCode PadButton(int joystick, int button)
        {
            // Per-joystick buttons are laid out contiguously from Joystick1Button0 = 350, 20 per pad.
            return KeyCode.Joystick1Button0 + (joystick - 1) * 20 + button;
        }

        private static bool PadKey(int joystick, int button) { return Input.GetKey(PadButton(joystick, button)); }
        private static bool PadKeyDown(int joystick, int button) { return Input.GetKeyDown(PadButton(joystick, button)); }

        private bool AxisExists(string axis)
        {
            bool known;
            // Both present and missing axes are cached, so the try/catch probe runs at most once
            // per axis name.
            if (_axisExists.TryGetValue(axis, out known)) { return known; }
            try
            {
                Input.GetAxis(axis);
                known = true;
            }
            catch (System.Exception)
            {
                known = false;
            }
            _axisExists[axis] = known;
            return known;
        }

        private float SafeAxis(string axis, string fallback)
        {
            if (AxisExists(axis)) { return Input.GetAxis(axis); }
            if (!string.IsNullOrEmpty(fallback) && AxisExists(fallback)) { return Input.GetAxis(fallback); }
            return 0.0f;
        }

        private float SafeAxisRaw(string axis, string fallback)
        {
            if (AxisExists(axis)) { return Input.GetAxisRaw(axis); }
            if (!string.IsNullOrEmpty(fallback) && AxisExists(fallback)) { return Input.GetAxisRaw(fallback); }
            return 0.0f;
        }

        /// <summary>
        /// Gamepad: left stick for movement, right stick for camera. Analog-stick camera uses the
        /// existing sensitivity scale (about 46x the mouse value) so 360-degree aim stays practical.
        /// </summary>
        private void ReadGamepad()
        {
            Move = Input.GetAxisRaw("Horizontal");
            MoveDepth = Input.GetAxisRaw("Vertical");

            // Right stick is optional: if the RightStickX/Y axes were not added to the Input
            // Manager, reading them throws, so the reads go through AxisExists guards and the
            // whole stick degrades to "no look input" rather than crashing.
            float lookX = 0.0f;
            float lookY = 0.0f;
            if (HasRightStick())
            {
                lookX = Input.GetAxis(rightStickXAxis);
                lookY = Input.GetAxis(rightStickYAxis);
            }
            if (Mathf.Abs(lookX) < 0.15f) { lookX = 0.0f; }
            if (Mathf.Abs(lookY) < 0.15f) { lookY = 0.0f; }
            float lookScale = gamepadSensitivity * Time.deltaTime;
            AimDelta = new Vector2(lookX * lookScale, (invertY ? -lookY : lookY) * lookScale);

            FireHeld = Input.GetKey(KeyCode.JoystickButton5) || Input.GetKey(KeyCode.JoystickButton1) ||
                       Input.GetButton("Fire1");
            FirePressed = Input.GetKeyDown(KeyCode.JoystickButton5) || Input.GetKeyDown(KeyCode.JoystickButton1);
            JumpPressed = Input.GetKeyDown(KeyCode.JoystickButton0);
            CrouchHeld = Input.GetKey(KeyCode.JoystickButton2);
        }

        /// <summary>
        /// Probes the right-stick axes once and caches the answer. Built without Unity's legacy
        /// Input settings, GetAxis throws for undefined axes; without this guard a scene pad
        /// crashes every frame instead of simply not having a look stick.
        /// </summary>
        private bool HasRightStick()
        {
            // The result is cached after the first check, so renaming the axis fields afterwards
            // has no effect and the warning is logged at most once.
            if (_axesChecked) { return _rightStickAvailable; }
            _axesChecked = true;
            try
            {
                Input.GetAxis(rightStickXAxis);
                Input.GetAxis(rightStickYAxis);
                _rightStickAvailable = true;
            }
            catch (System.Exception)
            {
                _rightStickAvailable = false;
                Debug.LogWarning("[InputService] Right-stick axes '" + rightStickXAxis + "'/'" +
                    rightStickYAxis + "' are not defined in the Input Manager. Gamepad look is disabled " +
                    "until they are added.");
            }
            return _rightStickAvailable;
        }

        // ---------------- Touch readers

        /// <summary>
        /// Touch uses the same movement interpretation convention as keyboard and gamepad: public Move/Aim values represent
        /// intent. Forward/backward touch drag becomes MoveDepth, while left/right drag becomes the
        /// normalised strafe signal — final world motion still belongs to the player controller.
        ///
        /// One finger owns the left-edge virtual stick, a second (when present) owns aiming. With a single
        /// finger aiming still works so the game is playable without a second physical finger.
        /// </summary>
        private void ReadTouch(bool useGyro)
        {
            StickActive = false;
            FireHeld = false;

            // With the default 0.42 on a 1920-pixel-wide screen, only touches starting left of x =
            // 806.4 can claim the stick.
            float stickZone = Screen.width * virtualStickZone;

            for (int i = 0; i < Input.touchCount; i++)
            {
                Touch t = Input.GetTouch(i);

                // Only a touch that begins inside the zone while no stick finger is owned becomes
                // the stick; later left-zone touches fall through to aiming.
                if (t.phase == TouchPhase.Began && t.position.x < stickZone && _stickFingerId < 0)
                {
                    _stickFingerId = t.fingerId;
                    StickOrigin = t.position;
                    StickCurrent = t.position;
                    continue;
                }

                if (t.fingerId == _stickFingerId)
                {
                    if (t.phase == TouchPhase.Ended || t.phase == TouchPhase.Canceled)
                    {
                        _stickFingerId = -1;
                        continue;
                    }
                    StickCurrent = t.position;
                    StickActive = true;
                    // With the default radius of 130, a 65-pixel drag right reads as Move 0.5, and
                    // anything past 130 clamps to 1.
                    float dx = (StickCurrent.x - StickOrigin.x) / virtualStickRadius;
                    float dy = (StickCurrent.y - StickOrigin.y) / virtualStickRadius;
                    Move = Mathf.Clamp(dx, -1f, 1f);
                    MoveDepth = Mathf.Clamp(dy, -1f, 1f);
                    continue;
                }

                // Aim finger: a tap that ends quickly fires, a drag aims.
                if (t.phase == TouchPhase.Began && _aimFingerId < 0)
                {
                    _aimFingerId = t.fingerId;
                    _lastAimPos = t.position;
                    _aimTouchStartTime = Time.time;
                    _aimTouchStartPos = t.position;
                    continue;
                }

                // Touches not owned by the stick or aim finger are ignored, so a third finger
                // never affects input.
                if (t.fingerId != _aimFingerId) { continue; }

                // Under gyro aiming, finger drags do not aim, and a moving aim finger counts
                // neither as aiming nor as holding fire.
                if (t.phase == TouchPhase.Moved && !useGyro)
                {
                    Vector2 delta = t.position - _lastAimPos;
                    AimDelta += new Vector2(delta.x, invertY ? -delta.y : delta.y) * touchSensitivity;
                    _lastAimPos = t.position;
                }
                else if (t.phase == TouchPhase.Ended || t.phase == TouchPhase.Canceled)
                {
                    float held = Time.time - _aimTouchStartTime;
                    float travel = Vector2.Distance(t.position, _aimTouchStartPos);
                    // A tap fires only if it is short and travels under 40 pixels, so a quick
                    // flick still counts as aiming.
                    if (held <= tapMaxDuration && travel < 40f)
                    {
                        FirePressed = true;
                    }
                    _aimFingerId = -1;
                }
                else
                {
                    // Finger resting still on the aim half counts as holding fire.
                    FireHeld = true;
                }
            }

            if (useGyro) { AimDelta += ReadGyroDelta(); }
        }

        /// <summary>
        /// Phone rotation as an aim delta. The first read after enabling only sets the reference,
        /// so the player is not snapped to wherever the phone already happened to be pointing.
        /// </summary>
        private Vector2 ReadGyroDelta()
        {
            if (!_gyroAvailable) { return Vector2.zero; }

            // The gyro attitude is a right-handed quaternion. Convert it to Unity's left-handed,
            // landscape-relative forward basis before extracting yaw/pitch. This deliberately ignores
            // roll and avoids the jump/snap caused by treating Euler z as a third independent axis.
            Quaternion raw = Input.gyro.attitude;
            // Negating z and w converts the right-handed attitude to Unity's handedness before the
            // landscape basis is applied.
            Quaternion attitude = new Quaternion(raw.x, raw.y, -raw.z, -raw.w);
            Vector3 euler = (Quaternion.Euler(90f, 0f, 0f) * attitude).eulerAngles;

            if (!_gyroInitialised)
            {
                _lastGyroEuler = euler;
                _gyroInitialised = true;
                return Vector2.zero;
            }

            // DeltaAngle wraps across 0/360, so turning from 359 to 1 degree reads as +2 rather
            // than -358.
            float yawDelta = Mathf.DeltaAngle(_lastGyroEuler.y, euler.y);
            float pitchDelta = Mathf.DeltaAngle(_lastGyroEuler.x, euler.x);
            _lastGyroEuler = euler;

            // Pitch is negated by default so tilting the phone up aims up; invertY flips it back.
            return new Vector2(yawDelta, invertY ? pitchDelta : -pitchDelta) * gyroSensitivity;
        }

        // ---------------- On-screen button entry points

        public void UI_FireDown() { _uiFireHeld = true; _uiFireQueued = true; }
        /// <summary>
        /// UI_FireDown also queues one FirePressed, which Update consumes after a single frame.
        /// </summary>
        public void UI_FireUp() { _uiFireHeld = false; }
        public void UI_Jump() { _uiJumpQueued = true; }
        public void UI_CrouchDown() { _uiCrouchHeld = true; }
        public void UI_CrouchUp() { _uiCrouchHeld = false; }
        public void UI_Pause() { _uiPauseQueued = true; }

        /// <summary>
        /// These are overwritten by the reset at the start of the next Update, so on-screen sticks
        /// must call them every frame after the read.
        /// </summary>
        public void UI_SetMove(float value) { Move = Mathf.Clamp(value, -1f, 1f); }
        public void UI_SetMoveDepth(float value) { MoveDepth = Mathf.Clamp(value, -1f, 1f); }

        /// <summary>Applies the saved look settings and control scheme in one call.</summary>
        public void ApplySettings(float lookSensitivity, bool invert, ControlScheme s, bool gyro)
        {
            mouseSensitivity = lookSensitivity;
            // Gamepad and touch scales are fixed multiples so the single "Look Sensitivity" slider
            // (and any value a user saved before touch existed) keeps behaving sensibly.
            gamepadSensitivity = lookSensitivity * 46.0f;
            touchSensitivity = lookSensitivity * 0.04f;
            gyroSensitivity = lookSensitivity * 0.53f;
            invertY = invert;

            // The gyro toggle only upgrades TouchVirtual; with any other scheme it is ignored.
            if (s == ControlScheme.TouchVirtual && gyro) { s = ControlScheme.TouchGyro; }
            SetScheme(s);
        }
    }
}
