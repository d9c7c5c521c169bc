/*
 * Runs the UI and input modules inside a loaded world. It covers windows built from the game's
 * templates, a title-menu button, hotkeys on keyboard and gamepad, a key-recording field, key
 * hints for items and pieces, control callbacks, fonts and messages. Input is pressed and released
 * across StandInLoop.Frame calls, so code that runs once per frame sees each change. Registrations
 * that must exist when a session or menu starts are made before Host.World or the FejdStartup
 * object.
 */
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using Runeskald.Input;
using Runeskald.UI;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Runeskald.Tests {
    public class UiTests {
        /// <summary>
        /// Each call gets a fresh config file, so bindings from one test never meet another's.
        /// </summary>
        private static ConfigFile Config() => new ConfigFile(Path.Combine(Host.Root, "ui-" + System.Guid.NewGuid().ToString("N") + ".cfg"), false);

        /// <summary>
        /// Every key goes down for one frame and up for the next. Pressing them together lets a
        /// modifier and its main key count as one shortcut.
        /// </summary>
        private static void Press(params KeyCode[] keys) {
            foreach (var key in keys) UnityEngine.Input.StandInPress(key);
            StandInLoop.Frame();
            foreach (var key in keys) UnityEngine.Input.StandInRelease(key);
            StandInLoop.Frame();
        }

        [Fact]
        public void AWindowIsBuiltFromTheGamesTemplatesBlocksInputAndEscapeClosesIt() {
            Host.Boot();
            int templates = 0;
            // The subscription is made before the world loads, so the count shows TemplatesReady
            // was raised exactly once for the session.
            GameUI.TemplatesReady += gui => templates++;
            using (Host.World()) {
                Assert.Equal(1, templates);
                var window = GameUI.CreateWindow("TestWindow", new Vector2(300, 200), "Runes");
                int clicks = 0;
                var button = GameUI.CreateButton(window, "Carve", () => clicks++);
                var slot = GameUI.CreateItemSlot(window);
                var item = ObjectDB.instance.GetItemPrefab("Wood").GetComponent<ItemDrop>().m_itemData.Clone();
                item.m_stack = 3;
                GameUI.SetSlot(slot, item);
                GameUI.CloseOnEscape(window.gameObject);
                // The window is inactive at this point and stays hidden until shown.
                Assert.False(window.gameObject.activeSelf);
                // The slot shows the stack size against the item's maximum stack, here "3/50".
                Assert.Equal("3/50", slot.GetComponent<InventoryElement>().m_amount.text);
                button.onClick.Invoke();
                Assert.Equal(1, clicks);

                window.gameObject.SetActive(true);
                // While the window is shown it blocks input, so the player takes none. The first
                // Escape only closes the window and leaves the menu shut. The second Escape, with
                // no window open, reaches the game's menu.
                Assert.True(GameUI.IsBlockingInput);
                Assert.False(Player.m_localPlayer.TakeInput());
                Press(KeyCode.Escape);
                Assert.False(window.gameObject.activeSelf);
                Assert.False(Menu.IsVisible());
                Assert.True(Player.m_localPlayer.TakeInput());
                Press(KeyCode.Escape);
                Assert.True(Menu.IsVisible());
            }
        }

        [Fact]
        public void AModsMenuButtonStandsInTheTitleMenuInItsPlace() {
            Host.Boot();
            int clicked = 0;
            // The button is registered before FejdStartup exists and is placed during the first
            // frame. It goes after Settings, and its name carries the "Runeskald: " prefix.
            var entry = MainMenu.AddButton("Runes", () => clicked++, MenuPlace.AfterSettings);
            var menu = new GameObject("FejdStartup").AddComponent<FejdStartup>();
            try {
                StandInLoop.Frame();
                // m_menuButtons is private, so it is read by reflection.
                var field = typeof(FejdStartup).GetField("m_menuButtons", BindingFlags.Instance | BindingFlags.NonPublic);
                var buttons = (Button[])field.GetValue(menu);
                Assert.Equal(new[] { "Start game", "Settings", "Runeskald: Runes", "Credits", "Exit" }, System.Array.ConvertAll(buttons, b => b.name));
                // Navigation is relinked, so moving down from the new button reaches Credits.
                Assert.Same(buttons[3], buttons[2].navigation.selectOnDown);
                buttons[2].onClick.Invoke();
                Assert.Equal(1, clicked);
                // Hiding the entry takes it out of the array, leaving 4 buttons. The finally block
                // destroys the menu so it does not outlive the test.
                entry.Visible = false;
                Assert.Equal(4, ((Button[])field.GetValue(menu)).Length);
                entry.Remove();
            } finally {
                Object.DestroyImmediate(menu.gameObject);
            }
        }

        /// <summary>
        /// Like Press, but for a named gamepad button.
        /// </summary>
        private static void Pad(string button) {
            ZInput.StandInPress(button);
            StandInLoop.Frame();
            ZInput.StandInRelease(button);
            StandInLoop.Frame();
        }

        [Fact]
        public void AHotkeyFiresOnItsShortcutOrGamepadChordButNotWhileTyping() {
            Host.Boot();
            var config = Config();
            var entry = config.Bind("Keys", "Carve", new KeyboardShortcut(KeyCode.F7));
            var chord = config.Bind("Keys", "CarvePad", GamepadChord.Parse("JoyLTrigger + JoyButtonA"));
            int fired = 0;
            // The hotkey fires on F7, but not while chat has focus. A new shortcut value takes
            // effect at once. G alone does not fire once Ctrl is required, and Ctrl+G does.
            Hotkeys.Add(entry, () => fired++, new HotkeyOptions { Gamepad = chord });
            using (Host.World()) {
                Press(KeyCode.F7);
                Assert.Equal(1, fired);
                Chat.instance.m_focused = true;
                Press(KeyCode.F7);
                Chat.instance.m_focused = false;
                Assert.Equal(1, fired);
                entry.Value = new KeyboardShortcut(KeyCode.G, KeyCode.LeftControl);
                Press(KeyCode.G);
                Assert.Equal(1, fired);
                Press(KeyCode.LeftControl, KeyCode.G);
                Assert.Equal(2, fired);
                // With ZInput.StandInGamepad set, A alone does not fire. It fires when the trigger
                // has been held for a frame before A is pressed.
                ZInput.StandInGamepad = true;
                Pad("JoyButtonA");
                Assert.Equal(2, fired);
                ZInput.StandInPress("JoyLTrigger");
                StandInLoop.Frame();
                Pad("JoyButtonA");
                ZInput.StandInRelease("JoyLTrigger");
                ZInput.StandInGamepad = false;
                Assert.Equal(3, fired);
            }
        }

        [Fact]
        public void AKeyFieldRecordsTheNextShortcutIntoItsEntry() {
            var entry = Config().Bind("Keys", "Rune", new KeyboardShortcut(KeyCode.F6));
            using (Host.World()) {
                // The field's parent window is activated so it can run.
                var field = GameUI.CreateKeyField(GameUI.CreateWindow("KeyWindow", new Vector2(200, 100)), entry);
                field.transform.parent.gameObject.SetActive(true);
                field.Button.onClick.Invoke();
                Assert.True(field.IsListening);
                // An empty frame lets listening start with no key held. Shift then R are pressed,
                // and releasing both ends the capture with R as the main key and Shift as the
                // modifier.
                StandInLoop.Frame();
                UnityEngine.Input.StandInPress(KeyCode.LeftShift);
                StandInLoop.Frame();
                UnityEngine.Input.StandInPress(KeyCode.R);
                StandInLoop.Frame();
                UnityEngine.Input.StandInRelease(KeyCode.R);
                UnityEngine.Input.StandInRelease(KeyCode.LeftShift);
                StandInLoop.Frame();
                Assert.False(field.IsListening);
                Assert.Equal(KeyCode.R, entry.Value.MainKey);
                Assert.Equal(new[] { KeyCode.LeftShift }, entry.Value.Modifiers);
            }
        }

        [Fact]
        public void AKeyHintShowsWhileItsItemIsHeld() {
            Host.Boot();
            var entry = Config().Bind("Keys", "Throw", new KeyboardShortcut(KeyCode.T));
            // The hint is registered before the world loads.
            ModKeyHints.ForItem("Resin", HintLine.For("Throw resin", entry));
            using (Host.World()) {
                var bar = KeyHints.instance;
                StandInLoop.Frame();
                var side = bar.m_combatHints.GetComponent<UIInputHint>().m_mouseKeyboardHint.transform;
                // The row, named with the "Runeskald: " prefix, appears under the keyboard side of
                // the combat hints only while the right hand holds Resin. It goes inactive once
                // that hand is emptied.
                Assert.Null(side.Find("Runeskald: Throw resin"));
                Player.m_localPlayer.m_rightItem = ObjectDB.instance.GetItemPrefab("Resin").GetComponent<ItemDrop>().m_itemData.Clone();
                StandInLoop.Frame();
                var row = side.Find("Runeskald: Throw resin");
                Assert.True(row.gameObject.activeSelf);
                Assert.Equal("Throw resin", row.GetChild(0).GetComponent<TMPro.TMP_Text>().text);
                Assert.Equal("T", row.GetChild(1).GetComponentInChildren<TMPro.TMP_Text>().text);
                Player.m_localPlayer.m_rightItem = null;
                StandInLoop.Frame();
                Assert.False(row.gameObject.activeSelf);

                // A piece hint tied to the game's "Attack" button shows under the build hints. Its
                // key text reads "attack".
                ModKeyHints.ForPiece("piece_workbench", HintLine.ForGameButton("Place the bench", "Attack"));
                Player.m_localPlayer.m_selectedPiece = ZNetScene.instance.GetPrefab("piece_workbench").GetComponent<Piece>();
                StandInLoop.Frame();
                var build = bar.m_buildHints.GetComponent<UIInputHint>().m_mouseKeyboardHint.transform.Find("Runeskald: Place the bench");
                Assert.Equal("attack", build.GetChild(1).GetComponentInChildren<TMPro.TMP_Text>().text);
                Player.m_localPlayer.m_selectedPiece = null;
            }
        }

        [Fact]
        public void AWindowsControlsReachTheirCallbacksAndTheGamesFontsAreFound() {
            using (Host.World()) {
                var window = GameUI.CreateWindow("ControlWindow", new Vector2(300, 200));
                var got = new System.Collections.Generic.List<string>();
                // Setting value or isOn in code raises the controls' change callbacks. The input
                // field's callback is bound to onEndEdit, which is invoked by hand here. The
                // expected list shows all four callbacks fired, in order.
                GameUI.CreateSlider(window, 0f, 10f, 2f, v => got.Add("slider " + v)).value = 5f;
                GameUI.CreateToggle(window, false, v => got.Add("toggle " + v)).isOn = true;
                GameUI.CreateDropdown(window, new[] { "Iron", "Bronze" }, 0, i => got.Add("dropdown " + i)).value = 1;
                var field = GameUI.CreateInputField(window, "Ash", v => got.Add("field " + v));
                field.text = "Oak";
                field.onEndEdit.Invoke(field.text);
                Assert.Equal(new[] { "slider 5", "toggle True", "dropdown 1", "field Oak" }, got);
                // Fonts are looked up by the name of the game's font asset.
                Assert.Equal("Norsebold", GameUI.Font(GameFont.Norse).name);
                Assert.Equal("AveriaSansLibre-Regular", GameUI.Font(GameFont.Averia).name);
            }
        }

        [Fact]
        public void MessagesReachTheScreenChatAndConsole() {
            using (Host.World()) {
                GameMessages.Center("Runes glow");
                GameMessages.TopLeft("A rune");
                GameMessages.ToEveryone("Hear ye");
                GameMessages.Chat("In chat");
                GameMessages.Console("In console");
                // Center, top-left and everyone messages reach MessageHud in the order sent. Chat
                // text goes to the chat buffer and console text to the console's buffer.
                Assert.Equal(new[] { "Runes glow", "A rune", "Hear ye" }, MessageHud.instance.StandInShown);
                Assert.Contains("In chat", Chat.instance.m_chatBuffer);
                Assert.Contains("In console", global::Console.instance.m_chatBuffer);
            }
        }
    }
}
