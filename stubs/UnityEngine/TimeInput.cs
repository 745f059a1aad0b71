/*
 * Stand-in for the Unity engine's Time and legacy Input classes and the KeyCode names. Time is a
 * simulated clock: every frame is 1/60 s of real time, and scaled time grows by timeScale times
 * that (or by timeScale / captureFramerate when a capture frame rate is set). The fixed-step clock
 * follows scaled time in steps of fixedDeltaTime. Input answers from the key state that
 * StandInPlayer applies at the start of each frame.
 */
using System;

namespace UnityEngine
{
    public static class Time
    {
        /// <summary>Real seconds per simulated frame.</summary>
        internal const float FrameSeconds = 1f / 60f;

        private static float _timeScale = 1f;
        private static int _captureFramerate;
        private static float _fixedDeltaTime = 0.02f;
        private static float _deltaTime, _unscaledDeltaTime;
        private static double _time, _fixedTime, _unscaledTime;

        /// <summary>True while FixedUpdate and the physics step run: deltaTime and time are then the fixed ones.</summary>
        internal static bool InFixedStep;

        public static int frameCount { get; private set; }

        public static float timeScale
        {
            get { return _timeScale; }
            set { _timeScale = Math.Max(0f, value); }
        }

        public static int captureFramerate
        {
            get { return _captureFramerate; }
            set { _captureFramerate = Math.Max(0, value); }
        }

        public static float fixedDeltaTime
        {
            get { return _fixedDeltaTime; }
            set { _fixedDeltaTime = Math.Max(0.0001f, value); }
        }

        public static float deltaTime { get { return InFixedStep ? _fixedDeltaTime : _deltaTime; } }
        public static float unscaledDeltaTime { get { return _unscaledDeltaTime; } }
        public static float time { get { return (float)(InFixedStep ? _fixedTime : _time); } }
        public static float unscaledTime { get { return (float)_unscaledTime; } }

        /// <summary>The simulated real clock: frames run so far times 1/60 s.</summary>
        public static float realtimeSinceStartup { get { return (float)_unscaledTime; } }

        /// <summary>Starts a frame: counts it and moves the clocks on.</summary>
        internal static void Advance()
        {
            frameCount++;
            _unscaledDeltaTime = FrameSeconds;
            _deltaTime = _captureFramerate > 0 ? _timeScale / _captureFramerate : _timeScale * FrameSeconds;
            _unscaledTime += _unscaledDeltaTime;
            _time += _deltaTime;
        }

        /// <summary>
        /// True, and the fixed clock one step further, while a whole fixed step fits into the scaled
        /// time gone by (a tiny tolerance absorbs float rounding when the step equals the frame).
        /// </summary>
        internal static bool TakeFixedStep()
        {
            double step = _fixedDeltaTime;
            if (_fixedTime + step > _time + step * 1e-4) return false;
            _fixedTime += step;
            return true;
        }
    }

    /// <summary>The legacy input class; the plugin looks up GetKey/GetKeyDown(KeyCode) by reflection.</summary>
    public static class Input
    {
        public static bool GetKey(KeyCode key)
        {
            return StandInPlayer.Held.Contains(key);
        }

        public static bool GetKeyDown(KeyCode key)
        {
            return StandInPlayer.WentDown.Contains(key);
        }
    }

    /// <summary>Key names and numbers as the engine has them (Enum.Parse works on the names).</summary>
    public enum KeyCode
    {
        None = 0,
        Backspace = 8,
        Tab = 9,
        Return = 13,
        Pause = 19,
        Escape = 27,
        Space = 32,
        Quote = 39,
        Comma = 44,
        Minus = 45,
        Period = 46,
        Slash = 47,
        Alpha0 = 48, Alpha1 = 49, Alpha2 = 50, Alpha3 = 51, Alpha4 = 52,
        Alpha5 = 53, Alpha6 = 54, Alpha7 = 55, Alpha8 = 56, Alpha9 = 57,
        Semicolon = 59,
        Equals = 61,
        LeftBracket = 91,
        Backslash = 92,
        RightBracket = 93,
        BackQuote = 96,
        A = 97, B = 98, C = 99, D = 100, E = 101, F = 102, G = 103, H = 104, I = 105, J = 106,
        K = 107, L = 108, M = 109, N = 110, O = 111, P = 112, Q = 113, R = 114, S = 115, T = 116,
        U = 117, V = 118, W = 119, X = 120, Y = 121, Z = 122,
        Delete = 127,
        Keypad0 = 256, Keypad1 = 257, Keypad2 = 258, Keypad3 = 259, Keypad4 = 260,
        Keypad5 = 261, Keypad6 = 262, Keypad7 = 263, Keypad8 = 264, Keypad9 = 265,
        KeypadPeriod = 266,
        KeypadDivide = 267,
        KeypadMultiply = 268,
        KeypadMinus = 269,
        KeypadPlus = 270,
        KeypadEnter = 271,
        UpArrow = 273,
        DownArrow = 274,
        RightArrow = 275,
        LeftArrow = 276,
        Insert = 277,
        Home = 278,
        End = 279,
        PageUp = 280,
        PageDown = 281,
        F1 = 282, F2 = 283, F3 = 284, F4 = 285, F5 = 286, F6 = 287, F7 = 288, F8 = 289,
        F9 = 290, F10 = 291, F11 = 292, F12 = 293, F13 = 294, F14 = 295, F15 = 296,
        Numlock = 300,
        CapsLock = 301,
        ScrollLock = 302,
        RightShift = 303,
        LeftShift = 304,
        RightControl = 305,
        LeftControl = 306,
        RightAlt = 307,
        LeftAlt = 308,
        Print = 316,
        Menu = 319,
        Mouse0 = 323, Mouse1 = 324, Mouse2 = 325, Mouse3 = 326, Mouse4 = 327, Mouse5 = 328, Mouse6 = 329,
    }
}
