/*
 * A first-in, first-out queue of frames whose total payload size has a limit. TryEnqueue refuses a
 * frame that would exceed it, and TakeAll or Clear empty the queue and reset the running byte
 * count.
 */
using System;
using System.Collections.Generic;

namespace Runeskald.Pure
{
    /// <summary>
    /// Frames waiting to be handled, kept in a queue bounded by the bytes of their payloads.
    /// </summary>
    public sealed class LoopbackQueue
    {
        /// <summary>One frame, already read.</summary>
        public sealed class Item
        {
            public int ChannelHash;
            public uint CorrelationId;
            public FrameFlags Flags;
            public byte[] Payload;

            /// <summary>True when it was sent to the server.</summary>
            public bool ToServer;
        }

        private readonly long _maxBytes;
        /// <summary>
        /// The running sum of queued payload lengths; it always equals the sum over _items.
        /// </summary>
        private long _bytes;
        private readonly Queue<Item> _items = new Queue<Item>();

        public LoopbackQueue(long maxBytes)
        {
            // A zero or negative limit would refuse every frame with a payload, so it is rejected
            // at construction.
            if (maxBytes <= 0) throw new ArgumentOutOfRangeException("maxBytes");
            _maxBytes = maxBytes;
    }

        public int Count { get { return _items.Count; }
    }
        public long Bytes { get { return _bytes; }
    }

        /// <summary>
        /// Adds a frame, or refuses when there is no room for its payload. The bound is on the
        /// bytes, not the frames: one peer can make another send any number of empty frames, so a
        /// frame count bounds nothing.
        /// </summary>
        public bool TryEnqueue(Item item)
        {
            if (item == null) throw new ArgumentNullException("item");
            // A null payload counts as zero bytes.
            var size = item.Payload == null ? 0 : item.Payload.Length;
            // Example: with a limit of 100 and 90 bytes queued, a 20-byte payload is refused and
            // nothing changes, while a 10-byte payload fills the queue to exactly 100.
            if (_bytes + size > _maxBytes) return false;
            _items.Enqueue(item);
            _bytes += size;
            return true;
    }

        /// <summary>Removes and returns everything, in the order it arrived.</summary>
        public List<Item> TakeAll()
        {
            // Copied in arrival order before clearing, and the byte count resets with the queue.
            var result = new List<Item>(_items);
            _items.Clear();
            _bytes = 0;
            return result;
    }

        public void Clear()
        {
            _items.Clear();
            _bytes = 0;
    }
    }
}
