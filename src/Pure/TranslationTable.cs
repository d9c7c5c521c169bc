/*
 * Keeps, for each language and key, a stack of texts from different owners, with the owner named
 * Players pinned on top. Set pushes a text under that rule and reports whose text it displaced.
 * TryGet and Words read the top of each stack, RemoveOwner pulls one owner out of every stack, and
 * CountByOwner tallies the tops. Each stack is a chain of Word nodes hanging from the dictionary
 * entry. Without unlinks an owner's node, and Set calls it before every push, so an owner is in a
 * chain at most once.
 */
using System;
using System.Collections.Generic;

namespace Runeskald.Pure
{
    /// <summary>The texts and who gave each one, of every language, with whose text may be replaced by whom.</summary>
    /// <remarks>
    /// Pure code only.
    ///
    /// Pure: no Unity reference, no file, no dependency. Only deterministic logic so
    /// it can be tested without the game.
    /// </remarks>
    internal sealed class TranslationTable
    {
        /// <summary>
        /// The owner whose text stays on top of a key whatever any mod sets afterwards.
        /// </summary>
        internal const string Players = "players";

        /// <summary>
        /// Language names match ignoring case; keys and owners match exactly.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, Word>> _languages =
            new Dictionary<string, Dictionary<string, Word>>(StringComparer.OrdinalIgnoreCase);

        internal ICollection<string> Languages { get { return _languages.Keys; } }

        /// <summary>
        /// Takes a text, and says whose it replaced when that was another mod's with a
        /// different text (null otherwise).
        /// </summary>
        /// <remarks>
        /// A text of one key by one owner only: the one that was there before is kept
        /// under it. A players' text stays on top, and the new one goes right under it.
        /// </remarks>
        internal string Set(string owner, string language, string key, string text)
        {
            Dictionary<string, Word> words;
            if (!_languages.TryGetValue(language, out words))
                _languages[language] = words = new Dictionary<string, Word>(StringComparer.Ordinal);

            Word top;
            // top stays null when the key is new in this language.
            words.TryGetValue(key, out top);

            // Whatever the same mod said before is taken off: the new text is what it
            // says now, not one of two of its own ones.
            top = Without(top, owner);
            var word = new Word { Owner = owner, Text = text ?? "" };
            // A players' text keeps its place and the new text slides in right under it. When
            // owner is Players itself, its old node was removed above, so the new one goes on top.
            if (top != null && top.Owner == Players)
            {
                word.Under = top.Under;
                top.Under = word;
            }
            else
            {
                word.Under = top;
                top = word;
            }
            words[key] = top;

            var under = word.Under;
            // The text just under the new one is the one it beat. When mod A set "Hi" and then B
            // sets "Hello" for the same key, the call returns "A"; had B set "Hi", it returns
            // null. A players' text never reports anyone.
            return owner != Players && under != null && under.Text != word.Text
                ? under.Owner : null;
        }

        /// <summary>The chain of texts with this owner's one taken out.</summary>
        private static Word Without(Word top, string owner)
        {
            // Recurses down the chain and unlinks the first node of that owner, changing the chain
            // in place. Returns the new head, which differs from top only when top was the
            // owner's.
            if (top == null) return null;
            if (top.Owner == owner) return top.Under;
            top.Under = Without(top.Under, owner);
            return top;
        }

        /// <summary>The text this table has on top, for that key in that language; false when there is none.</summary>
        internal bool TryGet(string language, string key, out string text, out string owner)
        {
            Dictionary<string, Word> words;
            Word word;
            // A null language or key answers false instead of reaching the dictionaries, which
            // refuse a null key.
            if (language != null && key != null
                && _languages.TryGetValue(language, out words) && words.TryGetValue(key, out word))
            {
                text = word.Text;
                owner = word.Owner;
                return true;
            }
            text = owner = null;
            return false;
        }

        /// <summary>Every text of one language, for displaying it back to its author; empty when there is none.</summary>
        internal IEnumerable<KeyValuePair<string, string>> Words(string language)
        {
            Dictionary<string, Word> words;
            // Gives only the top text of each key, and nothing for an unknown language.
            if (!_languages.TryGetValue(language, out words)) yield break;
            foreach (var pair in words)
                yield return new KeyValuePair<string, string>(pair.Key, pair.Value.Text);
        }

        /// <summary>
        /// Takes out every one of this owner's texts, wherever it stands: what every
        /// mod's texts become when the player puts the owner in the list of mods that
        /// should not be used, so the text left is the one that would be there without
        /// it (or the built-in one).
        /// </summary>
        /// <returns>the keys that took a text back.</returns>
        internal List<string> RemoveOwner(string owner)
        {
            var removed = new List<string>();
            foreach (var words in _languages.Values)
            {
                // A copy of the keys, so a text that lost its only part can be left out
                // without the walk below noticing.
                foreach (var key in new List<string>(words.Keys))
                {
                    var found = false;
                    // Looked for first, so keys without the owner are neither listed nor
                    // rewritten.
                    for (var word = words[key]; word != null && !found; word = word.Under)
                        found = word.Owner == owner;
                    if (!found) continue;
                    // A key is listed once for each language it lost a text in, so the same key
                    // can appear more than once.
                    removed.Add(key);
                    var kept = Without(words[key], owner);
                    // When the owner's text was the only one, the key is removed, and TryGet then
                    // answers false for it.
                    if (kept == null) words.Remove(key);
                    else words[key] = kept;
                }
            }
            // Languages left with no key are removed, so Languages lists only those that still
            // have a text.
            foreach (var language in new List<string>(_languages.Keys))
                if (_languages[language].Count == 0) _languages.Remove(language);
            return removed;
        }

        /// <summary>How many texts each mod owns, for listing them in the console; names in a stable order.</summary>
        internal SortedDictionary<string, int> CountByOwner()
        {
            // Only the top text of each key is counted, so a mod whose texts are all overruled has
            // no entry; owners that differ only in case share one count.
            var counts = new SortedDictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var words in _languages.Values)
                foreach (var word in words.Values)
                {
                    int count;
                    counts.TryGetValue(word.Owner, out count);
                    counts[word.Owner] = count + 1;
                }
            return counts;
        }

        private sealed class Word
        {
            internal string Owner;
            internal string Text;
            internal Word Under;
        }
    }
}
