/*
 * Keeps a list of keyboard shortcuts bound to BepInEx config entries and runs their callbacks when
 * the shortcut is pressed, released or held, optionally also from a game pad button. Init decides
 * once whether the game's input queries exist. Add appends a Hotkey handle. Tick walks the list:
 * it drops removed handles, skips everything while the player types, applies each handle's menu
 * and player rules, then reads keyboard and pad through Check and CheckGamepad. The Pressed and
 * Released answers concern the current frame, so Tick has to run once per frame to see every
 * press.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Runeskald.Core;
using UnityEngine;

namespace Runeskald.Input
{
    /// <summary>
    /// When a hotkey fires, relative to the player pressing it.
    /// </summary>
    public enum HotkeyTrigger
    {
        /// <summary>The key went down this frame.</summary>
        Pressed,

        /// <summary>The key went up this frame.</summary>
        Released,

        /// <summary>The key is down on every frame it stays down.</summary>
        Held,
    }

    /// <summary>
    /// Per-hotkey rules read by Tick; a fresh instance fires on Pressed, not in menus, and only
    /// while a character exists.
    /// </summary>
    public sealed class HotkeyOptions
    {
        /// <summary>
        /// Applies to the keyboard and to the game pad button alike; left unset it is Pressed, the
        /// first value of the enum.
        /// </summary>
        public HotkeyTrigger Trigger;

        /// <summary>
        /// Fire also while a menu or a window is open. Off by default.
        /// </summary>
        public bool AllowInMenus;

        /// <summary>
        /// Fire only while a character exists. Turn off only for a binding that has
        /// to work on the main menu.
        /// </summary>
        public bool RequirePlayer = true;

        /// <summary>
        /// Game pad button read with ZInput.GetButton/GetButtonDown/GetButtonUp,
        /// for instance <c>"JoyLBack"</c>, while a game pad is active. Left empty,
        /// the hotkey only listens to the keyboard.
        /// </summary>
        public string GamepadButton;

        /// <summary>
        /// Button that has to be down for <see cref="GamepadButton"/> to count, for
        /// instance <c>"JoyAltBlock"</c>.
        /// </summary>
        public string GamepadModifier;
    }

    /// <summary>Handle of a registered hotkey; removing it stops the callback.</summary>
    public sealed class Hotkey
    {
        /// <summary>
        /// Its Value is read anew on every Tick, so a rebind in the config takes effect on the next
        /// Tick.
        /// </summary>
        internal readonly ConfigEntry<KeyboardShortcut> Entry;
        internal readonly Action Callback;
        internal readonly HotkeyOptions Options;
        /// <summary>
        /// Name of the assembly that called Hotkeys.Add; used only in log messages.
        /// </summary>
        internal readonly string Owner;

        /// <summary>
        /// Set by Remove; Tick skips the handle at once and takes it out of the list at the start
        /// of its next run.
        /// </summary>
        internal bool Removed;

        /// <summary>Set to <c>false</c> to stop the callback without removing the hotkey.</summary>
        public bool Enabled = true;

        internal Hotkey(ConfigEntry<KeyboardShortcut> entry, Action callback, HotkeyOptions options, string owner)
        {
            Entry = entry;
            Callback = callback;
            Options = options;
            Owner = owner;
        }

        /// <summary>The combination as configured, for instance "Z" or "LeftAlt + F5".</summary>
        public string Describe()
        {
            return Entry.Value.ToString();
        }

        /// <summary>Stop calling the callback; the config entry itself stays.</summary>
        public void Remove()
        {
            // Removal is deferred to the next Tick; setting Enabled afterwards does not bring the
            // hotkey back.
            Removed = true;
        }
    }

    public static class Hotkeys
    {
        // The keyboard queries can be renamed in a future Valheim update. Resolved
        // once in Init() via MemberInfoCheck so that a miss leaves Valheim's own
        // input untouched, and Runeskald keeps running without the hotkey layer.
        private static bool _active;

        internal static void Init()
        {
            System.Reflection.MethodInfo method;
            // No patches, only member checks: the result records whether these input queries
            // exist, and false makes Check return false for every shortcut. The shared out
            // variable's value is never used.
            _active = Patches.Apply("Input", new List<PatchSpec>(), new List<MemberInfoCheck> {
                MemberInfoCheck.Method(typeof(ZInput), "GetKeyDown",
                    new[] { typeof(KeyCode), typeof(bool) }, out method),
                MemberInfoCheck.Method(typeof(ZInput), "GetKey",
                    new[] { typeof(KeyCode), typeof(bool) }, out method),
                MemberInfoCheck.Method(typeof(ZInput), "GetKeyUp",
                    new[] { typeof(KeyCode), typeof(bool) }, out method),
                MemberInfoCheck.Method(typeof(ZInput), "GetButtonDown",
                    new[] { typeof(string) }, out method),
                MemberInfoCheck.Method(typeof(Chat), "HasFocus", new Type[0], out method),
                MemberInfoCheck.Method(typeof(Minimap), "InTextInput", new Type[0], out method),
                MemberInfoCheck.Method(typeof(TextInput), "IsVisible", new Type[0], out method),
            });
        }

        /// <summary>
        /// Register a callback for a keyboard shortcut. The binding is an ordinary
        /// BepInEx config entry on the mod's own config file, so the player can
        /// rebind it like every other config entry.
        /// </summary>
        public static Hotkey Add(ConfigEntry<KeyboardShortcut> entry, Action onTrigger, HotkeyOptions options = null)
        {
            if (entry == null)
                throw new ArgumentNullException("entry");
            if (onTrigger == null)
                throw new ArgumentNullException("onTrigger");

            // Taken here, inside the public method, so it names the mod that registered the
            // hotkey.
            System.Reflection.Assembly calling = System.Reflection.Assembly.GetCallingAssembly();
            Hotkey hotkey = new Hotkey(entry, onTrigger, options ?? new HotkeyOptions(), calling.GetName().Name);
            // No duplicate check: the same entry added twice fires its callbacks twice per press.
            List.Add(hotkey);
            return hotkey;
        }

        /// <summary>
        /// <c>true</c> on the frame the shortcut goes down: a combination is down only
        /// when its main key goes down this frame while all modifiers are down.
        /// </summary>
        public static bool IsDown(KeyboardShortcut shortcut)
        {
            // IsDown and IsHeld do not consult InputState, so a mod polling them itself has to
            // test InputState.IsBlocked to stay out of chat and menus.
            return Check(shortcut, HotkeyTrigger.Pressed);
        }

        /// <summary>
        /// <c>true</c> on every frame the main key and all modifiers are down.
        /// </summary>
        public static bool IsHeld(KeyboardShortcut shortcut)
        {
            return Check(shortcut, HotkeyTrigger.Held);
        }

        private static bool Check(KeyboardShortcut s, HotkeyTrigger trigger)
        {
            // An unbound shortcut (MainKey None) never fires.
            if (!_active || s.MainKey == KeyCode.None)
                return false;

            // Every listed modifier must be held, but other keys are not checked, so "LeftAlt +
            // F5" also fires with Ctrl down. Example: with LeftAlt held, Pressed is true on the
            // frame F5 goes down; pressing LeftAlt only after F5 fires nothing.
            foreach (KeyCode modifier in s.Modifiers)
            {
                if (!ZInput.GetKey(modifier, false))
                    return false;
            }

            switch (trigger)
            {
                case HotkeyTrigger.Released:
                    return ZInput.GetKeyUp(s.MainKey, false);
                case HotkeyTrigger.Held:
                    return ZInput.GetKey(s.MainKey, false);
                default:
                    return ZInput.GetKeyDown(s.MainKey, false);
            }
        }

        private static bool CheckGamepad(HotkeyOptions o)
        {
            // With no pad button configured, or with the keyboard in use, the pad adds nothing.
            if (string.IsNullOrEmpty(o.GamepadButton) || !InputState.GamepadActive)
                return false;
            // An unset modifier is ignored; a set one has to be held while the main button acts.
            if (!string.IsNullOrEmpty(o.GamepadModifier) && !ZInput.GetButton(o.GamepadModifier))
                return false;

            switch (o.Trigger)
            {
                case HotkeyTrigger.Released:
                    return ZInput.GetButtonUp(o.GamepadButton);
                case HotkeyTrigger.Held:
                    return ZInput.GetButton(o.GamepadButton);
                default:
                    return ZInput.GetButtonDown(o.GamepadButton);
            }
        }

        internal static void Tick()
        {
            // Before a successful Init, or with nothing registered, Tick returns at once.
            if (!_active || List.Count == 0)
                return;

            // Typing in chat or in a menu's text field: nothing fires.
            if (InputState.IsTyping)
                return;

            // Computed once per Tick, so every hotkey in the same Tick sees the same menu and
            // player state.
            bool menuOpen = InputState.IsMenuOpen || UI.GameUI.IsBlockingInput;
            bool havePlayer = Player.m_localPlayer != null;

            // Removed entries go out first; the list is walked backwards.
            for (int i = List.Count - 1; i >= 0; i--)
            {
                // Removing while walking backwards keeps the indices of the entries not yet
                // visited valid.
                if (List[i].Removed)
                    List.RemoveAt(i);
            }

            // A snapshot of the live list: a callback registering or removing a
            // hotkey must not disturb the walk.
            Hotkey[] snapshot = List.ToArray();
            // A hotkey added by a callback is first checked on the next Tick; one removed by an
            // earlier callback in this Tick is skipped through its Removed flag.
            for (int i = 0; i < snapshot.Length; i++)
            {
                Hotkey hotkey = snapshot[i];
                if (hotkey.Removed || !hotkey.Enabled)
                    continue;

                HotkeyOptions o = hotkey.Options;
                // AllowInMenus does not override typing, which has already ended the Tick above.
                if (menuOpen && !o.AllowInMenus)
                    continue;
                if (o.RequirePlayer && !havePlayer)
                    continue;

                bool fired;
                try
                {
                    // The keyboard is tried first and the pad only when the keyboard did not fire,
                    // so either device triggers at most one call per Tick.
                    fired = Check(hotkey.Entry.Value, o.Trigger) || CheckGamepad(o);
                }
                catch (Exception ex)
                {
                    // The message key combines owner and definition, keeping the warnings of
                    // different bindings apart.
                    Log.WarnOnce("hk:" + hotkey.Owner + hotkey.Entry.Definition,
                        "Hotkey " + hotkey.Entry.Definition + " of " + hotkey.Owner +
                        " could not be read: " + ex.Message);
                    continue;
                }

                if (fired)
                {
                    try
                    {
                        hotkey.Callback();
                    }
                    catch (Exception ex)
                    {
                        // A throwing callback is logged every time it fails and does not stop the
                        // hotkeys after it.
                        Log.Error("Hotkey " + hotkey.Entry.Definition + " of " + hotkey.Owner +
                            " failed: " + ex);
                    }
                }
            }
        }

        /// <summary>Number of registered hotkeys.</summary>
        internal static int Count
        {
            // Includes handles flagged as removed until the next Tick purges them.
            get { return List.Count; }
        }

        private static readonly List<Hotkey> List = new List<Hotkey>();
    }
}
