/*
 * Registers key hints of mods and, from a Harmony postfix on the game's hint bar update, decides
 * on each update which of them are shown and puts their rows into the bar. ForItem, ForPiece and
 * When append to a shared list and mark it dirty. On the next update, Sort drops removed hints,
 * orders the list and resizes the per-index flag arrays. Match refreshes the item and piece
 * matches, conditions are asked, and HintRules.Choose fills the show flags. Show only runs when
 * the group, the replace mode, the input device, the texts or the show flags differ from what was
 * last applied. Any exception turns the feature off for the run and restores the game's group.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Runeskald.Content;
using Runeskald.Core;
using Runeskald.Input;
using Runeskald.Pure;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Runeskald.UI
{
    /// <summary>
    ///  Key hints of mods in the game's hint bar, for a held item, a selected build piece or a condition.
    ///  HintRules chooses which of the matching hints are shown. They are put on the game's own hint group or,
    ///  where a shown hint replaces the game's hints, on a copy of that group while the game's group is faded out.
    ///  A failure switches the hints of mods off and leaves the game's hints as they were.
    /// </summary>
    public static class ModKeyHints
    {
        /// <summary>
        /// Registered hints, in rank order after Sort. Index i of every flag array below refers to
        /// All[i], so Sort reallocates the arrays whenever the list may have changed.
        /// </summary>
        private static readonly List<KeyHint> All = new List<KeyHint>();

        /// <summary>
        /// A counter that only grows and becomes each hint's Sequence in its rank, so a later
        /// registration gets a higher number even after removals.
        /// </summary>
        private static int _sequence;
        /// <summary>
        /// Set only when the patch was applied, and cleared for the rest of the run when an update
        /// throws.
        /// </summary>
        private static bool _active;
        /// <summary>
        /// Starts true so the first update sorts the list and sizes the flag arrays, which begin
        /// empty.
        /// </summary>
        private static bool _listDirty = true;

        // Scratch list for the key caps of one line.
        private static readonly List<string> Caps = new List<string>();

        // What the player held and had selected at the last match.
        private static bool _matched;
        private static ItemDrop.ItemData _right;
        private static ItemDrop.ItemData _left;
        private static Piece _piece;

        /// <summary>
        /// Forces Show even when no show flag changed. It is set by hotkey and language changes and
        /// by Sort.
        /// </summary>
        private static bool _textDirty = true;
        /// <summary>
        /// Per-index flags: _match caches Match's result for items and pieces, _fits is what each
        /// hint wants on this update, _replaces is copied from ReplaceGameHints at sort time, _show
        /// is the choice of HintRules, and _shown is what the UI last got.
        /// </summary>
        private static bool[] _match = new bool[0];
        private static bool[] _fits = new bool[0];
        private static bool[] _replaces = new bool[0];
        private static bool[] _show = new bool[0];
        private static bool[] _shown = new bool[0];

        // The bar the copies are under, and the copies.
        private static KeyHints _bar;
        /// <summary>
        /// The game's build or combat group that our rows were last put on, or null when nothing of
        /// ours is applied.
        /// </summary>
        private static GameObject _group;
        /// <summary>
        /// Maps each game group to its emptied copy. It is cleared when a different bar instance
        /// appears.
        /// </summary>
        private static readonly Dictionary<GameObject, GameObject> OwnGroups
            = new Dictionary<GameObject, GameObject>();
        /// <summary>
        /// Whether the last Show faded the game's group and drew the copy instead.
        /// </summary>
        private static bool _replaced;
        /// <summary>
        /// The input device at the last Show. A switch forces Show, so the side that has now become
        /// visible gets its layout rebuilt.
        /// </summary>
        private static bool _gamepad;

        /// <summary>
        /// Does nothing in a headless session. The language and hotkey handlers are only subscribed
        /// when the postfix (priority 400) was applied.
        /// </summary>
        internal static void Init()
        {
            if (Session.IsHeadless) return;
            _active = Runeskald.Core.Patches.Apply("KeyHints", new List<PatchSpec>
            {
                PatchSpec.Of(typeof(KeyHints), "UpdateHints", Type.EmptyTypes,
                    PatchKind.Postfix, typeof(ModKeyHints), "UpdatePostfix", HarmonyLib.Priority.Normal),
            }, null);
            if (!_active) return;
            Hotkeys.Changed += TextChanged;
            global::Localization.OnLanguageChange += TextChanged;
        }

        /// <summary>
        /// NoInlining keeps this method as its own stack frame, so GetCallingAssembly reports the
        /// mod that called it; the assembly is used for the owner in the rank and in error
        /// messages.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static KeyHint ForItem(string itemPrefab, params HintLine[] lines)
        {
            if (string.IsNullOrEmpty(itemPrefab))
                throw new ArgumentException("the prefab name of an item is needed", "itemPrefab");
            return Add(HintKind.Item, itemPrefab, null, lines, Assembly.GetCallingAssembly());
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static KeyHint ForPiece(string piecePrefab, params HintLine[] lines)
        {
            if (string.IsNullOrEmpty(piecePrefab))
                throw new ArgumentException("the prefab name of a piece is needed", "piecePrefab");
            return Add(HintKind.Piece, piecePrefab, null, lines, Assembly.GetCallingAssembly());
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static KeyHint When(Func<bool> condition, params HintLine[] lines)
        {
            if (condition == null) throw new ArgumentNullException("condition");
            // A condition hint gets an empty name, and Match gives it no name match because only
            // the Item and Piece kinds compare names.
            return Add(HintKind.Condition, "", condition, lines, Assembly.GetCallingAssembly());
        }

        /// <summary>
        /// The hint gets the next sequence number, and the list is only sorted and sized at the
        /// next bar update, not here. The returned KeyHint is the caller's handle.
        /// </summary>
        private static KeyHint Add(HintKind kind, string name, Func<bool> condition,
            HintLine[] lines, Assembly mod)
        {
            var hint = new KeyHint(kind, name, condition, lines, mod, _sequence++);
            All.Add(hint);
            Changed();
            return hint;
        }

        internal static int Count { get { return All.Count; } }

        /// <summary>
        /// Removed hints are only destroyed, and new order or replace flags only take effect, when
        /// Sort runs after this.
        /// </summary>
        internal static void Changed() { _listDirty = true; }

        internal static void TextChanged() { _textDirty = true; }

        // --- the bar itself ------------------------------------------------------------------

        private static void UpdatePostfix(KeyHints __instance)
        {
            // With no hints, the game's bar is left untouched. An exception sets _active false and
            // then tries Hide. Hide's own failure is swallowed, so the game's update always
            // continues.
            if (!_active || All.Count == 0) return;
            try { Update(__instance); }
            catch (Exception e)
            {
                _active = false;
                Log.Error("Key hints of mods are OFF until the game restarts: " + e);
                try { Hide(); } catch (Exception) { }
            }
        }

        private static void Update(KeyHints bar)
        {
            // A new bar instance drops the copies and state tied to the old one and forces a sort,
            // which also resets the match cache and marks the texts dirty.
            if (!ReferenceEquals(_bar, bar))
            {
                _bar = bar;
                OwnGroups.Clear();
                _group = null;
                _replaced = false;
                _listDirty = true;
            }
            if (_listDirty) Sort();

            // The build group wins when both groups are active. building is true only when the
            // build group was chosen, so pieces are only matched while building.
            GameObject group = bar.m_buildHints.activeSelf ? bar.m_buildHints
                : bar.m_combatHints.activeSelf ? bar.m_combatHints : null;
            Player player = Player.m_localPlayer;
            bool building = group != null && ReferenceEquals(group, bar.m_buildHints);

            // Without a shown hint group or a local player nothing of ours is shown.
            if (group == null || player == null)
            {
                if (_group != null) Hide();
                return;
            }

            Match(player, building);
            for (int i = 0; i < All.Count; i++)
                _fits[i] = All[i].Kind == HintKind.Condition ? Asked(All[i]) : _match[i];

            // Fills _show from the fits and replace flags, and returns whether the game's hints
            // are to be replaced.
            bool replaced = HintRules.Choose(_fits, _replaces, _show);
            bool gamepad = InputState.GamepadActive;
            // Compares against the last applied state, and the loop stops at the first difference.
            // For example, with the same group and device, a condition turning true flips one
            // _show entry and Show runs; otherwise an update costs no UI work.
            bool changed = !ReferenceEquals(group, _group) || replaced != _replaced
                || gamepad != _gamepad || _textDirty;
            for (int i = 0; i < _show.Length && !changed; i++) changed = _show[i] != _shown[i];
            if (!changed) return;

            // When moving, for example, from the combat group to the build group, the old group
            // gets full alpha and all rows are switched off before the new group is taken.
            if (!ReferenceEquals(group, _group) && _group != null) Hide();
            _group = group;
            _replaced = replaced;
            _gamepad = gamepad;
            // Must come before Show, which decides per hint from _shown.
            Array.Copy(_show, _shown, _show.Length);
            Show();
        }

        // Items and pieces are matched by prefab name. The match is only done again when the
        // held items or the selected piece have changed, or after the list was sorted.
        private static void Match(Player player, bool building)
        {
            var piece = building ? player.GetSelectedPiece() : null;
            // Items are compared by reference, so a different instance of the same prefab also
            // triggers a rematch. After Sort, _matched is false, which forces one.
            if (_matched && ReferenceEquals(player.RightItem, _right)
                && ReferenceEquals(player.LeftItem, _left) && ReferenceEquals(piece, _piece)) return;
            _matched = true;
            _right = player.RightItem;
            _left = player.LeftItem;
            _piece = piece;

            string rightName = ItemName(_right), leftName = ItemName(_left);
            string pieceName = piece != null ? Utils.GetPrefabName(piece.gameObject) : "";

            for (int i = 0; i < All.Count; i++)
            {
                KeyHint h = All[i];
                // Disabled hints never match. An item hint matches the prefab name in either hand.
                // For example, a hint for "X" with X in the right hand and nothing in the left is
                // true.
                _match[i] = h.Enabled && (h.Kind == HintKind.Item
                        ? h.Name == rightName || h.Name == leftName
                        : h.Kind == HintKind.Piece && h.Name == pieceName);
            }
        }

        private static string ItemName(ItemDrop.ItemData item)
        {
            // Empty when there is no item or it has no drop prefab.
            return item != null && item.m_dropPrefab != null ? item.m_dropPrefab.name : "";
        }

        // The conditions are asked on every update. A broken one is switched off for the rest of the run.
        private static bool Asked(KeyHint h)
        {
            // Disabled or broken conditions are not called at all.
            if (!h.Enabled || h.Broken) return false;
            try { return h.Condition(); }
            catch (Exception e)
            {
                // Broken stays on the hint across sorts, so the error is logged once; later calls
                // return at the check above.
                h.Broken = true;
                Log.Error("The condition of a key hint of "
                    + h.Mod.GetName().Name + " failed, the hint is off: " + e);
                return false;
            }
        }

        /// <summary>
        /// Walks backwards so RemoveAt does not shift the unvisited indices. Removed hints lose
        /// their rows first. The new arrays start all false, so _shown is empty and _textDirty
        /// forces a full Show. If the list is now empty, Hide restores the game's group, because
        /// the postfix returns early from then on.
        /// </summary>
        private static void Sort()
        {
            _listDirty = false;
            for (int i = All.Count - 1; i >= 0; i--)
            {
                if (!All[i].Removed) continue;
                Destroy(All[i]);
                All.RemoveAt(i);
            }
            // Orders by HintRules.Compare over the rank fields: kind, priority, owner and
            // sequence.
            All.Sort((a, b) => HintRules.Compare(Rank(a), Rank(b)));
            int n = All.Count;
            _match = new bool[n];
            _fits = new bool[n];
            _replaces = new bool[n];
            _show = new bool[n];
            _shown = new bool[n];
            for (int i = 0; i < n; i++) _replaces[i] = All[i].ReplaceGameHints;
            _matched = false;
            _textDirty = true;
            if (n == 0 && _group != null) Hide();
        }

        /// <summary>
        /// The owner is the GUID that ContentRegistry gives for the hint's assembly.
        /// </summary>
        private static HintRules.Rank Rank(KeyHint h)
        {
            return new HintRules.Rank
            {
                Kind = h.Kind,
                Priority = h.Priority,
                Owner = ContentRegistry.OwnerGuid(h.Mod),
                Sequence = h.Sequence,
            };
        }

        // --- putting them on and taking them off the UI ---------------------------------------

        private static void Show()
        {
            // Rows go on the copy when replaced, else on the game's group. The game's group is
            // faded to 0 while replaced, and the copy is active only then.
            _textDirty = false;
            GameObject group = _replaced ? OwnGroup(_group) : _group;
            SetAlpha(_group, _replaced ? 0f : 1f);
            GameObject own;
            if (OwnGroups.TryGetValue(_group, out own) && own != null) own.SetActive(_replaced);

            Transform mouse = Side(group, false);
            Transform pad = Side(group, true);
            // Goes from the last hint to the first and from the last line to the first, moving
            // each row to the top. For example, with hints A at index 0 and B at index 1, B is put
            // first and then A, so A ends above B, and all of them sit above the game's rows.
            for (int i = All.Count - 1; i >= 0; i--)
            {
                KeyHint h = All[i];
                if (!_shown[i]) { Off(h); continue; }
                // Rows are made the first time a hint is shown. They are made again when the first
                // row reads as null, as a destroyed Unity object does.
                if (h.KeyRows.Count == 0 || h.KeyRows[0] == null) Make(h);
                for (int k = h.Lines.Length - 1; k >= 0; k--)
                {
                    Write(h, k);
                    Put(h.KeyRows[k], mouse);
                    Put(h.PadRows[k], pad);
                }
            }

            // The layout of the side that is shown is rebuilt at once.
            Transform current = _gamepad ? pad : mouse;
            // The rows were just moved, so without this the visible side would show them in their
            // old positions until a later layout pass.
            LayoutRebuilder.ForceRebuildLayoutImmediate((RectTransform)current);
        }

        // Moves a row under its side and to the top of it.
        private static void Put(GameObject row, Transform side)
        {
            // SetParent with false keeps the row's local layout values instead of its world
            // position.
            if (row.transform.parent != side) row.transform.SetParent(side, false);
            row.transform.SetAsFirstSibling();
        }

        /// <summary>
        /// Rows are only deactivated and kept for reuse by Show.
        /// </summary>
        private static void Off(KeyHint h)
        {
            foreach (GameObject row in h.KeyRows) if (row != null) row.SetActive(false);
            foreach (GameObject row in h.PadRows) if (row != null) row.SetActive(false);
        }

        // Makes the game's group visible again and switches off the own groups and all rows.
        private static void Hide()
        {
            // SetAlpha ignores a null group, so this also works when nothing was applied.
            SetAlpha(_group, 1f);
            foreach (GameObject own in OwnGroups.Values) if (own != null) own.SetActive(false);
            foreach (KeyHint h in All) Off(h);
            // With _shown cleared, the next change check sees a difference as soon as anything is
            // to be shown.
            Array.Clear(_shown, 0, _shown.Length);
            _replaced = false;
            _group = null;
        }

        /// <summary>
        /// Each row is deactivated before Destroy, because Unity destroys it only at the end of the
        /// frame; until then it would still be drawn.
        /// </summary>
        private static void Destroy(KeyHint h)
        {
            foreach (GameObject row in h.KeyRows)
                if (row != null) { row.SetActive(false); UnityEngine.Object.Destroy(row); }
            foreach (GameObject row in h.PadRows)
                if (row != null) { row.SetActive(false); UnityEngine.Object.Destroy(row); }
            h.KeyRows.Clear();
            h.PadRows.Clear();
        }

        // Fades a group; a CanvasGroup is only added where it is needed.
        private static void SetAlpha(GameObject group, float alpha)
        {
            if (group == null) return;
            // Without a CanvasGroup, full alpha needs nothing. An added group has blocksRaycasts
            // false, so it does not catch pointer input.
            CanvasGroup canvas = group.GetComponent<CanvasGroup>();
            if (canvas == null)
            {
                if (alpha == 1f) return;
                canvas = group.AddComponent<CanvasGroup>();
                canvas.blocksRaycasts = false;
            }
            canvas.alpha = alpha;
        }

        private static Transform Side(GameObject group, bool gamepad)
        {
            // Returns the transform of the mouse/keyboard or the gamepad child of the group's
            // UIInputHint.
            UIInputHint hint = group.GetComponent<UIInputHint>();
            return (gamepad ? hint.m_gamepadHint : hint.m_mouseKeyboardHint).transform;
        }

        // The copy of a game group that is drawn instead of it, emptied of the game's rows.
        // It is made once per group and placed beside it.
        private static GameObject OwnGroup(GameObject group)
        {
            GameObject own;
            // A cached copy is reused unless Unity has destroyed it.
            if (OwnGroups.TryGetValue(group, out own) && own != null) return own;

            // The copy is made inactive and emptied. DestroyImmediate makes both sides' childCount
            // zero at once, so none of the game's rows survive. The layout settings are cleared,
            // and the alpha is reset so a CanvasGroup copied from a faded group cannot hide the
            // copy.
            own = UiTemplates.Copy(group, "Runeskald." + group.name);
            own.SetActive(false);
            foreach (bool gamepad in new[] { false, true })
            {
                Transform side = Side(own, gamepad);
                for (int i = side.childCount - 1; i >= 0; i--)
                    UnityEngine.Object.DestroyImmediate(side.GetChild(i).gameObject);
            }
            own.GetComponent<UIInputHint>().m_inputLayoutSettings.Clear();
            CanvasGroup alpha = own.GetComponent<CanvasGroup>();
            if (alpha != null) alpha.alpha = 1f;
            // Placed under the game group's parent, beside it.
            own.transform.SetParent(group.transform.parent, false);
            OwnGroups[group] = own;
            return own;
        }

        // One keyboard row and one gamepad row for every line, copied from the game's attack hints.
        private static void Make(KeyHint h)
        {
            // Clearing drops any destroyed rows still in the lists.
            h.KeyRows.Clear();
            h.PadRows.Clear();
            foreach (HintLine line in h.Lines)
            {
                GameObject key = UiTemplates.Copy(_bar.m_primaryAttackKB, "Runeskald: " + line.Text);
                // only the name and the first key cap are kept
                for (int i = key.transform.childCount - 1; i >= 2; i--)
                    UnityEngine.Object.DestroyImmediate(key.transform.GetChild(i).gameObject);
                h.KeyRows.Add(key);
                // The gamepad row is kept whole; Write only sets its text.
                h.PadRows.Add(UiTemplates.Copy(_bar.m_primaryAttackGP, "Runeskald: " + line.Text));
            }
        }

        // Writes the text and the key caps of one line; further caps are added in pairs of a
        // plus sign and a cap, and those not needed are switched off.
        private static void Write(KeyHint h, int line)
        {
            // Key row children are: 0 the label, odd indices caps, and even indices from 2 plus
            // signs. Pairs are added until there are two children per cap. For example, 3 caps
            // need 6 children; after Make there are 2, so two pairs are added: label, cap, plus,
            // cap, plus, cap. Caps[i / 2] then fills i = 1, 3, 5 with caps 0, 1, 2, and with a
            // later single cap, children 2 to 5 are switched off.
            var l = h.Lines[line];
            string text = UiTemplates.Translated(l.Text);
            var key = h.KeyRows[line].transform;

            l.Keys(Caps);
            // A line with no key caps hides its keyboard row.
            h.KeyRows[line].SetActive(Caps.Count > 0);
            if (Caps.Count > 0)
            {
                while (key.childCount < Caps.Count * 2)
                {
                    GameObject plus = UnityEngine.Object.Instantiate(key.GetChild(0).gameObject, key, false);
                    plus.name = "plus";
                    plus.GetComponent<TMP_Text>().text = "+";
                    GameObject cap = UnityEngine.Object.Instantiate(key.GetChild(1).gameObject, key, false);
                    cap.name = "key_bkg";
                }
                key.GetChild(0).GetComponent<TMP_Text>().text = text;
                for (int i = 1; i < key.childCount; i++)
                {
                    bool used = i < Caps.Count * 2;
                    Transform child = key.GetChild(i);
                    child.gameObject.SetActive(used);
                    if (used && i % 2 == 1)
                        child.GetComponentInChildren<TMP_Text>(true).text = Caps[i / 2];
                }
            }

            // The gamepad text is put after the label inside a monospace tag. An empty text hides
            // the row.
            string pad = l.PadText();
            h.PadRows[line].SetActive(pad.Length > 0);
            if (pad.Length > 0)
                h.PadRows[line].GetComponentInChildren<TMP_Text>(true).text = text
                    + " <mspace=0.6em> " + pad + "</mspace>";
        }
    }
}
