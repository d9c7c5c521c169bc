/*
 * Stand-in for UnityEngine's KeyCode and Input: not the real engine; only what Runeskald and the
 * other stand-ins call. KeyCode keeps the engine's numbering where the code relies on it (mouse
 * buttons end at 329, joystick buttons follow). Input reads key states the host sets through
 * StandInPress / StandInRelease; a key pressed or released counts as down or up for one frame.
 */
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        RightCommand = 309, LeftCommand = 310,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
        JoystickButton0 = 330, JoystickButton1, JoystickButton2, JoystickButton3,
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> _held = new HashSet<KeyCode>();
        private static readonly Dictionary<KeyCode, int> _downFrame = new Dictionary<KeyCode, int>();
        private static readonly Dictionary<KeyCode, int> _upFrame = new Dictionary<KeyCode, int>();

        /// <summary>Host API: the key goes down; GetKeyDown answers true until the next frame.</summary>
        public static void StandInPress(KeyCode key)
        {
            if (_held.Add(key)) _downFrame[key] = Time.frameCount + 1;
        }

        /// <summary>Host API: the key comes up; GetKeyUp answers true until the next frame.</summary>
        public static void StandInRelease(KeyCode key)
        {
            if (_held.Remove(key)) _upFrame[key] = Time.frameCount + 1;
        }

        public static bool GetKey(KeyCode key) => _held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => _downFrame.TryGetValue(key, out var f) && f == Time.frameCount + 1 || _downFrame.TryGetValue(key, out f) && f == Time.frameCount;
        public static bool GetKeyUp(KeyCode key) => _upFrame.TryGetValue(key, out var f) && (f == Time.frameCount + 1 || f == Time.frameCount);
    }
}
