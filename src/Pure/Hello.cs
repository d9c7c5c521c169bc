/*
 * Encodes and decodes a Hello. The layout is the protocol number, the library version, a mod
 * count, then for each mod: guid, name, version, requirement byte, match byte, and an optional
 * minimum version. The version is three Int32s, and strings are 16-bit length UTF-8. WriteString
 * and ReadString are also used by ConfigCodec.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Runeskald.Pure
{
    /// <summary>
    /// One side's introduction: its handshake protocol, its library version, and the mods it has
    /// loaded.
    /// </summary>
    public sealed class Hello
    {
        public int HandshakeProtocol;
        public SemVer LibraryVersion;
        public List<ModInfo> Mods = new List<ModInfo>();
    }

    /// <summary>
    /// The bytes of an introduction.
    ///
    /// The defensive contract:
    ///
    ///  1. Everything read from the other program's bytes is range-checked before it is used. A
    ///     byte, an int, or a length that does not fit is an error, never carried to a caller.
    ///  2. Strings are UTF-8 with a 16-bit length. The .NET BinaryReader's own length encoding is
    ///     never trusted.
    ///  3. A decode is all or nothing. A truncated body, a count that would read past the end, and
    ///     bytes left over are each an error, not a good result with what was there.
    /// </summary>
    public static class HelloCodec
    {
        /// <summary>
        /// TryRead does not compare the received protocol with this; it only decodes it.
        /// </summary>
        public const int CurrentProtocol = 1;

        /// <summary>A body that claims more mods than this is refused before anything is allocated
        /// for it.</summary>
        public const int MaxMods = 1024;
        /// <summary>
        /// Byte limit for every string, which keeps the 16-bit prefix in range.
        /// </summary>
        public const int MaxStringBytes = 512;

        public static byte[] Write(Hello hello)
        {
            using (var ms = new MemoryStream())
            using (var w = new BinaryWriter(ms, Encoding.UTF8))
            {
                w.Write(hello.HandshakeProtocol);
                WriteVersion(w, hello.LibraryVersion);
                // Mods beyond MaxMods are not written, so the count never exceeds what TryRead
                // accepts.
                var count = Math.Min(hello.Mods.Count, MaxMods);
                w.Write(count);
                for (var i = 0; i < count; i++)
                {
                    var m = hello.Mods[i];
                    // A guid or name longer than MaxStringBytes throws ArgumentException from
                    // here.
                    WriteString(w, m.Guid);
                    WriteString(w, m.Name);
                    WriteVersion(w, m.Version);
                    w.Write((byte)m.Requirement);
                    w.Write((byte)m.Match);
                    // A flag byte says whether a minimum version follows, so the optional field
                    // costs one byte when absent.
                    w.Write(m.MinimumOtherVersion.HasValue);
                    if (m.MinimumOtherVersion.HasValue) WriteVersion(w, m.MinimumOtherVersion.Value);
    }
                w.Flush();
                return ms.ToArray();
    }
    }

        /// <summary>
        /// Decodes a body completely or not at all. <paramref name="error"/> says why a body was
        /// refused.
        /// </summary>
        public static bool TryRead(byte[] data, out Hello hello, out string error)
        {
            hello = null;
            error = null;
            try
            {
                using (var r = new BinaryReader(new MemoryStream(data), Encoding.UTF8))
                {
                    // Object initializer members are evaluated in order, so the protocol is read
                    // before the version.
                    var h = new Hello { HandshakeProtocol = r.ReadInt32(), LibraryVersion = ReadVersion(r) };

                    var count = r.ReadInt32();
                    // The count is checked before the loop runs, so a huge claimed count fails at
                    // once.
                    if (count < 0 || count > MaxMods) { error = "mod count " + count + " out of range"; return false; 
    }
                    for (var i = 0; i < count; i++)
                    {
                        var guid = ReadString(r);
                        var name = ReadString(r);
                        var version = ReadVersion(r);
                        var requirement = r.ReadByte();
                        var match = r.ReadByte();
                        // Bytes outside the accepted ranges are refused before they are cast to
                        // the enums, so no unnamed enum value reaches callers.
                        if (requirement > 4 || match > 3) { error = "unknown rule for " + guid; return false; 
    }
                        SemVer? minimum = null;
                        if (r.ReadBoolean()) minimum = ReadVersion(r);
                        // ReadString never returns null, so the empty check is the guard here. It
                        // comes before ModInfo is built.
                        if (string.IsNullOrEmpty(guid)) { error = "empty mod guid"; return false; 
    }
                        h.Mods.Add(new ModInfo(guid, name, version,
                            (ModRequirement)requirement, (VersionMatch)match, minimum));
    }
                    // A body with bytes left over is refused, not mostly read.
                    if (r.BaseStream.Position != r.BaseStream.Length) { error = "trailing bytes"; return false; }
                    // Set only after the trailing-bytes check, so a refused body never leaves a
                    // partial Hello.
                    hello = h;
                    return true;
    }
    }
            catch (EndOfStreamException) { error = "hello is truncated"; return false;
    }
            catch (IOException e) { error = e.Message; return false;
    }
            catch (ArgumentException e) { error = e.Message; return false;
    }
    }

        // ------------------------------------------------------------------ primitives

        private static void WriteVersion(BinaryWriter w, SemVer v)
        {
            w.Write(v.Major);
            w.Write(v.Minor);
            w.Write(v.Patch);
    }

        /// <summary>
        /// C# evaluates arguments left to right, so the three reads arrive in Major, Minor, Patch
        /// order.
        /// </summary>
        private static SemVer ReadVersion(BinaryReader r) { return new SemVer(r.ReadInt32(), r.ReadInt32(), r.ReadInt32());
    }

        public static void WriteString(BinaryWriter w, string s)
        {
            // Null is written as an empty string, so it reads back as "".
            var bytes = Encoding.UTF8.GetBytes(s ?? "");
            if (bytes.Length > MaxStringBytes) throw new ArgumentException("string longer than " + MaxStringBytes + " bytes");
            // The bound of 512 fits well within the 16-bit prefix.
            w.Write((ushort)bytes.Length);
            w.Write(bytes);
    }

        public static string ReadString(BinaryReader r)
        {
            // The prefix is checked before ReadBytes, so a large length is refused before any
            // buffer is allocated.
            var length = r.ReadUInt16();
            if (length > MaxStringBytes) throw new ArgumentException("string longer than " + MaxStringBytes + " bytes");
            var bytes = r.ReadBytes(length);
            // A short read becomes EndOfStreamException, which TryRead reports as truncation.
            if (bytes.Length != length) throw new EndOfStreamException();
            return Encoding.UTF8.GetString(bytes);
    }
    }
}
