/*
 * Adds and edits world vegetation entries in ZoneSystem's vegetation list. Added entries and edits
 * are kept in static lists. A postfix on ZoneSystem.SetupLocations reapplies every edit and
 * appends each added entry missing from the list, so they survive the zone system being recreated.
 * Calls made while a zone system exists also take effect at once.
 */
using System;
using System.Collections.Generic;
using Runeskald.Core;

namespace Runeskald.Worldgen {
    /// <summary>
    /// World vegetation through the game's own vegetation list, so the game's placement
    /// rule applies. Entries are added to the zone system's list, and edits to existing
    /// entries are recorded and replayed after each location setup.
    /// </summary>
    public static class Vegetation {
        /// <summary>
        /// Entries owned by this mod; they are appended on every setup pass and are never passed to
        /// edits.
        /// </summary>
        private static readonly List<ZoneSystem.ZoneVegetation> Added = new List<ZoneSystem.ZoneVegetation>();
        private static readonly List<Action<ZoneSystem.ZoneVegetation>> Edits = new List<Action<ZoneSystem.ZoneVegetation>>();

        internal static void Init() {
            Patches.Apply("Vegetation", new List<PatchSpec> {
                // Before vegetation placement reads the list.
                PatchSpec.Of(typeof(ZoneSystem), "SetupLocations", null, PatchKind.Postfix, typeof(Vegetation), "SetupLocationsPostfix", HarmonyLib.Priority.Normal)
            }, null);
        }

        /// <summary>
        /// Add a vegetation entry to the zone system.
        /// Returns false when the entry has no prefab, which the game cannot place from.
        /// </summary>
        public static bool Add(ZoneSystem.ZoneVegetation vegetation) {
            if (vegetation == null) throw new ArgumentNullException("vegetation");
            if (vegetation.m_prefab == null) {
                Log.Error("Vegetation '" + vegetation.m_name + "' has no prefab; not added (the game cannot place an entry without one).");
                return false;
            }
            // Duplicates are ignored, so adding the same object twice leaves a single entry.
            if (!Added.Contains(vegetation)) Added.Add(vegetation);
            ZoneSystem zs = ZoneSystem.instance;
            if (zs != null && zs.m_vegetation != null && !zs.m_vegetation.Contains(vegetation)) zs.m_vegetation.Add(vegetation);
            return true;
        }

        /// <summary>Change an existing entry, replayed at each placement pass. Entries added here are not edited (define them as wanted).</summary>
        public static void Edit(Action<ZoneSystem.ZoneVegetation> edit) {
            if (edit == null) throw new ArgumentNullException("edit");
            Edits.Add(edit);
            ZoneSystem zs = ZoneSystem.instance;
            // With no zone system yet, the edit is only recorded and first applied at the next
            // setup pass.
            if (zs != null) Apply(zs, edit);
        }

        private static void Apply(ZoneSystem zs, Action<ZoneSystem.ZoneVegetation> edit) {
            if (zs.m_vegetation == null) return;
            foreach (ZoneSystem.ZoneVegetation veg in zs.m_vegetation) {
                if (Added.Contains(veg)) continue; // defined as wanted, not edited out from under its author
                // A throwing edit is logged for that entry, and the rest of the list still gets
                // it.
                try { edit(veg); } catch (Exception ex) { Log.Error("A vegetation edit failed on '" + (veg != null ? veg.m_name : "?") + "': " + ex.Message); }
            }
        }

        private static void SetupLocationsPostfix(ZoneSystem __instance) {
            try {
                // Every edit runs again on every pass, so an edit must give the same result when
                // reapplied to an entry it has already changed.
                foreach (Action<ZoneSystem.ZoneVegetation> edit in Edits) Apply(__instance, edit);
                foreach (ZoneSystem.ZoneVegetation veg in Added) {
                    // An entry whose prefab is gone by now is not appended, and Contains stops a
                    // second copy on repeated passes.
                    if (veg.m_prefab != null && !__instance.m_vegetation.Contains(veg)) __instance.m_vegetation.Add(veg);
                }
            } catch (Exception ex) {
                Log.Error("Adding vegetation failed: " + ex);
            }
        }
    }
}
