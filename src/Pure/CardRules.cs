/*
 * Packs a server card into at most sixteen "rskald<n>" rule values and reads it back, judges
 * whether a received card fits this client, and keeps a line-per-server store of received cards.
 * Pack serializes the card with ServerCardCodec, deflates it, base64url-encodes it and spreads it
 * over values. If the values don't fit the pool, it drops parts of the card step by step.
 * TryUnpack reverses that chain and compares an FNV-1a check over the deflated bytes before
 * inflating. CardJudge compares an unpacked card's game terms, handshake protocol and mod list
 * with the local ones. CardMemory holds raw codec bytes per server, newest first, and writes and
 * reads them as tab-separated lines.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Runeskald.Pure
{
    // The server's game card, split over the rule values rskald0 to rskald15.
    // Each value holds at most 120 characters, and all the pairs together
    // hold at most 1,100 bytes. Nothing here touches Steam or any game class.
    internal static class CardRules
    {
        internal const string Prefix = "rskald";
        internal const int ValueChars = 120;
        internal const int TotalBytes = 1100; // the shared pool of the server's key/value data
        internal const int MaxValues = 16; // rskald0 to rskald15
        /// <summary>
        /// Upper bound on the uncompressed codec bytes (16,384). Split checks it before deflating,
        /// and TryUnpack checks it against the declared raw length.
        /// </summary>
        const int MaxInflated = 16 * 1024;

        // Drops parts of the card one step at a time until it fits. IsCut
        // tells the reader that something was left out.
        internal static List<string> Pack(ServerCard card)
        {
            // Steps 0 to 5 each remove more (see Reduced), and the first step whose result Split
            // accepts is returned. When even step 5 does not fit, the result is an empty list, so
            // no card values are published.
            for (int step = 0; step <= 5; step++)
            {
                var list = Split(ServerCardCodec.Write(Reduced(card, step)));
                if (list != null) return list;
                if (step == 5) return new List<string>();
            }
            return new List<string>();
        }

        /// <summary>
        /// Copies the card with parts removed by step: 1 empties Lines, 2 slims each mod, 3 clears
        /// About, 4 drops Mods and 5 drops Bosses. Each test compares against step, so a later step
        /// keeps every earlier removal.
        /// </summary>
        static ServerCard Reduced(ServerCard s, int step)
        {
            var r = new ServerCard
            {
                Message = s.Message, Color = s.Color, Emblem = s.Emblem, Day = s.Day,
                Runeskald = s.Runeskald, HandshakeProtocol = s.HandshakeProtocol, Game = s.Game,
                Lines = step < 1 ? s.Lines : new List<CardLine>(),
                About = step < 3 ? s.About : "",
                Mods = step < 4 ? s.Mods : null,
                Bosses = step < 5 ? s.Bosses : null
            };
            if (step >= 2 && r.Mods != null)
            {
                // From step 2 on, each mod keeps only what the matching needs
                var slim = new List<ModInfo>();
                foreach (var m in r.Mods)
                    slim.Add(new ModInfo(m.Guid, m.Name, m.Version, m.Requirement, m.Match, m.MinimumOtherVersion));
                r.Mods = slim;
            }
            // IsCut is set only when a step removed something non-empty, so a card with no lines
            // packed at step 1 is not marked cut. The slimming at step 2 does not set it by
            // itself, and an incoming IsCut stays set.
            r.IsCut = s.IsCut || (step >= 1 && s.Lines.Count > 0) || (step >= 3 && !string.IsNullOrEmpty(s.About))
                || (step >= 4 && s.Mods != null) || (step >= 5 && s.Bosses != null);
            return r;
        }

        // raw is the binary format; null if even all the values together can't hold it
        static List<string> Split(byte[] raw)
        {
            // Because this bound matches the one TryUnpack enforces on the declared raw length,
            // anything packed here passes that reader check.
            if (raw.Length > MaxInflated) return null;
            var dstream = Wire.Deflate(raw);
            // Base64url without padding: '+' and '/' become '-' and '_'. TryUnpack swaps them back
            // and pads to a multiple of four.
            string b64 = Convert.ToBase64String(dstream).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            string ver = "1";
            // The head of value 0 is "1.<count>.<check as 8 hex digits>.<raw length>." followed by
            // the first body slice. The body alphabet has no '.', so the reader can split the head
            // off at the first four dots.
            string rest = "." + Check(dstream).ToString("x8", CultureInfo.InvariantCulture) + "." + raw.Length.ToString(CultureInfo.InvariantCulture) + ".";
            // Example: raw length 500 gives a rest of 14 characters, so the first slice is 120 -
            // 14 - 4 = 102 characters. Value 0 then stays within 120 even with a two-digit count.
            int firstBody = ValueChars - rest.Length - 4; // "1." and up to two digits of the count
            // Ceiling division over what is left after the first slice. A 400-character body with
            // firstBody 102 leaves 298, which needs 3 more values, so count is 4.
            int count = b64.Length <= firstBody ? 1 : 1 + (b64.Length - firstBody + ValueChars - 1) / ValueChars;
            if (count > MaxValues) return null;
            var values = new List<string>();
            values.Add(ver + "." + count.ToString(CultureInfo.InvariantCulture) + rest + b64.Substring(0, Math.Min(firstBody, b64.Length)));
            for (int i = firstBody; i < b64.Length; i += ValueChars)
                values.Add(b64.Substring(i, Math.Min(ValueChars, b64.Length - i)));
            int total = 0;
            // All values are ASCII, so characters equal bytes. The pool binds before the 16-value
            // cap: eight full pairs with seven-character keys cost 8 × 129 = 1,032 bytes. That
            // leaves room for a ninth value of at most 59 characters.
            for (int i = 0; i < values.Count; i++) total += Key(i).Length + values[i].Length + 2; // each pair costs two bytes on top
            return total <= TotalBytes ? values : null;
        }

        internal static string Key(int index) { return Prefix + index.ToString(CultureInfo.InvariantCulture); }

        // The client's end of it: the head of the first value says how many
        // values follow. rules null or not yet loaded -> false
        internal static bool TryUnpack(System.Collections.Generic.IDictionary<string, string> rules, out ServerCard card)
        {
            card = null;
            string first;
            // A missing or empty rskald0 gives false with card left null.
            if (rules == null || !rules.TryGetValue(Key(0), out first) || string.IsNullOrEmpty(first)) return false;
            // The limit of 5 keeps everything after the fourth '.' in head[4], which is the first
            // body slice.
            var head = first.Split(new[] { '.' }, 5);
            if (head.Length != 5 || head[0] != "1"
                || !int.TryParse(head[1], NumberStyles.None, CultureInfo.InvariantCulture, out int count) || count < 1 || count > MaxValues
                || !uint.TryParse(head[2], NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out uint crc)
                || !int.TryParse(head[3], NumberStyles.None, CultureInfo.InvariantCulture, out int rawLength) || rawLength > MaxInflated)
                return false;
            var b64 = new StringBuilder(head[4]);
            for (int i = 1; i < count; i++)
            {
                string v;
                // Every continuation value must be present and at most 127 characters long. One
                // missing or longer value fails the whole card, so no partial card is produced.
                if (!rules.TryGetValue(Key(i), out v) || v == null || v.Length > ValueChars + 7) return false;
                b64.Append(v);
            }
            b64.Replace('-', '+').Replace('_', '/');
            while (b64.Length % 4 != 0) b64.Append('=');
            byte[] dstream;
            try { dstream = Convert.FromBase64String(b64.ToString()); }
            catch (FormatException) { return false; }
            byte[] raw;
            // The check is compared before inflating, so a body that doesn't match the head's
            // check is never inflated. TryInflate then receives the declared raw length as its
            // expected size.
            if (Check(dstream) != crc || !Wire.TryInflate(dstream, rawLength, out raw)) return false;
            return ServerCardCodec.TryRead(raw, out card);
        }

        // 32-bit FNV-1a over the dstream - a drop check, not a signature
        static uint Check(byte[] data)
        {
            // FNV-1a offset basis and prime; the multiply wraps modulo 2^32 in the default
            // unchecked context.
            uint hash = 2166136261u;
            foreach (byte b in data) hash = (hash ^ b) * 16777619u;
            return hash;
        }
    }

    // Does the card fit this client: the game facts against the local terms
    // (JoinOrder.GameProblem), the handshake protocol, and the mod list
    // against this client's installed ones (Compatibility.Evaluate). A card
    // without a mod list stays Unknown.
    internal static class CardJudge
    {
        /// <summary>
        /// The problem list starts empty in every case. A card with a game problem but no mod list
        /// ends as Problems, not Unknown. When the protocols differ, the mod list is not compared,
        /// so the handshake problem is the only mod-side one. Fits needs both no problems and a
        /// non-null mod list.
        /// </summary>
        internal static CardVerdict Judge(ServerCard card, JoinTerms localGame, SemVer localRuneskald, int localProtocol,
            System.Collections.Generic.IEnumerable<ModInfo> localMods, out System.Collections.Generic.List<CompatibilityProblem> problems)
        {
            problems = new System.Collections.Generic.List<CompatibilityProblem>();
            if (card == null) return CardVerdict.Unknown;
            var p = JoinOrder.GameProblem(card.Game, localGame);
            if (p != null) problems.Add(p);
            if (card.HandshakeProtocol != localProtocol)
                problems.Add(Compatibility.HandshakeMismatchProblem(card.Runeskald, localRuneskald));
            else if (card.Mods != null) problems.AddRange(Compatibility.Evaluate(card.Mods, localMods));
            if (problems.Count > 0) return CardVerdict.Problems;
            return card.Mods == null ? CardVerdict.Unknown : CardVerdict.Fits;
        }
    }

    // The client's small local registry of received cards, one row per server.
    // A row stays until it is removed; the 200 newest are kept. One line each:
    //   yyyy-MM-ddTHH:mm:ssZ <TAB> server <TAB> base64( deflated card ) <TAB> raw length
    internal sealed class CardMemory
    {
        internal const int Max = 200;

        internal sealed class Entry
        {
            internal string Server;
            internal DateTime SavedUtc;
            internal byte[] Data; // raw ServerCardCodec
        }

        /// <summary>
        /// Index 0 is the newest row. Put keeps that order and Write emits it, so Read rebuilds the
        /// same order.
        /// </summary>
        internal readonly List<Entry> Entries = new List<Entry>(); // newest first

        /// <summary>
        /// Replaces any row for the same server and moves it to the front, then cuts the oldest
        /// rows past 200. For example, with 200 rows and a new server, the old last row is dropped.
        /// </summary>
        internal void Put(string server, DateTime utc, byte[] data)
        {
            Entries.RemoveAll(e => e.Server == server);
            Entries.Insert(0, new Entry { Server = server, SavedUtc = utc, Data = data });
            if (Entries.Count > Max) Entries.RemoveRange(Max, Entries.Count - Max);
        }

        internal bool Remove(string server)
        {
            return Entries.RemoveAll(e => e.Server == server) > 0;
        }

        internal Entry Find(string server)
        {
            return Entries.Find(e => e.Server == server);
        }

        internal string Write()
        {
            var sb = new StringBuilder();
            // The date is written with a literal 'Z' and no time-zone conversion. The data goes
            // out deflated, together with its raw length so Read can bound the inflate.
            foreach (var e in Entries)
                sb.Append(e.SavedUtc.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture)).Append('\t')
                  .Append(e.Server).Append('\t').Append(Convert.ToBase64String(Wire.Deflate(e.Data))).Append('\t')
                  .Append(e.Data.Length.ToString(CultureInfo.InvariantCulture)).Append('\n');
            return sb.ToString();
        }

        internal static CardMemory Read(string text)
        {
            var m = new CardMemory();
            // Each bad line is skipped instead of failing the whole text. That covers a wrong
            // field count, empty server, repeated server, rows past 200, a bad date, a raw length
            // over 131,072, bad base64 and a failed inflate. The empty piece after the final '\n'
            // has one field and is skipped.
            foreach (string line in (text ?? "").Split('\n'))
            {
                var f = line.TrimEnd('\r').Split('\t');
                DateTime when; int rawLength;
                // Since Write emits newest first, a repeated server keeps its first row, which is
                // the newest.
                if (f.Length == 4 && f[1].Length > 0 && m.Entries.Count < Max && m.Find(f[1]) == null
                    && DateTime.TryParseExact(f[0], "yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out when)
                    && int.TryParse(f[3], NumberStyles.None, CultureInfo.InvariantCulture, out rawLength) && rawLength <= 128 * 1024)
                {
                    byte[] data;
                    try { if (!Wire.TryInflate(Convert.FromBase64String(f[2]), rawLength, out data)) continue; }
                    catch (FormatException) { continue; }
                    m.Entries.Add(new Entry { Server = f[1], SavedUtc = when, Data = data });
                }
            }
            return m;
        }
    }
}
