/*
 * Orders a settings area's entries and sizes them so the mods' entries fit into the space the
 * game's settings take. Compare orders Entry values by place, order, owner and text. Fit works out
 * one shared height and how far the game's first setting moves up.
 */
using System;

namespace Runeskald.Pure
{
    /// <summary>How Game settings' entries sort, and how tall each one is, with how far the game's settings are raised.</summary>
    /// <remarks>
    /// Pure code only.
    ///
    /// Pure: no Unity reference, no file, no dependency. Only deterministic logic so
    /// it can be tested without the game.
    /// </remarks>
    internal static class MenuRules
    {
        /// <summary>The shortest one of our texts is still grown to this many screen units (the height of the other kinds), so it does not diminish.</summary>
        internal const float LeastHeight = 36f;

        /// <summary>By place, then order, then owner, then text: the order every entry of the area goes in.</summary>
        internal static int Compare(Entry a, Entry b)
        {
            // Ordinal comparison keeps the order the same under any culture, and the text as last
            // key settles ties between entries equal in everything else.
            var c = a.Place.CompareTo(b.Place);
            if (c == 0) c = a.Order.CompareTo(b.Order);
            if (c == 0) c = string.CompareOrdinal(a.Owner, b.Owner);
            return c == 0 ? string.CompareOrdinal(a.Text, b.Text) : c;
        }

        /// <summary>
        /// The height every entry is given, and how far the first setting of the game
        /// is raised, so the mods' entries share the space of the game's ones.
        /// </summary>
        /// <param name="gameCount">how many of the entries are the game's settings.</param>
        /// <param name="count">how many entries (the game's and the mods' together).</param>
        /// <param name="gameHeight">the height of an entry that goes with a setting.</param>
        /// <param name="height">the height each one is given (never below the least one).</param>
        /// <param name="raise">how far the first setting of the game is raised.</param>
        internal static void Fit(int gameCount, int count, float gameHeight, out float height, out float raise)
        {
            height = gameHeight;
            raise = 0f;
            // With no mod entries, or no game entries to measure space by, the game's height is
            // kept and nothing is raised.
            if (count <= gameCount || gameCount <= 0)
                return;
            // The space the game's entries take is shared out among all of them.
            var span = gameCount * gameHeight;
            // Height is the game's space shared over all entries, but never below 36, or below
            // gameHeight when that is smaller. With 2 game entries of 60 and 6 entries in all, the
            // span is 120 and 120/6 = 20, so the height is 36.
            height = Math.Max(Math.Min(LeastHeight, gameHeight), span / count);
            // The raise is whatever the entries need beyond the game's space: 36 * 6 - 120 = 96 in
            // that example. With 5 entries of 60 and 8 in all, the height is 37.5 and the raise 0.
            raise = Math.Max(0f, height * count - span);
        }

        internal struct Entry
        {
            internal int Place;
            internal int Order;
            internal string Owner;
            internal string Text;
        }
    }
}
