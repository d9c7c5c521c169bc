/*
 * Answers, each time it is read, whether the keys and mouse are taken by text entry or an open
 * panel, by asking the game's own UI objects. Hotkeys.Tick reads IsTyping first and stops there,
 * then combines IsMenuOpen with GameUI.IsBlockingInput. IsBlocked bundles all three for other
 * callers. Each check that touches the game is wrapped, so a throw reads as false.
 */
namespace Runeskald.Input;

using System;
using Runeskald.UI;

/// <summary>
/// Whether the game is listening to the keyboard and mouse right now.<br/>
/// A hotkey must not work while the player is typing somewhere or has a
/// panel open that uses the keys itself.
/// </summary>
public static class InputState {
  /// <summary>
  /// True when keyboard keys are being used for a text field or command:
  /// a key being captured, the chat, the console, the text input dialog,
  /// the map's text field, the build menu's search, or any focused
  /// TextMeshPro input field.
  /// </summary>
  public static bool IsTyping {
    get {
      // This is checked before the try, so a key capture in progress answers true even if the
      // game's checks below would throw.
      if (KeyField.IsCapturing) return true;
      try {
        if (global::Chat.instance != null && global::Chat.instance.HasFocus()) return true;
        if (global::Console.IsVisible() || TextInput.IsVisible() || Minimap.InTextInput()) return true;
        var hud = global::Hud.instance;
        if (hud != null && hud.m_buildUi != null && hud.m_buildUi.SearchFieldFocused) return true;
        // A UGUI field, if the game or a mod has one focused.
        var selected = global::UnityEngine.EventSystems.EventSystem.current;
        if (selected != null) {
          var go = selected.currentSelectedGameObject;
          if (go != null) {
            var field = go.GetComponent<global::TMPro.TMP_InputField>();
            if (field != null && field.isFocused) return true;
          }
        }
        return false;
      } catch (Exception) {
        return false;
      }
    }
  }

  /// <summary>
  /// True while a panel that uses the mouse is open: the menu, the
  /// inventory, a store, a text viewer, the map, the barber, or free-fly
  /// camera.
  /// </summary>
  public static bool IsMenuOpen {
    get {
      try {
        if (Menu.IsVisible() || InventoryGui.IsVisible() || StoreGui.IsVisible()) return true;
        if (global::TextViewer.instance != null && global::TextViewer.instance.IsVisible()) return true;
        if (Minimap.IsOpen() || PlayerCustomizaton.IsBarberGuiVisible()) return true;
        if (GameCamera.InFreeFly()) return true;
        return false;
      } catch (Exception) {
        return false;
      }
    }
  }

  /// <summary>True when nothing should be using the keys that belong to us.</summary>
  public static bool IsBlocked => IsTyping || IsMenuOpen || GameUI.IsBlockingInput;

  /// <summary>
  /// Whether the gamepad is the active input. A throw from the game's check
  /// counts as no gamepad, so callers need not catch it.
  /// </summary>
  public static bool GamepadActive {
    get {
      try { return ZInput.IsGamepadActive(); } catch (Exception) { return false; }
    }
  }
}
