/*
 * Orders the hints of a thing and picks which of them are shown. Callers sort Rank values with
 * Compare, then pass the flags of each hint in that order to Choose, whose three lists are matched
 * by index.
 */
using System;
using System.Collections.Generic;

namespace Runeskald.Pure
{
    /// <summary>The order hints are displayed in, and which of them are shown.</summary>
    /// <remarks>
    /// Pure code only.
    ///
    /// Pure: no Unity reference, no file, no dependency. Only deterministic logic so
    /// it can be tested without the game.
    /// </remarks>
    internal static class HintRules
    {
        /// <summary>By kind, then priority from high to low, then owner, then sequence: the order every hint of a thing is displayed in.</summary>
        internal static int Compare(Rank a, Rank b)
        {
            var c = a.Kind.CompareTo(b.Kind);
            // b and a are swapped so a higher priority comes first; Sequence, as the last key,
            // settles the remaining ties.
            if (c == 0) c = b.Priority.CompareTo(a.Priority);
            if (c == 0) c = string.CompareOrdinal(a.Owner, b.Owner);
            return c == 0 ? a.Sequence.CompareTo(b.Sequence) : c;
        }

        /// <summary>
        /// From the candidates in the order they are ranked, the ones that are shown:
        /// each one that fits, except one that replaces once a replacing one has already
        /// been shown. Returns whether a replacing hint was shown.
        /// </summary>
        internal static bool Choose(IList<bool> fits, IList<bool> replaces, IList<bool> show)
        {
            var edited = false;
            // replaces and show must be at least as long as fits. Only the first fitting replacing
            // hint is shown: fits T,T,T with replaces F,T,T gives show T,T,F and returns true.
            for (var i = 0; i < fits.Count; i++)
            {
                show[i] = fits[i] && !(replaces[i] && edited);
                if (show[i] && replaces[i]) edited = true;
            }
            return edited;
        }

        internal struct Rank
        {
            internal HintKind Kind;
            internal int Priority;
            internal string Owner;
            internal int Sequence;
        }
    }
}

namespace Runeskald.Pure
{
    /// <summary>What a key hint is shown for: an item, a build piece, or a mod's own condition.</summary>
    internal enum HintKind { Item, Piece, Condition }
}
