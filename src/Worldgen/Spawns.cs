/*
 * Adds and edits creature spawn entries through the game's SpawnSystemList components. Added
 * entries and recorded edits live in static lists. A prefix on SpawnSystem.Awake replays every
 * edit once on each list it has not seen, creates one hidden list holding this mod's entries on
 * first use, and appends that list to the system's lists. Add and Edit work before or after the
 * first Awake: before it they are only recorded, after it they also reach the lists already seen.
 */
using System;
using System.Collections.Generic;
using Runeskald.Core;

namespace Runeskald.Worldgen {
    /// <summary>
    /// Custom spawns through the game's own spawn list, so the game runs its normal spawn
    /// rules on them.
    /// </summary>
    public static class Spawns {
        /// <summary>
        /// Every entry ever added; used to seed the hidden list when it is first created.
        /// </summary>
        private static readonly List<SpawnSystem.SpawnData> Added = new List<SpawnSystem.SpawnData>();
        private static readonly List<Action<SpawnSystem.SpawnData>> Edits = new List<Action<SpawnSystem.SpawnData>>();
        /// <summary>
        /// Lists that already hold every recorded edit; membership stops a list from being edited a
        /// second time by a later Awake.
        /// </summary>
        private static readonly HashSet<SpawnSystemList> Edited = new HashSet<SpawnSystemList>();
        /// <summary>
        /// Null until the first SpawnSystem.Awake; after that, Add writes straight into it.
        /// </summary>
        private static SpawnSystemList _ours;

        internal static void Init() {
            Patches.Apply("Spawns", new List<PatchSpec> {
                // Before SpawnSystem.Awake copies the spawns into its per-biome spawner lists.
                PatchSpec.Of(typeof(SpawnSystem), "Awake", null, PatchKind.Prefix, typeof(Spawns), "SpawnSystemAwakePrefix", HarmonyLib.Priority.Normal)
            }, null);
        }

        /// <summary>
        /// Add a spawn. Returns false (and logs) when it has no prefab, because the game would
        /// carry an entry it can never instantiate rather than simply not spawning it.
        /// </summary>
        public static bool Add(SpawnSystem.SpawnData spawn) {
            if (spawn == null) throw new ArgumentNullException("spawn");
            if (spawn.m_prefab == null) {
                Log.Error("Spawn '" + spawn.m_name + "' has no prefab; not added (the game cannot run an entry without one).");
                return false;
            }
            // The Contains checks make adding the same object again harmless.
            if (!Added.Contains(spawn)) Added.Add(spawn);
            if (_ours != null && !_ours.m_spawners.Contains(spawn)) _ours.m_spawners.Add(spawn);
            return true;
        }

        /// <summary>
        /// Change an existing spawn. The edit is recorded and replayed on every SpawnSystem
        /// list that has been seen and on each new one at its Awake.
        /// </summary>
        public static void Edit(Action<SpawnSystem.SpawnData> edit) {
            if (edit == null) throw new ArgumentNullException("edit");
            Edits.Add(edit);
            // Only lists already seen get the new edit now; lists met later get it from the Awake
            // prefix along with all the others.
            foreach (SpawnSystemList list in Edited) if (list != null) ApplyEdit(list, edit);
        }

        private static void ApplyEdit(SpawnSystemList list, Action<SpawnSystem.SpawnData> edit) {
            if (list.m_spawners == null) return;
            foreach (SpawnSystem.SpawnData spawn in list.m_spawners) {
                // A throwing edit is logged for that entry, and the remaining entries still get
                // it.
                try { edit(spawn); } catch (Exception ex) { Log.Error("A spawn edit failed on '" + (spawn != null ? spawn.m_name : "?") + "': " + ex.Message); }
            }
        }

        private static void SpawnSystemAwakePrefix(SpawnSystem __instance) {
            if (__instance == null || __instance.m_spawnLists == null) return;
            try {
                // Edit every list (vanilla's and those of any other mod) exactly once, so an
                // edit is never applied twice to a shared SpawnData.
                foreach (SpawnSystemList list in __instance.m_spawnLists) {
                    // The hidden list is skipped so edits never reach this mod's own entries.
                    if (list == null || list == _ours || Edited.Contains(list)) continue;
                    Edited.Add(list);
                    foreach (Action<SpawnSystem.SpawnData> edit in Edits) ApplyEdit(list, edit);
                }

                if (_ours == null) {
                    // A hidden list owned by this mod, holding the spawns added here.
                    var holder = new UnityEngine.GameObject("Runeskald Spawns");
                    // Inactive and kept across scene loads, so the same list object is reused by
                    // every later SpawnSystem.
                    holder.SetActive(false);
                    UnityEngine.Object.DontDestroyOnLoad(holder);
                    _ours = holder.AddComponent<SpawnSystemList>();
                    // Copied from Added only once; entries added later reach the list through Add.
                    _ours.m_spawners = new List<SpawnSystem.SpawnData>(Added);
                }
                // Drop entries that are null or whose prefab is gone.
                _ours.m_spawners.RemoveAll(delegate (SpawnSystem.SpawnData sp) {
                    return sp == null || sp.m_prefab == null;
                });
                // The Contains check keeps the list from being appended twice to the same system.
                if (!__instance.m_spawnLists.Contains(_ours)) __instance.m_spawnLists.Add(_ours);
            } catch (Exception ex) {
                Log.Error("Adding spawns failed: " + ex);
            }
        }
    }
}
