/*
 * The rules for the keys mods write into an item's custom data: each mod's keys carry the prefix
 * "modId/", so one mod neither reads nor overwrites another's values.
 */
using System;
using System.Collections.Generic;

namespace Runeskald.Pure
{
    public static class ItemKeyRules
    {
        /// <returns>null when the mod id may be used, else why not</returns>
        public static string CheckModId(string modId)
        {
            if (string.IsNullOrEmpty(modId)) return "modId is empty";
            return modId.IndexOf('/') >= 0 ? "modId contains '/'" : null;
        }

        public static string Prefix(string modId) => modId + "/";

        /// <returns>null when the mod may write the key, else why not</returns>
        public static string CheckWrite(string modId, string key, string value, Dictionary<string, string> data)
        {
            return string.IsNullOrEmpty(key) ? "the key is empty" : null;
        }

        public static string StackWarning(string modId, string itemName, int maxStack)
        {
            return "ItemValues: " + modId + " wrote values on " + itemName + ", which stacks up to " + maxStack +
                "; they belong to the whole stack.";
        }

        /// <summary>The mod's keys in the data, with the prefix removed.</summary>
        public static List<string> Keys(string modId, Dictionary<string, string> data)
        {
            var keys = new List<string>();
            if (data == null) return keys;
            string prefix = Prefix(modId);
            foreach (var key in data.Keys)
                if (key.StartsWith(prefix, StringComparison.Ordinal)) keys.Add(key.Substring(prefix.Length));
            return keys;
        }
    }
}
