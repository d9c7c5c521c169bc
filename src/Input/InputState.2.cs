/*
 * Answers, from the game's own UI objects, whether keyboard input currently belongs to a text
 * field or to a menu; the hotkey layer reads these every time it runs. Every getter catches any
 * exception and then reports false, so a game object that is not ready counts as not typing and as
 * no menu being open.
 */
using System;
using UnityEngine;

namespace Runeskald.Input
{
    /// <summary>
    /// Whether the game is currently listening to the player, so a mod's own hotkeys
    /// can stay out of it.
    /// </summary>
    public static class InputState
    {
        /// <summary>
        /// <c>true</c> while a chat window is open or a text field in the UI has
        /// keyboard focus.
        /// </summary>
        public static bool IsTyping
        {
            get
            {
                // A throw from any check, even after earlier checks returned false, makes the
                // whole answer false.
                try
                {
                    if (Chat.instance != null && Chat.instance.HasFocus())
                        return true;

                    // The dev console, text input dialogs and the map's text input.
                    if (Console.IsVisible() || TextInput.IsVisible() || Minimap.InTextInput())
                        return true;

                    // The build menu's search box.
                    Hud hud = Hud.instance;
                    if (hud != null && hud.m_buildUi != null &&
                        hud.m_buildUi.SearchFieldFocused)
                        return true;
                }
                catch (Exception)
                {
                }
                return false;
            }
        }

        /// <summary>
        /// <c>true</c> while a menu, a shop or the map is open. The player is not
        /// walking around in those.
        /// </summary>
        public static bool IsMenuOpen
        {
            get
            {
                try
                {
                    // Evaluated left to right, stopping at the first open screen; the free-fly
                    // camera also counts as a menu here.
                    return Menu.IsVisible() ||
                           InventoryGui.IsVisible() ||
                           StoreGui.IsVisible() ||
                           (TextViewer.instance != null && TextViewer.instance.IsVisible()) ||
                           Minimap.IsOpen() ||
                           PlayerCustomizaton.IsBarberGuiVisible() ||
                           GameCamera.InFreeFly();
                }
                catch (Exception)
                {
                }
                return false;
            }
        }

        /// <summary>
        /// <see cref="IsTyping"/> or <see cref="IsMenuOpen"/>, or a window of another
        /// mod that asked for the gate — the situation in which a mod's own
        /// hotkeys must not act.
        /// </summary>
        public static bool IsBlocked
        {
            // Each read queries the game anew; IsTyping and IsMenuOpen already turn their own
            // failures into false.
            get { return IsTyping || IsMenuOpen || UI.GameUI.IsBlockingInput; }
        }

        /// <summary>
        /// <c>true</c> while a game pad drives the game; only then is
        /// <see cref="HotkeyOptions.GamepadButton"/> read.
        /// </summary>
        public static bool GamepadActive
        {
            get
            {
                try
                {
                    // If this throws, the answer is false, and CheckGamepad then ignores the pad
                    // entirely.
                    return ZInput.IsGamepadActive();
                }
                catch (Exception)
                {
                }
                return false;
            }
        }
    }
}
