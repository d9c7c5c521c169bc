/*
 * Carries logical messages between peers as mod-message fragments. The sender calls Wire.Encode,
 * which may deflate the payload and cuts it into frames, each with a 27-byte header. The receiver
 * feeds each frame to its Reassembler, which checks the header against WireLimits, gathers
 * fragments by message id, and returns the finished, inflated WireMessage in an AcceptResult. The
 * Admit hook can turn a message away before its bytes are buffered. PeerGate decides whether a
 * finished message is let through. Both sides need the same FragmentPayloadBytes, because the
 * receiver recomputes fragment counts and sizes from it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace Runeskald.Pure
{
    /// <summary>
    /// Size limits for the wire protocol, and a safety check of their combination.
    /// </summary>
    public sealed class WireLimits
    {
        /// <summary>Largest logical message accepted, 16 MiB.</summary>
        public int MaxMessageBytes = 16 * 1024 * 1024;

        /// <summary>Payload bytes carried by one fragment, 48 KiB.</summary>
        public int FragmentPayloadBytes = 48 * 1024;

        /// <summary>Largest length of unfinished message bytes kept for one peer, 32 MiB.</summary>
        public int MaxPendingBytesPerPeer = 32 * 1024 * 1024;

        /// <summary>Longest count of unfinished messages kept for one peer.</summary>
        public int MaxPendingMessagesPerPeer = 32;

        /// <summary>Seconds to keep an unfinished message before its fragments are forgotten.</summary>
        public double ReassemblyTimeoutSeconds = 30.0;

        /// <summary>Compress a payload at least this many bytes long, when that gives back less than what went in.</summary>
        public int CompressThresholdBytes = 2 * 1024;

        /// <summary>Check that every limit, and how they fit together, is logical.</summary>
        public void Validate()
        {
            if (MaxMessageBytes < 1024)
                throw new ArgumentException("MaxMessageBytes must be at least 1024");
            if (FragmentPayloadBytes < 1024 || FragmentPayloadBytes > 400 * 1024)
                throw new ArgumentException("FragmentPayloadBytes must be 1 KiB to 400 KiB");
            // Pending room must hold at least one message of the largest size, or Accept would
            // turn such a message away at its first fragment.
            if (MaxPendingBytesPerPeer < MaxMessageBytes)
                throw new ArgumentException("MaxPendingBytesPerPeer must be at least MaxMessageBytes");
            // Fragment index and count travel as ushort, so the count must fit in 65535.
            if (MaxFragmentCount > ushort.MaxValue)
                throw new ArgumentException("Too many fragments for MaxMessageBytes/FragmentPayloadBytes");
        }

        /// <summary>The longest count of fragments one message can be built of.</summary>
        public int MaxFragmentCount
        {
            get
            {
                // The ceiling of MaxMessageBytes over FragmentPayloadBytes, plus one: with the
                // defaults, 16 MiB over 48 KiB is 341.33, which rounds up to 342, so 343.
                return ((MaxMessageBytes + FragmentPayloadBytes - 1) / FragmentPayloadBytes) + 1;
            }
        }
    }

    /// <summary>The envelope of one logical message, without how it was cut into packets.</summary>
    public sealed class WireMessage
    {
        /// <summary>Hash of the channel name, see <see cref="Wire.ChannelHash"/>.</summary>
        public int ChannelHash;

        /// <summary>The id of the message itself.</summary>
        public uint MessageId;

        /// <summary>Id of the request the message answers, 0 when it answers nothing.</summary>
        public uint CorrelationId;

        /// <summary>Switches, see <see cref="FrameFlags"/>.</summary>
        public FrameFlags Flags;

        /// <summary>The bytes carried, already uncompressed.</summary>
        public byte[] Payload;
    }

    /// <summary>
    /// The binary envelope around every logical message, and how one message is cut
    /// into the fragments that travel as mod messages.
    /// </summary>
    public static class Wire
    {
        /// <summary>The first byte of every fragment, 'R'.</summary>
        public const byte Magic = (byte)'R';

        /// <summary>The envelope version that is understood.</summary>
        public const byte Protocol = 1;

        /// <summary>Bytes before the payload of every fragment.</summary>
        public const int HeaderBytes = 27;

        /// <summary>Hash of a channel name (FNV-1a over its UTF-8 bytes).</summary>
        public static int ChannelHash(string name)
        {
            if (string.IsNullOrEmpty(name))
                throw new ArgumentException("Channel name is empty");
            // FNV-1a with the 32-bit offset basis and prime. The unchecked cast keeps all 32 bits,
            // so the result can be negative.
            var hash = 2166136261U;
            foreach (var b in Encoding.UTF8.GetBytes(name))
            {
                hash ^= b;
                hash *= 16777619U;
            }
            return unchecked((int)hash);
        }

        /// <summary>
        /// Cuts one logical message into the fragments to be sent, compressing the
        /// payload first when it is big enough and compressing gives fewer bytes.
        /// The flag <see cref="FrameFlags.Compressed"/> says so on every fragment.
        /// </summary>
        public static List<byte[]> Encode(
            int channelHash,
            uint messageId,
            uint correlationId,
            FrameFlags flags,
            byte[] payload,
            WireLimits limits)
        {
            // A null payload is sent as an empty message; the size limit is checked on the
            // uncompressed length.
            payload = payload ?? new byte[0];
            if (limits == null) throw new ArgumentNullException("limits");
            if (payload.Length > limits.MaxMessageBytes)
                throw new ArgumentException("Message of " + payload.Length
                    + " bytes is over the " + limits.MaxMessageBytes + " byte limit");

            // Any Compressed flag from the caller is cleared, so the flag on the wire says only
            // whether this call compressed.
            flags &= ~FrameFlags.Compressed;
            var body = payload;
            // Payloads under CompressThresholdBytes (2 KiB by default) are sent as they are, and
            // deflate output is used only when it is strictly shorter.
            if (payload.Length >= limits.CompressThresholdBytes)
            {
                var packed = Deflate(payload);
                if (packed.Length < payload.Length)
                {
                    body = packed;
                    flags |= FrameFlags.Compressed;
                }
            }

            var fragmentBytes = limits.FragmentPayloadBytes;
            // Ceiling division, with at least one fragment, so an empty body still sends one
            // 27-byte frame. A body of 100000 bytes at 49152 per fragment makes 3 fragments of
            // 49152, 49152 and 1696 bytes.
            var fragmentCount = Math.Max(1, (body.Length + fragmentBytes - 1) / fragmentBytes);
            var fragments = new List<byte[]>(fragmentCount);
            for (var index = 0; index < fragmentCount; index++)
            {
                var offset = index * fragmentBytes;
                var count = Math.Min(fragmentBytes, body.Length - offset);
                if (count < 0) count = 0;
                // Every fragment carries the whole header, so the receiver can set up the message
                // from whichever fragment arrives first.
                var frame = new byte[HeaderBytes + count];
                using (var stream = new MemoryStream(frame))
                using (var writer = new BinaryWriter(stream))
                {
                    // Layout, little-endian as BinaryWriter writes it: magic, protocol and flags
                    // take 1 byte each; channel, message id, correlation id, sent length and
                    // original length take 4 each; index and count take 2 each. That makes 27
                    // bytes before this fragment's slice of the body.
                    writer.Write(Magic);
                    writer.Write(Protocol);
                    writer.Write((byte)flags);
                    writer.Write(channelHash);
                    writer.Write(messageId);
                    writer.Write(correlationId);
                    // Length of the body as it is sent.
                    writer.Write(body.Length);
                    // Length of the payload before compressing it.
                    writer.Write(payload.Length);
                    // Order of this fragment and count of all of them.
                    writer.Write((ushort)index);
                    writer.Write((ushort)fragmentCount);
                    writer.Write(body, offset, count);
                }
                fragments.Add(frame);
            }
            return fragments;
        }

        /// <summary>Deflate of the data.</summary>
        public static byte[] Deflate(byte[] data)
        {
            using (var output = new MemoryStream())
            {
                // leaveOpen keeps output usable after the DeflateStream is disposed, which writes
                // its last block; ToArray is called only after that.
                using (var deflate = new DeflateStream(output, CompressionMode.Compress, true))
                    deflate.Write(data, 0, data.Length);
                return output.ToArray();
            }
        }

        /// <summary>
        /// Inflate of data, checked to come out as exactly the announced length, with
        /// nothing left over after it.
        /// </summary>
        public static bool TryInflate(byte[] data, int expectedLength, out byte[] result)
        {
            result = null;
            // The announced length sizes the output array, so a negative one is refused before
            // anything is allocated.
            if (expectedLength < 0) return false;
            var output = new byte[expectedLength];
            try
            {
                using (var input = new MemoryStream(data))
                using (var deflate = new DeflateStream(input, CompressionMode.Decompress))
                {
                    var filled = 0;
                    // Read can return fewer bytes than asked for, so it loops until the length is
                    // filled or the stream ends.
                    while (filled < expectedLength)
                    {
                        var read = deflate.Read(output, filled, expectedLength - filled);
                        if (read <= 0) break;
                        filled += read;
                    }
                    if (filled != expectedLength) return false;
                    // Data that ends short, or still has a byte after the announced length, fails;
                    // a length of 0 succeeds only for deflate data that unpacks to nothing.
                    if (deflate.ReadByte() != -1) return false;
                }
            }
            catch (InvalidDataException)
            {
                // Corrupt deflate data gives false instead of an exception; other exception types
                // are not caught here.
                return false;
            }
            result = output;
            return true;
        }
    }

    /// <summary>What happened to a packet given to the <see cref="Reassembler"/>.</summary>
    public struct AcceptResult
    {
        /// <summary>Whether something came of it.</summary>
        public AcceptStatus Status;

        /// <summary>The message the packet finished, when something did.</summary>
        public WireMessage Message;

        /// <summary>Why the packet was rejected.</summary>
        public string Reason;

        /// <summary>The packet was part of a message that is not finished yet.</summary>
        public static AcceptResult Incomplete()
        {
            return new AcceptResult { Status = AcceptStatus.Incomplete };
        }

        /// <summary>The packet was broken, and nothing from it is kept.</summary>
        public static AcceptResult Reject(string reason)
        {
            // Neither helper sets Message; only a Complete result built in Reassembler.Finish has
            // one.
            return new AcceptResult { Status = AcceptStatus.Rejected, Reason = reason };
        }
    }

    /// <summary>
    /// Puts the fragments of messages from one peer back together, keeping each
    /// unfinished message until the rest come in or it is given up on.
    /// </summary>
    public sealed class Reassembler
    {
        /// <summary>How many times its own size deflate data can unpack to at most.</summary>
        public const int MaxInflateRatio = 1032;

        /// <summary>Bytes allowed on top of that ratio.</summary>
        public const int InflateSlackBytes = 64;

        /// <summary>
        /// State of one unfinished message, made from its first fragment; every later fragment must
        /// repeat the same header values.
        /// </summary>
        private sealed class Pending
        {
            public FrameFlags Flags;
            public int ChannelHash;
            public uint CorrelationId;

            /// <summary>Length the message has on the wire, the sum of its fragments.</summary>
            public int SentLength;

            /// <summary>Length the message has once decompressed.</summary>
            public int OriginalLength;

            /// <summary>The message, filled in as its fragments arrive.</summary>
            public byte[] Buffer;

            /// <summary>Which fragments have arrived.</summary>
            public bool[] Have;

            public int Received;
            /// <summary>
            /// Time of the latest fragment. now must be given in seconds, because Expire compares
            /// it with ReassemblyTimeoutSeconds.
            /// </summary>
            public double LastSeen;
        }

        private readonly WireLimits _limits;
        /// <summary>
        /// Keyed by message id alone, so one Reassembler serves one peer. _pendingBytes is the sum
        /// of SentLength over these entries and is kept in step by Drop.
        /// </summary>
        private readonly Dictionary<uint, Pending> _pending = new Dictionary<uint, Pending>();
        private long _pendingBytes;

        /// <summary>Put this in to look at a message before its bytes are kept, and to say what is kept of it.</summary>
        public MessageAdmission Admit;

        public Reassembler(WireLimits limits)
        {
            _limits = limits ?? throw new ArgumentNullException("limits");
        }

        /// <summary>How many messages are unfinished.</summary>
        public int PendingMessages { get { return _pending.Count; } }

        /// <summary>Bytes the unfinished messages are kept in.</summary>
        public long PendingBytes { get { return _pendingBytes; } }

        /// <summary>
        /// Takes one fragment, and either finishes its message or keeps it until the
        /// rest come in. A broken fragment, or one that goes over the limits, is
        /// rejected, and messages with nothing coming in for too long are forgotten first.
        /// </summary>
        public AcceptResult Accept(byte[] frame, double now)
        {
            // Messages that have timed out are dropped first, so the room they free counts toward
            // the limits checked below.
            Expire(now);
            if (frame == null || frame.Length < Wire.HeaderBytes)
                return AcceptResult.Reject("frame shorter than its header");

            byte magic;
            byte protocol;
            FrameFlags flags;
            int channelHash;
            uint messageId;
            uint correlationId;
            int sentLength;
            int originalLength;
            ushort index;
            ushort count;
            // Reads the 27 header bytes in the order Encode writes them.
            using (var stream = new MemoryStream(frame, 0, Wire.HeaderBytes))
            using (var reader = new BinaryReader(stream))
            {
                magic = reader.ReadByte();
                protocol = reader.ReadByte();
                flags = (FrameFlags)reader.ReadByte();
                channelHash = reader.ReadInt32();
                messageId = reader.ReadUInt32();
                correlationId = reader.ReadUInt32();
                sentLength = reader.ReadInt32();
                originalLength = reader.ReadInt32();
                index = reader.ReadUInt16();
                count = reader.ReadUInt16();
            }

            if (magic != Wire.Magic) return AcceptResult.Reject("bad magic byte");
            if (protocol != Wire.Protocol) return AcceptResult.Reject("wire protocol " + protocol + " is not " + Wire.Protocol);
            // Both lengths are bounded before either is used to size anything.
            if (originalLength < 0 || originalLength > _limits.MaxMessageBytes)
                return AcceptResult.Reject("announced size " + originalLength + " is over the limit");
            if (sentLength < 0 || sentLength > _limits.MaxMessageBytes)
                return AcceptResult.Reject("announced sent size " + sentLength + " is over the limit");

            // Uncompressed, both lengths are of the same message, so they must agree.
            // Compressed, deflate data cannot unpack to more than about 1032 times its
            // own size, so a length it could never unpack to is rejected before any
            // fragment is waited for.
            var compressed = (flags & FrameFlags.Compressed) != 0;
            if (!compressed && sentLength != originalLength)
                return AcceptResult.Reject("uncompressed frame with differing sizes");
            // A sent length of 1000 allows at most 1000 * 1032 + 64 = 1032064 bytes once inflated;
            // the long cast keeps the product from overflowing.
            if (compressed && originalLength > (long)sentLength * MaxInflateRatio + InflateSlackBytes)
                return AcceptResult.Reject("compressed size cannot inflate to the announced size");

            var fragmentBytes = _limits.FragmentPayloadBytes;
            // The count must be exactly what Encode makes for this sent length, so a frame cannot
            // claim extra fragments.
            var expectedCount = Math.Max(1, (sentLength + fragmentBytes - 1) / fragmentBytes);
            if (count != expectedCount || count > _limits.MaxFragmentCount)
                return AcceptResult.Reject("fragment count " + count + " does not fit size " + sentLength);
            if (index >= count) return AcceptResult.Reject("fragment index out of range");

            // A fragment's offset and length follow from its index alone: with 49152 per fragment
            // and 100000 sent, index 2 starts at 98304 and must carry 1696 bytes.
            var expectedPayload = index * fragmentBytes;
            var expectedLength = Math.Min(fragmentBytes, sentLength - expectedPayload);
            if (expectedLength < 0) expectedLength = 0;
            if (frame.Length - Wire.HeaderBytes != expectedLength)
                return AcceptResult.Reject("fragment length does not match its position");

            // Whether the message is one fragment or part of one, it is either let in
            // or turned away as a whole here, before its bytes are kept.
            if (count == 1)
            {
                // A single-fragment message is finished at once and never counts toward the
                // pending limits, though the hook still sees it.
                var single = AdmitMessage(channelHash, flags, sentLength, originalLength);
                if (single != null) return AcceptResult.Reject(single);
                var whole = new byte[sentLength];
                Buffer.BlockCopy(frame, Wire.HeaderBytes, whole, 0, sentLength);
                return Finish(channelHash, messageId, correlationId, flags, whole, originalLength);
            }

            Pending pending;
            if (!_pending.TryGetValue(messageId, out pending))
            {
                // The limits are checked only when a new message starts; later fragments of an
                // admitted message are not checked against them again.
                if (_pending.Count >= _limits.MaxPendingMessagesPerPeer)
                    return AcceptResult.Reject("too many unfinished messages");
                if (_pendingBytes + sentLength > _limits.MaxPendingBytesPerPeer)
                    return AcceptResult.Reject("too many unfinished bytes");
                var admitted = AdmitMessage(channelHash, flags, sentLength, originalLength);
                if (admitted != null) return AcceptResult.Reject(admitted);
                // The whole sent length is allocated here, before the other fragments arrive,
                // which is why it counts against MaxPendingBytesPerPeer from the first fragment.
                pending = new Pending
                {
                    Flags = flags,
                    ChannelHash = channelHash,
                    CorrelationId = correlationId,
                    SentLength = sentLength,
                    OriginalLength = originalLength,
                    Buffer = new byte[sentLength],
                    Have = new bool[count]
                };
                _pending[messageId] = pending;
                _pendingBytes += sentLength;
            }
            else if (pending.Flags != flags
                     || pending.ChannelHash != channelHash
                     || pending.CorrelationId != correlationId
                     || pending.SentLength != sentLength
                     || pending.OriginalLength != originalLength
                     || pending.Have.Length != count)
            {
                // A header that differs drops the whole message, because the bytes gathered so far
                // may belong to different messages.
                Drop(messageId, pending);
                return AcceptResult.Reject("fragment header differs from earlier fragments");
            }

            // A second copy of a fragment also drops everything gathered for that message.
            if (pending.Have[index])
            {
                Drop(messageId, pending);
                return AcceptResult.Reject("duplicate fragment");
            }

            Buffer.BlockCopy(frame, Wire.HeaderBytes, pending.Buffer, expectedPayload, expectedLength);
            pending.Have[index] = true;
            pending.Received++;
            // LastSeen moves forward with each fragment, so a message that keeps arriving slowly
            // is not expired.
            pending.LastSeen = now;

            if (pending.Received < count)
                return AcceptResult.Incomplete();

            // The entry is dropped before inflating, so a failed inflate in Finish leaves nothing
            // behind.
            Drop(messageId, pending);
            return Finish(channelHash, messageId, correlationId, flags, pending.Buffer, originalLength);
        }

        /// <summary>What the admission check said about the message, or null to take it.</summary>
        private string AdmitMessage(int channel, FrameFlags flags, int sent, int original)
        {
            // Read once into a local, so the hook checked is the one called; an exception from it
            // becomes a rejection reason instead of leaving Accept.
            var hook = Admit;
            if (hook == null) return null;
            try
            {
                return hook(channel, flags, sent, original);
            }
            catch (Exception ex)
            {
                return "admission check failed: " + ex.Message;
            }
        }

        private AcceptResult Finish(
            int channel,
            uint id,
            uint correlationId,
            FrameFlags flags,
            byte[] body,
            int originalLength)
        {
            var payload = body;
            // Only a compressed body is inflated, and only to exactly originalLength; an
            // uncompressed body is returned as it came, its two lengths already matched in Accept.
            if ((flags & FrameFlags.Compressed) != 0 && !Wire.TryInflate(body, originalLength, out payload))
                return AcceptResult.Reject("compressed data does not inflate to its announced size");
            // The Compressed flag is taken off, since Payload already holds the inflated bytes.
            return new AcceptResult
            {
                Status = AcceptStatus.Complete,
                Message = new WireMessage
                {
                    ChannelHash = channel,
                    MessageId = id,
                    CorrelationId = correlationId,
                    Flags = flags & ~FrameFlags.Compressed,
                    Payload = payload
                }
            };
        }

        private void Drop(uint id, Pending pending)
        {
            // Bytes are subtracted only when the entry was still there, so dropping twice cannot
            // put _pendingBytes out of step.
            if (_pending.Remove(id)) _pendingBytes -= pending.SentLength;
        }

        /// <summary>Forgets every message with nothing coming in for too long. Returns how many.</summary>
        public int Expire(double now)
        {
            if (_pending.Count == 0) return 0;
            // Ids are gathered first and dropped afterwards, since the dictionary cannot change
            // while it is enumerated; the list is made only when something has timed out.
            List<uint> expired = null;
            foreach (var pair in _pending)
            {
                // Strictly more than the timeout: with 30 seconds, a message last seen at 10
                // expires at any now above 40.
                if (now - pair.Value.LastSeen > _limits.ReassemblyTimeoutSeconds)
                    (expired = expired ?? new List<uint>()).Add(pair.Key);
            }
            if (expired == null) return 0;
            foreach (var id in expired)
                Drop(id, _pending[id]);
            return expired.Count;
        }

        /// <summary>Forgets every message, used when the connection is closed.</summary>
        public void Clear()
        {
            _pending.Clear();
            // Both are reset together, keeping _pendingBytes equal to the sum of what is pending.
            _pendingBytes = 0;
        }
    }

    /// <summary>
    /// Whether a complete message from a peer is let through: on a side that is not
    /// a server, or from a peer that is a server, it always is; otherwise only when
    /// the peer has passed the compatibility check or the message is one of the
    /// handshake's own.
    /// </summary>
    public static class PeerGate
    {
        /// <summary>Whether a message is let through.</summary>
        /// <param name="thisIsServer">This side runs the game with no character in it.</param>
        /// <param name="otherIsServer">The peer the message is from runs it that way too.</param>
        /// <param name="otherAccepted">That peer has answered the compatibility check, here or there.</param>
        /// <param name="handshakeChannel">The message is one of the handshake's own.</param>
        public static bool Allowed(bool thisIsServer, bool otherIsServer, bool otherAccepted, bool handshakeChannel)
        {
            // A side that is not a server, or a message from a server, always passes; on a server
            // a message from another peer passes only when that peer is accepted or the message is
            // part of the handshake. A server, a peer that is not a server, not accepted and not
            // on the handshake gives false.
            return (!thisIsServer || otherIsServer) || otherAccepted || handshakeChannel;
        }
    }
}

namespace Runeskald.Pure
{
    /// <summary>Switches carried in a frame header, one bit each.</summary>
    [Flags]
    public enum FrameFlags : byte { None = 0, Compressed = 1, Request = 2, Response = 4 }

    /// <summary>Where a fragment left its message.</summary>
    public enum AcceptStatus { Incomplete, Complete, Rejected }

    /// <summary>Looks at a message before its bytes are kept: null to keep it, else the reason it is turned away.</summary>
    public delegate string MessageAdmission(int channel, FrameFlags flags, int sentLength, int originalLength);
}
