/*
 * Registers mod hotkeys, polls them once per frame and reports key clashes. Init checks that the
 * game's input methods exist and sets _active; without it, Tick and the IsDown and IsHeld checks
 * do nothing. Add puts a Hotkey into List. Tick sweeps removed hotkeys, copies List into _snapshot
 * when it changed, and tests each hotkey's keyboard shortcut and then its gamepad chord before
 * calling back. Binding changes go through BindingsChanged, which arms the delayed conflict log
 * that CheckShared writes from Tick.
 */
namespace Runeskald.Input;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using HarmonyLib;
using Runeskald.Content;
using Runeskald.Core;
using Patches = Runeskald.Core.Patches;
using Runeskald.Pure;
using UnityEngine;

/// <summary>Fires on an edge, while it is held, or on release.</summary>
public enum HotkeyTrigger { Pressed, Held, Released }

/// <summary>
/// When a hotkey's callback may run.
/// </summary>
public sealed class HotkeyOptions {
  /// <summary>Default: do not call back unless a local player is loaded.</summary>
  public bool RequirePlayer = true;

  /// <summary>When the callback fires: on press (default), while held, or on release.</summary>
  public HotkeyTrigger Trigger = HotkeyTrigger.Pressed;

  /// <summary>Whether to call back while a mouse panel is open (default: only while not).</summary>
  public bool AllowInMenus = false;

  /// <summary>
  /// The name of the game's gamepad button this hotkey waits for. Empty
  /// means the hotkey has no gamepad half. Used only while
  /// <see cref="Gamepad"/> is not set.
  /// </summary>
  public string GamepadButton;

  /// <summary>A second button that must be held at the same time.</summary>
  public string GamepadModifier;

  /// <summary>
  /// Where the button pair is kept as a config entry, so it can be rebound
  /// in the same place a key is. When set it supersedes the two strings above.
  /// </summary>
  public ConfigEntry<GamepadChord> Gamepad;

  /// <summary>
  /// Fire only when no modifier beyond the listed ones is held, so O does
  /// not also fire when Ctrl+O is pressed.
  /// </summary>
  public bool ExactModifiers = false;
}

/// <summary>
/// A bound key and who it is for. Returned by <see cref="Hotkeys.Add"/>.
/// </summary>
public sealed class Hotkey {
  internal readonly ConfigEntry<KeyboardShortcut> Entry;
  internal readonly Action Callback;
  internal readonly HotkeyOptions Options;
  /// <summary>
  /// Owner is the caller's assembly name and is used in log lines. Mod is kept to look up the owner
  /// GUID for conflict and listing text.
  /// </summary>
  internal readonly string Owner;
  internal readonly Assembly Mod;
  /// <summary>
  /// Set by Remove. The hotkey stays in Hotkeys' list until the next Tick sweeps it, and each pass
  /// skips it meanwhile.
  /// </summary>
  internal bool Removed;
  public bool Enabled = true;

  internal Hotkey(ConfigEntry<KeyboardShortcut> entry, Action callback, HotkeyOptions options, Assembly mod) {
    Entry = entry;
    Callback = callback;
    Options = options;
    Mod = mod;
    Owner = mod.GetName().Name;
    Entry.SettingChanged += Changed;
    // A rebound gamepad pair counts as a change too.
    if (Options.Gamepad != null) Options.Gamepad.SettingChanged += Changed;
  }

  private static void Changed(object sender, EventArgs e) => Hotkeys.BindingsChanged();

  /// <summary>
  /// The config entry wins when it is set. A null config value falls back to GamepadChord.None and
  /// a missing string to empty, so callers only test for empty.
  /// </summary>
  internal string GamepadButton =>
    Options.Gamepad == null ? (Options.GamepadButton ?? "") : (Options.Gamepad.Value ?? GamepadChord.None).Button;

  internal string GamepadModifier =>
    Options.Gamepad == null ? (Options.GamepadModifier ?? "") : (Options.Gamepad.Value ?? GamepadChord.None).Modifier;

  /// <summary>The keyboard shortcut as text.</summary>
  public string Describe() => Entry.Value.ToString();

  /// <summary>Empty if there is no gamepad half.</summary>
  public string DescribeGamepad() => ChordRules.Write(GamepadModifier, GamepadButton);

  /// <summary>
  /// Stop calling back. The keys go with it, so another mod that binds the
  /// same keys does not see a conflict with one that no longer answers.
  /// </summary>
  public void Remove() {
    if (Removed) return;
    Removed = true;
    Entry.SettingChanged -= Changed;
    if (Options.Gamepad != null) Options.Gamepad.SettingChanged -= Changed;
    Hotkeys.BindingsChanged();
  }
}

/// <summary>
/// Keyboard and gamepad shortcuts that mods register through Runeskald.
///
/// <para>
/// Each frame the registered hotkeys are checked and their callbacks run,
/// except while a text field has focus, while a menu is open (unless the
/// hotkey allows it), or while there is no local player (unless the hotkey
/// does not need one). Bindings that share keys are logged.
/// </para>
/// </summary>
public static class Hotkeys {
  internal static event Action Changed;

  /// <summary>Called when a hotkey's keys or enabled state are changed.</summary>
  internal static void BindingsChanged() {
    // Setting -1 arms the delayed conflict log: the next CheckShared turns it into a deadline five
    // seconds away.
    _checkAt = -1f;
    SafeEvents.Invoke(Changed, "Hotkeys.Changed");
  }

  // Conflicts already logged, so each one is written once.
  private static readonly HashSet<string> Logged = new(StringComparer.Ordinal);

  internal static void Init() {
    // With an empty patch list, the member checks are what this call reports on. Its result
    // becomes _active, which gates Tick and Check.
    var ok = Patches.Apply("Input", new List<PatchSpec>(), new List<MemberInfoCheck> {
      MemberInfoCheck.Method(typeof(ZInput), "GetKeyDown", new[] { typeof(KeyCode), typeof(bool) }, out _),
      MemberInfoCheck.Method(typeof(ZInput), "GetKey",         new[] { typeof(KeyCode), typeof(bool) }, out _),
      MemberInfoCheck.Method(typeof(ZInput), "GetKeyUp",       new[] { typeof(KeyCode), typeof(bool) }, out _),
      // A gamepad hotkey is a button named like the game's own.
      MemberInfoCheck.Method(typeof(ZInput), "GetButtonDown", new[] { typeof(string) }, out _),
      // Used to tell whether the player is typing.
      MemberInfoCheck.Method(typeof(Chat), "HasFocus", Type.EmptyTypes, out _),
      MemberInfoCheck.Method(typeof(Minimap), "InTextInput", Type.EmptyTypes, out _),
      MemberInfoCheck.Method(typeof(TextInput), "IsVisible", Type.EmptyTypes, out _),
    });
    _active = ok;
    // AccessTools.Method yields null if the game lacks this overload; AddGameKeys then skips the
    // comparison with the game's buttons.
    _keyPath = AccessTools.Method(typeof(ZInput), "KeyCodeToPath", new[] { typeof(KeyCode), typeof(bool) });
  }

  /// <summary>
  /// Register a binding. The owning mod is the caller; the key and the
  /// callback go in one call so a key is never bound to nothing.
  /// </summary>
  [MethodImpl(MethodImplOptions.NoInlining)]
  public static Hotkey Add(ConfigEntry<KeyboardShortcut> entry, Action onTrigger, HotkeyOptions options = null) {
    if (entry == null) throw new ArgumentNullException(nameof(entry));
    if (onTrigger == null) throw new ArgumentNullException(nameof(onTrigger));
    // Owner and Mod are read from the caller here (not in the constructor
    // below, where GetCallingAssembly() would name Runeskald itself).
    var mod = Assembly.GetCallingAssembly();
    var hk = new Hotkey(entry, onTrigger, options ?? new HotkeyOptions(), mod);
    List.Add(hk);
    // Marks _snapshot as stale, so the next Tick copies List before its pass.
    _changed = true;
    BindingsChanged();
    return hk;
  }

  /// <summary>
  /// Whether a shortcut's main key has been pressed this frame with its
  /// modifiers held.
  /// </summary>
  public static bool IsDown(KeyboardShortcut shortcut) => Check(shortcut, HotkeyTrigger.Pressed);

  /// <summary>Whether the shortcut's main key and modifiers are all held this frame.</summary>
  public static bool IsHeld(KeyboardShortcut shortcut) => Check(shortcut, HotkeyTrigger.Held);

  private static bool Check(KeyboardShortcut s, HotkeyTrigger trigger) {
    // With no active input, or with a main key of KeyCode.None, the result is always false;
    // modifiers alone never fire.
    if (!_active || s.MainKey == KeyCode.None) return false;
    bool main;
    switch (trigger) {
      case HotkeyTrigger.Released: main = ZInput.GetKeyUp(s.MainKey); break;
      case HotkeyTrigger.Held: main = ZInput.GetKey(s.MainKey); break;
      default: main = ZInput.GetKeyDown(s.MainKey); break;
    }
    // The main key is tested first, with the chosen edge; the modifiers only need to be held. For
    // Ctrl+O on Pressed: O going down with Ctrl held gives true, and O going down without Ctrl
    // gives false. An empty modifier list passes on the main key alone.
    if (!main) return false;
    foreach (var mod in s.Modifiers) {
      if (!ZInput.GetKey(mod)) return false;
    }
    return true;
  }

  /// <summary>
  /// A gamepad has no modifier keys, so a second held button stands in for
  /// one. With ExactModifiers, a hotkey on a single button stays quiet while
  /// another hotkey's chord on the same button has its second button held,
  /// so holding LB+RB does not also fire RB's own hotkey.
  /// </summary>
  private static bool CheckGamepad(Hotkey h) {
    var button = h.GamepadButton;
    var modifier = h.GamepadModifier;
    // With no button set, or with the keyboard as the active input, the gamepad half never fires.
    if (string.IsNullOrEmpty(button) || !InputState.GamepadActive) return false;
    if (!string.IsNullOrEmpty(modifier) && !ZInput.GetButton(modifier)) return false;
    bool main;
    switch (h.Options.Trigger) {
      case HotkeyTrigger.Released: main = ZInput.GetButtonUp(button); break;
      case HotkeyTrigger.Held: main = ZInput.GetButton(button); break;
      default: main = ZInput.GetButtonDown(button); break;
    }
    // Only a single-button hotkey with ExactModifiers goes on to the loop below. Chords and
    // non-exact hotkeys return the main result as it is.
    if (!main || !h.Options.ExactModifiers || !string.IsNullOrEmpty(modifier)) return main;
    // Example: hotkey A is on RB with ExactModifiers and hotkey B is on LB+RB. Holding LB and
    // pressing RB finds B here with LB held, so A returns false while B fires.
    foreach (var o in _snapshot) {
      if (o.Removed || !o.Enabled || o.GamepadButton != button || string.IsNullOrEmpty(o.GamepadModifier)) continue;
      if (ZInput.GetButton(o.GamepadModifier)) return false;
    }
    return true;
  }

  private static bool HoldsOtherModifier(KeyboardShortcut s) {
    // Collects every key in KeyNames.Modifiers that is held, except the shortcut's own main key,
    // and then strikes the shortcut's listed modifiers; what remains is extra. For plain O with a
    // held Ctrl that is in KeyNames.Modifiers, Ctrl remains and the result is true. For Ctrl+O it
    // is struck and the result is false.
    HeldModifiers.Clear();
    foreach (var k in KeyNames.Modifiers) {
      if (k != s.MainKey && ZInput.GetKey(k)) HeldModifiers.Add(k);
    }
    if (HeldModifiers.Count == 0) return false;
    foreach (var k in s.Modifiers) HeldModifiers.Remove(k);
    return HeldModifiers.Count > 0;
  }

  internal static void Tick() {
    if (!_active || List.Count == 0) return;
    // Conflicts are logged five seconds after a change, once a player is
    // in the world.
    if (_checkAt != 0f && Player.m_localPlayer != null) CheckShared();
    var typing = InputState.IsTyping;
    if (typing) return;
    var blocked = InputState.IsMenuOpen || Runeskald.UI.GameUI.IsBlockingInput;
    var played = Player.m_localPlayer != null;
    // Sweeps the hotkeys whose Remove was called. Going backwards keeps RemoveAt from skipping the
    // next entry.
    for (var i = List.Count - 1; i >= 0; i--) {
      if (List[i].Removed) {
        List.RemoveAt(i);
        _changed = true;
      }
    }
    // The pass runs over a snapshot, so a mod that removes its own hotkey
    // from the callback does not change the list under the loop.
    if (_changed) {
      _snapshot = List.ToArray();
      _changed = false;
    }
    foreach (var h in _snapshot) {
      if (h.Removed || !h.Enabled) continue;
      var o = h.Options;
      if (blocked && !o.AllowInMenus) continue;
      if (o.RequirePlayer && !played) continue;
      bool hit;
      try {
        // The keyboard half matches when its shortcut fires and, under ExactModifiers, no extra
        // modifier is held. The gamepad half is only evaluated when the keyboard half is false.
        hit = (Check(h.Entry.Value, o.Trigger) && (!o.ExactModifiers || !HoldsOtherModifier(h.Entry.Value))) || CheckGamepad(h);
      } catch (Exception e) {
        // A read failure is warned once per owner and entry, and the hotkey is skipped for this
        // frame; later frames try again.
        Log.WarnOnce("hk:" + h.Owner + h.Entry.Definition, "Hotkey " + h.Entry.Definition + " of " + h.Owner + " could not be read: " + e.Message);
        continue;
      }
      if (!hit) continue;
      // A callback exception is logged each time it happens and does not stop the remaining
      // hotkeys in the pass.
      try { h.Callback(); }
      catch (Exception e) { Log.Error("Hotkey " + h.Entry.Definition + " of " + h.Owner + " failed: " + e); }
    }
  }

  // ---- conflicts -------------------------------------------------------

  /// <summary>For the diagnostics report - the count, not the names.</summary>
  internal static int Count => List.Count;

  private static readonly List<Hotkey> List = new();
  // Rebuilt only when a hotkey is added or removed, not on every frame.
  private static Hotkey[] _snapshot = Array.Empty<Hotkey>();
  private static bool _changed;
  // Reused every frame rather than reallocated.
  private static readonly List<KeyCode> HeldModifiers = new();
  private static bool _active;
  /// <summary>
  /// There are three states. 0 means idle, -1 means a change is waiting to start the delay, and any
  /// other value is the unscaled time at which conflicts get logged.
  /// </summary>
  private static float _checkAt;

  private static MethodInfo _keyPath;

  /// <summary>
  /// Bindings that share keys, between two mods or between a mod and the
  /// game's own buttons, one line per pair.
  /// </summary>
  public static List<string> SharedKeys() {
    var list = new List<string>();
    // The list includes pairs with the game's own buttons, which CheckShared does not log.
    foreach (var p in Conflicts()) list.Add(HotkeyRules.Describe(p));
    return list;
  }

  /// <summary>
  /// Pairs of enabled bindings that use the same keys, keyboard and gamepad
  /// apart, with the game's own buttons added to the keyboard side.
  /// </summary>
  private static List<KeyValuePair<BoundKey, BoundKey>> Conflicts() {
    // Keyboard bindings (mineH) and gamepad bindings (mineP) are kept apart, so a key and a button
    // never form a pair.
    var mineH = new List<BoundKey>();
    var mineP = new List<BoundKey>();
    foreach (var h in List) {
      if (h.Removed || !h.Enabled) continue;
      var owner = ContentRegistry.OwnerGuid(h.Mod);
      var sc = h.Entry.Value;
      // A hotkey with no main key has no keyboard half to compare, but its gamepad half still
      // counts.
      if (sc.MainKey != KeyCode.None) {
        var held = new List<string>();
        foreach (var k in sc.Modifiers) held.Add(k.ToString());
        mineH.Add(new BoundKey { Owner = owner, Name = Name(h.Entry), Main = sc.MainKey.ToString(), Modifiers = held.ToArray() });
      }
      if (!string.IsNullOrEmpty(h.GamepadButton)) mineP.Add(new BoundKey {
        Owner = owner,
        Name = h.Options.Gamepad != null ? Name(h.Options.Gamepad) : Name(h.Entry),
        Main = h.GamepadButton,
        Modifiers = string.IsNullOrEmpty(h.GamepadModifier) ? Array.Empty<string>() : new[] { h.GamepadModifier },
      });
    }
    // Game buttons are added only to the keyboard list, after the mods' keys, because AddGameKeys
    // matches them against those keys.
    AddGameKeys(mineH);
    var found = HotkeyRules.Conflicts(mineH);
    found.AddRange(HotkeyRules.Conflicts(mineP));
    return found;
  }

  private static string Name(BepInEx.Configuration.ConfigEntryBase e) => e.Definition.Section + " / " + e.Definition.Key;

  /// <remarks>
  /// The game's KeyCodeToPath turns a key into the action path its buttons
  /// are bound to, so the path is what a mod's key and a game button are
  /// matched on.
  /// </remarks>
  private static void AddGameKeys(List<BoundKey> keys) {
    if (_keyPath == null || ZInput.instance == null) return;
    try {
      var byPath = new Dictionary<string, string>(StringComparer.Ordinal);
      // Maps each mod key's action path back to its key name; two mod keys with the same path keep
      // the later one. A game button whose path is found is added as a ByGame entry carrying that
      // mod key, so HotkeyRules sees the two as one key.
      foreach (var mine in keys) byPath[(string)_keyPath.Invoke(null, new object[] { Enum.Parse(typeof(KeyCode), mine.Main), false })] = mine.Main;
      foreach (var name in GameButtons) {
        // The ?. and the empty check skip any button the game has no definition or path for.
        var entry = ZInput.instance.GetButtonDef(name)?.GetActionPath(true);
        if (!string.IsNullOrEmpty(entry) && byPath.TryGetValue(entry, out var key)) keys.Add(new BoundKey { ByGame = true, Name = name, Main = key });
      }
    } catch (Exception e) { Log.WarnOnce("hk-game", "The game's own keys could not be compared with the mods' keys: " + e.Message); }
  }

  // The game's buttons a mod's key is compared against; a name the game
  // does not know is skipped.
  private static readonly string[] GameButtons = {
    "Attack", "SecondaryAttack", "Block", "Use", "Hide", "Jump", "Crouch", "AltDodge", "Run", "ToggleWalk",
    "AutoRun", "Sit", "GP", "AltPlace", "CamZoomIn", "CamZoomOut", "Forward", "Left", "Backward", "Right",
    "Inventory", "Map", "MapZoomOut", "MapZoomIn", "TabLeft", "TabRight", "BuildMenu", "Remove", "AutoPickup",
    "Console", "OpenRadial", "OpenEmote", "Chat", "Hotbar1", "Hotbar2", "Hotbar3", "Hotbar4", "Hotbar5", "Hotbar6",
    "Hotbar7", "Hotbar8",
  };

  /// <summary>Logs conflicts between mods once, five seconds after the first call following a change.</summary>
  private static void CheckShared() {
    // On the first call after a change, this starts a five-second wait on unscaled time, which
    // keeps running while the game's time scale is zero.
    if (_checkAt < 0f) {
      _checkAt = Time.unscaledTime + 5f;
      return;
    }
    if (Time.unscaledTime < _checkAt) return;
    _checkAt = 0f;
    // Pairs whose Value is a game button are not logged. Logged keeps each description to one
    // warning for as long as the process runs.
    foreach (var p in Conflicts()) if (!p.Value.ByGame) {
      var s = HotkeyRules.Describe(p);
      if (Logged.Add(s)) Log.Warn("Two mods use the same key, both will react. " + s + ". Change one of them in its config file.");
    }
  }

  /// <summary>One line per <see cref="Hotkey"/>, sorted.</summary>
  internal static List<string> DescribeAll() {
    var list = new List<string>();
    foreach (var h in List) {
      if (h.Removed) continue;
      var g = h.DescribeGamepad();
      // The format is owner GUID, Section / Key, then the shortcut, the gamepad chord when there
      // is one, and (off) when disabled. The ordinal sort groups the lines by owner GUID.
      list.Add(ContentRegistry.OwnerGuid(h.Mod) + " - " + Name(h.Entry) + ": " + (h.Entry.Value.MainKey == KeyCode.None ? "no key" : h.Describe()) + (g.Length > 0 ? ", gamepad " + g : "") + (h.Enabled ? "" : " (off)"));
    }
    list.Sort(StringComparer.Ordinal);
    return list;
  }
}
