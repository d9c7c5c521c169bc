/*
 * Shortens a string to at most a given number of UTF-8 bytes without splitting a character.
 */
using System.Text;

namespace Runeskald.Pure
{
    /// <summary>One copy of the cut the report's wire grammar uses: every field's length prefix counts bytes, so only a whole-character cut keeps a record that still round-trips.</summary>
    internal static class Utf8
    {
        internal static string Cut(string s, int maxBytes)
        {
            // Null and empty input both give "", never null.
            if (string.IsNullOrEmpty(s)) return "";
            if (maxBytes <= 0) return "";
            if (Encoding.UTF8.GetByteCount(s) <= maxBytes) return s;
            // A surrogate pair is kept or cut as one character.
            int bytes = 0, length = 0;
            while (length < s.Length)
            {
                int units = char.IsHighSurrogate(s[length]) && length + 1 < s.Length && char.IsLowSurrogate(s[length + 1]) ? 2 : 1;
                // Example: "aé" with maxBytes 2: 'a' takes 1 byte, and 'é' would bring the total
                // to 3, so "a" is returned.
                int n = Encoding.UTF8.GetByteCount(s.ToCharArray(length, units));
                if (bytes + n > maxBytes) break;
                bytes += n;
                length += units;
            }
            return s.Substring(0, length);
        }
    }
}
