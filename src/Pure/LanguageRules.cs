/*
 * Picks the known name a misspelled one most likely means, by edit distance, and checks that a
 * language name holds only characters allowed in a file name. Nearest calls Distance once for each
 * known name; IsValidName stands on its own.
 */
using System;
using System.Collections.Generic;

namespace Runeskald.Pure
{
    /// <summary>Which name a typo of one is meant to be, and whether a thing can be a language.</summary>
    /// <remarks>
    /// Pure code only.
    ///
    /// Pure: no Unity reference, no file, no dependency. Only deterministic logic so
    /// it can be tested without the game.
    /// </remarks>
    internal static class LanguageRules
    {
        /// <summary>The known name a misspelled one is, within a few changes; null when none is that close.</summary>
        internal static string Nearest(string name, IEnumerable<string> known)
        {
            string best = null;
            // Only a distance below 3 qualifies, and each better match lowers the bar; on a tie
            // the earlier name in known wins. Both names are compared in lower case.
            var bestDistance = 3;
            foreach (var k in known)
            {
                var d = Distance((name ?? "").ToLowerInvariant(), k.ToLowerInvariant());
                // The distance must also be under half the known name's length, rounded down.
                // "englsh" is 1 away from "english", and 1 is under 3, so it matches; a two-letter
                // name must match exactly apart from case.
                if (d < bestDistance && d < k.Length / 2)
                {
                    best = k;
                    bestDistance = d;
                }
            }
            return best;
        }

        private static int Distance(string a, string b)
        {
            // Levenshtein distance kept in two rows: row holds the finished row of the table, prev
            // the one being filled. Each cell takes the least of an insert, a delete or a
            // substitution.
            var row = new int[b.Length + 1];
            for (var j = 0; j <= b.Length; j++) row[j] = j;
            for (var i = 1; i <= a.Length; i++)
            {
                var prev = new int[b.Length + 1];
                prev[0] = i;
                for (var j = 1; j <= b.Length; j++)
                    prev[j] = Math.Min(Math.Min(prev[j - 1], row[j]) + 1,
                        row[j - 1] + (a[i - 1] == b[j - 1] ? 0 : 1));
                row = prev;
            }
            return row[b.Length];
        }

        /// <summary>A name is a language only when it is letters, digits and underscores, because it is written into a file name.</summary>
        internal static bool IsValidName(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            // char.IsLetterOrDigit accepts any Unicode letter or digit, not only ASCII ones.
            foreach (var c in name)
                if (!char.IsLetterOrDigit(c) && c != '_') return false;
            return true;
        }
    }
}

namespace Runeskald.Pure
{
    /// <summary>The language an embedded translation resource is named for.</summary>
    internal static class TranslationNames
    {
        /// <summary>
        /// "MyMod.Translations.German.json" gives "German"; null when nothing stands between
        /// ".Translations." and the extension.
        /// </summary>
        internal static string LanguageFromResource(string resource)
        {
            const string marker = ".Translations.";
            int at = resource.IndexOf(marker, System.StringComparison.OrdinalIgnoreCase);
            if (at < 0) return null;
            string rest = resource.Substring(at + marker.Length);
            int dot = rest.LastIndexOf('.');
            string language = dot >= 0 ? rest.Substring(0, dot) : rest;
            return language.Length > 0 ? language : null;
        }
    }
}
