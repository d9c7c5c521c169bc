/*
 * A lazily built index of things by name. The source is listed only when a lookup finds no index,
 * and the first entry listed under a name wins. Invalidate drops the index so the next lookup lists
 * the source again; a hit whose thing is no longer alive does the same once.
 */
using System;
using System.Collections.Generic;

namespace Runeskald.Pure
{
    /// <summary>
    /// Things by exact name, listed from a source on first use and kept until invalidated.
    /// </summary>
    internal sealed class LookupIndex<T> where T : class
    {
        private readonly Func<IEnumerable<KeyValuePair<string, T>>> _source;
        private readonly Func<T, bool> _alive;
        private Dictionary<string, T> _index;

        /// <summary>
        /// <paramref name="source"/> lists name and thing pairs; <paramref name="alive"/> says
        /// whether a thing may still be handed out (entries it refuses are left out).
        /// </summary>
        internal LookupIndex(Func<IEnumerable<KeyValuePair<string, T>>> source, Func<T, bool> alive)
        {
            if (source == null) throw new ArgumentNullException("source");
            _source = source;
            _alive = alive ?? (t => t != null);
        }

        /// <summary>Every name in the index, building it if needed.</summary>
        internal IEnumerable<string> Names
        {
            get { return Built().Keys; }
        }

        /// <summary>
        /// The thing listed first under the name. A hit that is no longer alive lists the source
        /// again once before it counts as a miss.
        /// </summary>
        internal bool TryGet(string name, out T value)
        {
            value = null;
            if (name == null) return false;
            if (Built().TryGetValue(name, out value) && _alive(value)) return true;
            if (value != null)
            {
                Invalidate();
                if (Built().TryGetValue(name, out value) && _alive(value)) return true;
            }
            value = null;
            return false;
        }

        /// <summary>Drops the index; the next lookup lists the source again.</summary>
        internal void Invalidate()
        {
            _index = null;
        }

        private Dictionary<string, T> Built()
        {
            if (_index != null) return _index;
            var index = new Dictionary<string, T>(StringComparer.Ordinal);
            foreach (var kv in _source())
            {
                // The first entry under a name is kept; later ones with the same name are ignored.
                if (kv.Key == null || index.ContainsKey(kv.Key) || !_alive(kv.Value)) continue;
                index[kv.Key] = kv.Value;
            }
            _index = index;
            return index;
        }
    }
}
