/*
 * Stand-in for BepInEx's KeyboardShortcut: not the real loader, only what Runeskald uses. A main
 * key with optional modifier keys, written to config text as "Main + Mod + Mod" and read back from
 * it; IsDown/IsPressed/IsUp ask UnityEngine.Input about the main key while every modifier is held.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BepInEx.Configuration {
    /// <summary>A key combination: MainKey plus held Modifiers.</summary>
    public struct KeyboardShortcut : IEquatable<KeyboardShortcut> {
        /// <summary>No key.</summary>
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut();

        private static readonly char[] _separators = { ' ', '+', ',', ';', '|' };

        // Main key first, then the modifiers in the given order; null for Empty.
        private readonly KeyCode[] _allKeys;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers) {
            if (mainKey == KeyCode.None && modifiers != null && modifiers.Any(k => k != KeyCode.None))
                throw new ArgumentException("Can't set mainKey to KeyCode.None if there are any modifiers");
            var keys = new List<KeyCode> { mainKey };
            if (modifiers != null) keys.AddRange(modifiers.Where(k => k != KeyCode.None && k != mainKey).Distinct());
            _allKeys = mainKey == KeyCode.None ? null : keys.ToArray();
        }

        private KeyboardShortcut(KeyCode[] keys) {
            _allKeys = keys != null && keys.Length > 0 && keys[0] != KeyCode.None ? keys : null;
        }

        public KeyCode MainKey { get { return _allKeys != null ? _allKeys[0] : KeyCode.None; } }

        public IEnumerable<KeyCode> Modifiers { get { return _allKeys != null ? _allKeys.Skip(1) : Enumerable.Empty<KeyCode>(); } }

        /// <summary>Reads "Main + Mod"; unreadable text gives Empty.</summary>
        public static KeyboardShortcut Deserialize(string str) {
            try {
                var keys = (str ?? "").Split(_separators, StringSplitOptions.RemoveEmptyEntries)
                    .Select(s => (KeyCode)Enum.Parse(typeof(KeyCode), s.Trim(), true)).ToArray();
                return new KeyboardShortcut(keys);
            } catch (Exception e) {
                System.Console.Out.WriteLine("[Error  :BepInEx] Failed to read keybind from settings: " + e.Message);
                return Empty;
            }
        }

        /// <summary>"Main + Mod + Mod", or "" for Empty.</summary>
        public string Serialize() {
            return _allKeys == null ? string.Empty : string.Join(" + ", _allKeys.Select(k => k.ToString()).ToArray());
        }

        /// <summary>True on the frame the main key goes down while all modifiers are held.</summary>
        public bool IsDown() { return MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && ModifiersHeld(); }

        /// <summary>True while the main key and all modifiers are held.</summary>
        public bool IsPressed() { return MainKey != KeyCode.None && Input.GetKey(MainKey) && ModifiersHeld(); }

        /// <summary>True on the frame the main key comes up while all modifiers are held.</summary>
        public bool IsUp() { return MainKey != KeyCode.None && Input.GetKeyUp(MainKey) && ModifiersHeld(); }

        private bool ModifiersHeld() {
            foreach (KeyCode k in Modifiers) if (!Input.GetKey(k)) return false;
            return true;
        }

        public override string ToString() {
            return _allKeys == null ? "Not set" : string.Join(" + ", _allKeys.Select(k => k.ToString()).ToArray());
        }

        public bool Equals(KeyboardShortcut other) {
            return MainKey == other.MainKey && Modifiers.OrderBy(k => k).SequenceEqual(other.Modifiers.OrderBy(k => k));
        }

        public override bool Equals(object obj) { return obj is KeyboardShortcut && Equals((KeyboardShortcut)obj); }

        public override int GetHashCode() {
            if (MainKey == KeyCode.None) return 0;
            int hash = (int)MainKey;
            foreach (KeyCode k in Modifiers.OrderBy(k => k)) hash = unchecked(hash * 31 + (int)k);
            return hash;
        }

        public static bool operator ==(KeyboardShortcut a, KeyboardShortcut b) { return a.Equals(b); }
        public static bool operator !=(KeyboardShortcut a, KeyboardShortcut b) { return !a.Equals(b); }
    }
}
