/*
 * Stand-in for BepInEx's ConfigDefinition and ConfigDescription: not the real loader, only what
 * Runeskald uses. A definition is a setting's section and key (equal when both match exactly); a
 * description is its help text, optional acceptable values and free tags.
 */
using System;

namespace BepInEx.Configuration {
    /// <summary>Section and key of one setting.</summary>
    public class ConfigDefinition : IEquatable<ConfigDefinition> {
        private static readonly char[] _invalid = { '=', '\n', '\t', '\\', '"', '\'', '[', ']' };

        public string Section { get; private set; }
        public string Key { get; private set; }

        public ConfigDefinition(string section, string key) {
            Check(section, "section");
            Check(key, "key");
            Section = section;
            Key = key;
        }

        private static void Check(string value, string what) {
            if (value == null) throw new ArgumentNullException(what);
            if (value.Trim() != value) throw new ArgumentException("The " + what + " '" + value + "' has leading or trailing whitespace.");
            if (value.IndexOfAny(_invalid) >= 0) throw new ArgumentException("The " + what + " '" + value + "' holds a character a config file cannot store.");
        }

        public bool Equals(ConfigDefinition other) {
            return other != null && string.Equals(Section, other.Section) && string.Equals(Key, other.Key);
        }

        public override bool Equals(object obj) { return Equals(obj as ConfigDefinition); }

        public override int GetHashCode() {
            unchecked { return (Section.GetHashCode() * 397) ^ Key.GetHashCode(); }
        }

        public static bool operator ==(ConfigDefinition a, ConfigDefinition b) { return ReferenceEquals(a, b) || (!ReferenceEquals(a, null) && a.Equals(b)); }
        public static bool operator !=(ConfigDefinition a, ConfigDefinition b) { return !(a == b); }

        public override string ToString() { return Section + "." + Key; }
    }

    /// <summary>Help text, acceptable values and tags of one setting.</summary>
    public class ConfigDescription {
        public static ConfigDescription Empty { get; } = new ConfigDescription("");

        public string Description { get; private set; }
        public AcceptableValueBase AcceptableValues { get; private set; }
        public object[] Tags { get; private set; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags) {
            Description = description ?? throw new ArgumentNullException(nameof(description));
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }
    }
}
