/*
 * Serialises a join report into a layout of tagged records and parses it back with strict checks.
 * TryWrite builds each record's payload on its own through Build and measures the fixed records
 * first. It then fills whatever the byte limit leaves with content-name entries, and finally
 * frames everything behind two magic bytes, the version, the kind and the record count. TryRead
 * checks that header and bounds each record's length against the bytes left. It hands each known
 * tag to ReadRecord at most once and skips unknown ones. Write is TryWrite with no size limit,
 * throwing instead of returning an error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Runeskald.Pure
{
    public static class HelloExtCodec
    {
        /// <summary>The most content owners or package ids a hello may carry; a longer list is refused when written and when read.</summary>
        public const int MaxOwners = 1024;
        /// <summary>
        /// Cap on content-name entries: the writer stops at this many and flags the list as
        /// truncated, and the reader refuses a larger count.
        /// </summary>
        public const int MaxContentNames = 8192;

        /// <summary>
        /// Upper bound on the record count the reader accepts, counting unknown tags it skips as
        /// well as the five it parses.
        /// </summary>
        private const int MaxRecords = 16;
        /// <summary>
        /// TryRead accepts only this version byte and reports any other one in its error.
        /// </summary>
        private const byte Version = (byte)1;
        /// <summary>
        /// Record tags; TryRead parses each of these at most once and refuses a report that repeats
        /// one.
        /// </summary>
        private const ushort TagHashes = 1;
        private const ushort TagPackageIds = 2;
        private const ushort TagNames = 3;
        private const ushort TagPolicy = 4;
        private const ushort TagTerms = 5;
        /// <summary>
        /// The game version in the terms record is cut to this many UTF-8 bytes when written, and a
        /// longer one is refused when read.
        /// </summary>
        private const int MaxGameVersionBytes = 64;
        /// <summary>magic 2 + version 1 + kind 1 + count 2.</summary>
        private const int RecordHeader = 6;
        /// <summary>
        /// Framing of the names record ahead of its entries: tag 2 + length 4 + truncated flag 1 +
        /// entry count 4.
        /// </summary>
        private const int NamesHeader = 11;

        public static byte[] Write(HelloExt ext)
        {
            byte[] data; string error;
            // With int.MaxValue as the limit no names are cut for size, so only a hard refusal
            // such as too many owners can fail here, and it surfaces as an ArgumentException
            // carrying the error text.
            if (!TryWrite(ext, int.MaxValue, out data, out error)) throw new ArgumentException(error);
            return data;
        }

        /// <summary>The names are what this drops, not the hashes next to them. The caller's single packet limit decides how much it can; what is dropped is said so rather than the report going missing, which is what one oversized record would do.</summary>
        internal static bool TryWrite(HelloExt ext, int maxBytes, out byte[] data, out string error)
        {
            data = null;
            error = null;
            try
            {
                if (ext == null) { error = "no report"; return false; }
                List<KeyValuePair<ushort, byte[]>> records = new List<KeyValuePair<ushort, byte[]>>();

                if (ext.Content != null && ext.Content.Owners != null)
                {
                    // Checked before the count is cast to ushort below, so the count on the wire
                    // cannot wrap.
                    if (ext.Content.Owners.Count > MaxOwners)
                    {
                        error = ext.Content.Owners.Count + " content owners, over " + MaxOwners;
                        return false;
                    }
                    List<string> owners = new List<string>(ext.Content.Owners.Keys);
                    // Ordinal sorting makes the bytes depend only on which owners are present, not
                    // on the dictionary's enumeration order.
                    owners.Sort(StringComparer.Ordinal);
                    records.Add(new KeyValuePair<ushort, byte[]>(TagHashes, Build(delegate(BinaryWriter w)
                    {
                        w.Write((ushort)owners.Count);
                        foreach (string guid in owners)
                        {
                            // Each owner is written as its guid string, then the count and hash,
                            // which the reader takes back as a 32-bit and a 64-bit value.
                            OwnerHash o = ext.Content.Owners[guid];
                            HelloCodec.WriteString(w, guid);
                            w.Write(o.Count);
                            w.Write(o.Hash);
                        }
                    })));
                }
                if (ext.PackageIds != null)
                {
                    List<KeyValuePair<string, string>> ids = new List<KeyValuePair<string, string>>();
                    foreach (KeyValuePair<string, string> e in ext.PackageIds)
                    {
                        // A bad id is dropped on the way out, since the reader refuses the whole record over one.
                        if (!string.IsNullOrEmpty(e.Key) && Encoding.UTF8.GetByteCount(e.Key) <= 512 && PackageIds.IsValid(e.Value)) ids.Add(e);
                    }
                    // The limit is applied after filtering, so ids that were dropped do not count
                    // toward it.
                    if (ids.Count > MaxOwners) { error = ids.Count + " package ids, over " + MaxOwners; return false; }
                    // Sorted by key with ordinal comparison, for the same reason as the owners
                    // above.
                    ids.Sort(delegate(KeyValuePair<string, string> a, KeyValuePair<string, string> b) { return string.CompareOrdinal(a.Key, b.Key); });
                    records.Add(new KeyValuePair<ushort, byte[]>(TagPackageIds, Build(delegate(BinaryWriter w)
                    {
                        w.Write((ushort)ids.Count);
                        foreach (KeyValuePair<string, string> e in ids) { HelloCodec.WriteString(w, e.Key); HelloCodec.WriteString(w, e.Value); }
                    })));
                }
                if (ext.Policy.HasValue)
                {
                    // The policy travels as one byte; the reader refuses any value above Refuse.
                    byte p = (byte)ext.Policy.Value;
                    records.Add(new KeyValuePair<ushort, byte[]>(TagPolicy, new byte[] { p }));
                }
                if (ext.Terms != null)
                {
                    records.Add(new KeyValuePair<ushort, byte[]>(TagTerms, Build(delegate(BinaryWriter w)
                    {
                        // Cut on whole characters to the same 64-byte limit the reader enforces,
                        // so an overlong version is shortened instead of failing the report.
                        HelloCodec.WriteString(w, Utf8.Cut(ext.Terms.GameVersion, MaxGameVersionBytes));
                        w.Write(ext.Terms.NetworkVersion);
                    })));
                }
                // The report header is 6 bytes (magic 2, version 1, kind 1, count 2) and each
                // record adds 6 (tag 2, length 4). For example, a 100-byte owners payload plus a
                // one-byte policy gives 6 + 106 + 7 = 119.
                int size = 6;
                foreach (KeyValuePair<ushort, byte[]> r in records) size += 6 + r.Value.Length;
                // The fixed records are never shortened, so if they alone exceed the limit the
                // whole write fails.
                if (size > maxBytes)
                {
                    error = "content report is " + size + " bytes without content names, over " + maxBytes;
                    return false;
                }
                // When not even an empty names record fits, the names are left out altogether, so
                // the reader sees neither names nor a truncated flag.
                if (ext.ContentNames != null && size + NamesHeader <= maxBytes)
                {
                    // Example: maxBytes 300 and size 150 leave 139 bytes for entries. Entries of
                    // 60 and 70 bytes fit and leave 9, and a following entry of 20 stops the loop
                    // and sets the flag.
                    long budget = maxBytes - size - NamesHeader;
                    // Starts from the caller's flag, so a list that was already cut before this
                    // call stays marked as cut.
                    bool truncated = ext.ContentNamesTruncated;
                    List<byte[]> kept = new List<byte[]>();
                    foreach (ContentEntry n in ext.ContentNames)
                    {
                        if (kept.Count >= MaxContentNames) { truncated = true; break; }
                        // An entry the reader would refuse (null text, unknown kind, owner or name
                        // over 512 bytes) is skipped rather than failing the report, and the loss
                        // is flagged.
                        if (n.Owner == null || n.Name == null || (byte)n.Kind > (byte)ContentKind.Other || Encoding.UTF8.GetByteCount(n.Owner) > 512 || Encoding.UTF8.GetByteCount(n.Name) > 512) { truncated = true; continue; }
                        byte[] one = Build(delegate(BinaryWriter w)
                        {
                            HelloCodec.WriteString(w, n.Owner);
                            w.Write((byte)n.Kind);
                            HelloCodec.WriteString(w, n.Name);
                        });
                        // Stops at the first entry that does not fit rather than trying smaller
                        // ones after it, so the kept names are always a prefix of the valid
                        // entries in their original order.
                        if (one.Length > budget) { truncated = true; break; }
                        budget -= one.Length;
                        kept.Add(one);
                    }
                    records.Add(new KeyValuePair<ushort, byte[]>(TagNames, Build(delegate(BinaryWriter w)
                    {
                        w.Write(truncated ? (byte)1 : (byte)0);
                        w.Write(kept.Count);
                        // Each entry was built with the same writer layout, so writing the byte
                        // arrays back to back gives exactly what the reader parses entry by entry.
                        foreach (byte[] e in kept) w.Write(e);
                    })));
                }
                data = Build(delegate(BinaryWriter w)
                {
                    // Two magic bytes, then version, kind and record count; each record follows as
                    // tag, 32-bit length and payload.
                    w.Write((byte)82); w.Write((byte)88);
                    w.Write(Version);
                    w.Write((byte)ext.Kind);
                    w.Write((ushort)records.Count);
                    foreach (KeyValuePair<ushort, byte[]> r in records)
                    {
                        w.Write(r.Key);
                        w.Write(r.Value.Length);
                        w.Write(r.Value);
                    }
                });
                // A final check on the assembled bytes against the same limit; on failure data is
                // reset to null, as on every other failure path.
                if (data.Length > maxBytes) { data = null; error = "content report over " + maxBytes + " bytes"; return false; }
                return true;
            }
            catch (Exception e) { data = null; error = "content report not written: " + e.Message; return false; }
        }

        public static bool TryRead(byte[] data, out HelloExt ext, out string error)
        {
            ext = null;
            error = null;
            // Null and zero-length input are refused before a reader is opened.
            if (data == null || data.Length == 0) { error = "empty report"; return false; }
            try
            {
                // The stream wraps the caller's array read-only; any read past its end throws
                // EndOfStreamException, which is reported below as truncation.
                using (BinaryReader r = new BinaryReader(new MemoryStream(data, false), Encoding.UTF8))
                {
                    if (r.ReadByte() != 82 || r.ReadByte() != 88) { error = "bad magic"; return false; }
                    byte v = r.ReadByte();
                    if (v != Version) { error = "unknown report version " + v; return false; }
                    byte k = r.ReadByte();
                    // Kind bytes above Resign are refused before the report object is created.
                    if (k > (byte)HelloExtKind.Resign) { error = "unknown report kind " + k; return false; }
                    HelloExt e = new HelloExt { Kind = (HelloExtKind)k };
                    int records = r.ReadUInt16();
                    // The count is checked before any record is read, so a huge claimed count is
                    // refused up front.
                    if (records > MaxRecords) { error = records + " records, over " + MaxRecords; return false; }
                    HashSet<ushort> seen = new HashSet<ushort>();
                    for (int i = 0; i < records; i++)
                    {
                        ushort tag = r.ReadUInt16();
                        int len = r.ReadInt32();
                        // The length is checked against the bytes actually left, so a negative or
                        // overlong length is refused instead of ReadBytes quietly returning a
                        // short payload.
                        long left = r.BaseStream.Length - r.BaseStream.Position;
                        if (len < 0 || len > left) { error = "record " + tag + " length " + len + " past the end"; return false; }
                        byte[] payload = r.ReadBytes(len);
                        if (tag == TagHashes || tag == TagPackageIds || tag == TagNames || tag == TagPolicy || tag == TagTerms)
                        {
                            if (!seen.Add(tag)) { error = "duplicate record " + tag; return false; }
                            // ReadRecord has already set the error text when it returns false.
                            if (!ReadRecord(tag, payload, e, out error)) return false;
                        }
                        // What the build does not know is skipped; the length is the only reason it can be.
                    }
                    // The header and records must account for every byte; anything after the last
                    // record fails the report.
                    if (r.BaseStream.Position != r.BaseStream.Length) { error = "trailing bytes"; return false; }
                    ext = e;
                    return true;
                }
            }
            catch (EndOfStreamException) { error = "report is truncated"; return false; }
            catch (IOException e) { error = e.Message; return false; }
            catch (ArgumentException e) { error = e.Message; return false; }
        }

        /// <summary>
        /// Parses one known record into e through its own stream over the payload, so a record's
        /// fields cannot read into the next record. Each case must consume its payload exactly,
        /// which the trailing-bytes check at the end enforces.
        /// </summary>
        private static bool ReadRecord(ushort tag, byte[] payload, HelloExt e, out string error)
        {
            error = null;
            using (BinaryReader r = new BinaryReader(new MemoryStream(payload, false), Encoding.UTF8))
            {
                switch (tag)
                {
                    case TagHashes:
                    {
                        int count = r.ReadUInt16();
                        // The same limit the writer applies, checked before the loop.
                        if (count > MaxOwners) { error = count + " content owners, over " + MaxOwners; return false; }
                        ContentHashes c = new ContentHashes();
                        for (int i = 0; i < count; i++)
                        {
                            string guid = HelloCodec.ReadString(r);
                            int n = r.ReadInt32();
                            ulong h = r.ReadUInt64();
                            // Checked after all three fields are read; an empty guid or a negative
                            // count fails the whole report.
                            if (string.IsNullOrEmpty(guid) || n < 0) { error = "bad content owner"; return false; }
                            // A repeated owner is refused rather than overwritten.
                            if (c.Owners.ContainsKey(guid)) { error = "duplicate content owner"; return false; }
                            c.Owners[guid] = new OwnerHash { Count = n, Hash = h };
                        }
                        e.Content = c;
                        break;
                    }
                    case TagPackageIds:
                    {
                        int count = r.ReadUInt16();
                        if (count > MaxOwners) { error = count + " package ids, over " + MaxOwners; return false; }
                        Dictionary<string, string> ids = new Dictionary<string, string>(StringComparer.Ordinal);
                        for (int i = 0; i < count; i++)
                        {
                            string guid = HelloCodec.ReadString(r);
                            string id = HelloCodec.ReadString(r);
                            // Unlike the writer, which drops bad ids, the reader refuses the whole
                            // report over one; a repeated guid keeps its last id.
                            if (string.IsNullOrEmpty(guid) || !PackageIds.IsValid(id)) { error = "invalid package id"; return false; }
                            ids[guid] = id;
                        }
                        e.PackageIds = ids;
                        break;
                    }
                    case TagNames:
                    {
                        byte flags = r.ReadByte();
                        // Only 0 and 1 are valid; the writer never sets any other value.
                        if (flags > 1) { error = "bad truncated flag"; return false; }
                        int count = r.ReadInt32();
                        if (count < 0 || count > MaxContentNames) { error = count + " content names, over " + MaxContentNames; return false; }
                        // Initial capacity is capped at MaxOwners, so a large claimed count grows
                        // the list only as entries actually parse.
                        List<ContentEntry> list = new List<ContentEntry>(Math.Min(count, MaxOwners));
                        for (int i = 0; i < count; i++)
                        {
                            string owner = HelloCodec.ReadString(r);
                            byte kind = r.ReadByte();
                            if (kind > (byte)ContentKind.Other) { error = "unknown content kind " + kind; return false; }
                            string name = HelloCodec.ReadString(r);
                            list.Add(new ContentEntry(owner, (ContentKind)kind, name));
                        }
                        e.ContentNames = list;
                        e.ContentNamesTruncated = flags == 1;
                        break;
                    }
                    case TagPolicy:
                    {
                        byte p = r.ReadByte();
                        if (p > (byte)ContentMismatchPolicy.Refuse) { error = "unknown content policy " + p; return false; }
                        e.Policy = (ContentMismatchPolicy)p;
                        break;
                    }
                    case TagTerms:
                    {
                        string game = HelloCodec.ReadString(r);
                        // Mirrors the writer's 64-byte cut; a longer version can only come from a
                        // different writer and is refused.
                        if (Encoding.UTF8.GetByteCount(game) > MaxGameVersionBytes) { error = "game version over " + MaxGameVersionBytes + " bytes"; return false; }
                        e.Terms = new JoinTerms { GameVersion = game, NetworkVersion = r.ReadUInt32() };
                        break;
                    }
                }
                // A record whose fields stop short of its length is refused, even when every field
                // parsed.
                if (r.BaseStream.Position != r.BaseStream.Length) { error = "record " + tag + " has trailing bytes"; return false; }
            }
            return true;
        }

        /// <summary>One record's bytes, so the length the reader checks is the length on the wire.</summary>
        internal static byte[] Build(Action<BinaryWriter> write)
        {
            using (MemoryStream ms = new MemoryStream())
            using (BinaryWriter w = new BinaryWriter(ms, Encoding.UTF8))
            {
                // Flushing before ToArray makes sure bytes still buffered in the writer end up in
                // the returned array.
                write(w);
                w.Flush();
                return ms.ToArray();
            }
        }
    }
}
