/*
 * Parses and formats gamepad bindings of one button or a modifier plus a button, matching names
 * against a fixed table and suggesting the nearest name on a miss.
 */
using System;

namespace Runeskald.Pure
{
    /// <summary>Which gamepad buttons a binding may name, and how a one- or two-button binding is read and written.</summary>
    internal static class ChordRules
    {
        internal const int Capturable = 16;

        /// <summary>
        /// Canonical names; Read always returns entries from this table whatever spelling it was
        /// given, and Known's stem match relies on every entry starting with "Joy".
        /// </summary>
        internal static readonly string[] Buttons = new[]
        {
            "JoyButtonA", "JoyButtonB", "JoyButtonX", "JoyButtonY",
            "JoyLBumper", "JoyRBumper", "JoyLTrigger", "JoyRTrigger",
            "JoyLStick", "JoyRStick", "JoyDPadUp", "JoyDPadDown", "JoyDPadLeft", "JoyDPadRight",
            "JoyBack", "JoyStart",
            "JoyLStickUp", "JoyLStickDown", "JoyLStickLeft", "JoyLStickRight",
            "JoyRStickUp", "JoyRStickDown", "JoyRStickLeft", "JoyRStickRight"
        };

        /// <param name="modifier">Empty when the binding names one button.</param>
        internal static string Read(string text, out string modifier, out string button)
        {
            modifier = "";
            button = "";
            // Blank text is no error: it leaves both outputs empty, meaning unbound.
            if (string.IsNullOrWhiteSpace(text)) return null;
            // Returns an error message, or null on success; parts are trimmed, so "JoyLBumper +
            // JoyButtonA" as written by Write reads back.
            string[] parts = text.Split('+');
            if (parts.Length > 2) return "a gamepad binding has at most two buttons, \"" + text.Trim() + "\" has " + parts.Length;
            string[] buttons = new string[parts.Length];
            for (int i = 0; i < parts.Length; i++)
            {
                string b = parts[i].Trim();
                buttons[i] = Known(b);
                if (buttons[i] == null)
                {
                    // The stem is added before the lookup so that a name typed without it is
                    // compared like the table's entries.
                    string nearest = LanguageRules.Nearest(b.StartsWith("Joy", StringComparison.OrdinalIgnoreCase) ? b : "Joy" + b, Buttons);
                    return "\"" + b + "\" is not a gamepad button" + (nearest != null ? " (did you mean " + nearest + "?)" : "; the names are " + string.Join(", ", Buttons));
                }
            }
            // "JoyButtonA+JoyButtonA" is no chord at all, it is the button spelled twice.
            if (buttons.Length == 2 && buttons[0] == buttons[1]) return "\"" + text.Trim() + "\" names the same button twice";
            // Example: "lbumper+ButtonA" gives modifier "JoyLBumper" and button "JoyButtonA"; with
            // one part the modifier stays "".
            button = buttons[buttons.Length - 1];
            if (buttons.Length == 2) modifier = buttons[0];
            return null;
        }

        /// <summary>A button by its name, with the "Joy" stem or without, in any case.</summary>
        private static string Known(string name)
        {
            foreach (string b in Buttons)
            {
                // Substring(3) strips the "Joy" stem, so "ButtonA" matches but a bare "A" does
                // not.
                if (string.Equals(b, name, StringComparison.OrdinalIgnoreCase) || string.Equals(b.Substring(3), name, StringComparison.OrdinalIgnoreCase)) return b;
            }
            return null;
        }

        /// <summary>Written the game's way: modifier first, joined with the "+" it reads apart again.</summary>
        internal static string Write(string modifier, string button)
        {
            if (string.IsNullOrEmpty(button)) return "";
            // The spaces around "+" are removed again by Read's trimming; an empty button writes
            // "" whatever the modifier.
            return string.IsNullOrEmpty(modifier) ? button : modifier + " + " + button;
        }
    }
}
