/*
 * Gives each mod a namespaced view of a character's m_customData and raises events around the
 * character's load and save. Init hooks Player.Load to raise Loaded after it and Player.Save to
 * raise Saving before it, so handlers see the loaded values and can write final ones that go into
 * the save. For() checks the mod ID and hands out a ModPlayerData. That handle prefixes every key
 * with "modId/" and converts ints, floats and booleans to and from invariant-culture strings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Runeskald.Core;

namespace Runeskald.Data
{
    /// <summary>
    /// Per-character values a mod may keep under its own mod ID, without colliding
    /// with another mod's keys or with the game.
    /// <para>
    /// Valheim's <c>m_customData</c> is a plain string-to-string dictionary that the
    /// game saves and loads with the character. This library adds no file of its
    /// own; it only reads and writes entries in that dictionary.
    /// </para>
    /// Keys are kept as <c>"&lt;modId&gt;/&lt;key&gt;"</c>, which is why the modId
    /// may never contain the separator. Values are plain strings; numbers and
    /// booleans are converted here so that every mod does not implement
    /// its own number format.
    /// </summary>
    public static class PlayerData
    {
        /// <summary>Called after <c>Player.Load()</c>, when <c>m_customData</c> exists.</summary>
        public static event Action<Player> Loaded;

        /// <summary>Called right before <c>Player.Save()</c> writes <c>m_customData</c>.</summary>
        public static event Action<Player> Saving;

        internal static void Init()
        {
            // The result is ignored: if the patches do not go in, the events never fire, but
            // ModPlayerData still reads and writes m_customData.
            Patches.Apply("PlayerData", new List<PatchSpec> {
                PatchSpec.Of(typeof(Player), "Load", new[] { typeof(ZPackage) },
                    PatchKind.Postfix, typeof(PlayerData), "LoadPostfix", 400),
                PatchSpec.Of(typeof(Player), "Save", new[] { typeof(ZPackage) },
                    PatchKind.Prefix, typeof(PlayerData), "SavePrefix", 400),
            }, null);
        }

        /// <summary>The entries of one mod, keyed by <paramref name="modId"/>.</summary>
        public static ModPlayerData For(string modId)
        {
            // The '/' ban keeps prefixes apart: otherwise mod "a/b" with key "c" and mod "a" with
            // key "b/c" would share the entry "a/b/c".
            if (string.IsNullOrEmpty(modId) || modId.IndexOf('/') >= 0)
                throw new ArgumentException("modId is empty or contains '/'");
            // A new handle on each call; it holds only the prefix, so handles for the same modId
            // are interchangeable.
            return new ModPlayerData(modId, null);
        }

        /// <summary>
        /// The entries of one mod on a specific character, for instance the one
        /// passed to <see cref="Loaded"/> and <see cref="Saving"/>.
        /// </summary>
        public static ModPlayerData For(string modId, Player player)
        {
            if (string.IsNullOrEmpty(modId) || modId.IndexOf('/') >= 0)
                throw new ArgumentException("modId is empty or contains '/'");
            return new ModPlayerData(modId, player);
        }

        private static void LoadPostfix(Player __instance)
        {
            SafeEvents.Invoke(Loaded, __instance, "PlayerData.Loaded");
        }

        private static void SavePrefix(Player __instance)
        {
            SafeEvents.Invoke(Saving, __instance, "PlayerData.Saving");
        }
    }

    /// <summary>
    /// One mod's slice of a player's <c>m_customData</c>. Every method uses the
    /// character this was created for, or <c>Player.m_localPlayer</c> when there
    /// is none.
    /// </summary>
    public sealed class ModPlayerData
    {
        private readonly string _prefix;
        private readonly Player _player;

        internal ModPlayerData(string modId, Player player)
        {
            _prefix = modId + "/";
            _player = player;
        }

        private Dictionary<string, string> Store
        {
            get
            {
                // Resolved on every access: a handle without a player follows whichever character
                // is local at that moment, so it can be kept across character switches.
                Player player = _player != null ? _player : Player.m_localPlayer;
                return player != null ? player.m_customData : null;
            }
        }

        /// <summary>
        /// <c>false</c> while no character is known (main menu with no selected
        /// character); reads then return the fallback and writes are dropped.
        /// </summary>
        public bool Available
        {
            get { return Store != null; }
        }

        /// <summary>Value under <paramref name="key"/>, or <paramref name="fallback"/>.</summary>
        public string Get(string key, string fallback = null)
        {
            Dictionary<string, string> store = Store;
            string value;
            // A null key looks up the bare prefix rather than throwing.
            return store != null && store.TryGetValue(_prefix + key, out value) ? value : fallback;
        }

        public int GetInt(string key, int fallback)
        {
            int value;
            // A missing entry gives null, which TryParse rejects, so an absent value and an
            // unparsable one both return fallback.
            return int.TryParse(Get(key),
                NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : fallback;
        }

        public float GetFloat(string key, float fallback)
        {
            float value;
            return float.TryParse(Get(key),
                NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : fallback;
        }

        public bool GetBool(string key, bool fallback)
        {
            string value = Get(key);
            // Only "1" and "true", in any letter case, read as true; any other stored text, such
            // as "yes", gives false, not fallback.
            return value != null ? value == "1" || value.Equals("true", StringComparison.OrdinalIgnoreCase) : fallback;
        }

        /// <summary>
        /// Store a value; <c>null</c> erases the entry. <c>false</c> when there is
        /// no character to write into.
        /// </summary>
        public bool Set(string key, string value)
        {
            // The key is not checked for '/', so "x/y" is stored as "modId/x/y" and comes back as
            // "x/y" in Keys.
            if (string.IsNullOrEmpty(key))
                throw new ArgumentException("key is empty");

            Dictionary<string, string> store = Store;
            if (store == null)
                return false;

            // Erasing a key that is not there still returns true.
            if (value == null)
                store.Remove(_prefix + key);
            else
                store[_prefix + key] = value;
            return true;
        }

        public bool Set(string key, int value)
        {
            // Invariant culture, so GetInt parses the text back under any system locale.
            return Set(key, value.ToString(CultureInfo.InvariantCulture));
        }

        public bool Set(string key, float value)
        {
            // The "R" round-trip format writes enough digits for GetFloat to read back the same
            // float, for example 0.1f as "0.1".
            return Set(key, value.ToString("R", CultureInfo.InvariantCulture));
        }

        public bool Set(string key, bool value)
        {
            // Written as "1" or "0", which GetBool reads back.
            return Set(key, value ? "1" : "0");
        }

        /// <summary>Erase one entry; <c>false</c> when it was not there.</summary>
        public bool Remove(string key)
        {
            Dictionary<string, string> store = Store;
            // Unlike Set, this does not check for an empty key.
            return store != null && store.Remove(_prefix + key);
        }

        /// <summary>This mod's keys (without the mod prefix) on the current character.</summary>
        public List<string> Keys
        {
            get
            {
                List<string> keys = new List<string>();
                Dictionary<string, string> store = Store;
                if (store == null)
                    return keys;

                foreach (string raw in store.Keys)
                {
                    // The prefix is matched ordinally together with its '/': for mod "a", the
                    // entry "ab/x" is not included.
                    if (raw.StartsWith(_prefix, StringComparison.Ordinal))
                        keys.Add(raw.Substring(_prefix.Length));
                }
                return keys;
            }
        }
    }
}
