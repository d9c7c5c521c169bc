/*
 * Holds a controller binding, a button with an optional held modifier, as a value for BepInEx
 * settings. The static constructor creates None and registers a TOML converter that writes with
 * ToString and reads with Parse, so a setting stores the chord as ChordRules text. The constructor
 * sends its input through ChordRules.Write and then Read, so a chord built in code is checked and
 * normalized the same way as one read from the file.
 */
using BepInEx.Configuration;
using Runeskald.Core;
using Runeskald.Pure;

namespace Runeskald.Input
{
    /// <summary>
    /// A controller button: one button, or one button held with another.
    /// Parsing and writing are ChordRules's; this type is what a setting
    /// holds, with a converter for the settings file.
    /// </summary>
    public sealed class GamepadChord : System.IEquatable<GamepadChord>
    {
        /// <summary>
        /// Empty button and modifier; Parse and TryParse return this shared instance for text with
        /// no button.
        /// </summary>
        public static readonly GamepadChord None;
        public string Button { get; private set; }
        public string Modifier { get; private set; }
        public bool IsSet { get { return Button.Length > 0; } }

        static GamepadChord()
        {
            None = new GamepadChord("", "");
            if (!TomlTypeConverter.CanConvert(typeof(GamepadChord)))
                TomlTypeConverter.AddConverter(typeof(GamepadChord), new TypeConverter
                {
                    ConvertToString = (o, t) => o == null ? "" : o.ToString(),
                    ConvertToObject = (s, t) => Parse(s),
                });
        }

        public GamepadChord(string button, string modifier = "")
        {
            // Write then Read: e.g. (" A ", null) is trimmed to "A" with an empty modifier,
            // written as chord text and read back. Invalid names throw ArgumentException here,
            // unlike Parse's FormatException.
            string button2, modifier2, error = ChordRules.Read(
                ChordRules.Write((modifier ?? "").Trim(), (button ?? "").Trim()), out modifier2, out button2);
            if (error != null) throw new System.ArgumentException(error);
            Button = button2;
            Modifier = modifier2;
        }

        public static GamepadChord Parse(string text)
        {
            string modifier, button, error = ChordRules.Read(text, out modifier, out button);
            if (error != null) throw new System.FormatException(error);
            // Text that reads without error but has no button gives None.
            return button.Length == 0 ? None : new GamepadChord(button, modifier);
        }

        public static bool TryParse(string text, out GamepadChord chord)
        {
            string modifier, button;
            // Invalid text also gives None; the result is true only for a set chord or blank text,
            // so bad text yields None and false.
            chord = ChordRules.Read(text, out modifier, out button) != null || button.Length == 0
                ? None : new GamepadChord(button, modifier);
            return chord.IsSet || string.IsNullOrWhiteSpace(text);
        }

        public override string ToString()
        {
            return ChordRules.Write(Modifier, Button);
        }

        public bool Equals(GamepadChord other)
        {
            return other != null && Button == other.Button && Modifier == other.Modifier;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as GamepadChord);
        }

        public override int GetHashCode()
        {
            // Built from the written form of the same two parts Equals compares.
            return ToString().GetHashCode();
        }
    }
}
