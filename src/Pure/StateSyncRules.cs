/*
 * Holds the limits and checks for shared mod-state stores and the message shapes of their
 * protocol. A subscription lists store ids, a snapshot carries a store's entries at a revision,
 * and a delta carries entries between two revisions. The checks report problems as a reason
 * string, or as a StateResult plus reason, and catch encoder failures instead of letting them
 * escape. They measure keys, values and reasons in UTF-8 bytes with an encoder that rejects
 * unpaired surrogates. BoundReason trims any reason to fit the Failed and Warning records.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Runeskald.Pure
{
    // The mod-state protocol: a subscription answered by one snapshot or a
    // chain of deltas. Plain data here, without Unity, sockets or Steam.
    public static class StateLimits
    {
        /// <summary>
        /// Counted in UTF-16 characters, unlike the byte limits below.
        /// </summary>
        public const int MaxStoreIdChars = 128;
        public const int MaxKeyBytes = 256;
        public const int MaxValueBytes = 64 * 1024; // game state asks for kilobytes
        public const int MaxEntries = 16 * 1024;
        public const int MaxStoreBytes = 4 * 1024 * 1024;
        public const int MaxTotalBytes = 16 * 1024 * 1024; // the whole hosted table
        // A key costs its own bytes plus this flat amount, so many empty
        // entries cannot pretend to be free (two 32-bit lengths).
        public const int EntryOverheadBytes = 8;
        public const int MaxStores = 1024;
        // Reasons cross the wire inside Failed and Warning records (256
        // characters): short, and never a dump of what was refused.
        public const int MaxReasonChars = 256;
        public const int MaxReasonBytes = 512;

        /// <summary>
        /// Writes no byte-order mark and throws on invalid text, which TextBytes turns into -1.
        /// </summary>
        static readonly UTF8Encoding Strict = new UTF8Encoding(false, true);

        public static string StoreIdProblem(string id)
        {
            if (string.IsNullOrEmpty(id)) return "the store id is empty";
            if (id.Length > MaxStoreIdChars) return "the store id is longer than " + MaxStoreIdChars + " characters";
            // Only ASCII letters, digits, '.', '_' and '-' pass; any other character, including
            // non-ASCII letters, is refused.
            foreach (char c in id)
                if (!((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '.' || c == '_' || c == '-'))
                    return "the store id '" + id + "' has a character other than A-Z, a-z, 0-9, '.', '_' and '-'";
            return null;
        }

        public static string KeyProblem(string key)
        {
            if (string.IsNullOrEmpty(key)) return "the key is empty";
            // Checked before the byte count, so a key starting with U+0001 is refused as reserved
            // whatever its length.
            if (key[0] == '\x01') return "keys starting with U+0001 are reserved";
            int bytes = TextBytes(key);
            if (bytes < 0) return "the key is not valid Unicode text";
            // The limit is in bytes, not characters: 100 characters of three UTF-8 bytes each cost
            // 300 and are refused.
            if (bytes > MaxKeyBytes) return "the key is " + bytes + " UTF-8 bytes, over " + MaxKeyBytes;
            return null;
        }

        // -1 for text with an unpaired surrogate; null counts as empty
        internal static int TextBytes(string text)
        {
            if (text == null) return 0;
            // With this encoding, GetByteCount throws on an unpaired surrogate. That exception
            // derives from ArgumentException, so it is caught here.
            try { return Strict.GetByteCount(text); }
            catch (ArgumentException) { return -1; }
        }

        // The value side of one record. A null counts as empty (0 bytes).
        internal static StateResult ValueCheck(string value, out string reason)
        {
            reason = "";
            if (value == null) return StateResult.Applied; // empty
            // Every char encodes to at least one UTF-8 byte, so more than 65,536 chars is already
            // too large and the byte count is skipped. Such a value is TooLarge even if it also
            // holds an unpaired surrogate.
            if (value.Length > MaxValueBytes) { reason = "the value is over " + MaxValueBytes + " bytes"; return StateResult.TooLarge; }
            int bytes = TextBytes(value);
            if (bytes < 0) { reason = "the value is not valid Unicode text"; return StateResult.Refused; }
            if (bytes > MaxValueBytes) { reason = "the value is " + bytes + " UTF-8 bytes, over " + MaxValueBytes; return StateResult.TooLarge; }
            return StateResult.Applied;
        }

        // A short summary for Failed and Warning records: stop at 256
        // characters or 512 UTF-8 bytes, and never split a surrogate pair
        // (a broken one becomes the Unicode replacement character) - so a
        // reason can never cost an over-bound packet or a UTF-8 encode
        // failure on the way down.
        internal static string BoundReason(string reason)
        {
            if (string.IsNullOrEmpty(reason)) return "";
            var sb = new StringBuilder();
            int bytes = 0, chars = 0;
            // Each step takes a whole surrogate pair, one char, or U+FFFD for a lone surrogate.
            // The loop stops before any part that would break either limit.
            for (int i = 0; i < reason.Length && chars < MaxReasonChars; i++)
            {
                char c = reason[i];
                string part;
                if (char.IsHighSurrogate(c) && i + 1 < reason.Length && char.IsLowSurrogate(reason[i + 1]))
                {
                    part = reason.Substring(i, 2);
                    i++;
                }
                else if (char.IsSurrogate(c)) part = "\uFFFD";
                else part = c.ToString();
                int partBytes = Strict.GetByteCount(part); // the replacement character is valid; no exception
                // Example: text of three-byte characters stops after 170 of them, at 510 bytes,
                // because the 171st would make 513. A surrogate pair counts as two chars and four
                // bytes.
                if (bytes + partBytes > MaxReasonBytes || chars + part.Length > MaxReasonChars) break;
                sb.Append(part);
                bytes += partBytes;
                chars += part.Length;
            }
            return sb.ToString();
        }
    }

    internal sealed class StateEntry
    {
        public string Key;
        public string Value;

        public StateEntry(string key, string value) { Key = key; Value = value; }
    }

    internal abstract class StateMessage { public abstract StateMessageKind Kind { get; } }

    internal sealed class StateSubscribe : StateMessage
    {
        public override StateMessageKind Kind { get { return StateMessageKind.Subscribe; } }
        public int MaxCodec = 1;
        public List<string> StoreIds = new List<string>();
    }

    internal sealed class StateSnapshot : StateMessage
    {
        public string StoreId;
        public int Schema;
        public long Revision;
        public List<StateEntry> Entries = new List<StateEntry>();
        public override StateMessageKind Kind { get { return StateMessageKind.Snapshot; } }
    }

    internal sealed class StateDelta : StateMessage
    {
        public string StoreId;
        /// <summary>
        /// Revision numbers are 64-bit; a delta names the revision it starts from and the one it
        /// reaches.
        /// </summary>
        public long From;
        public long To;
        public List<StateEntry> Entries = new List<StateEntry>();
        public override StateMessageKind Kind { get { return StateMessageKind.Delta; } }
    }
}

namespace Runeskald.Pure
{
    /// <summary>How a state change was taken.</summary>
    internal enum StateResult { Applied, Refused, TooLarge }

    /// <summary>The kinds of state message.</summary>
    internal enum StateMessageKind { Subscribe, Snapshot, Delta }
}
