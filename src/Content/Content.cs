/*
 * Holds mod-registered items, status effects and recipes, along with saved recipe edits, and
 * writes them into the game's ObjectDB and ZNetScene. ContentModule patches
 * ObjectDB.Awake/CopyOtherDB and ZNetScene.Awake. Each ObjectDB postfix fires VanillaReady once;
 * Apply then injects items and effects, refreshes the registers if either list grew, adds recipes
 * and pieces, and raises ObjectDBReady. Registrations made after load reach the live tables
 * through ApplyLive. Injection skips entries already present by reference or by name, so running
 * it again on the same table adds nothing twice.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Runeskald.Core;
using UnityEngine;

namespace Runeskald.Content {
    /// Adds registered content to the game's tables. Injection appends at the end of the vanilla lists,
    /// so indices of vanilla entries never change.
    public static class ContentModule {
        /// <summary>
        /// Filled by the member check in Init. Apply reaches it from the module's patches or from
        /// ApplyLive, and both of those require the module to be active.
        /// </summary>
        static MethodInfo _updateRegisters;
        static bool _vanillaFired;
        /// <summary>
        /// Depth counter that is non-zero while VanillaReady handlers run, so registrations they
        /// make do not start a nested Apply; the Apply call that follows picks those registrations
        /// up.
        /// </summary>
        static int _inTableSetup;

        public static event Action VanillaReady;
        public static event Action<ObjectDB> ObjectDBReady;
        public static event Action<ZNetScene> SceneReady;

        /// True once the vanilla prefabs are known.
        public static bool IsVanillaReady { get { return _vanillaFired; } }

        internal static void Init() {
            var members = new List<MemberInfoCheck>();
            members.Add(MemberInfoCheck.Method(typeof(ObjectDB), "UpdateRegisters", Type.EmptyTypes, out _updateRegisters));
            // These members are checked, not patched: if either is missing, the whole module stays
            // off.
            members.Add(MemberInfoCheck.Field(typeof(ZNetScene), "m_namedPrefabs", out Prefabs.NamedPrefabsField));
            Patches.Apply("Content", new List<PatchSpec> {
                PatchSpec.Of(typeof(ObjectDB), "Awake", null, PatchKind.Postfix, typeof(ContentModule), "ObjectDBPostfix"),
                PatchSpec.Of(typeof(ObjectDB), "CopyOtherDB", new[] { typeof(ObjectDB) }, PatchKind.Postfix, typeof(ContentModule), "ObjectDBPostfix"),
                // The mod's prefabs are added before ZNetScene.Awake indexes the prefabs.
                PatchSpec.Of(typeof(ZNetScene), "Awake", null, PatchKind.Prefix, typeof(ContentModule), "ScenePrefix"),
                PatchSpec.Of(typeof(ZNetScene), "Awake", null, PatchKind.Postfix, typeof(ContentModule), "ScenePostfix")
            }, members);
        }

        /// ObjectDB.Awake/CopyOtherDB finished: content can be injected.
        static void ObjectDBPostfix(ObjectDB __instance) {
            // A table without items is left alone: no event is raised and nothing is injected.
            if (__instance == null || __instance.m_items == null || __instance.m_items.Count == 0) return;
            Prefabs.ForgetLoadedIndex();
            _inTableSetup++;
            try {
                // VanillaReady fires only for the first populated ObjectDB; later
                // Awake/CopyOtherDB calls go straight to Apply.
                if (!_vanillaFired) {
                    _vanillaFired = true;
                    SafeEvents.Invoke(VanillaReady, "ContentModule.VanillaReady");
                }
            } finally {
                _inTableSetup--;
            }
            Apply(__instance);
            Runeskald.Assets.GameAssets.WorldReady(ZNetScene.instance != null);
        }

        internal static void Apply(ObjectDB db) {
            try {
                // The non-short-circuit | makes both injections run even when items already
                // reported a change; UpdateRegisters is called only if at least one of them added
                // something.
                if (Items.InjectInto(db) | StatusEffects.InjectInto(db))
                    _updateRegisters.Invoke(db, null);
                Recipes.InjectInto(db);
                Pieces.InjectInto(db);
            } catch (Exception e) {
                Log.Error("Adding content to the item table failed: " + e);
            }
            // Raised even when the injection above failed, since that failure is only logged.
            SafeEvents.Invoke(ObjectDBReady, db, "ContentModule.ObjectDBReady");
        }

        /// Prefix of ZNetScene.Awake: the mod's prefabs are added before the game indexes them.
        static void ScenePrefix(ZNetScene __instance) {
            Prefabs.ForgetLoadedIndex();
            try { Prefabs.InjectBeforeAwake(__instance); }
            catch (Exception e) { Log.Error("Adding prefabs to the world failed: " + e); }
        }

        static void ScenePostfix(ZNetScene __instance) {
            // Runs after Awake, so the station conversions land in the scene the game has just set
            // up; a failure here does not stop SceneReady.
            try { Conversions.InjectInto(__instance); }
            catch (Exception e) { Log.Error("Adding station conversions failed: " + e); }
            SafeEvents.Invoke(SceneReady, __instance, "ContentModule.SceneReady");
            Runeskald.Assets.GameAssets.WorldReady(ObjectDB.instance != null && ObjectDB.instance.m_items.Count > 0);
        }

        /// Live registrations after load: called by Items.Add etc. Applies to the live ObjectDB and ZNetScene.
        internal static void ApplyLive() {
            // Before load, or with the module off, registrations only go into the lists and wait
            // for the next table setup.
            if (!Patches.IsActive("Content")) return;
            if (_inTableSetup > 0) return;
            // An ObjectDB with no items is skipped, matching the guard in ObjectDBPostfix.
            if (ObjectDB.instance != null && ObjectDB.instance.m_items.Count > 0)
                Apply(ObjectDB.instance);
            if (ZNetScene.instance != null)
                Conversions.InjectInto(ZNetScene.instance);
        }

        internal static string Owner(Assembly a) {
            return a == null ? "unknown" : a.GetName().Name;
        }
    }

    /// <summary>Which mod owns what: the plugin GUID behind an assembly.</summary>
    public static class ContentRegistry {
        /// <summary>The GUID of the plugin class in the assembly; its name when it holds none.</summary>
        public static string OwnerGuid(Assembly a) {
            if (a == null) return ContentModule.Owner(a);
            foreach (var type in a.GetTypes()) {
                var plugin = (BepInEx.BepInPlugin)Attribute.GetCustomAttribute(type, typeof(BepInEx.BepInPlugin));
                if (plugin != null) return plugin.GUID;
            }
            return ContentModule.Owner(a);
        }
    }

    public static class Items {
        static readonly List<GameObject> List = new List<GameObject>();

        /// Adds an item to every present and future ObjectDB.
        public static bool Add(GameObject itemPrefab, RecipeDef recipe = null) {
            // Items are kept by reference, so a prefab added twice is registered and listed once;
            // a repeat call can still attach another recipe.
            if (itemPrefab == null) throw new ArgumentNullException("itemPrefab");
            if (itemPrefab.GetComponent<ItemDrop>() == null) {
                Log.Error("'" + itemPrefab.name + "' has no ItemDrop; not an item.");
                return false;
            }
            if (!List.Contains(itemPrefab)) {
                // If Prefabs.Register refuses the prefab, nothing is listed and any recipe passed
                // with it is ignored.
                if (!Prefabs.Register(itemPrefab, Assembly.GetCallingAssembly())) return false;
                List.Add(itemPrefab);
            }
            if (recipe != null) {
                // A recipe without an item name is pointed at this prefab: for example, prefab
                // "Blade" gives RecipeDef.Item "Blade", and Recipes.Add then names it
                // "Recipe_Blade".
                if (string.IsNullOrEmpty(recipe.Item)) recipe.Item = itemPrefab.name;
                Recipes.Add(recipe);
            }
            ContentModule.ApplyLive();
            return true;
        }

        static string SharedName(GameObject item) {
            var drop = item.GetComponent<ItemDrop>();
            var name = drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null ? drop.m_itemData.m_shared.m_name : null;
            // An empty shared name counts as none, so such items are checked by prefab name only.
            return string.IsNullOrEmpty(name) ? null : name;
        }

        /// Adds every entry to the item database. An item is skipped when its prefab name or its shared item name
        /// (m_shared.m_name) is already in the table; the existing one is kept.
        internal static bool InjectInto(ObjectDB db) {
            var added = false;
            // Both lookups are built lazily when the first item needs adding, then updated as
            // items are added, so two mod items also clash with each other.
            HashSet<string> existing = null;
            Dictionary<string, string> sharedTaken = null;
            foreach (var item in List) {
                if (item == null || db.m_items.Contains(item)) continue;
                if (existing == null) {
                    existing = new HashSet<string>(StringComparer.Ordinal);
                    sharedTaken = new Dictionary<string, string>(StringComparer.Ordinal);
                    foreach (var g in db.m_items) {
                        if (g == null) continue;
                        existing.Add(g.name);
                        var sharedName = SharedName(g);
                        // When several table entries have the same shared name, the first one is
                        // kept as the clash partner named in warnings.
                        if (sharedName != null && !sharedTaken.ContainsKey(sharedName)) sharedTaken[sharedName] = g.name;
                    }
                }
                if (existing.Contains(item.name)) {
                    Log.WarnOnce("dupitem:" + item.name, "Item '" + item.name + "' already exists in the item table; the other one is kept.");
                    continue;
                }
                var shared = SharedName(item);
                string clash;
                // Example: a clone "MyAxe" of a vanilla axe still carries the axe's shared name,
                // so it is refused and the warning names the vanilla prefab.
                if (shared != null && sharedTaken.TryGetValue(shared, out clash)) {
                    Log.WarnOnce("dupshared:" + item.name, "Item '" + item.name + "' has the same item name '" + shared + "' as '" + clash + "' (a clone keeps its source's name); not added. Set ItemDrop.m_itemData.m_shared.m_name to a name of its own.");
                    continue;
                }
                existing.Add(item.name);
                if (shared != null) sharedTaken[shared] = item.name;
                db.m_items.Add(item);
                added = true;
            }
            return added;
        }
    }

    public static class StatusEffects {
        static readonly List<StatusEffect> List = new List<StatusEffect>();

        /// Adds an effect to every ObjectDB.
        public static void Add(StatusEffect effect) {
            if (effect == null) throw new ArgumentNullException("effect");
            // Effects are kept by reference; the same instance added twice is listed once.
            if (!List.Contains(effect)) List.Add(effect);
            ContentModule.ApplyLive();
        }

        /// Adds every entry to the effect database. If a name already exists (e.g. a mod adding the same effect twice):
        /// skip it and warn once.
        internal static bool InjectInto(ObjectDB db) {
            var added = false;
            foreach (var effect in List) {
                if (effect == null || db.m_StatusEffects.Contains(effect)) continue;
                // Detects a different effect instance with the same name hash that is already in
                // the table.
                if (db.GetStatusEffect(effect.NameHash()) != null) {
                    Log.WarnOnce("dupse:" + effect.name, "Status effect '" + effect.name + "' already exists; the other one is kept.");
                    continue;
                }
                db.m_StatusEffects.Add(effect);
                added = true;
            }
            return added;
        }
    }

    public static class Recipes {
        /// <summary>
        /// Keyed by recipe name; Add with an existing name overwrites the definition, and the next
        /// injection rebuilds into the same Recipe object.
        /// </summary>
        static readonly Dictionary<string, RecipeDef> Defs = new Dictionary<string, RecipeDef>(StringComparer.Ordinal);
        /// Recipe objects built once per definition and reused, so later rebuilds and edits land on the same object.
        static readonly Dictionary<string, Recipe> Built = new Dictionary<string, Recipe>(StringComparer.Ordinal);
        /// <summary>
        /// Holds the edits for each recipe name in the order they were added; they are never
        /// removed.
        /// </summary>
        static readonly Dictionary<string, List<Action<Recipe>>> Edits = new Dictionary<string, List<Action<Recipe>>>(StringComparer.Ordinal);

        /// Adds a recipe to the current database and every future one. A definition with the same name replaces the earlier one.
        public static void Add(RecipeDef def) {
            if (def == null) throw new ArgumentNullException("def");
            if (string.IsNullOrEmpty(def.Item)) throw new ArgumentException("RecipeDef.Item is empty");
            if (string.IsNullOrEmpty(def.Name)) def.Name = "Recipe_" + def.Item;
            Defs[def.Name] = def;
            ContentModule.ApplyLive();
        }

        public static void Disable(string recipeName) {
            // Stored like any other edit, so the recipe is disabled again after every injection,
            // even if its definition sets Enabled.
            Edit(recipeName, r => r.m_enabled = false);
        }

        /// Changes an existing recipe in the database (vanilla or mod). The edit is saved
        /// and re-applied every time content is added to an item table.
        public static void Edit(string recipeName, Action<Recipe> edit) {
            if (string.IsNullOrEmpty(recipeName) || edit == null) throw new ArgumentException("recipe name and edit are required");
            List<Action<Recipe>> list;
            if (!Edits.TryGetValue(recipeName, out list)) Edits[recipeName] = list = new List<Action<Recipe>>();
            list.Add(edit);
            ContentModule.ApplyLive();
        }

        internal static void InjectInto(ObjectDB db) {
            foreach (var def in Defs.Values) {
                var recipe = Build(def, db);
                // Build returns the reused object, so a recipe already in this table is found by
                // reference and is not added again.
                if (recipe == null || db.m_recipes.Contains(recipe)) continue;
                var same = false;
                // A different recipe with the same name, vanilla or from another mod, wins, and
                // this definition is skipped.
                foreach (var r in db.m_recipes)
                    if (r != null && r.name == recipe.name) { same = true; break; }
                if (same) { Log.WarnOnce("duprecipe:" + recipe.name, "Recipe '" + recipe.name + "' already exists; the other one is kept."); continue; }
                db.m_recipes.Add(recipe);
            }
            if (Edits.Count == 0) return;
            // Every saved edit runs again on each injection, including on recipes it already
            // changed, so an edit must give the same result when repeated.
            foreach (var r in db.m_recipes) {
                if (r == null) continue;
                List<Action<Recipe>> list;
                if (!Edits.TryGetValue(r.name, out list)) continue;
                foreach (var edit in list) {
                    // A throwing edit is logged, and the remaining edits still run.
                    try { edit(r); }
                    catch (Exception e) { Log.Error("Edit of recipe '" + r.name + "' failed: " + e); }
                }
            }
        }

        static Recipe Build(RecipeDef def, ObjectDB db) {
            var prefab = db.GetItemPrefab(def.Item);
            var item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            // Any unresolved item, cost item or crafting station skips the recipe for this table;
            // the recipe is retried on the next injection because Defs keeps it.
            if (item == null) { Log.WarnOnce("recipeitem:" + def.Name, "Recipe '" + def.Name + "': item '" + def.Item + "' does not exist; recipe skipped."); return null; }
            Piece.Requirement[] requirements;
            if (!Requirements.Resolve(def.Requirements, db, "recipe '" + def.Name + "'", out requirements)) return null;
            CraftingStation station = null, repairStation = null;
            if (!string.IsNullOrEmpty(def.CraftingStation)) {
                station = Prefabs.Find<CraftingStation>(def.CraftingStation);
                if (station == null) { Log.WarnOnce("recipestation:" + def.Name, "Recipe '" + def.Name + "': crafting station '" + def.CraftingStation + "' does not exist; recipe skipped."); return null; }
            }
            // A repair station that cannot be found is left null, and the recipe is still built.
            if (!string.IsNullOrEmpty(def.RepairStation)) repairStation = Prefabs.Find<CraftingStation>(def.RepairStation);
            Recipe recipe;
            // The object is created only on the first successful build of a name; a destroyed one,
            // which Unity compares as null, is replaced.
            if (!Built.TryGetValue(def.Name, out recipe) || recipe == null) {
                recipe = ScriptableObject.CreateInstance<Recipe>();
                recipe.name = def.Name;
                Built[def.Name] = recipe;
            }
            recipe.m_item = item;
            // Values below 1 are raised to 1, so Amount 0 or -2 gives 1; MinStationLevel is
            // clamped the same way.
            recipe.m_amount = Math.Max(1, def.Amount);
            recipe.m_enabled = def.Enabled;
            recipe.m_craftingStation = station;
            recipe.m_repairStation = repairStation;
            recipe.m_minStationLevel = Math.Max(1, def.MinStationLevel);
            recipe.m_requireOnlyOneIngredient = def.RequireOnlyOneIngredient;
            recipe.m_qualityResultAmountMultiplier = def.QualityResultAmountMultiplier;
            recipe.m_listSortWeight = def.ListSortWeight;
            recipe.m_resources = requirements;
            return recipe;
        }
    }

    internal static class Requirements {
        internal static bool Resolve(List<RequirementDef> defs, ObjectDB db, string what, out Piece.Requirement[] result) {
            // A null list gives an empty array and success; a single missing cost item fails the
            // whole list, so the caller skips the recipe.
            result = new Piece.Requirement[defs == null ? 0 : defs.Count];
            for (var i = 0; i < result.Length; i++) {
                var d = defs[i];
                var prefab = d == null ? null : db.GetItemPrefab(d.Item);
                var item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (item == null) {
                    // The warning key includes the caller's text and the item name, so each recipe
                    // warns once per missing item.
                    Log.WarnOnce("req:" + what + ":" + (d == null ? "" : d.Item), what + ": cost item '" + (d == null ? "(null)" : d.Item) + "' does not exist; skipped.");
                    return false;
                }
                result[i] = new Piece.Requirement { m_resItem = item, m_amount = d.Amount, m_amountPerLevel = d.AmountPerLevel, m_recover = d.Recover };
            }
            return true;
        }
    }
}
