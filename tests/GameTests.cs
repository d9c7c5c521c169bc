/*
 * Drives the mod's console, translation, map and saved-data features through worlds opened by
 * Host.World. It reads console replies back from the chat buffer and checks localized text,
 * minimap pins, and custom data kept on the player, in the world save and on items. Registrations
 * made before a world opens, and files written beside the test DLL or in the players' folder, are
 * read as the world loads or when a reload command runs.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Runeskald.Commands;
using Runeskald.Data;
using Runeskald.Localization;
using Runeskald.Map;
using UnityEngine;
using Xunit;

namespace Runeskald.Tests {
    public class GameTests {
        /// <summary>
        /// Returns only the chat lines the command adds: it counts the buffer before the command
        /// and skips that many lines afterwards.
        /// </summary>
        private static List<string> Typed(string line) {
            var buffer = global::Console.instance.m_chatBuffer;
            int before = buffer.Count;
            global::Console.instance.TryRunCommand(line);
            return buffer.Skip(before).ToList();
        }

        [Fact]
        public void AModCommandRunsWhenTypedAndTakenNamesAreRefused() {
            Host.Boot();
            Assert.True(ModCommands.Add(new CommandDef { Name = "tests_sum", Description = "Adds numbers",
                Run = c => c.Reply("sum " + c.Args.Sum(int.Parse) + " of " + c.Count) }));
            // A second command with a taken name is refused, and so is echo, a name the game
            // already uses.
            Assert.False(ModCommands.Add(new CommandDef { Name = "tests_sum", Run = c => { } }));
            Assert.False(ModCommands.Add(new CommandDef { Name = "echo", Run = c => { } }));
            using (Host.World()) {
                // Quotes around an argument are stripped, so 1 2 "3" parse as three numbers,
                // giving sum 6 of 3.
                Assert.Equal(new[] { "sum 6 of 3" }, Typed("tests_sum 1 2 \"3\""));
                // help lists each mod command as its name, a dash and its description.
                Assert.Contains("tests_sum - Adds numbers", Typed("help"));
            }
        }

        [Fact]
        public void TheRuneskaldCommandTellsTheSessionModulesAndMods() {
            using (Host.World()) {
                // The first reply line names the session kind.
                Assert.Contains("session: SinglePlayer", Typed("runeskald")[0]);
                Assert.Contains(Typed("runeskald modules"), l => l.Contains("Session") && l.Contains("ON"));
                Assert.Contains(Typed("runeskald mods"), l => l.Contains("dalsalix.runeskald"));
            }
        }

        [Fact]
        public void TranslationsReachTheGamesTableWithTheLanguageChain() {
            Host.Boot();
            var dir = Path.Combine(Path.GetDirectoryName(typeof(GameTests).Assembly.Location), "Translations");
            Directory.CreateDirectory(dir);
            // The CSV has a key column and one column per language. tests_stone has no Runic text,
            // so under Runic it falls back to English, which shows below as Ruuna Stone.
            File.WriteAllText(Path.Combine(dir, "words.csv"), "key,English,Runic\ntests_rune,Rune,Ruuna\ntests_stone,Stone,\n");
            int applied = 0;
            Translations.LanguageApplied += () => applied++;
            Assert.Equal(3, Translations.LoadModFiles());
            // Added in code alongside the file's entries; all three keys must localize through the
            // game's own Localization.
            Translations.Add("English", "tests_word", "Word");
            Translations.AddLanguage("Runic", "Runes");
            Assert.Equal("Rune Stone Word", global::Localization.instance.Localize("$tests_rune $tests_stone $tests_word"));
            Assert.Contains("Runic", Translations.Languages);
            // The owner recorded is the name of the calling assembly, here the test assembly.
            Assert.Equal("Runeskald.Tests", Translations.GetOwner("English", "tests_word"));
            global::Localization.instance.SetupLanguage("Runic");
            Assert.Equal("Ruuna Stone", global::Localization.instance.Localize("$tests_rune $tests_stone"));
            // Switching back to English leaves the game in English for other tests. Both switches
            // count toward LanguageApplied, so at least two calls are expected.
            global::Localization.instance.SetupLanguage("English");
            Assert.True(applied >= 2);
        }

        [Fact]
        public void RuneskaldRereadsThePlayersTranslationsAndListsAPrefabsAssets() {
            using (Host.World()) {
                Directory.CreateDirectory(Translations.PlayersFolder);
                var file = Path.Combine(Translations.PlayersFolder, "English.json");
                // A players' English.json overrides the game's text for a key once the reload
                // command rereads the folder.
                File.WriteAllText(file, "{ \"item_resin\": \"Sap\" }");
                Typed("runeskald translations reload");
                Assert.Equal("Sap", global::Localization.instance.Localize("$item_resin"));
                File.WriteAllText(file, "{ \"item_resin\": \"Pitch\" }");
                Assert.Contains("No problems.", Typed("runeskald translations reload"));
                Assert.Equal("Pitch", global::Localization.instance.Localize("$item_resin"));
                // Deleting the file and reloading takes the override out again.
                File.Delete(file);
                Typed("runeskald translations reload");

                var icon = Sprite.Create(new Texture2D(1, 1), new Rect(0, 0, 1, 1), Vector2.zero);
                icon.name = "resin_icon";
                ZNetScene.instance.GetPrefab("Resin").GetComponent<ItemDrop>().m_itemData.m_shared.m_icons = new[] { icon };
                // The assets listing must name the icon set above and give the reference
                // rs~Resin#0 for it.
                Assert.Contains("icon 'resin_icon': rs~Resin#0", Typed("runeskald assets Resin"));
            }
        }

        [Fact]
        public void MapPinsAreAddedOnceTheMapHasLoaded() {
            Host.Boot();
            // Before the map has loaded, Add gives null.
            Assert.Null(MapPins.Add(Vector3.zero, "too early"));
            Minimap.PinData pin = null;
            // Because of pin ??, the handler adds a pin only the first time it runs.
            MapPins.MapReady += () => pin = pin ?? MapPins.Add(new Vector3(5, 0, 5), "Cairn");
            using (Host.World()) {
                Assert.Contains(pin, Minimap.instance.StandInPins);
                MapPins.Remove(pin);
                Assert.DoesNotContain(pin, Minimap.instance.StandInPins);
            }
        }

        [Fact]
        public void PlayerDataIsKeptWithTheCharacterAcrossSaveAndLoad() {
            Player loaded = null;
            PlayerData.Loaded += p => loaded = p;
            using (Host.World()) {
                var data = PlayerData.For("tests.mod");
                // Values are kept as text in the player's m_customData under the mod name, a slash
                // and the key, so 4 is stored as "4".
                Assert.True(data.Set("deaths", 4));
                data.Set("brave", true);
                Assert.Equal("4", Player.m_localPlayer.m_customData["tests.mod/deaths"]);
                // Remove returns true for a key that was there, and Keys then lists only deaths.
                Assert.True(data.Remove("brave"));
                Assert.Equal(new[] { "deaths" }, data.Keys);
            }
            using (Host.World()) {
                // Loaded fires with the local player when the second world loads the character,
                // and the saved value reads back from it.
                Assert.Same(Player.m_localPlayer, loaded);
                Assert.Equal(4, PlayerData.For("tests.mod", loaded).GetInt("deaths", 0));
                // brave was removed before the save, so the default comes back.
                Assert.False(PlayerData.For("tests.mod").GetBool("brave", false));
            }
        }

        [Fact]
        public void WorldDataIsWrittenOnSaveAndReadBackAndABadFileIsKeptAside() {
            using (Host.World()) {
                WorldData.For("tests.world").Set("bridges", 2);
                // World data is written when the world saves, into a tests.world.kv file somewhere
                // under the savedata folder of Host.Root.
                ZNet.instance.Save();
            }
            string file;
            using (Host.World()) {
                Assert.Equal(2, WorldData.For("tests.world").GetInt("bridges", 0));
                file = Directory.GetFiles(Path.Combine(Host.Root, "savedata"), "tests.world.kv", SearchOption.AllDirectories).Single();
            }
            // After this file is overwritten, the next load must give defaults and a file named
            // with .unreadable added must exist.
            File.WriteAllText(file, "\u0000 not kv");
            using (Host.World()) {
                Assert.Equal(0, WorldData.For("tests.world").GetInt("bridges", 0));
                Assert.True(File.Exists(file + ".unreadable"));
            }
        }

        [Fact]
        public void ItemDataLivesInTheItemsCustomData() {
            var item = new ItemDrop.ItemData();
            var data = ItemValues.For("tests.mod", item);
            // A fresh ItemData is not stackable.
            Assert.True(ItemValues.IsStackable(item) == false);
            Assert.True(data.Set("rune", "fire"));
            // Item values sit in the item's m_customData under the same mod/key form, so Clone
            // carries them over to the copy.
            Assert.Equal("fire", item.m_customData["tests.mod/rune"]);
            Assert.Equal("fire", ItemValues.For("tests.mod", item.Clone()).Get("rune"));
            // Set returns true for the float, and GetFloat on the first accessor reads the same
            // value back.
            Assert.Equal(1.5f, ItemValues.For("tests.mod", item).Set("weight", 1.5f) ? data.GetFloat("weight", 0f) : 0f);
        }
    }
}
