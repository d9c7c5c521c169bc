/*
 * A second mod's part, as another mod calls Runeskald's API: its config synced from the server,
 * its words, an item with a recipe, a build piece, conversions, a skill, a spawn, a map pin,
 * player/world/item data, a network channel, console commands, a hotkey with its key hint, a
 * window and a title-menu button. Try it with the console commands it adds (type "help").
 */
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using Runeskald.Commands;
using Runeskald.Compat;
using Runeskald.Content;
using Runeskald.Data;
using Runeskald.Input;
using Runeskald.Localization;
using Runeskald.Map;
using Runeskald.Net;
using Runeskald.Pure;
using Runeskald.Sync;
using Runeskald.UI;
using Runeskald.Worldgen;
using UnityEngine;

namespace RuneskaldExample {
    [BepInPlugin(Id, "RuneDemo", "1.0.0")]
    [RuneskaldMod(ModRequirement.Required, VersionMatch.Minor)]
    public sealed class DemoMod : BaseUnityPlugin {
        /// <summary>
        /// The same Id is the plugin's id, the prefix of the skill identifier
        /// ("example.runedemo.runecraft") and the name under which PlayerData, WorldData and
        /// ItemValues keep this mod's values.
        /// </summary>
        private const string Id = "example.runedemo";
        /// <summary>
        /// Null until the hotkey first fires; ToggleWindow builds the window once and then only
        /// shows or hides it.
        /// </summary>
        private GameObject _window;

        private void Awake() {
            var greeting = Config.Bind("General", "Greeting", "Hello", "What demo_hello says; the server's value is in force, and an admin may change it.");
            var windowKey = Config.Bind("Keys", "Window", new KeyboardShortcut(KeyCode.F8), "Opens the demo window.");
            // The handle's Id is what demo_greeting sends with its edit request; demo_hello reads
            // greeting.Value when it runs, so it answers with whatever value is in force at that
            // moment.
            var config = ConfigSync.For(this).Add(greeting, SyncMode.Free);
            // The handler reads exactly one string, matching the single Write in demo_ping:
            // "!"-free input "demo_ping hi" sends "hi" and comes back as "pong: hi".
            var ping = RuneNet.RegisterRequests("runedemo/ping", (from, request) => {
                var answer = new ZPackage();
                answer.Write("pong: " + request.ReadString());
                return answer;
            });

            // The keys are written without "$"; the item and piece names below and demo_hello's
            // Localize calls refer to them as "$item_runesword", "$piece_runestone" and
            // "$demo_greets".
            Translations.Add("English", new Dictionary<string, string> {
                { "item_runesword", "Rune Sword" }, { "piece_runestone", "Rune Stone" }, { "demo_greets", "greets you" } });
            var sword = new GameObject("RuneSword", typeof(ItemDrop), typeof(ZNetView));
            // An inactive GameObject's components do not run Awake, so the prefab is not woken as
            // a live object in the scene.
            sword.SetActive(false);
            sword.GetComponent<ItemDrop>().m_itemData.m_shared.m_name = "$item_runesword";
            // "RuneSword" must match the GameObject's name; the station and both requirements name
            // prefabs that World.Load registers.
            Items.Add(sword, new RecipeDef { Name = "Recipe_RuneSword", Item = "RuneSword", CraftingStation = "piece_workbench",
                Requirements = { new RequirementDef("Wood", 4), new RequirementDef("Resin", 2) } });
            var stone = new GameObject("piece_runestone", typeof(Piece), typeof(ZNetView));
            stone.SetActive(false);
            Pieces.Add(stone, new PieceDef { Name = "$piece_runestone", CraftingStation = "piece_workbench",
                Requirements = { new RequirementDef("Wood", 10) } });
            // Each input and output names an item that World.Load registers, and each kind has its
            // station prefab (fermenter, smelter, piece_cookingstation) in the scene.
            Conversions.AddFermenter("MeadBase", "Mead");
            Conversions.AddSmelter("CopperOre", "Copper");
            Conversions.AddCooking("RawMeat", "CookedMeat");
            var runecraft = CustomSkills.Add(new SkillDefinition { Identifier = Id + ".runecraft", Name = "Runecraft" });
            Spawns.Edit(spawn => spawn.m_maxSpawned = 3);
            Vegetation.Edit(vegetation => vegetation.m_max = 20f);

            MapPins.MapReady += () => MapPins.Add(Vector3.zero, "Rune stone");
            // On the first load GetInt falls back to 0, so visits becomes 1; each later load adds
            // one more.
            PlayerData.Loaded += player => PlayerData.For(Id, player).Set("visits", PlayerData.For(Id, player).GetInt("visits", 0) + 1);

            // The returned handle is reused for the key hint, so the hint shows the key bound in
            // the "Keys" section (F8 unless changed).
            var hotkey = Hotkeys.Add(windowKey, ToggleWindow);
            ModKeyHints.ForItem("RuneSword", HintLine.For("Open the rune window", hotkey));
            // The title menu exists only in a process with graphics; a dedicated server never
            // builds it, so there the button is not seen.
            MainMenu.AddButton("Rune Demo", () => Logger.LogInfo("The Rune Demo menu button was clicked"));

            // With defaults after one load this replies "Hello, Rune Sword greets you (visits 1)".
            ModCommands.Add(new CommandDef { Name = "demo_hello", Description = "Greets you with the server's greeting",
                Run = c => c.Reply(greeting.Value + ", " + Translations.Localize("$item_runesword") + " " + Translations.Localize("$demo_greets")
                    + " (visits " + PlayerData.For(Id).GetInt("visits", 0) + ")") });
            ModCommands.Add(new CommandDef { Name = "demo_ping", Description = "[text] Asks the server over the demo channel",
                Run = c => {
                    var request = new ZPackage();
                    request.Write(c.ArgsAll);
                    ping.RequestFromServer(request, (from, answer) => c.Reply(answer.ReadString()), () => c.Reply("no answer"));
                } });
            ModCommands.Add(new CommandDef { Name = "demo_count", Description = "Counts in the world's data on the server",
                Target = CommandTarget.Server, Run = c => {
                    var world = WorldData.For(Id);
                    world.Set("count", world.GetInt("count", 0) + 1);
                    c.Reply("count " + world.GetInt("count", 0));
                } });
            ModCommands.Add(new CommandDef { Name = "demo_greeting", Description = "[text] Asks the server to change the greeting (admins)",
                Run = c => ConfigSync.RequestEdit(config.Id, "General", "Greeting", c.ArgsAll, (result, why) => c.Reply(result + " " + why)) });
            ModCommands.Add(new CommandDef { Name = "demo_skill", Description = "Raises Runecraft",
                Run = c => {
                    // Uses the local player, so the command needs one spawned; each call adds 5
                    // and replies with the level read back.
                    CustomSkills.Raise(Player.m_localPlayer, runecraft, 5f);
                    c.Reply("Runecraft " + CustomSkills.GetLevel(Player.m_localPlayer, runecraft));
                } });
            ModCommands.Add(new CommandDef { Name = "demo_item", Description = "Marks a Rune Sword with a rune",
                Run = c => {
                    // The item is found by its prefab name "RuneSword" and the rune is written and
                    // read back under the mod's Id.
                    var item = Prefabs.Find("RuneSword").GetComponent<ItemDrop>().m_itemData.Clone();
                    ItemValues.For(Id, item).Set("rune", c.ArgsAll);
                    c.Reply("rune " + ItemValues.For(Id, item).Get("rune") + ", stackable " + ItemValues.IsStackable(item));
                } });
        }

        private void ToggleWindow() {
            if (_window == null) {
                var window = GameUI.CreateWindow("RuneDemo", new Vector2(300, 200), "Rune Demo");
                GameUI.CreateText(window, "Runes");
                // The lambda reads _window when clicked, by which time it has been assigned below.
                GameUI.CreateButton(window, "Close", () => _window.SetActive(false));
                _window = window.gameObject;
                GameUI.CloseOnEscape(_window);
            }
            // The window is toggled from whatever state it was created in, both on the first call
            // and on later ones.
            _window.SetActive(!_window.activeSelf);
            Logger.LogInfo("Rune window " + (_window.activeSelf ? "shown" : "hidden") + ", input blocked: " + GameUI.IsBlockingInput);
        }
    }
}
