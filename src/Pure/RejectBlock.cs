/*
 * Packs a refusal's problem list and an echoed join report into one size-bounded binary block, and
 * reads it back. Write encodes each problem separately with WriteProblem and keeps running byte
 * totals. It then fits the report whole, or with its names trimmed by HelloExtCodec.TryWrite, or
 * without names at the cost of problems from the back; if the report cannot fit at all, problems
 * alone are trimmed. TryRead parses the same layout strictly and delegates the embedded report to
 * HelloExtCodec.TryRead. BudgetFor gives the maxBytes a sender can pass to Write.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Runeskald.Pure
{
    /// <summary>Who was refused and why, sent alongside the refusal's reason string.</summary>
    public sealed class RejectBlock
    {
        /// <summary>
        /// Kept in the order written; Write skips null entries and cuts from the back.
        /// </summary>
        public List<CompatibilityProblem> Problems = new List<CompatibilityProblem>();
        /// <summary>
        /// Set by the caller when its list is already incomplete; Write also sets the wire flag
        /// whenever it drops problems itself.
        /// </summary>
        public bool ProblemsTruncated;
        /// <summary>What the client offered, echoed, so the round trip says which build heard it.</summary>
        public HelloExt Ext;
    }

    public static class RejectCodec
    {
        /// <summary>More problems than this are cut when written and refused when read.</summary>
        public const int MaxProblems = 128;
        /// <summary>
        /// TryRead accepts only this version byte.
        /// </summary>
        private const byte Version = (byte)1;
        /// <summary>magic 2 + version 1 + flags 1 + count 2 + report length 4.</summary>
        private const int FixedBytes = 10;
        /// <summary>What the sender keeps under the channel's limit for the pack's own framing.</summary>
        internal const int Margin = 16;

        /// <summary>How much of the channel is left for the block once the reason string and the record around it are framed.</summary>
        internal static int BudgetFor(string text, int channelMax)
        {
            // Example: a channel of 1200 bytes and a 40-byte reason leave 1200 - 40 - 5 - 4 - 16 =
            // 1135 bytes for the block; a null reason counts as zero bytes.
            return channelMax - Encoding.UTF8.GetByteCount(text ?? "") - 5/*record header*/ - 4 /*its length*/ - Margin;
        }

        /// <summary>Null when the block cannot be built, which is never a reason to fail the refusal it rides.</summary>
        public static byte[] Write(RejectBlock block, int maxBytes)
        {
            try
            {
                // Below the fixed header nothing fits at all, so the block is skipped rather than
                // written short.
                if (block == null || maxBytes < FixedBytes) return null;
                List<byte[]> problems = new List<byte[]>();
                // Starts from the caller's flag and only ever turns it on.
                bool truncated = block.ProblemsTruncated;
                if (block.Problems != null) foreach (CompatibilityProblem p in block.Problems)
                {
                    if (p == null) continue;
                    if (problems.Count >= MaxProblems) { truncated = true; break; }
                    // Each problem is encoded once, so the sizes below are measured from the real
                    // bytes.
                    problems.Add(WriteProblem(p));
                }
                long[] sizes = new long[problems.Count + 1];
                // sizes[i] is the byte total of the first i problems; for problems of 30, 50 and
                // 20 bytes it is [0, 30, 80, 100].
                for (int i = 0; i < problems.Count; i++) sizes[i + 1] = sizes[i] + problems[i].Length;

                // The report goes in whole if it fits, else with its content names cut to what is left, else without them and with problems dropped from the back.
                byte[] ext = null;
                int keep = problems.Count;
                if (block.Ext != null)
                {
                    byte[] full, cut; string why;
                    // The space the report has next to every problem; it may be zero or negative.
                    long room = maxBytes - FixedBytes - sizes[keep];
                    // The report is first written with no size limit and taken only if it fits
                    // next to every problem.
                    if (HelloExtCodec.TryWrite(block.Ext, int.MaxValue, out full, out why) && full.Length <= room)
                    {
                        ext = full;
                    }
                    else if (room > 0 && HelloExtCodec.TryWrite(block.Ext, (int)room, out cut, out why))
                    {
                        // One cap for both lists: the names take what the fixed records left over, and say so.
                        ext = cut;
                    }
                    else
                    {
                        // What there is not room for, in the order it was lost: content names first (kept as "more than said" rather than truncated to something parseable), then problems from the back.
                        HelloExt shorter = new HelloExt
                        {
                            Kind = block.Ext.Kind,
                            Content = block.Ext.Content,
                            PackageIds = block.Ext.PackageIds,
                            Policy = block.Ext.Policy,
                            ContentNames = block.Ext.ContentNames != null ? new List<ContentEntry>() : null,
                            ContentNamesTruncated = block.Ext.ContentNames != null
                        };
                        // The copy has an empty names list flagged truncated, so the echoed report
                        // still states that names were dropped.
                        byte[] bare;
                        if (HelloExtCodec.TryWrite(shorter, int.MaxValue, out bare, out why))
                        {
                            // Example: maxBytes 200, sizes [0, 30, 80, 100] and a 120-byte bare
                            // report give 230 and then 210, both too big, then 160 with one
                            // problem, which fits, so keep becomes 1.
                            int n = keep;
                            while (n > 0 && FixedBytes + sizes[n] + bare.Length > maxBytes) n--;
                            // If even zero problems leave no room for the bare report, the report
                            // is left out and the problem-only trimming below runs.
                            if (FixedBytes + sizes[n] + bare.Length <= maxBytes) { ext = bare; keep = n; }
                        }
                    }
                }
                // Without a report only the problems are trimmed; for example, with maxBytes 100
                // and sizes [0, 30, 80, 100], two problems (90 bytes) are kept.
                if (ext == null)
                {
                    while (keep > 0 && FixedBytes + sizes[keep] > maxBytes) keep--;
                }
                // Whatever way problems were dropped, the flag on the wire reports it.
                if (keep < problems.Count) truncated = true;
                return HelloExtCodec.Build(delegate(BinaryWriter w)
                {
                    // Two magic bytes, version, flags byte, problem count, the problems, then the
                    // report as a 32-bit length and its bytes.
                    w.Write((byte)82); w.Write((byte)74);
                    w.Write(Version);
                    w.Write(truncated ? (byte)1 : (byte)0);
                    w.Write((ushort)keep);
                    for (int i = 0; i < keep; i++) w.Write(problems[i]);
                    // A zero length stands for no report, which TryRead treats the same way.
                    if (ext == null) w.Write(0);
                    else { w.Write(ext.Length); w.Write(ext); }
                });
            }
            catch (Exception) { return null; }
        }

        private static byte[] WriteProblem(CompatibilityProblem p)
        {
            return HelloExtCodec.Build(delegate(BinaryWriter w)
            {
                HelloCodec.WriteString(w, Utf8.Cut(p.Guid, 512));
                HelloCodec.WriteString(w, Utf8.Cut(p.ModName, 512));
                // An action outside the known range goes out as Incompatible, so the reader's
                // range check always passes.
                w.Write((byte)((int)p.Action >= 0 && (int)p.Action <= (int)ProblemAction.Conflict ? (int)p.Action : (int)ProblemAction.Incompatible));
                // Bit 1 marks a needed version and bit 2 an installed one; each present version
                // follows in that order.
                w.Write((byte)((p.Needed.HasValue ? 1 : 0) | (p.Installed.HasValue ? 2 : 0)));
                if (p.Needed.HasValue) WriteVersion(w, p.Needed.Value);
                if (p.Installed.HasValue) WriteVersion(w, p.Installed.Value);
                // An id that would not pass the reader's check goes out empty.
                HelloCodec.WriteString(w, PackageIds.IsValid(p.PackageId) ? p.PackageId : "");
                HelloCodec.WriteString(w, Utf8.Cut(p.Message, 512));
            });
        }

        public static bool TryRead(byte[] data, out RejectBlock block, out string error)
        {
            block = null;
            error = null;
            if (data == null || data.Length == 0) { error = "empty block"; return false; }
            try
            {
                using (BinaryReader r = new BinaryReader(new MemoryStream(data, false), Encoding.UTF8))
                {
                    if (r.ReadByte() != 82 || r.ReadByte() != 74) { error = "bad magic"; return false; }
                    byte v = r.ReadByte();
                    if (v != Version) { error = "unknown block version " + v; return false; }
                    // Only bit 0 is read; other flag bits are ignored.
                    byte flags = r.ReadByte();
                    int count = r.ReadUInt16();
                    if (count > MaxProblems) { error = count + " problems, over " + MaxProblems; return false; }
                    RejectBlock k = new RejectBlock { ProblemsTruncated = (flags & 1) != 0 };
                    for (int i = 0; i < count; i++)
                    {
                        string guid = HelloCodec.ReadString(r);
                        string name = HelloCodec.ReadString(r);
                        byte action = r.ReadByte();
                        if (action > (byte)ProblemAction.Conflict) { error = "unknown action " + action; return false; }
                        byte vf = r.ReadByte();
                        // Only the two version bits may be set; any other value fails the block.
                        if (vf > 3) { error = "bad version flags"; return false; }
                        SemVer? needed = null, installed = null;
                        if ((vf & 1) != 0) needed = ReadVersion(r);
                        if ((vf & 2) != 0) installed = ReadVersion(r);
                        // An empty id means none; anything else must be a valid id.
                        string id = HelloCodec.ReadString(r);
                        if (id.Length > 0 && !PackageIds.IsValid(id)) { error = "invalid package id"; return false; }
                        string message = HelloCodec.ReadString(r);
                        // An empty id becomes null, undoing the writer's mapping of a missing or
                        // invalid id to "".
                        k.Problems.Add(new CompatibilityProblem(guid, message, (ProblemAction)action, name, needed, installed) { PackageId = id.Length > 0 ? id : null });
                    }
                    int extLength = r.ReadInt32();
                    long left = r.BaseStream.Length - r.BaseStream.Position;
                    // Checked against the bytes left before the nested report is read.
                    if (extLength < 0 || extLength > left) { error = "report length " + extLength + " past the end"; return false; }
                    if (extLength > 0)
                    {
                        HelloExt e;
                        // The nested error is prefixed so the caller can tell a bad report from a
                        // bad block.
                        if (!HelloExtCodec.TryRead(r.ReadBytes(extLength), out e, out error)) { error = "report: " + error; return false; }
                        k.Ext = e;
                    }
                    if (r.BaseStream.Position != r.BaseStream.Length) { error = "trailing bytes"; return false; }
                    block = k;
                    return true;
                }
            }
            catch (EndOfStreamException) { error = "block is truncated"; return false; }
            catch (IOException e) { error = e.Message; return false; }
            catch (ArgumentException e) { error = e.Message; return false; }
        }

        private static void WriteVersion(BinaryWriter w, SemVer v)
        {
            // Three 32-bit fields in Major, Minor, Patch order, which ReadVersion reads back in
            // the same order.
            w.Write(v.Major); w.Write(v.Minor); w.Write(v.Patch);
        }

        private static SemVer ReadVersion(BinaryReader r)
        {
            return new SemVer(r.ReadInt32(), r.ReadInt32(), r.ReadInt32());
        }
    }
}
