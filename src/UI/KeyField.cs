/*
 * Turns a button into a recorder of a keyboard shortcut or gamepad chord config entry. Clicking
 * calls Listen, which makes this field the single static active field and starts a KeyCapture.
 * Each Update then feeds the capture the set of held key or button names, and Take writes the
 * finished result into the entry. While a field listens, and for the rest of the frame it stops
 * in, postfixes on the game's input updates wipe button states so the keys being recorded don't
 * trigger game actions. The label follows the entries through their SettingChanged events.
 */
using BepInEx.Configuration;
using Runeskald.Core;
using Patches = Runeskald.Core.Patches;
using Runeskald.Input;
using Runeskald.Pure;
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Runeskald.UI;

public sealed class KeyField : MonoBehaviour {
  // Both rule out another key comparison on the same frame.
  private static KeyField _active;
  /// <summary>
  /// Frame on which the last capture stopped; -1 before any capture has stopped, so it matches no
  /// frame count.
  /// </summary>
  private static int _endedFrame = -1;
  /// <summary>
  /// Built by Keys on first use and shared by every field.
  /// </summary>
  private static List<KeyCode> _keys;

  /// <summary>
  /// Refilled on every Held call and returned as it is, so its contents last only until the next
  /// call.
  /// </summary>
  private readonly HashSet<string> _held = new(StringComparer.Ordinal);

  private ConfigEntry<KeyboardShortcut> _key;
  private ConfigEntry<GamepadChord> _pad;
  private Button _button;
  private TMP_Text _label;
  private KeyCapture _capture;
  /// <summary>
  /// Set when a capture stops while the gamepad is in use; Update then reselects this field once no
  /// pad button is held.
  /// </summary>
  private bool _reselect;

  // True while somebody's comparison may still be running, which keeps
  // keystrokes in bindings from firing any of that game's hotkeys.
  public static bool IsCapturing => _active != null || _endedFrame == Time.frameCount;
  public bool IsListening => _active == this;
  public Button Button => _button;

  internal static void Init() {
    // Both the per-frame and the fixed-step updates get the postfix, so input read in either one
    // sees cleared buttons.
    Patches.Apply("KeyFields", new() {
      PatchSpec.Of(typeof(ZInput), "InternalUpdate", new[] { typeof(float) },
          PatchKind.Postfix, typeof(KeyField), nameof(InputPostfix), Priority.Normal),
      PatchSpec.Of(typeof(ZInput), "InternalUpdateFixed", new[] { typeof(float) },
          PatchKind.Postfix, typeof(KeyField), nameof(InputPostfix), Priority.Normal),
    }, null);
  }

  // Holds the game's buttons still, so a key being compared can't open the map
  // or the crafting, or move, on whichever runs late.
  private static void InputPostfix() {
    if (IsCapturing) ZInput.ResetAllButtonStates();
  }

  internal void Setup(Button button, ConfigEntry<KeyboardShortcut> key, ConfigEntry<GamepadChord> pad) {
    _button = button;
    _key = key;
    _pad = pad;
    _label = button.GetComponentInChildren<TMP_Text>(true);
    button.onClick.AddListener(Listen);
    // OnEnable may have run before the entries were set and subscribed nothing, so a field that is
    // already enabled subscribes here.
    if (isActiveAndEnabled) Subscribe();
    Show();
  }

  private void OnEnable() {
    if (_key != null || _pad != null) {
      Subscribe();
      Show();
    }
  }

  private void OnDisable() {
    Unsubscribe();
    // Disabling mid-capture ends it and frees the shared active slot; Stop does nothing for a
    // field that isn't listening.
    Stop();
  }

  private void Subscribe() {
    // Removing first keeps a Subscribe from OnEnable after Setup from adding each handler twice.
    Unsubscribe();
    if (_key != null) _key.SettingChanged += OnChanged;
    if (_pad != null) _pad.SettingChanged += OnChanged;
  }

  private void Unsubscribe() {
    if (_key != null) _key.SettingChanged -= OnChanged;
    if (_pad != null) _pad.SettingChanged -= OnChanged;
  }

  private void OnChanged(object sender, EventArgs e) => Show();

  private void Show() {
    if (_label == null) return;
    var text = IsListening
        ? (_key != null ? "Press a key" : "Press a button")
        : (_key != null ? KeyNames.Show(_key.Value) : KeyNames.Show(_pad.Value));
    // An empty name shows as a dash, so the label never goes blank.
    _label.text = text.Length > 0 ? text : "-";
  }

  public void Listen() {
    // A comparison on any key field that already ran this frame can still have
    // work queued for Update, which would take the keys from this one.
    if (IsListening || !isActiveAndEnabled || _endedFrame == Time.frameCount) return;
    // Only one field listens at a time, so starting here stops any other.
    if (_active != null) _active.Stop();
    _active = this;
    // The flag picks gamepad over keyboard capture, and modifiers are told apart by their KeyCode
    // names.
    _capture = new KeyCapture(_pad != null, IsModifierName);
    // The engine repeats every still-held button as a pressed event when
    // something gains the selection, so a key being set would read as itself.
    if (EventSystem.current != null && !EventSystem.current.alreadySelecting)
      EventSystem.current.SetSelectedGameObject(null);
    Show();
  }

  public void Cancel() {
    if (IsListening) Stop();
  }

  private void Stop() {
    if (_active != this) return;
    _active = null;
    // Keeps IsCapturing true and Listen refused for the rest of this frame.
    _endedFrame = Time.frameCount;
    _capture = null;
    _reselect = InputState.GamepadActive;
    Show();
  }

  private static bool IsModifierName(string name) {
    foreach (var code in KeyNames.Modifiers)
      if (code.ToString() == name) return true;
    return false;
  }

  private void Update() {
    if (!IsListening) {
      // Left with nothing selected, the controller gets no inputs at all and
      // the game never says so. A field losing the selection by clicking goes
      // back to being its own selectable.
      if (_reselect && Held(true).Count == 0) {
        _reselect = false;
        if (EventSystem.current != null && EventSystem.current.currentSelectedGameObject == null)
          EventSystem.current.SetSelectedGameObject(gameObject);
      }
      return;
    }
    // Escape cancels only a gamepad capture; on a keyboard field Escape is held like any other key
    // and reaches the capture.
    if (_pad != null && ZInput.GetKeyDown(KeyCode.Escape, false)) {
      Stop();
      return;
    }
    // A left click anywhere ends listening and leaves the binding unchanged; Keys also leaves
    // Mouse0 out, so it can never be captured.
    if (ZInput.GetKeyDown(KeyCode.Mouse0, false)) {
      Stop();
      return;
    }
    // Take ends the capture and writes the binding once Feed returns anything but Waiting.
    Take(_capture.Feed(Held(_pad != null)));
  }

  private void Take(CaptureResult result) {
    if (result == CaptureResult.Waiting) return;
    // Kept because Stop sets _capture to null.
    var finished = _capture;
    Stop();
    if (result == CaptureResult.Cancelled) return;
    var clear = result == CaptureResult.Cleared;
    // A chord keeps only the first modifier, or an empty string when there is none: Main "X" with
    // modifiers ["A", "B"] stores ("X", "A").
    if (_pad != null)
      _pad.Value = clear ? GamepadChord.None
          : new GamepadChord(finished.Main, finished.Modifiers.Count > 0 ? finished.Modifiers[0] : "");
    else if (clear) _key.Value = KeyboardShortcut.Empty;
    else _key.Value = new KeyboardShortcut(Code(finished.Main),
        finished.Modifiers.ConvertAll(Code).ToArray());
    Show();
  }

  /// <summary>
  /// Turns a name in KeyCode.ToString form back into its code; Enum.Parse throws on any other
  /// string.
  /// </summary>
  private static KeyCode Code(string name) => (KeyCode)Enum.Parse(typeof(KeyCode), name);

  private HashSet<string> Held(bool gamepad) {
    _held.Clear();
    if (gamepad) {
      // Reads the first 16 names of ChordRules.Buttons through the game's button definitions.
      for (var i = 0; i < 16; i++)
        if (PadHeld(ChordRules.Buttons[i])) _held.Add(ChordRules.Buttons[i]);
    } else
      foreach (var key in Keys())
        if (ZInput.GetKey(key, false)) _held.Add(key.ToString());
    return _held;
  }

  private static bool PadHeld(string name) {
    var ctrl = ZInput.instance?.GetButtonDef(name);
    // A name the game has no definition for counts as not held.
    return ctrl != null && ctrl.ButtonAction.IsPressed();
  }

  // Every keyboard and mouse key the game can read, found once.
  private static List<KeyCode> Keys() {
    if (_keys != null) return _keys;
    _keys = new();
    foreach (KeyCode code in Enum.GetValues(typeof(KeyCode))) {
      // Nothing, and the left mouse button, which stops listening.
      if (code == KeyCode.None || code == KeyCode.Mouse0) continue;
      // Joystick buttons are left out.
      if (code > KeyCode.Mouse6 || _keys.Contains(code)) continue;
      // A code is kept only if the game accepts it and a test read doesn't throw; any exception
      // leaves that code out.
      try {
        if (!ZInput.IsKeyCodeValid(code)) continue;
        ZInput.GetKey(code, false);
        _keys.Add(code);
      } catch (Exception) { }
    }
    return _keys;
  }
}
