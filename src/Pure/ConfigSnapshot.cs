/*
 * Packs each mod's synced settings into bytes and reads them back. WriteSnapshots and WriteEdit
 * share WriteValue, and the readers share ReadValue. Guids, sections and keys go through
 * HelloCodec's 16-bit length strings, and setting values use an Int32 length. Every read checks
 * its counts and lengths before using them and rejects trailing bytes. A failure reports false and
 * an error, and the output stays null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Runeskald.Pure
{
    /// <summary>
    /// One synced value: which one it is and the string that says what it is set to.
    /// <see cref="Value"/> is the value as text, so the server never has to know whether the
    /// setting is an int, a string, an enum, or some other type.
    /// </summary>
    public sealed class ConfigValue
    {
        public string Section;
        public string Key;
        /// <summary>
        /// Kept as text so both sides only have to agree on the string, not the setting's type.
        /// </summary>
        public string Value;

        public ConfigValue(string section, string key, string value)
        {
            Section = section; Key = key; Value = value;
    }
    }

    /// <summary>
    /// One mod's worth of synced configuration: its id, whether the server locks it, and its
    /// values. <see cref="Values"/> may be empty.
    /// </summary>
    public sealed class ConfigSnapshot
    {
        public string ModGuid;
        public bool Locked;
        /// <summary>
        /// Starts as an empty list, so a snapshot built with an initializer that leaves it out can
        /// still be written.
        /// </summary>
        public List<ConfigValue> Values = new List<ConfigValue>();
    }

    /// <summary>
    /// The bytes that carry configuration between the two programs. The contract:
    ///
    ///  1. Everything read from the other program's bytes is range-checked before it is used. A
    ///     count, a length, or a string length that does not fit its field is an error, not a
    ///     request for memory.
    ///  2. Strings are UTF-8 with a 16-bit length. Nothing is terminated, padded, or aligned.
    ///  3. A snapshot or an edit that does not decode exactly — a truncated read, a count that is
    ///     out of range, trailing bytes — is refused as a whole. There is no partial apply.
    /// </summary>
    public static class ConfigCodec
    {
        /// <summary>Bounds checked before anything is allocated.</summary>
        public const int MaxValues = 4096;
        /// <summary>
        /// Limits one value's UTF-8 byte count, checked on both writing and reading.
        /// </summary>
        public const int MaxValueBytes = 65536;

        // ------------------------------------------------------------------ snapshots

        /// <summary>All snapshots as one message.</summary>
        public static byte[] WriteSnapshots(IList<ConfigSnapshot> snapshots)
        {
            using (var ms = new MemoryStream())
            using (var w = new BinaryWriter(ms, Encoding.UTF8))
            {
                // The reader accepts at most 1024 snapshots in one message.
                w.Write(snapshots.Count);
                // Per mod: the guid as a 16-bit length string, then the Locked flag as one byte.
                foreach (var s in snapshots) { HelloCodec.WriteString(w, s.ModGuid);
    w.Write(s.Locked);

                    // Checked before the count is written, so an oversized mod throws instead of
                    // producing bytes the reader would reject.
                    if (s.Values.Count > MaxValues) throw new ArgumentException(s.ModGuid + " has more than " + MaxValues + " synced values");

                    w.Write(s.Values.Count);
                    foreach (var v in s.Values) WriteValue(w, v);
    }
                // Flushed before ToArray, so every written byte is in the stream.
                w.Flush();
                return ms.ToArray();
    }
    }

        public static bool TryReadSnapshots(byte[] data, out List<ConfigSnapshot> snapshots, out string error)
        {
            snapshots = null; error = null;
            try
            {
                using (var r = new BinaryReader(new MemoryStream(data), Encoding.UTF8))
                {
                    // The count is range-checked before it sizes the list, so a hostile count
                    // cannot make the reader allocate a large list.
                    var n = r.ReadInt32();
                    if (n < 0 || n > 1024) { error = "mod count out of range"; return false; 
    }
                    var result = new List<ConfigSnapshot>(n);
                    for (var i = 0; i < n; i++)
                    {
                        var s = new ConfigSnapshot { ModGuid = HelloCodec.ReadString(r), Locked = r.ReadBoolean() };
                        var count = r.ReadInt32();
                        // Same bound as the writer's MaxValues check, so anything the writer
                        // produced passes here.
                        if (count < 0 || count > MaxValues) { error = "value count out of range"; return false; 
    }
                        for (var j = 0; j < count; j++) s.Values.Add(ReadValue(r));
                        result.Add(s);
    }
                    // Extra bytes after the last snapshot make the whole message fail instead of
                    // being ignored.
                    if (r.BaseStream.Position != r.BaseStream.Length) { error = "trailing bytes"; return false; 
    }
                    // Assigned only here, so on any failure the caller gets null, never a partial
                    // list.
                    snapshots = result;
                    return true;
    }
    }
            catch (EndOfStreamException) { error = "snapshot is truncated"; return false; }
            catch (ArgumentException e) { error = e.Message; return false; }
            catch (IOException e) { error = e.Message; return false; 
    }
    }

        // ------------------------------------------------------------------ an edit

        public static byte[] WriteEdit(string modGuid, ConfigValue value)
        {
            // An edit is one guid followed by one value, in the same layout as inside a snapshot.
            using (var ms = new MemoryStream())
            using (var w = new BinaryWriter(ms, Encoding.UTF8))
            {
                HelloCodec.WriteString(w, modGuid);
                WriteValue(w, value);
                w.Flush();
                return ms.ToArray();
    }
    }

        public static bool TryReadEdit(byte[] data, out string modGuid, out ConfigValue value, out string error)
        {
            modGuid = null; value = null; error = null;
            try
            {
                using (var r = new BinaryReader(new MemoryStream(data), Encoding.UTF8))
                {
                    modGuid = HelloCodec.ReadString(r);
                    value = ReadValue(r);
                    if (r.BaseStream.Position != r.BaseStream.Length) { modGuid = null; value = null; error = "trailing bytes"; return false; }
                    return true;
    }
    }
            catch (EndOfStreamException) { modGuid = null; value = null; error = "edit is truncated"; return false; }
            catch (ArgumentException e) { modGuid = null; value = null; error = e.Message; return false; }
    }

        /// <summary>
        /// Section and key use the 16-bit string form. The value uses an Int32 byte count, because
        /// it may run to MaxValueBytes, which is more than a 16-bit length can hold. A null value
        /// is written as empty, so it reads back as an empty string.
        /// </summary>
        private static void WriteValue(BinaryWriter w, ConfigValue v)
        {
            HelloCodec.WriteString(w, v.Section);
            HelloCodec.WriteString(w, v.Key);
            var bytes = Encoding.UTF8.GetBytes(v.Value ?? "");
            if (bytes.Length > MaxValueBytes) throw new ArgumentException(v.Section + "/" + v.Key + " value is longer than " + MaxValueBytes + " bytes");
            w.Write(bytes.Length);
            w.Write(bytes);
    }

        private static ConfigValue ReadValue(BinaryReader r)
        {
            var section = HelloCodec.ReadString(r);
            var key = HelloCodec.ReadString(r);
            var length = r.ReadInt32();
            // The length is checked before ReadBytes, so a negative or huge prefix is refused
            // before anything is allocated.
            if (length < 0 || length > MaxValueBytes) throw new ArgumentException("value length out of range");
            var bytes = r.ReadBytes(length);
            // ReadBytes returns fewer bytes at the end of the stream instead of throwing. Turning
            // that into EndOfStreamException lets the callers report it as truncation.
            if (bytes.Length != length) throw new EndOfStreamException();
            return new ConfigValue(section, key, Encoding.UTF8.GetString(bytes));
    }
    }
}
