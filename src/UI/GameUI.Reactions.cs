/*
 * Installs the game patches this class depends on and raises its events from them. Init patches
 * the inventory screen's Awake, Show and Hide, both TakeInput methods and the camera's mouse
 * capture, hooks session end, then sets up Escape handling and the main-menu patches. The
 * inventory screen's Awake and the main menu's SetupGui clear the font and sprite caches before
 * announcing that controls can be copied. Escape closes the topmost registered window in the world
 * and on the main menu, and never while the player types. Windows are hidden, not destroyed, when
 * the session ends or the main menu goes.
 */
using System;
using Runeskald.Core;
using Runeskald.Input;
using UnityEngine;

namespace Runeskald.UI;

// The game's patches this class hangs on, and the events they raise.
public static partial class GameUI
{
    /// <summary>
    /// TemplatesReady carries the inventory screen; ControlsReady says which scene's controls
    /// became copyable.
    /// </summary>
    public static event Action<InventoryGui> TemplatesReady;
    public static event Action<UiScene> ControlsReady;

    /// <summary>
    /// True from the main menu's SetupGui until its OnDestroy.
    /// </summary>
    private static bool _menuReady;

    /// <summary>
    /// Whether the game's own controls can be copied now: in the world while
    /// the inventory screen exists, or on the main menu once it is set up.
    /// </summary>
    public static bool ControlsAvailable =>
        InventoryGui.instance != null || (_menuReady && FejdStartup.instance != null);

    /// <summary>
    /// Escape is taken from the game's menu while one of our windows is
    /// standing to close. The input methods it reads are checked first.
    /// </summary>
    private static void InitEscape()
    {
        // These name the two ZInput calls EscapePressed makes. They go to Patches.Apply with the
        // Menu.Show prefix.
        var checks = new System.Collections.Generic.List<MemberInfoCheck>
        {
            MemberInfoCheck.Method(typeof(ZInput), "GetKeyDown", [typeof(KeyCode), typeof(bool)], out _),
            MemberInfoCheck.Method(typeof(ZInput), "GetButtonDown", [typeof(string)], out _),
        };

        var specs = new System.Collections.Generic.List<PatchSpec>
        {
            PatchSpec.Of(typeof(Menu), "Show", Type.EmptyTypes,
                PatchKind.Prefix, typeof(GameUI), nameof(MenuShowPrefix), Patches.FrameworkPriority),
        };

        Patches.Apply("UIEscape", specs, checks);
    }

    /// <summary>
    /// Escape closes the topmost window of ours instead of opening the game's menu.
    /// </summary>
    private static bool MenuShowPrefix()
    {
        // Menu.Show runs as usual unless one of our windows is standing and Escape or the gamepad
        // menu button was pressed.
        var top = TopEscapeWindow();
        if (top == null || !EscapePressed())
        {
            return true;
        }

        // While the player types, Escape is swallowed and nothing closes.
        if (InputState.IsTyping)
        {
            return false;
        }

        // Returning false skips Menu.Show, so one press closes our window and does not open the
        // game's menu.
        top.SetActive(false);
        return false;
    }

    /// <summary>
    /// The topmost of the escape windows standing: the one latest among its
    /// siblings. One press closes it.
    /// </summary>
    private static GameObject TopEscapeWindow()
    {
        if (EscapeWindows.Count == 0)
        {
            return null;
        }

        // Destroyed windows are pruned before the scan.
        EscapeWindows.RemoveAll(w => w == null);
        GameObject top = null;
        foreach (var window in EscapeWindows)
        {
            if (!window.activeInHierarchy)
            {
                continue;
            }

            // Among siblings a later index draws on top, so with windows at index 2 and 5 the one
            // at 5 closes first. Indices are compared even across parents.
            if (top == null || window.transform.GetSiblingIndex() > top.transform.GetSiblingIndex())
            {
                top = window;
            }
        }

        return top;
    }

    private static bool EscapePressed()
    {
        try
        {
            // The true argument is passed to GetKeyDown as given.
            return ZInput.GetKeyDown(KeyCode.Escape, true) || ZInput.GetButtonDown("JoyMenu");
        }
        catch (Exception)
        {
            // If the input calls fail, Escape counts as unpressed, and the game's own menu
            // behaviour is left alone.
            return false;
        }
    }

    internal static void Init()
    {
        var specs = new System.Collections.Generic.List<PatchSpec>
        {
            PatchSpec.Of(typeof(InventoryGui), "Awake", null, PatchKind.Postfix, typeof(GameUI), nameof(AwakePostfix), Patches.FrameworkPriority),
            PatchSpec.Of(typeof(InventoryGui), "Show", [typeof(Container), typeof(int)], PatchKind.Postfix, typeof(GameUI), nameof(ShowPostfix), Patches.FrameworkPriority),
            PatchSpec.Of(typeof(InventoryGui), "Hide", Type.EmptyTypes, PatchKind.Prefix, typeof(GameUI), nameof(HidePrefix), Patches.FrameworkPriority),
            PatchSpec.Of(typeof(InventoryGui), "Hide", Type.EmptyTypes, PatchKind.Postfix, typeof(GameUI), nameof(HidePostfix), Patches.FrameworkPriority),
            PatchSpec.Of(typeof(PlayerController), "TakeInput", [typeof(bool)], PatchKind.Postfix, typeof(GameUI), nameof(TakeInputPostfix), Patches.FrameworkPriority),
            PatchSpec.Of(typeof(Player), "TakeInput", Type.EmptyTypes, PatchKind.Postfix, typeof(GameUI), nameof(TakeInputPostfix), Patches.FrameworkPriority),
            PatchSpec.Of(typeof(GameCamera), "UpdateMouseCapture", Type.EmptyTypes, PatchKind.Postfix, typeof(GameUI), nameof(MouseCapturePostfix), Patches.FrameworkPriority),
        };

        Patches.Apply("UI", specs, null);
        // Standing windows are hidden when the session ends.
        Session.Ended += HideAllWindows;
        InitEscape();
        // Escape handling is set up before the main menu patches.
        InitMenu();
        ModKeyHints.Init();
    }

    // FejdStartup is the main menu; once its GUI is set up, its controls can
    // be copied.
    private static void InitMenu()
    {
        // Nothing on the main menu is patched without a display.
        if (Session.IsHeadless)
        {
            return;
        }

        KeyField.Init();

        const string log = "UIMenu";
        var specs = new System.Collections.Generic.List<PatchSpec>
        {
            PatchSpec.Of(typeof(FejdStartup), "SetupGui", Type.EmptyTypes,
                PatchKind.Postfix, typeof(GameUI), nameof(MenuSetupPostfix), Patches.FrameworkPriority),
            PatchSpec.Of(typeof(FejdStartup), "OnDestroy", Type.EmptyTypes,
                PatchKind.Postfix, typeof(GameUI), nameof(MenuDestroyPostfix), Patches.FrameworkPriority),
            PatchSpec.Of(typeof(FejdStartup), "UpdateKeyboard", Type.EmptyTypes,
                PatchKind.Prefix, typeof(GameUI), nameof(MenuKeyboardPrefix), Patches.FrameworkPriority),
            PatchSpec.Of(typeof(FejdStartup), "UpdateGamepad", Type.EmptyTypes,
                PatchKind.Prefix, typeof(GameUI), nameof(MenuGamepadPrefix), Patches.FrameworkPriority),
        };

        Patches.Apply(log, specs, null);
        // The menu buttons check that these patches are live.
        MainMenu.Init();
    }

    /// <summary>
    /// Caches are cleared first, so listeners of ControlsReady find the menu's fonts and sprites
    /// rather than ones from an earlier scene.
    /// </summary>
    private static void MenuSetupPostfix(FejdStartup __instance)
    {
        _menuReady = true;
        Sprites.Invalidate();
        Fonts.Clear();
        MainMenu.MenuReady(__instance);
        SafeEvents.Invoke(ControlsReady, UiScene.MainMenu, $"{nameof(GameUI)}.{nameof(ControlsReady)}");
    }

    private static void MenuDestroyPostfix()
    {
        // Cleared so ControlsAvailable stops reporting the menu's controls once the menu is gone.
        _menuReady = false;
        MainMenu.MenuGone();
        HideAllWindows();
    }

    private static bool MenuKeyboardPrefix()
    {
        // Escape closes our topmost window rather than reaching the menu; the
        // menu's keys otherwise wait while one of ours blocks input.
        var top = TopEscapeWindow();
        if (top != null && EscapePressed() && !InputState.IsTyping)
        {
            top.SetActive(false);
            return false;
        }

        // Returning false skips the menu's keyboard handling while one of our windows blocks
        // input; when Escape arrives during typing, the menu's keys wait too.
        return !IsBlockingInput;
    }

    private static bool MenuGamepadPrefix()
    {
        return !IsBlockingInput;
    }

    /// <summary>
    /// Every window of ours that is standing, put away when the scene turns
    /// over. They stay built.
    /// </summary>
    private static void HideAllWindows()
    {
        // Destroyed windows are pruned. Each window still standing is deactivated, so a later show
        // is the caller's doing.
        Windows.RemoveAll(w => w == null);
        foreach (var window in Windows)
        {
            if (window.activeSelf)
            {
                window.SetActive(false);
            }
        }
    }

    /// <summary>
    /// Awake runs the component's own work before this, so its fields are
    /// filled by the time the listeners read them.
    /// </summary>
    private static void AwakePostfix(InventoryGui __instance)
    {
        // A new inventory screen usually means a new scene's assets, so earlier lookups are
        // dropped.
        Sprites.Invalidate();
        Fonts.Clear();
        SafeEvents.Invoke(TemplatesReady, __instance, $"{nameof(GameUI)}.{nameof(TemplatesReady)}");
        // ControlsReady fires after TemplatesReady, both from the same Awake.
        SafeEvents.Invoke(ControlsReady, UiScene.World, $"{nameof(GameUI)}.{nameof(ControlsReady)}");
    }

    private static void ShowPostfix(Container container)
    {
        SafeEvents.Invoke(InventoryShown, container, $"{nameof(GameUI)}.{nameof(InventoryShown)}");
    }

    /// <summary>
    /// Set in HidePrefix and read by HidePostfix around the same Hide call.
    /// </summary>
    private static bool _inventoryWasVisible;

    private static void HidePrefix()
    {
        // Recorded before Hide runs, since afterwards the screen no longer reports itself as
        // visible.
        _inventoryWasVisible = InventoryGui.IsVisible();
    }

    private static void HidePostfix()
    {
        // Hide is also called when the screen is already closed; InventoryHidden fires only when
        // it was open.
        if (!_inventoryWasVisible)
        {
            return;
        }

        _inventoryWasVisible = false;
        SafeEvents.Invoke(InventoryHidden, $"{nameof(GameUI)}.{nameof(InventoryHidden)}");
    }

    /// <summary>Fires when the inventory window opens.</summary>
    public static event Action<Container> InventoryShown;

    /// <summary>Fires when a visible inventory window closes.</summary>
    public static event Action InventoryHidden;
}
