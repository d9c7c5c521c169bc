/*
 * Describes mod key hints as data. A KeyHint groups one or more HintLines under a kind, name and
 * condition. A HintLine ties a text to a binding from a Hotkey, from keyboard and gamepad config
 * entries, or from the game's own button names. Keys and PadText turn that binding into shown key
 * names on each call, so they follow changed settings. Setters on KeyHint that change a value make
 * ModKeyHints rebuild, while Refresh asks it only for new text.
 */
using BepInEx.Configuration;
using Runeskald.Core;
using Runeskald.Input;
using Runeskald.Pure;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace Runeskald.UI;

public sealed class HintLine {
  internal readonly string Text;
  /// <summary>
  /// Each factory sets just one binding source: Hotkey, the Key and Pad pair, or the two name
  /// arrays.
  /// </summary>
  internal Hotkey Hotkey;
  internal ConfigEntry<KeyboardShortcut> Key;
  internal ConfigEntry<GamepadChord> Pad;
  internal string[] KeyButtons;
  internal string[] PadButtons;

  private HintLine(string text) {
    if (string.IsNullOrEmpty(text)) throw new ArgumentException("a hint line needs a text", nameof(text));
    Text = text;
  }

  public static HintLine For(string text, Hotkey hotkey) {
    if (hotkey == null) throw new ArgumentNullException(nameof(hotkey));
    return new(text) { Hotkey = hotkey };
  }

  public static HintLine For(string text, ConfigEntry<KeyboardShortcut> key,
      ConfigEntry<GamepadChord> gamepad = null) {
    // Either entry may be null, but not both.
    if (key == null && gamepad == null) throw new ArgumentNullException(nameof(key));
    return new(text) { Key = key, Pad = gamepad };
  }

  // For the vanilla buttons, which are not bound through BepInEx and carry no
  // bindings through Hotkey either.
  public static HintLine ForGameButton(string text, string button, string gamepad = null) {
    if (string.IsNullOrEmpty(button))
      throw new ArgumentException("name a button of the game", nameof(button));
    return new(text) {
      KeyButtons = Split(button),
      PadButtons = Split(string.IsNullOrEmpty(gamepad) ? button : gamepad)
    };
  }

  /// <summary>
  /// Splits at '+' and trims each part, so "A + B" gives "A" and "B".
  /// </summary>
  private static string[] Split(string names) => names.Split('+').Select(p => p.Trim()).ToArray();

  // The parts a line's keyboard text is drawn from.
  internal void Keys(List<string> into) {
    into.Clear();
    // Game button names take precedence over any other source.
    if (KeyButtons != null) {
      foreach (var name in KeyButtons) into.Add(KeyNames.GameButton(name));
      return;
    }
    var entry = Hotkey != null ? Hotkey.Entry : Key;
    // An unset main key shows nothing, even if modifiers are stored.
    if (entry == null || entry.Value.MainKey == KeyCode.None) return;
    // Modifiers come first, then the main key.
    foreach (var modifier in entry.Value.Modifiers) into.Add(KeyNames.Show(modifier));
    into.Add(KeyNames.Show(entry.Value.MainKey));
  }

  internal string PadText() {
    if (PadButtons != null) return string.Join(" + ", Array.ConvertAll(PadButtons, KeyNames.GameButton));
    var stored = Hotkey != null ? Hotkey.DescribeGamepad()
        : Pad != null && Pad.Value != null ? Pad.Value.ToString() : "";
    // A stored string that doesn't parse as a chord, the empty one included, is shown unchanged.
    if (!GamepadChord.TryParse(stored, out var chord)) return stored;
    return KeyNames.Show(chord);
  }
}

public sealed class KeyHint {
  internal readonly HintKind Kind;
  internal readonly string Name;
  internal readonly Func<bool> Condition;
  internal readonly HintLine[] Lines;
  internal readonly Assembly Mod;
  internal readonly int Sequence;
  private bool _enabled = true;
  private bool _replace;
  private int _priority;
  internal bool Removed;
  internal bool Broken;
  internal readonly List<GameObject> KeyRows = new(), PadRows = new();

  internal KeyHint(HintKind kind, string name, Func<bool> condition, HintLine[] lines,
      Assembly mod, int sequence) {
    if (lines == null || lines.Length == 0)
      throw new ArgumentException("a key hint needs at least one line", nameof(lines));
    foreach (var line in lines) if (line == null) throw new ArgumentNullException(nameof(lines));
    Kind = kind;
    Name = name;
    Condition = condition;
    // Copied, so later changes to the caller's array don't reach the hint.
    Lines = (HintLine[])lines.Clone();
    Mod = mod;
    Sequence = sequence;
  }

  public bool Enabled {
    get => _enabled;
    set {
      // Setting the same value skips the rebuild.
      if (_enabled == value) return;
      _enabled = value;
      ModKeyHints.Changed();
    }
  }

  public bool ReplaceGameHints {
    get => _replace;
    set {
      if (_replace == value) return;
      _replace = value;
      ModKeyHints.Changed();
    }
  }

  public int Priority {
    get => _priority;
    set {
      if (_priority == value) return;
      _priority = value;
      ModKeyHints.Changed();
    }
  }

  /// <summary>
  /// Asks only for new text, without a Changed call.
  /// </summary>
  public void Refresh() => ModKeyHints.TextChanged();

  public void Remove() {
    // A second call does nothing; the flag only marks the hint, and ModKeyHints acts on it in
    // Changed.
    if (Removed) return;
    Removed = true;
    ModKeyHints.Changed();
  }
}
