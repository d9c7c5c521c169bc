/*
 * Computes a string hash two characters at a time into two accumulators, using int arithmetic that
 * wraps around in C#'s default unchecked context. The loop stops at the end of the string or at
 * the first null character.
 */
using System;

namespace Runeskald.Pure
{
    /// <summary>
    /// A stable string hash: the same value for the same string on every machine and every run.
    /// Characters are taken in pairs, and a null character ends the string.
    /// </summary>
    public static class GameHash
    {
        public static int Of(string s)
        {
            if (s == null) throw new ArgumentNullException("s");
            int h1 = 5381;
            int h2 = h1;
            for (int i = 0; i < s.Length && s[i] != '\0'; i += 2)
            {
                // h1 takes characters at even indexes and h2 the odd ones; each step multiplies by
                // 33 and XORs in the character.
                h1 = ((h1 << 5) + h1) ^ s[i];
                if (i == s.Length - 1 || s[i + 1] == '\0') break;
                h2 = ((h2 << 5) + h2) ^ s[i + 1];
            }
            // The two halves are mixed into one int, and wraparound is expected here.
            return h1 + (h2 * 1566083941);
    }
    }
}
