/*
 * Converts a string dictionary to a line-based text format and back. Write sorts keys ordinally
 * and escapes backslash, CR, LF and, in keys only, '='. TryRead splits on the first unescaped '='
 * and unescapes both sides. It refuses the whole text on any bad line or bound.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Runeskald.Pure
{
    /// <summary>
    /// The text of a small key-value file: a header line, then string keys and string values, one
    /// pair per line, sorted by key.
    ///
    ///  1. Three bounds are checked — entries, key length, value length.
    ///  2. Reading refuses the whole body rather than stopping at a bad line.
    ///  3. Writing refuses (<see cref="ArgumentException"/>) what the reader would refuse, so a value
    ///     cannot be stored that will not be given back.
    /// </summary>
    public static class KvCodec
    {
        /// <summary>
        /// The first line must equal this exactly; TryRead refuses anything else.
        /// </summary>
        public const string Header = "runeskald-kv 1";

        /// <summary>Bounds on the number of entries, a key's length and a value's length.</summary>
        public const int MaxEntries = 100000;
        public const int MaxKeyChars = 512;
        /// <summary>
        /// MaxKeyChars and MaxValueChars count UTF-16 characters after unescaping, not bytes.
        /// </summary>
        public const int MaxValueChars = 1048576;

        /// <summary>Writes every entry, sorted by key, as text.</summary>
        public static string Write(IDictionary<string, string> data)
        {
            if (data == null) throw new ArgumentNullException("data");
            if (data.Count > MaxEntries) throw new ArgumentException("more than " + MaxEntries + " entries");
            var keys = new List<string>(data.Keys);
            // An ordinal sort makes the output the same for the same data on every machine.
            keys.Sort(StringComparer.Ordinal);
            var sb = new StringBuilder();
            sb.Append(Header).Append('\n');
            foreach (var key in keys)
            {
                // Keys are checked as they are written, so an empty or overlong key throws partway
                // through. The partly built text is discarded.
                if (string.IsNullOrEmpty(key) || key.Length > MaxKeyChars) throw new ArgumentException("key is empty or longer than " + MaxKeyChars);
                // A null value is stored as empty, so it reads back as "".
                var value = data[key] ?? "";
                if (value.Length > MaxValueChars) throw new ArgumentException("value of '" + key + "' is longer than " + MaxValueChars);
                // '=' is escaped only in keys, because the first unescaped '=' ends the key and
                // everything after it is the value. Example: key a=b and a value with a newline
                // between x and y give the line a\=b=x\ny.
                Escape(sb, key, true);
                sb.Append('=');
                Escape(sb, value, false);
                sb.Append('\n');
    }
            return sb.ToString();
    }

        /// <summary>Reads a whole body, refusing all of it. <paramref name="error"/> says why.</summary>
        public static bool TryRead(string text, out Dictionary<string, string> data, out string error)
        {
            data = null; error = null;
            if (text == null) { error = "no text"; return false;
    }
            // CRLF is folded to LF, so files edited on Windows still read.
            var lines = text.Replace("\r\n", "\n").Split('\n');
            if (lines.Length == 0 || lines[0] != Header) { error = "missing header '" + Header + "'"; return false; 
    }
            var result = new Dictionary<string, string>(StringComparer.Ordinal);
            for (var i = 1; i < lines.Length; i++)
            {
                var line = lines[i];
                // Blank lines are skipped anywhere, not only at the end.
                if (line.Length == 0) continue; // the trailing newline and nothing else
                var separator = FindSeparator(line);
                // A missing '=' returns -1 and a leading '=' returns 0; both mean there is no key.
                if (separator <= 0) { error = "line " + (i + 1) + " has no key"; return false; 
    }
                string key, value;
                if (!TryUnescape(line.Substring(0, separator), out key) || !TryUnescape(line.Substring(separator + 1), out value))
                    { error = "line " + (i + 1) + " has a bad escape"; return false; 
    }
                // Lengths are checked on the unescaped text, matching the checks in Write.
                if (key.Length > MaxKeyChars || value.Length > MaxValueChars)
                    { error = "line " + (i + 1) + " is too long"; return false; 
    }
                // Checked before inserting, so once the limit is reached even a repeat of an
                // existing key is refused.
                if (result.Count >= MaxEntries) { error = "more than " + MaxEntries + " entries"; return false; 
    }
                // Last wins. A file can carry two lines for one key and a reader has to do something.
                result[key] = value;
    }
            data = result;
            return true;
    }

        private static void Escape(StringBuilder sb, string s, bool isKey)
        {
            foreach (var c in s) {
                switch (c) {
                    case '\\': sb.Append(@"\\"); break;
                    case '\n': sb.Append(@"\n"); break;
                    case '\r': sb.Append(@"\r"); break;
                    case '=': if (isKey) sb.Append(@"\="); else sb.Append('='); break;
                    default: sb.Append(c); break;
    }
    }
    }

        /// <summary>The first <c>=</c> that is not part of an escape.</summary>
        private static int FindSeparator(string line)
        {
            // A backslash skips the next character, so \= is never taken as the separator. A
            // trailing backslash simply ends the loop, and TryUnescape later reports it.
            for (var i = 0; i < line.Length; i++) {
                if (line[i] == '\\') { i++;
    continue; 
    }
                if (line[i] == '=') return i;
    }
            return -1;
    }

        private static bool TryUnescape(string s, out string result)
        {
            var sb = new StringBuilder(s.Length);
            for (var i = 0; i < s.Length; i++) {
                var c = s[i];
                if (c != '\\') { sb.Append(c);
    continue; 
    }
                // A backslash at the very end has nothing to escape and is refused.
                if (++i >= s.Length) { result = null; return false; 
    }
                switch (s[i]) {
                    case '\\': sb.Append('\\'); break;
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case '=': sb.Append('='); break;
                    // Only the four escapes Escape produces are accepted; anything else refuses
                    // the line.
                    default: result = null; return false;
    }
    }
            result = sb.ToString();
            return true;
    }
    }
}
