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
