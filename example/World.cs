/*
 * The host's part: the game's main scene as it stands when a world loads, with a few of the game's
 * own objects (items, a build piece and its hammer, the processing stations, a creature spawn, a
 * bush, the English word list) so mods have something to build on. Everything wakes in the game's
 * order when the scene is activated; destroying the returned object ends the session.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RuneskaldExample {
    /// <summary>
    /// Builds the scene inactive, adds every part, then activates it at the end so the parts wake
    /// together.
    /// </summary>
    public static class World {
        /// <summary>
        /// The holder stays inactive, so every prefab parented under it is inactive in the
        /// hierarchy and never wakes.
        /// </summary>
        private static readonly GameObject Prefabs = Holder("Prefabs");

        public static GameObject Load() {
            // Added only when empty, so loading a second world does not list the word rows twice.
            if (Localization.StandInFiles.Count == 0)
                Localization.StandInFiles.Add(new TextAsset("key,English\nitem_wood,Wood\nitem_resin,Resin\npiece_workbench,Workbench\nsettings_attack,Attack\n"));
            var scene = new GameObject("_GameMain");
            scene.SetActive(false);
            Part<ZNet>(scene);

            var items = new List<GameObject>();
            // All eight are stackable to 50; their names are the ones the demo's recipe and
            // conversions ask for.
            foreach (var name in new[] { "Wood", "Resin", "CopperOre", "Copper", "RawMeat", "CookedMeat", "MeadBase", "Mead" })
                items.Add(Item(name, 50));
            var workbench = Prefab("piece_workbench", typeof(Piece), typeof(CraftingStation));
            workbench.GetComponent<Piece>().m_name = "$piece_workbench";
            workbench.GetComponent<CraftingStation>().m_name = "$piece_workbench";
            // The hammer stacks to 1 and carries the piece table that lists the workbench as
            // buildable.
            var hammer = Item("Hammer", 1);
            var table = hammer.AddComponent<PieceTable>();
            table.m_pieces.Add(workbench);
            hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = table;
            items.Add(hammer);
            var db = Part<ObjectDB>(scene);
            db.m_items.AddRange(items);
            var rested = ScriptableObject.CreateInstance<StatusEffect>();
            rested.name = "Rested";
            db.m_StatusEffects.Add(rested);

            // The workbench, the stations, the creature and the bush go only to ZNetScene;
            // ObjectDB holds just the items.
            var znetScene = Part<ZNetScene>(scene);
            znetScene.m_prefabs.AddRange(items);
            znetScene.m_prefabs.Add(workbench);
            znetScene.m_prefabs.Add(Prefab("fermenter", typeof(Fermenter)));
            znetScene.m_prefabs.Add(Prefab("smelter", typeof(Smelter)));
            znetScene.m_prefabs.Add(Prefab("piece_cookingstation", typeof(CookingStation)));
            var greyling = Prefab("Greyling");
            znetScene.m_prefabs.Add(greyling);
            var bush = Prefab("Bush01");
            znetScene.m_prefabs.Add(bush);

            var zones = Part<ZoneSystem>(scene);
            zones.m_vegetation.Add(new ZoneSystem.ZoneVegetation { m_name = "bush", m_prefab = bush });
            var spawnList = Part<SpawnSystemList>(scene);
            spawnList.m_spawners.Add(new SpawnSystem.SpawnData { m_name = "greyling", m_prefab = greyling });
            Part<SpawnSystem>(scene).m_spawnLists.Add(spawnList);

            Part<Game>(scene);
            Part<global::Console>(scene);
            Part<Chat>(scene);
            Part<MessageHud>(scene);
            Part<Menu>(scene);
            Part<TextInput>(scene);
            Part<Hud>(scene);
            Part<GameCamera>(scene);
            Part<InventoryGui>(scene);
            Part<KeyHints>(scene);
            Part<Minimap>(scene);

            // SetupLocations runs after activation, once the zone system has woken.
            scene.SetActive(true);
            zones.SetupLocations();
            return scene;
        }

        /// <summary>
        /// Each part gets its own child named after its type, kept at the parent's origin by
        /// passing false.
        /// </summary>
        private static T Part<T>(GameObject scene) where T : Component {
            var go = new GameObject(typeof(T).Name);
            go.transform.SetParent(scene.transform, false);
            return go.AddComponent<T>();
        }

        private static GameObject Holder(string name) {
            var holder = new GameObject(name);
            holder.SetActive(false);
            return holder;
        }

        private static GameObject Prefab(string name, params System.Type[] parts) {
            var go = new GameObject(name, parts);
            go.AddComponent<ZNetView>();
            go.transform.SetParent(Prefabs.transform, false);
            return go;
        }

        /// <summary>
        /// "CopperOre" gets the name "$item_copperore"; the drop prefab points back to the object
        /// itself.
        /// </summary>
        private static GameObject Item(string name, int stack) {
            var go = Prefab(name, typeof(ItemDrop));
            var shared = go.GetComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_name = "$item_" + name.ToLowerInvariant();
            shared.m_maxStackSize = stack;
            go.GetComponent<ItemDrop>().m_itemData.m_dropPrefab = go;
            return go;
        }
    }
}
