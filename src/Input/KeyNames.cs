/*
 * Turns keys, mouse buttons, keyboard shortcuts and controller chords into text for display.
 * Keyboard keys get short fixed names for modifiers and mouse buttons, then the game's display
 * name, then the enum name. Controller buttons ask the game's input for the bound name and
 * localize it, otherwise showing the id without "Joy". Each lookup into the game is wrapped so
 * that a failure falls back to the plain name instead of throwing, and chords join their parts
 * with " + ".
 */
using BepInEx.Configuration;
using Runeskald.Core;
using UnityEngine;

namespace Runeskald.Input
{
    /// <summary>
    /// What a key, a mouse button, a controller button, or a chord of a
    /// modifier and one of those is called on the screen, using the game's
    /// own names where it has them.
    /// </summary>
    internal static class KeyNames
    {
        // Left and right keys both count.
        internal static bool IsModifier(KeyCode k)
        {
            return k == KeyCode.LeftControl || k == KeyCode.RightControl
                || k == KeyCode.LeftShift || k == KeyCode.RightShift
                || k == KeyCode.LeftAlt || k == KeyCode.RightAlt
                || k == KeyCode.LeftCommand || k == KeyCode.RightCommand;
        }

        internal static string Show(KeyCode k)
        {
            if (k == KeyCode.None)
                return "";
            // Counting starts at one: Mouse0 shows as "Mouse-1", Mouse6 as "Mouse-7".
            if (k >= KeyCode.Mouse0 && k <= KeyCode.Mouse6)
                return "Mouse-" + ((int)k - (int)KeyCode.Mouse0 + 1);
            switch (k)
            {
                case KeyCode.LeftControl: case KeyCode.RightControl: return "Ctrl";
                case KeyCode.LeftShift:   case KeyCode.RightShift:   return "Shift";
                case KeyCode.LeftAlt:     return "Alt";
                // Right Alt gets its own name, while both Controls and both Shifts share one;
                // Command keys go on to the game's names.
                case KeyCode.RightAlt:    return "AltGr";
            }
            try
            {
                string name = ZInput.KeyCodeToDisplayName(k);
                // A result starting with "$" is a localization token that was not turned into
                // text, so the enum name is used instead.
                if (!string.IsNullOrEmpty(name) && name[0] != '$')
                    return name;
            }
            catch (System.Exception) { }
            return k.ToString();
        }

        /// <summary>
        /// The same keys IsModifier accepts, as an array for callers that walk them.
        /// </summary>
        internal static readonly KeyCode[] Modifiers =
        {
            KeyCode.LeftControl, KeyCode.RightControl,
            KeyCode.LeftShift, KeyCode.RightShift,
            KeyCode.LeftAlt, KeyCode.RightAlt,
            KeyCode.LeftCommand, KeyCode.RightCommand,
        };

        /// <summary>
        /// The modifier keys and the main key, joined by " + "; empty when
        /// there is no main key.
        /// </summary>
        internal static string Show(KeyboardShortcut s)
        {
            if (s.MainKey == KeyCode.None)
                return "";
            string text = "";
            // Modifiers come out in the shortcut's own order, each followed by " + ", e.g. "Ctrl +
            // Shift + F1".
            foreach (KeyCode holder in s.Modifiers)
                text += Show(holder) + " + ";
            return text + Show(s.MainKey);
        }

        /// <summary>
        /// A controller button's name as the game shows its binding, localized;
        /// otherwise the button's own name without a leading "Joy".
        /// </summary>
        internal static string ShowButton(string button)
        {
            if (string.IsNullOrEmpty(button))
                return "";
            try
            {
                // Null when the game's input does not exist yet, which leads to the fallback
                // below.
                string name = ZInput.instance == null ? null
                    : ZInput.instance.GetBoundKeyString(button, true);
                if (!string.IsNullOrEmpty(name))
                    return name[0] == '$' && Localization() != null
                        ? Localization().Localize(name) : name;
            }
            catch (System.Exception) { }
            // The match is ordinal and case-sensitive, e.g. "JoyA" becomes "A".
            return button.StartsWith("Joy", System.StringComparison.Ordinal)
                ? button.Substring(3) : button;
        }

        internal static string Show(GamepadChord c)
        {
            if (c == null || !c.IsSet)
                return "";
            // Modifier first, then the button; each name is looked up on its own.
            return c.Modifier.Length > 0
                ? ShowButton(c.Modifier) + " + " + ShowButton(c.Button) : ShowButton(c.Button);
        }

        /// <summary>
        /// The localized "$KEY_" name the game has for one of its button ids;
        /// the id itself when the game does not know the button.
        /// </summary>
        internal static string GameButton(string button)
        {
            try
            {
                // Either the id or its "Joy" form must be a known button, but the "$KEY_" token
                // always uses the id as given.
                if (ZInput.instance != null
                    && (ZInput.instance.GetButtonDef(button) != null
                        || ZInput.instance.GetButtonDef("Joy" + button) != null)
                    && Localization() != null)
                    return Localization().Localize("$KEY_" + button);
            }
            catch (System.Exception) { }
            return button;
        }

        private static global::Localization Localization()
        {
            return global::Localization.instance;
        }
    }
}
