/*
 * Tests how content registered with the mod reaches the game. Items, recipes, pieces, status
 * effects, conversions, skills, spawns and vegetation are added before a world opens, then checked
 * in the ObjectDB, scene prefabs and systems once Host.World has loaded. Edits made in one world
 * must show again in the next. Other tests cover finding, cloning and registering prefabs, loading
 * a bundle file written beside the test DLL, and swapping named placeholder children of a mod
 * prefab for copies of game objects.
 */
using System.IO;
using System.Reflection;
using Runeskald.Assets;
using Runeskald.Content;
using Runeskald.Worldgen;
using UnityEngine;
using Xunit;

namespace Runeskald.Tests {
    public class ContentTests {
        [Fact]
        public void ItemsRecipesAndPiecesAreInjectedWhenTheWorldLoadsAndEditsReplay() {
            Host.Boot();
            var blade = Host.Prefab("TestBlade", typeof(ItemDrop));
            blade.GetComponent<ItemDrop>().m_itemData.m_shared.m_name = "$item_testblade";
            // The recipe names its station and ingredient by prefab name; loading the world must
            // resolve them to the game's objects, checked below through the station's
            // $piece_workbench display name and the Wood resource.
            Assert.True(Items.Add(blade, new RecipeDef { Item = "TestBlade", CraftingStation = "piece_workbench",
                Requirements = { new RequirementDef("Wood", 2) } }));
            var stone = Host.Prefab("piece_teststone", typeof(Piece));
            Assert.True(Pieces.Add(stone, new PieceDef { Requirements = { new RequirementDef("Wood", 1) } }));
            var effect = ScriptableObject.CreateInstance<StatusEffect>();
            effect.name = "TestBlessing";
            StatusEffects.Add(effect);
            int ready = 0;
            // Subscribed before the world opens so the first ObjectDB load is counted; the handler
            // stays attached after the test.
            ContentModule.ObjectDBReady += db => ready++;

            using (Host.World()) {
                var db = ObjectDB.instance;
                Assert.True(ready > 0);
                Assert.Same(blade, db.GetItemPrefab("TestBlade"));
                // Status effects are looked up by the stable hash of their name.
                Assert.Same(effect, db.GetStatusEffect("TestBlessing".GetStableHashCode()));
                // The injected recipe is named Recipe_ plus the item name.
                var recipe = db.m_recipes.Find(r => r.name == "Recipe_TestBlade");
                Assert.Equal("$piece_workbench", recipe.m_craftingStation.m_name);
                Assert.Equal("Wood", recipe.m_resources[0].m_resItem.name);
                // A piece becomes buildable by being added to the build-piece table of the Hammer
                // item.
                Assert.Contains(stone, db.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces);
                Assert.Same(stone, Pieces.Get("piece_teststone"));
                // A name the game holds is refused.
                Assert.False(Items.Add(Host.Prefab("Wood", typeof(ItemDrop))));
                // Both changes reach the live recipe at once and are also kept, so the next world
                // must show amount 3 and the recipe still disabled.
                Recipes.Edit("Recipe_TestBlade", r => r.m_amount = 3);
                Recipes.Disable("Recipe_TestBlade");
                Assert.False(recipe.m_enabled);
            }
            using (Host.World()) {
                var recipe = ObjectDB.instance.m_recipes.Find(r => r.name == "Recipe_TestBlade");
                Assert.Equal(3, recipe.m_amount);
                Assert.False(recipe.m_enabled);
            }
        }

        [Fact]
        public void PrefabsAreFoundClonedAndRegisteredIntoTheLiveScene() {
            using (Host.World()) {
                // Prefabs.Find returns the scene's own prefab object.
                Assert.Same(ZNetScene.instance.GetPrefab("smelter"), Prefabs.Find("smelter"));
                Assert.NotNull(Prefabs.Find<ItemDrop>("Resin"));
                Assert.Equal("piece_workbench", Prefabs.Find("piece_workbench").name);
                // Clone copies Resin under the new name. Register adds it to the live ZNetScene,
                // and a second prefab with the same name is refused.
                var copy = Prefabs.Clone("Resin", "TestAmber");
                Assert.True(Prefabs.Register(copy));
                Assert.Same(copy, ZNetScene.instance.GetPrefab("TestAmber"));
                Assert.False(Prefabs.Register(Prefabs.Clone("Resin", "TestAmber")));
            }
        }

        [Fact]
        public void ConversionsGoIntoTheStationsOfTheScene() {
            // Registered before any world exists, and each must appear in its station prefab when
            // the world loads: the fermenter's 4 is its produced count and the cooking station's
            // 30 its cook time.
            Conversions.AddSmelter("CopperOre", "Copper");
            Conversions.AddFermenter("MeadBase", "Mead", 4);
            Conversions.AddCooking("RawMeat", "CookedMeat", 30f);
            using (Host.World()) {
                var smelt = Prefabs.Find<Smelter>("smelter").m_conversion.Find(c => c.m_from.name == "CopperOre");
                Assert.Equal("Copper", smelt.m_to.name);
                Assert.Equal(4, Prefabs.Find<Fermenter>("fermenter").m_conversion.Find(c => c.m_from.name == "MeadBase").m_producedItems);
                Assert.Equal(30f, Prefabs.Find<CookingStation>("piece_cookingstation").m_conversion.Find(c => c.m_from.name == "RawMeat").m_cookTime);
            }
        }

        [Fact]
        public void ACustomSkillIsRaisedByTheModAndByTheGamesCheats() {
            Host.Boot();
            // Add returns the skill's id, and IdOf maps the identifier back to that id.
            var skill = CustomSkills.Add(new SkillDefinition { Identifier = "tests.weaving", Name = "Weaving" });
            Assert.Equal(skill, CustomSkills.IdOf("tests.weaving"));
            using (Host.World()) {
                var player = Player.m_localPlayer;
                Assert.True(player.GetSkills().IsSkillValid(skill));
                CustomSkills.Raise(player, skill, 3f);
                Assert.Equal(3f, CustomSkills.GetLevel(player, skill));
                // Cheats are on for the console commands and off again at the end. The game's
                // raiseskill and resetskill must take the custom skill by display name or by
                // identifier.
                Terminal.m_cheat = true;
                global::Console.instance.TryRunCommand("raiseskill Weaving 10");
                // 3 from Raise plus 10 from the command gives 13.
                Assert.Equal(13f, CustomSkills.GetLevel(player, skill));
                global::Console.instance.TryRunCommand("raiseskill tests.weaving 2");
                // 13 plus 2 makes level 15, which must read as a factor of 0.15, checked to three
                // decimal places.
                Assert.Equal(0.15f, CustomSkills.GetFactor(player, skill), 3);
                global::Console.instance.TryRunCommand("resetskill all");
                Assert.Equal(0f, CustomSkills.GetLevel(player, skill));
                Terminal.m_cheat = false;
            }
        }

        [Fact]
        public void SpawnsAndVegetationAreAddedAndEditedAsTheWorldSetsUp() {
            Host.Boot();
            var troll = Host.Prefab("TestTroll");
            // This entry has no prefab and is refused.
            Assert.False(Spawns.Add(new SpawnSystem.SpawnData { m_name = "none" }));
            Assert.True(Spawns.Add(new SpawnSystem.SpawnData { m_name = "testtroll", m_prefab = troll }));
            // An Edit callback runs over every spawn entry, so it picks its entry by name; the
            // change must show in the world's SpawnSystem once the world sets up.
            Spawns.Edit(s => { if (s.m_name == "greyling") s.m_maxSpawned = 7; });
            Assert.True(Vegetation.Add(new ZoneSystem.ZoneVegetation { m_name = "testshrub", m_prefab = Host.Prefab("TestShrub") }));
            Vegetation.Edit(v => { if (v.m_name == "bush") v.m_enable = false; });
            using (var world = Host.World()) {
                var spawners = world.Scene.GetComponentInChildren<SpawnSystem>().m_spawners;
                Assert.Contains(spawners, s => s.m_prefab == troll);
                Assert.Equal(7, spawners.Find(s => s.m_name == "greyling").m_maxSpawned);
                Assert.Contains(ZoneSystem.instance.m_vegetation, v => v.m_name == "testshrub");
                Assert.False(ZoneSystem.instance.m_vegetation.Find(v => v.m_name == "bush").m_enable);
            }
        }

        [Fact]
        public void AModBundleBesideTheDllLoadsItsAssets() {
            Host.Boot();
            var dir = Path.GetDirectoryName(typeof(ContentTests).Assembly.Location);
            // The bundle written here is a text listing: a header line with the bundle name, then
            // one asset path and type per line, tab-separated.
            File.WriteAllText(Path.Combine(dir, "testbundle"), "RSBUNDLE testbundle\nassets/rs/lantern.prefab\tGameObject\nassets/rs/glow.png\tTexture2D\n");
            File.WriteAllText(Path.Combine(dir, "notes.txt"), "runes");
            // The mod folder is the folder of the test DLL, where the bundle was written.
            Assert.Equal(dir, ModAssets.ModFolder());
            var bundle = ModAssets.LoadBundle("testbundle");
            Assert.NotNull(bundle);
            // Loading the same bundle again returns the same object.
            Assert.Same(bundle, ModAssets.LoadBundle("testbundle"));
            // Assets are found by short name: lantern matches assets/rs/lantern.prefab.
            Assert.Equal("lantern", ModAssets.Load<GameObject>(bundle, "lantern").name);
            Assert.Null(ModAssets.Load<GameObject>(bundle, "nothing"));
            Assert.Null(ModAssets.LoadBundle("missingbundle"));
        }

        [Fact]
        public void StandInsInAModPrefabAreSwappedForTheGamesObjects() {
            using (Host.World()) {
                var torch = Host.Prefab("TestTorch");
                // A child named rs~ followed by a game prefab name marks a place for that prefab,
                // and Fill must put a copy named Resin there.
                var stand = new GameObject("rs~Resin");
                stand.transform.SetParent(torch.transform, false);
                stand.transform.localPosition = new Vector3(1, 2, 3);
                var filled = GameAssets.Fill(torch);
                var child = filled.transform.Find("Resin");
                Assert.NotNull(child);
                // A networked object of the game is copied for its looks only: its scripts go.
                Assert.Null(child.GetComponent<ItemDrop>());
                Assert.Null(child.GetComponent<ZNetView>());
                // The copy keeps the placeholder's local position.
                Assert.Equal(new Vector3(1, 2, 3), child.localPosition);
                // GameAssets.Find resolves a game name to the scene's own prefab.
                Assert.Same(ZNetScene.instance.GetPrefab("Resin"), GameAssets.Find<GameObject>("Resin"));
            }
        }
    }
}
