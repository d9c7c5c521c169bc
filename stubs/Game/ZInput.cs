/*
 * Stand-in for the game's input layer (ZInput): not the real game, only the members Runeskald
 * calls. Keys are read from the UnityEngine.Input stand-in; gamepad buttons are named buttons
 * the host presses with StandInPress / StandInRelease; as keys do, a button pressed or released
 * counts as down or up until the end of the next frame.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZInput {
    public static ZInput instance = new ZInput();

    /// <summary>A named button of the game's input map.</summary>
    public class ButtonDef {
        public readonly string Name;
        public readonly string Path;
        public readonly ButtonActionState ButtonAction;
        public ButtonDef(string name, string path) { Name = name; Path = path; ButtonAction = new ButtonActionState(name); }
        public string GetActionPath(bool gamepad) => Path;
    }

    public class ButtonActionState {
        private readonly string _name;
        public ButtonActionState(string name) { _name = name; }
        public bool IsPressed() => Held.Contains(_name);
    }

    private static readonly HashSet<string> Held = new HashSet<string>(StringComparer.Ordinal);
    private static readonly Dictionary<string, int> Down = new Dictionary<string, int>(StringComparer.Ordinal);
    private static readonly Dictionary<string, int> Up = new Dictionary<string, int>(StringComparer.Ordinal);
    private readonly Dictionary<string, ButtonDef> _buttons = new Dictionary<string, ButtonDef>(StringComparer.Ordinal);

    public ZInput() {
        foreach (var name in new[] { "Attack", "SecondaryAttack", "Block", "Use", "Hide", "Jump", "Crouch", "Run", "Inventory", "Map" })
            _buttons[name] = new ButtonDef(name, "<Keyboard>/" + name.ToLowerInvariant());
        foreach (var name in new[] { "JoyButtonA", "JoyButtonB", "JoyButtonX", "JoyButtonY", "JoyLBumper", "JoyRBumper", "JoyLTrigger", "JoyRTrigger", "JoyBack", "JoyStart", "JoyLStick", "JoyRStick", "JoyDPadUp", "JoyDPadDown", "JoyDPadLeft", "JoyDPadRight", "JoyMenu" })
            _buttons[name] = new ButtonDef(name, "<Gamepad>/" + name.Substring(3).ToLowerInvariant());
    }

    public static bool StandInGamepad;
    public static void StandInPress(string button) { if (Held.Add(button)) Down[button] = Time.frameCount + 1; }
    public static void StandInRelease(string button) { if (Held.Remove(button)) Up[button] = Time.frameCount + 1; }

    /// <summary>
    /// Both updates are empty in this stub, so nothing here refreshes button state each frame; the
    /// game's ZInput updates its button states in these calls.
    /// </summary>
    public void InternalUpdate(float dt) { }
    public void InternalUpdateFixed(float dt) { }

    public ButtonDef GetButtonDef(string name) => name != null && _buttons.TryGetValue(name, out var b) ? b : null;
    public string GetBoundKeyString(string name, bool emptyIfNotBound = false) {
        var def = GetButtonDef(name);
        return def == null ? (emptyIfNotBound ? "" : name) : def.Path.Substring(def.Path.IndexOf('/') + 1);
    }

    public static bool GetKey(KeyCode key, bool logWarning = true) => Input.GetKey(key);
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => Input.GetKeyDown(key);
    public static bool GetKeyUp(KeyCode key, bool logWarning = true) => Input.GetKeyUp(key);
    public static bool GetButton(string name) => Held.Contains(name);
    public static bool GetButtonDown(string name) => Down.TryGetValue(name, out var f) && f >= Time.frameCount;
    public static bool GetButtonUp(string name) => Up.TryGetValue(name, out var f) && f >= Time.frameCount;
    public static void ResetAllButtonStates() { Down.Clear(); Up.Clear(); }
    public static bool IsGamepadActive() => StandInGamepad;
    public static bool IsKeyCodeValid(KeyCode key) => key != KeyCode.None;
    public static string KeyCodeToDisplayName(KeyCode key) => key.ToString();
    public static string KeyCodeToPath(KeyCode key, bool gamepad) => "<Keyboard>/" + key.ToString().ToLowerInvariant();
}
