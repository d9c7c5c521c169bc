/*
 * Turns successive snapshots of held keys into one captured binding. Keys held at the first Feed
 * are ignored until let go; each later Feed collects newly pressed keys in _down. It ends the
 * capture when a finishing key arrives or when a collected key is released. Main and Modifiers are
 * set only when Feed returns Done.
 */
using System;
using System.Collections.Generic;

namespace Runeskald.Pure
{
    /// <summary>One capture of a key or chord. The first Feed only notes what is already held, which is never taken; keyboard capture ends on the first non-modifier key, gamepad capture on a second button, and either on the first taken key that is released.</summary>
    internal sealed class KeyCapture
    {
        internal string Main = "";
        internal readonly List<string> Modifiers = new List<string>();
        private readonly bool _gamepad;
        private readonly Func<string, bool> _isModifier;
        /// <summary>
        /// Null until the first Feed, which is how Feed tells its first call from later ones.
        /// </summary>
        private HashSet<string> _ignored;
        private readonly List<string> _down = new List<string>();

        /// <param name="isModifier">Keyboard only: whether a downed key extends the chord instead of finishing it.</param>
        internal KeyCapture(bool gamepad, Func<string, bool> isModifier = null) { _gamepad = gamepad; _isModifier = isModifier ?? delegate { return false; }; }

        /// <summary>Fed the keys currently held; Waiting until the capture ends.</summary>
        internal CaptureResult Feed(ICollection<string> held)
        {
            if (_ignored == null)
            {
                _ignored = new HashSet<string>(held, StringComparer.Ordinal);
                return CaptureResult.Waiting;
            }
            // Ignored keys that were let go leave the set, so pressing one of them again counts as
            // a new key.
            _ignored.RemoveWhere(delegate (string k) { return !held.Contains(k); });
            foreach (string key in held)
            {
                if (_ignored.Contains(key) || _down.Contains(key)) continue;
                if (!_gamepad)
                {
                    if (key == "Escape") return CaptureResult.Cancelled;
                    // Backspace or Delete clears only as the first taken key; after a modifier it
                    // finishes the chord like any other key.
                    if ((key == "Backspace" || key == "Delete") && _down.Count == 0) return CaptureResult.Cleared;
                    if (!_isModifier(key))
                    {
                        // Keys taken earlier become the modifiers, e.g. LeftShift held and then F
                        // pressed gives F with modifier LeftShift.
                        Finish(key, _down);
                        return CaptureResult.Done;
                    }
                }
                else if (_down.Count > 0)
                {
                    // A pad binding has at most two buttons: the first one held and this one.
                    string main = key;
                    List<string> mods = new List<string>();
                    // With two new buttons in one snapshot, the one enumerated first is already in
                    // _down and becomes the modifier.
                    mods.Add(_down[0]);
                    Finish(main, mods);
                    return CaptureResult.Done;
                }
                // Reached by keyboard modifiers and by a gamepad's first button.
                _down.Add(key);
            }
            if (_down.Count == 0) return CaptureResult.Waiting;
            foreach (string key in _down)
            {
                if (!held.Contains(key))
                {
                    // A release ends it: the last key pressed is the main key, the rest are its modifiers.
                    string main = _down[_down.Count - 1];
                    _down.Remove(main);
                    Finish(main, _down);
                    return CaptureResult.Done;
                }
            }
            return CaptureResult.Waiting;
        }

        private void Finish(string main, List<string> modifiers)
        {
            Main = main;
            Modifiers.Clear();
            Modifiers.AddRange(modifiers);
        }
    }
}

namespace Runeskald.Pure
{
    /// <summary>Where a key capture stands after a snapshot of the held keys.</summary>
    internal enum CaptureResult { Waiting, Done, Cancelled, Cleared }
}
