// Stand-in of the Unity engine (plain, no renderer): the legacy Input class (keys, buttons and axes of
// Unity's default Input Manager, mouse, touches, gyroscope) and InputDriver, through which the host feeds it.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Key codes with Unity's numeric values (Joystick1Button0 = 350, 20 buttons per joystick).</summary>
    public enum KeyCode
    {
        None = 0,
        Backspace = 8,
        Tab = 9,
        Clear = 12,
        Return = 13,
        Pause = 19,
        Escape = 27,
        Space = 32,
        Exclaim = 33,
        DoubleQuote = 34,
        Hash = 35,
        Dollar = 36,
        Percent = 37,
        Ampersand = 38,
        Quote = 39,
        LeftParen = 40,
        RightParen = 41,
        Asterisk = 42,
        Plus = 43,
        Comma = 44,
        Minus = 45,
        Period = 46,
        Slash = 47,
        Alpha0 = 48,
        Alpha1 = 49,
        Alpha2 = 50,
        Alpha3 = 51,
        Alpha4 = 52,
        Alpha5 = 53,
        Alpha6 = 54,
        Alpha7 = 55,
        Alpha8 = 56,
        Alpha9 = 57,
        Colon = 58,
        Semicolon = 59,
        Less = 60,
        Equals = 61,
        Greater = 62,
        Question = 63,
        At = 64,
        LeftBracket = 91,
        Backslash = 92,
        RightBracket = 93,
        Caret = 94,
        Underscore = 95,
        BackQuote = 96,
        A = 97,
        B = 98,
        C = 99,
        D = 100,
        E = 101,
        F = 102,
        G = 103,
        H = 104,
        I = 105,
        J = 106,
        K = 107,
        L = 108,
        M = 109,
        N = 110,
        O = 111,
        P = 112,
        Q = 113,
        R = 114,
        S = 115,
        T = 116,
        U = 117,
        V = 118,
        W = 119,
        X = 120,
        Y = 121,
        Z = 122,
        LeftCurlyBracket = 123,
        Pipe = 124,
        RightCurlyBracket = 125,
        Tilde = 126,
        Delete = 127,
        Keypad0 = 256,
        Keypad1 = 257,
        Keypad2 = 258,
        Keypad3 = 259,
        Keypad4 = 260,
        Keypad5 = 261,
        Keypad6 = 262,
        Keypad7 = 263,
        Keypad8 = 264,
        Keypad9 = 265,
        KeypadPeriod = 266,
        KeypadDivide = 267,
        KeypadMultiply = 268,
        KeypadMinus = 269,
        KeypadPlus = 270,
        KeypadEnter = 271,
        KeypadEquals = 272,
        UpArrow = 273,
        DownArrow = 274,
        RightArrow = 275,
        LeftArrow = 276,
        Insert = 277,
        Home = 278,
        End = 279,
        PageUp = 280,
        PageDown = 281,
        F1 = 282,
        F2 = 283,
        F3 = 284,
        F4 = 285,
        F5 = 286,
        F6 = 287,
        F7 = 288,
        F8 = 289,
        F9 = 290,
        F10 = 291,
        F11 = 292,
        F12 = 293,
        F13 = 294,
        F14 = 295,
        F15 = 296,
        Numlock = 300,
        CapsLock = 301,
        ScrollLock = 302,
        RightShift = 303,
        LeftShift = 304,
        RightControl = 305,
        LeftControl = 306,
        RightAlt = 307,
        LeftAlt = 308,
        RightMeta = 309,
        RightCommand = 309,
        RightApple = 309,
        LeftMeta = 310,
        LeftCommand = 310,
        LeftApple = 310,
        LeftWindows = 311,
        RightWindows = 312,
        AltGr = 313,
        Help = 315,
        Print = 316,
        SysReq = 317,
        Break = 318,
        Menu = 319,
        Mouse0 = 323,
        Mouse1 = 324,
        Mouse2 = 325,
        Mouse3 = 326,
        Mouse4 = 327,
        Mouse5 = 328,
        Mouse6 = 329,
        JoystickButton0 = 330,
        JoystickButton1 = 331,
        JoystickButton2 = 332,
        JoystickButton3 = 333,
        JoystickButton4 = 334,
        JoystickButton5 = 335,
        JoystickButton6 = 336,
        JoystickButton7 = 337,
        JoystickButton8 = 338,
        JoystickButton9 = 339,
        JoystickButton10 = 340,
        JoystickButton11 = 341,
        JoystickButton12 = 342,
        JoystickButton13 = 343,
        JoystickButton14 = 344,
        JoystickButton15 = 345,
        JoystickButton16 = 346,
        JoystickButton17 = 347,
        JoystickButton18 = 348,
        JoystickButton19 = 349,
        Joystick1Button0 = 350,
        Joystick1Button1 = 351,
        Joystick1Button2 = 352,
        Joystick1Button3 = 353,
        Joystick1Button4 = 354,
        Joystick1Button5 = 355,
        Joystick1Button6 = 356,
        Joystick1Button7 = 357,
        Joystick1Button8 = 358,
        Joystick1Button9 = 359,
        Joystick1Button10 = 360,
        Joystick1Button11 = 361,
        Joystick1Button12 = 362,
        Joystick1Button13 = 363,
        Joystick1Button14 = 364,
        Joystick1Button15 = 365,
        Joystick1Button16 = 366,
        Joystick1Button17 = 367,
        Joystick1Button18 = 368,
        Joystick1Button19 = 369,
        Joystick2Button0 = 370,
        Joystick2Button1 = 371,
        Joystick2Button2 = 372,
        Joystick2Button3 = 373,
        Joystick2Button4 = 374,
        Joystick2Button5 = 375,
        Joystick2Button6 = 376,
        Joystick2Button7 = 377,
        Joystick2Button8 = 378,
        Joystick2Button9 = 379,
        Joystick2Button10 = 380,
        Joystick2Button11 = 381,
        Joystick2Button12 = 382,
        Joystick2Button13 = 383,
        Joystick2Button14 = 384,
        Joystick2Button15 = 385,
        Joystick2Button16 = 386,
        Joystick2Button17 = 387,
        Joystick2Button18 = 388,
        Joystick2Button19 = 389,
        Joystick3Button0 = 390,
        Joystick3Button1 = 391,
        Joystick3Button2 = 392,
        Joystick3Button3 = 393,
        Joystick3Button4 = 394,
        Joystick3Button5 = 395,
        Joystick3Button6 = 396,
        Joystick3Button7 = 397,
        Joystick3Button8 = 398,
        Joystick3Button9 = 399,
        Joystick3Button10 = 400,
        Joystick3Button11 = 401,
        Joystick3Button12 = 402,
        Joystick3Button13 = 403,
        Joystick3Button14 = 404,
        Joystick3Button15 = 405,
        Joystick3Button16 = 406,
        Joystick3Button17 = 407,
        Joystick3Button18 = 408,
        Joystick3Button19 = 409,
        Joystick4Button0 = 410,
        Joystick4Button1 = 411,
        Joystick4Button2 = 412,
        Joystick4Button3 = 413,
        Joystick4Button4 = 414,
        Joystick4Button5 = 415,
        Joystick4Button6 = 416,
        Joystick4Button7 = 417,
        Joystick4Button8 = 418,
        Joystick4Button9 = 419,
        Joystick4Button10 = 420,
        Joystick4Button11 = 421,
        Joystick4Button12 = 422,
        Joystick4Button13 = 423,
        Joystick4Button14 = 424,
        Joystick4Button15 = 425,
        Joystick4Button16 = 426,
        Joystick4Button17 = 427,
        Joystick4Button18 = 428,
        Joystick4Button19 = 429,
        Joystick5Button0 = 430,
        Joystick5Button1 = 431,
        Joystick5Button2 = 432,
        Joystick5Button3 = 433,
        Joystick5Button4 = 434,
        Joystick5Button5 = 435,
        Joystick5Button6 = 436,
        Joystick5Button7 = 437,
        Joystick5Button8 = 438,
        Joystick5Button9 = 439,
        Joystick5Button10 = 440,
        Joystick5Button11 = 441,
        Joystick5Button12 = 442,
        Joystick5Button13 = 443,
        Joystick5Button14 = 444,
        Joystick5Button15 = 445,
        Joystick5Button16 = 446,
        Joystick5Button17 = 447,
        Joystick5Button18 = 448,
        Joystick5Button19 = 449,
        Joystick6Button0 = 450,
        Joystick6Button1 = 451,
        Joystick6Button2 = 452,
        Joystick6Button3 = 453,
        Joystick6Button4 = 454,
        Joystick6Button5 = 455,
        Joystick6Button6 = 456,
        Joystick6Button7 = 457,
        Joystick6Button8 = 458,
        Joystick6Button9 = 459,
        Joystick6Button10 = 460,
        Joystick6Button11 = 461,
        Joystick6Button12 = 462,
        Joystick6Button13 = 463,
        Joystick6Button14 = 464,
        Joystick6Button15 = 465,
        Joystick6Button16 = 466,
        Joystick6Button17 = 467,
        Joystick6Button18 = 468,
        Joystick6Button19 = 469,
        Joystick7Button0 = 470,
        Joystick7Button1 = 471,
        Joystick7Button2 = 472,
        Joystick7Button3 = 473,
        Joystick7Button4 = 474,
        Joystick7Button5 = 475,
        Joystick7Button6 = 476,
        Joystick7Button7 = 477,
        Joystick7Button8 = 478,
        Joystick7Button9 = 479,
        Joystick7Button10 = 480,
        Joystick7Button11 = 481,
        Joystick7Button12 = 482,
        Joystick7Button13 = 483,
        Joystick7Button14 = 484,
        Joystick7Button15 = 485,
        Joystick7Button16 = 486,
        Joystick7Button17 = 487,
        Joystick7Button18 = 488,
        Joystick7Button19 = 489,
        Joystick8Button0 = 490,
        Joystick8Button1 = 491,
        Joystick8Button2 = 492,
        Joystick8Button3 = 493,
        Joystick8Button4 = 494,
        Joystick8Button5 = 495,
        Joystick8Button6 = 496,
        Joystick8Button7 = 497,
        Joystick8Button8 = 498,
        Joystick8Button9 = 499,
        Joystick8Button10 = 500,
        Joystick8Button11 = 501,
        Joystick8Button12 = 502,
        Joystick8Button13 = 503,
        Joystick8Button14 = 504,
        Joystick8Button15 = 505,
        Joystick8Button16 = 506,
        Joystick8Button17 = 507,
        Joystick8Button18 = 508,
        Joystick8Button19 = 509
    }

    public enum TouchPhase { Began = 0, Moved = 1, Stationary = 2, Ended = 3, Canceled = 4 }

    public struct Touch
    {
        public int fingerId { get; set; }
        public Vector2 position { get; set; }
        public Vector2 deltaPosition { get; set; }
        public TouchPhase phase { get; set; }
    }

    public class Gyroscope
    {
        internal Quaternion m_Attitude = Quaternion.identity;

        public bool enabled { get; set; }
        /// <summary>
        /// Setting enabled changes nothing in this stub: attitude stays identity unless the
        /// internal field is set, while Unity reports the device's attitude once the gyroscope is
        /// enabled.
        /// </summary>
        public Quaternion attitude { get { return m_Attitude; } }
    }

    public static class Input
    {
        internal const int KeyCount = 510;
        const int AnyJoystickButton = 330;
        const int FirstJoystickButton = 350;
        const int Joysticks = 8;
        const int ButtonsPerJoystick = 20;

        // Host state (changes any time) and the state seen by this frame and the one before.
        internal static readonly bool[] s_Live = new bool[KeyCount];
        internal static readonly bool[] s_Tapped = new bool[KeyCount];
        static readonly bool[] s_Now = new bool[KeyCount];
        static readonly bool[] s_Prev = new bool[KeyCount];

        internal static Vector3 s_MousePosition;
        internal static Vector2 s_PendingMouseDelta, s_PendingScroll;
        static Vector2 s_MouseDelta, s_Scroll;
        internal static string s_PendingInput = "";
        static string s_InputString = "";
        internal static Touch[] s_PendingTouches;
        static Touch[] s_Touches = new Touch[0];
        internal static string[] s_JoystickNames = new string[0];
        internal static readonly Dictionary<string, float> s_Analog = new Dictionary<string, float>();
        static Gyroscope s_Gyro = new Gyroscope();

        // ---------------- Input Manager axes

        sealed class Axis
        {
            public string name;
            public KeyCode[] negative = new KeyCode[0];
            public KeyCode[] positive = new KeyCode[0];
            public float gravity = 3f, sensitivity = 3f;
            public bool snap;
            public int mouse;                 // 1 = X, 2 = Y, 3 = wheel
            public string[] analog = new string[0];
            public float value;
            public bool held, prevHeld;
        }

        static readonly Dictionary<string, Axis> s_Axes = BuildAxes();

        static Axis Keys(string name, KeyCode[] neg, KeyCode[] pos, float gravity, float sensitivity, bool snap, params string[] analog)
        {
            return new Axis { name = name, negative = neg, positive = pos, gravity = gravity, sensitivity = sensitivity, snap = snap, analog = analog };
        }

        static Dictionary<string, Axis> BuildAxes()
        {
            var list = new List<Axis>();
            // Unity's default axes; the joystick entries read the axes the host sets with InputDriver.SetAxis.
            list.Add(Keys("Horizontal", new[] { KeyCode.LeftArrow, KeyCode.A }, new[] { KeyCode.RightArrow, KeyCode.D }, 3f, 3f, true,
                "Horizontal", "J1Horizontal", "J2Horizontal", "J3Horizontal", "J4Horizontal"));
            list.Add(Keys("Vertical", new[] { KeyCode.DownArrow, KeyCode.S }, new[] { KeyCode.UpArrow, KeyCode.W }, 3f, 3f, true,
                "Vertical", "J1Vertical", "J2Vertical", "J3Vertical", "J4Vertical"));
            list.Add(Keys("Fire1", new KeyCode[0], new[] { KeyCode.LeftControl, KeyCode.Mouse0, KeyCode.JoystickButton0 }, 1000f, 1000f, false));
            list.Add(Keys("Fire2", new KeyCode[0], new[] { KeyCode.LeftAlt, KeyCode.Mouse1, KeyCode.JoystickButton1 }, 1000f, 1000f, false));
            list.Add(Keys("Fire3", new KeyCode[0], new[] { KeyCode.LeftShift, KeyCode.Mouse2, KeyCode.JoystickButton2 }, 1000f, 1000f, false));
            list.Add(Keys("Jump", new KeyCode[0], new[] { KeyCode.Space, KeyCode.JoystickButton3 }, 1000f, 1000f, false));
            list.Add(new Axis { name = "Mouse X", mouse = 1, sensitivity = 0.1f });
            list.Add(new Axis { name = "Mouse Y", mouse = 2, sensitivity = 0.1f });
            list.Add(new Axis { name = "Mouse ScrollWheel", mouse = 3, sensitivity = 0.1f });
            list.Add(Keys("Submit", new KeyCode[0], new[] { KeyCode.Return, KeyCode.KeypadEnter, KeyCode.Space, KeyCode.JoystickButton0 }, 1000f, 1000f, false));
            list.Add(Keys("Cancel", new KeyCode[0], new[] { KeyCode.Escape, KeyCode.JoystickButton1 }, 1000f, 1000f, false));
            // The project's pad axes (InputService): a shared right stick and per-joystick copies.
            list.Add(Keys("RightStickX", new KeyCode[0], new KeyCode[0], 0f, 1f, false, "RightStickX", "J1RightStickX", "J2RightStickX", "J3RightStickX", "J4RightStickX"));
            list.Add(Keys("RightStickY", new KeyCode[0], new KeyCode[0], 0f, 1f, false, "RightStickY", "J1RightStickY", "J2RightStickY", "J3RightStickY", "J4RightStickY"));
            for (int j = 1; j <= 4; j++)
            {
                foreach (string a in new[] { "Horizontal", "Vertical", "RightStickX", "RightStickY" })
                    list.Add(Keys("J" + j + a, new KeyCode[0], new KeyCode[0], 0f, 1f, false, "J" + j + a));
            }
            var d = new Dictionary<string, Axis>();
            foreach (Axis a in list) d[a.name] = a;
            return d;
        }

        static Axis FindAxis(string axisName)
        {
            Axis a;
            if (axisName == null || !s_Axes.TryGetValue(axisName, out a))
                throw new ArgumentException("Input Axis " + axisName + " is not setup.\n To change the input settings use: Edit -> Settings -> Input");
            return a;
        }

        static Axis FindButton(string buttonName)
        {
            Axis a;
            if (buttonName == null || !s_Axes.TryGetValue(buttonName, out a))
                throw new ArgumentException("Input Button " + buttonName + " is not setup.\n To change the input settings use: Edit -> Settings -> Input");
            return a;
        }

        const float JoystickDeadZone = 0.19f;

        static float Analog(Axis a)
        {
            float best = 0f;
            for (int i = 0; i < a.analog.Length; i++)
            {
                float v;
                if (s_Analog.TryGetValue(a.analog[i], out v) && Math.Abs(v) > Math.Abs(best)) best = v;
            }
            return Math.Abs(best) < JoystickDeadZone ? 0f : Math.Clamp(best, -1f, 1f);
        }

        static float KeyRaw(Axis a)
        {
            float v = 0f;
            if (AnyHeld(a.positive)) v += 1f;
            if (AnyHeld(a.negative)) v -= 1f;
            return v;
        }

        static bool AnyHeld(KeyCode[] keys)
        {
            for (int i = 0; i < keys.Length; i++) if (s_Now[(int)keys[i]]) return true;
            return false;
        }

        static float Mouse(Axis a)
        {
            switch (a.mouse)
            {
                case 1: return s_MouseDelta.x * a.sensitivity;
                case 2: return s_MouseDelta.y * a.sensitivity;
                case 3: return s_Scroll.y * a.sensitivity;
                default: return 0f;
            }
        }

        static float Larger(float x, float y) { return Math.Abs(y) > Math.Abs(x) ? y : x; }

        public static float GetAxis(string axisName)
        {
            Axis a = FindAxis(axisName);
            if (a.mouse != 0) return Mouse(a);
            return Larger(a.value, Analog(a));
        }

        public static float GetAxisRaw(string axisName)
        {
            Axis a = FindAxis(axisName);
            if (a.mouse != 0) return Mouse(a);
            return Larger(KeyRaw(a), Analog(a));
        }

        public static bool GetButton(string buttonName) { return FindButton(buttonName).held; }

        public static bool GetButtonDown(string buttonName) { Axis a = FindButton(buttonName); return a.held && !a.prevHeld; }

        // ---------------- Keys and mouse buttons

        static int Index(KeyCode key)
        {
            int k = (int)key;
            return k >= 0 && k < KeyCount ? k : 0;
        }

        public static bool GetKey(KeyCode key) { int k = Index(key); return k != 0 && s_Now[k]; }

        public static bool GetKeyDown(KeyCode key) { int k = Index(key); return k != 0 && s_Now[k] && !s_Prev[k]; }

        public static bool GetKeyUp(KeyCode key) { int k = Index(key); return k != 0 && !s_Now[k] && s_Prev[k]; }

        static KeyCode MouseKey(int button)
        {
            if (button < 0 || button > 6) throw new ArgumentException("Invalid mouse button index.");
            return KeyCode.Mouse0 + button;
        }

        public static bool GetMouseButton(int button) { return GetKey(MouseKey(button)); }

        public static bool GetMouseButtonDown(int button) { return GetKeyDown(MouseKey(button)); }

        public static bool GetMouseButtonUp(int button) { return GetKeyUp(MouseKey(button)); }

        public static Vector3 mousePosition { get { return s_MousePosition; } }

        public static Vector2 mouseScrollDelta { get { return s_Scroll; } }

        public static string inputString { get { return s_InputString; } }

        public static string[] GetJoystickNames() { return (string[])s_JoystickNames.Clone(); }

        // ---------------- Touch and sensors

        public static int touchCount { get { return s_Touches.Length; } }

        public static Touch GetTouch(int index)
        {
            if (index < 0 || index >= s_Touches.Length) throw new ArgumentException("Index out of bounds.");
            return s_Touches[index];
        }

        /// <summary>
        /// False unless set internally, unlike Unity, which reports whether the device has a touch
        /// screen.
        /// </summary>
        public static bool touchSupported { get; internal set; }

        public static bool multiTouchEnabled { get; set; } = true;

        public static Gyroscope gyro { get { return s_Gyro; } }

        // ---------------- Frame (called by the engine loop)

        /// <summary>Takes the host state for this frame: key edges, axes, mouse motion, typed text, touches.</summary>
        internal static void BeginFrame()
        {
            Array.Copy(s_Now, s_Prev, KeyCount);
            for (int k = 0; k < KeyCount; k++)
            {
                // A press released again before this frame still counts as held for one frame.
                s_Now[k] = s_Live[k] || s_Tapped[k];
                s_Tapped[k] = false;
            }
            // "Any joystick" buttons follow every joystick's button of that number.
            for (int b = 0; b < ButtonsPerJoystick; b++)
            {
                bool any = s_Now[AnyJoystickButton + b];
                for (int j = 0; j < Joysticks; j++) any |= s_Now[FirstJoystickButton + j * ButtonsPerJoystick + b];
                s_Now[AnyJoystickButton + b] = any;
            }

            s_MouseDelta = s_PendingMouseDelta; s_PendingMouseDelta = Vector2.zero;
            s_Scroll = s_PendingScroll; s_PendingScroll = Vector2.zero;
            s_InputString = s_PendingInput; s_PendingInput = "";

            if (s_PendingTouches != null) { s_Touches = s_PendingTouches; s_PendingTouches = null; }
            else if (s_Touches.Length > 0)
            {
                // Touches the host did not update: Began/Moved rest as Stationary, ended ones go away.
                var kept = new List<Touch>();
                foreach (Touch t in s_Touches)
                {
                    if (t.phase == TouchPhase.Ended || t.phase == TouchPhase.Canceled) continue;
                    Touch u = t;
                    u.phase = TouchPhase.Stationary;
                    u.deltaPosition = Vector2.zero;
                    kept.Add(u);
                }
                s_Touches = kept.ToArray();
            }

            float dt = Time.unscaledDeltaTime;
            foreach (Axis a in s_Axes.Values)
            {
                a.prevHeld = a.held;
                a.held = AnyHeld(a.positive);
                if (a.positive.Length == 0 && a.negative.Length == 0) continue;
                float raw = KeyRaw(a);
                if (a.snap && raw != 0f && a.value != 0f && Math.Sign(raw) != Math.Sign(a.value)) a.value = 0f;
                a.value = raw != 0f ? MoveTowards(a.value, raw, a.sensitivity * dt) : MoveTowards(a.value, 0f, a.gravity * dt);
            }
        }

        static float MoveTowards(float current, float target, float maxDelta)
        {
            if (Math.Abs(target - current) <= maxDelta) return target;
            return current + Math.Sign(target - current) * maxDelta;
        }

        /// <summary>Everything released and cleared (between runs in one process).</summary>
        internal static void ResetState()
        {
            Array.Clear(s_Live, 0, KeyCount);
            Array.Clear(s_Tapped, 0, KeyCount);
            Array.Clear(s_Now, 0, KeyCount);
            Array.Clear(s_Prev, 0, KeyCount);
            s_MousePosition = Vector3.zero;
            s_PendingMouseDelta = s_MouseDelta = Vector2.zero;
            s_PendingScroll = s_Scroll = Vector2.zero;
            s_PendingInput = s_InputString = "";
            s_PendingTouches = null;
            s_Touches = new Touch[0];
            s_JoystickNames = new string[0];
            s_Analog.Clear();
            s_Gyro = new Gyroscope();
            touchSupported = false;
            multiTouchEnabled = true;
            foreach (Axis a in s_Axes.Values) { a.value = 0f; a.held = a.prevHeld = false; }
        }

        internal static bool IsAnalogName(string name)
        {
            foreach (Axis a in s_Axes.Values)
                if (Array.IndexOf(a.analog, name) >= 0) return true;
            return false;
        }
    }

    /// <summary>
    /// Stand-in only: how the host drives Input. Changes are seen from the next frame on (Input.BeginFrame);
    /// a key pressed and released between two frames still gives one GetKeyDown.
    /// </summary>
    public static class InputDriver
    {
        public static void SetKey(KeyCode key, bool down)
        {
            int k = (int)key;
            if (k <= 0 || k >= Input.KeyCount) throw new ArgumentException("Unknown key " + key);
            if (down) Input.s_Tapped[k] = true;
            Input.s_Live[k] = down;
        }

        public static void SetMouseButton(int button, bool down)
        {
            if (button < 0 || button > 6) throw new ArgumentException("Invalid mouse button index.");
            SetKey(KeyCode.Mouse0 + button, down);
        }

        /// <summary>Moves the pointer; the motion also feeds the Mouse X/Y axes.</summary>
        public static void SetMousePosition(Vector3 position)
        {
            Vector3 d = position - Input.s_MousePosition;
            Input.s_PendingMouseDelta += new Vector2(d.x, d.y);
            Input.s_MousePosition = position;
        }

        /// <summary>Raw mouse motion in pixels (Mouse X/Y = motion * 0.1) without moving the pointer, as with a locked cursor.</summary>
        public static void MoveMouse(Vector2 delta) { Input.s_PendingMouseDelta += delta; }

        /// <summary>
        /// A joystick axis, -1..1: "J1Horizontal".."J4Horizontal", "J{n}Vertical", "J{n}RightStickX/Y" for pad n,
        /// or the shared "Horizontal", "Vertical", "RightStickX", "RightStickY". The shared axes read every pad.
        /// </summary>
        public static void SetAxis(string name, float value)
        {
            if (!Input.IsAnalogName(name)) throw new ArgumentException("Input Axis " + name + " is not setup.");
            Input.s_Analog[name] = value;
        }

        /// <summary>The touches of the next frame; left alone they turn Stationary and ended ones disappear.</summary>
        public static void SetTouches(params Touch[] touches) { Input.s_PendingTouches = touches ?? new Touch[0]; }

        /// <summary>Text for Input.inputString, seen for one frame.</summary>
        public static void TypeText(string text) { Input.s_PendingInput += text ?? ""; }
    }
}
