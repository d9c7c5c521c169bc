/*
 * Splits a console line into arguments with a single left-to-right pass. Whitespace separates
 * arguments, double quotes group them, and a backslash escapes only a quote or another backslash.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Runeskald.Pure
{
    /// <summary>
    /// Splitting a command line into its arguments, so that an argument with spaces in it stays
    /// one argument when it is quoted.
    /// </summary>
    public static class CommandLine
    {
        /// <summary>
        /// Arguments of a command line, quoted substrings kept together. A backslash before a
        /// quote keeps it, so a quote can be written inside one. Whatever is left at the end of
        /// the line is one argument, quoted or not.
        /// </summary>
        public static string[] Split(string text)
        {
            var result = new List<string>();
            if (string.IsNullOrEmpty(text)) return result.ToArray();
            var current = new StringBuilder();
            var inQuotes = false;
            var started = false;
            for (var i = 0; i < text.Length; i++)
            {
                var c = text[i];
                // Any other backslash is kept literally. Example: `say "hi there" \"x\"` gives
                // say, hi there and "x".
                if (c == '\\' && i + 1 < text.Length && (text[i + 1] == '"' || text[i + 1] == '\\')) {
                    current.Append(text[++i]);
                    started = true;
                    continue;
    }
                if (c == '"')
                {
                    // A quote toggles grouping without ending the argument, so a"b c"d is one
                    // argument, ab cd, and "" on its own is an empty argument.
                    inQuotes = !inQuotes;
                    // A quoted run is an argument even when it is all spaces.
                    started = true;
                    continue;
    }
                if (!inQuotes && char.IsWhiteSpace(c))
                {
                    if (started) { result.Add(current.ToString()); current.Length = 0; started = false;
    }
                    continue;
    }
                current.Append(c);
                started = true;
    }
            // An unclosed quote does not fail; the text after it becomes the last argument.
            if (started) result.Add(current.ToString());
            return result.ToArray();
    }
    }
}
