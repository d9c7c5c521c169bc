/*
 * A plain mutable holder of one key-value set and its flags; its keys are compared ordinally.
 */
using System;
using System.Collections.Generic;

namespace Runeskald.Pure
{
    /// <summary>
    /// One set of string keys and values, with flags for whether it has unsaved changes and
    /// whether writing it is blocked.
    /// </summary>
    public sealed class KvStore
    {
        public readonly Dictionary<string, string> Data = new Dictionary<string, string>(StringComparer.Ordinal);
        public bool Dirty;
        public bool WriteBlocked;
    }
}

namespace Runeskald.Pure
{
    /// <summary>How reading one mod's saved file went.</summary>
    public enum KvLoadStatus { Loaded, Missing, ReadFailed, Unreadable }

    /// <summary>Reads one mod's saved entries; data stays null unless Loaded.</summary>
    public delegate KvLoadStatus KvLoader(string modId, out Dictionary<string, string> data);

    /// <summary>
    /// The open stores of one world, one per mod, each read once through the loader. A store
    /// whose file could not be read refuses writes, so that file is never replaced.
    /// </summary>
    public sealed class WorldStores
    {
        private readonly Dictionary<string, KvStore> _open = new Dictionary<string, KvStore>(StringComparer.Ordinal);

        /// <summary>The uid of the world the stores belong to; null before the first open.</summary>
        public long? World { get; private set; }

        public bool IsOtherWorld(long uid) => World.HasValue && World.Value != uid;

        public void Reset()
        {
            _open.Clear();
            World = null;
        }

        public KvStore Open(long uid, string modId, KvLoader load)
        {
            World = uid;
            if (_open.TryGetValue(modId, out var store)) return store;
            store = new KvStore();
            var status = load(modId, out var data);
            if (status == KvLoadStatus.Loaded && data != null)
                foreach (var pair in data) store.Data[pair.Key] = pair.Value;
            store.WriteBlocked = status == KvLoadStatus.ReadFailed;
            _open[modId] = store;
            return store;
        }

        /// <summary>The stores with unsaved changes that may be written, by mod id.</summary>
        public List<KeyValuePair<string, KvStore>> ToSave()
        {
            var list = new List<KeyValuePair<string, KvStore>>();
            foreach (var pair in _open)
                if (pair.Value.Dirty && !pair.Value.WriteBlocked) list.Add(pair);
            return list;
        }
    }
}
