/*
 * Finds key bindings that collide, either between two mods or between a mod and the game, and
 * formats each clash for display. Conflicts compares every pair once and uses SameSet for
 * mod-against-mod modifier lists. Describe turns each returned pair into text, reading the pair's
 * order to name the game last.
 */
using System;
using System.Collections.Generic;

namespace Runeskald.Pure
{
    /// <summary>A key binding found in a mod's configuration or among the game's own.</summary>
    internal sealed class BoundKey
    {
        internal string Owner = "";
        internal string Name = "";
        /// <summary>
        /// An empty Main is never reported as a clash.
        /// </summary>
        internal string Main = "";
        internal string[] Modifiers = new string[0];
        /// <summary>
        /// Game bindings are compared only against mod bindings, and then on the main key alone.
        /// </summary>
        internal bool ByGame;
    }

    internal static class HotkeyRules
    {
        /// <summary>Every clashing pair, once each, in the order the keys were found: the game's own binding goes second, otherwise the owners go in ordinal order. Bindings of one owner are not compared.</summary>
        internal static List<KeyValuePair<BoundKey, BoundKey>> Conflicts(IList<BoundKey> keys)
        {
            List<KeyValuePair<BoundKey, BoundKey>> found = new List<KeyValuePair<BoundKey, BoundKey>>();
            for (int i = 0; i < keys.Count; i++)
            {
                for (int j = i + 1; j < keys.Count; j++)
                {
                    BoundKey a = keys[i], b = keys[j];
                    // The main key must match exactly, case included, before anything else is
                    // compared.
                    if (a.Main.Length == 0 || !string.Equals(a.Main, b.Main, StringComparison.Ordinal)) continue;
                    // Two of the game's own bindings are not compared.
                    if (a.ByGame && b.ByGame) continue;
                    if (a.ByGame || b.ByGame)
                    {
                        // Against the game the main key alone clashes, whatever the modifiers.
                        found.Add(a.ByGame ? Pair(b, a) : Pair(a, b));
                        continue;
                    }
                    if (string.Equals(a.Owner, b.Owner, StringComparison.Ordinal) || !SameSet(a.Modifiers, b.Modifiers)) continue;
                    // Example: mod bindings from owners "b" then "a" with the same keys come out
                    // as (a, b); equal owners never reach this line.
                    found.Add(string.CompareOrdinal(a.Owner, b.Owner) <= 0 ? Pair(a, b) : Pair(b, a));
                }
            }
            return found;
        }

        /// <summary>The keys first, then both owners.</summary>
        internal static string Describe(KeyValuePair<BoundKey, BoundKey> pair)
        {
            string key = (pair.Key.Modifiers.Length != 0 ? string.Join(" + ", pair.Key.Modifiers) + " + " : "") + pair.Key.Main;
            // Example result: "LeftControl + F5: ModA (Toggle) and the game (Screenshot)"; only
            // the first binding's modifiers are shown.
            return key + ": " + pair.Key.Owner + " (" + pair.Key.Name + ") and " + (pair.Value.ByGame ? "the game (" : pair.Value.Owner + " (") + pair.Value.Name + ")";
        }

        private static KeyValuePair<BoundKey, BoundKey> Pair(BoundKey a, BoundKey b) { return new KeyValuePair<BoundKey, BoundKey>(a, b); }

        private static bool SameSet(string[] a, string[] b)
        {
            // Order does not matter: ["Ctrl", "Shift"] and ["Shift", "Ctrl"] count as the same
            // set.
            if (a.Length != b.Length) return false;
            foreach (string k in a) if (Array.IndexOf(b, k) < 0) return false;
            return true;
        }

        /// <summary>Whether anything held is not among the wanted keys.</summary>
        internal static bool HasExtra(IList<string> held, IList<string> wanted)
        {
            // Example: held [Ctrl, F] against wanted [F] is true; nothing held is always false.
            foreach (string k in held) if (!wanted.Contains(k)) return true;
            return false;
        }
    }
}
