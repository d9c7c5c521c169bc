/*
 * Stand-in for the game's screens and input (InventoryGui, Container, InventoryElement,
 * UITooltip, KeyHints, UIInputHint, UIGamePad, GuiScaler, StoreGui, TextViewer, PlayerCustomizaton,
 * GameCamera, PlayerController, Hud, ZInput, ZCursor): not the real game, only the members
 * Runeskald calls. Nothing is drawn. InventoryGui.Awake builds the plain template objects the
 * game's UI code copies (the player panel with its background, an item slot, a tooltip, the craft
 * button, the PvP toggle, the recipe scrollbar); KeyHints.Awake builds its two hint groups (a
 * keyboard and a gamepad side each) and one keyboard and one gamepad row; ZInput reads keys from
 * the Input stand-in. StandInFonts holds the game's two font faces as blank placeholder assets
 * under the game's names; the screens' texts use them, so they are loaded with the first screen.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class Container : MonoBehaviour { }

public static class StandInFonts {
    public static readonly TMP_FontAsset Norse = new TMP_FontAsset { name = "Norsebold" };
    public static readonly TMP_FontAsset Averia = new TMP_FontAsset { name = "AveriaSansLibre-Regular" };
}

public class GuiBar : MonoBehaviour {
    public void SetValue(float value) { m_value = value; }
    public float m_value;
}

public class InventoryElement : MonoBehaviour {
    public Image m_icon;
    public TMP_Text m_amount;
    public TMP_Text m_quality;
    public GuiBar m_durability;
    public Image m_equiped;
    public Image m_queued;
    public Image m_noteleport;
    public Image m_food;
    public UITooltip m_tooltip;
}

public class InventoryGrid : MonoBehaviour {
    public GameObject m_elementPrefab;
}

public class UITooltip : MonoBehaviour {
    public GameObject m_tooltipPrefab;
    public string m_topic = "";
    public string m_text = "";
    public void Set(string topic, string text) { m_topic = topic ?? ""; m_text = text ?? ""; }
}

public class InventoryGui : MonoBehaviour {
    public static InventoryGui instance;
    public RectTransform m_player;
    public InventoryGrid m_playerGrid;
    public Button m_craftButton;
    public Toggle m_pvp;
    public Scrollbar m_recipeListScroll;
    private bool m_visible;

    /// <summary>Builds the templates the game's screen holds: the player panel and its background, a slot and a tooltip.</summary>
    private void Awake() {
        instance = this;
        var panel = new GameObject("Player", typeof(RectTransform));
        panel.transform.SetParent(transform, false);
        m_player = (RectTransform)panel.transform;
        var bkg = new GameObject("Bkg", typeof(RectTransform), typeof(Image));
        bkg.transform.SetParent(panel.transform, false);
        var text = new GameObject("Title", typeof(RectTransform), typeof(TextMeshProUGUI));
        text.transform.SetParent(panel.transform, false);
        text.GetComponent<TextMeshProUGUI>().font = StandInFonts.Norse;
        var grid = new GameObject("PlayerGrid", typeof(RectTransform), typeof(InventoryGrid));
        grid.transform.SetParent(panel.transform, false);
        m_playerGrid = grid.GetComponent<InventoryGrid>();
        var slot = new GameObject("InventoryElement", typeof(RectTransform), typeof(InventoryElement));
        slot.SetActive(false);
        slot.transform.SetParent(grid.transform, false);
        var element = slot.GetComponent<InventoryElement>();
        element.m_icon = Part<Image>(slot, "icon");
        element.m_amount = Part<TextMeshProUGUI>(slot, "amount");
        element.m_quality = Part<TextMeshProUGUI>(slot, "quality");
        element.m_amount.font = element.m_quality.font = StandInFonts.Averia;
        element.m_durability = Part<GuiBar>(slot, "durability");
        element.m_equiped = Part<Image>(slot, "equiped");
        element.m_queued = Part<Image>(slot, "queued");
        element.m_noteleport = Part<Image>(slot, "noteleport");
        element.m_food = Part<Image>(slot, "foodicon");
        element.m_tooltip = slot.AddComponent<UITooltip>();
        element.m_tooltip.m_tooltipPrefab = new GameObject("InventoryTooltip", typeof(RectTransform));
        m_playerGrid.m_elementPrefab = slot;
        m_craftButton = Part<Button>(gameObject, "Craft");
        Part<TextMeshProUGUI>(m_craftButton.gameObject, "Text");
        Part<UIGamePad>(m_craftButton.gameObject, "gamepad_hint");
        m_pvp = Part<Toggle>(gameObject, "PVP");
        Part<TextMeshProUGUI>(m_pvp.gameObject, "Label");
        m_recipeListScroll = Part<Scrollbar>(gameObject, "RecipeScroll");
    }

    private static T Part<T>(GameObject parent, string name) where T : Component {
        var go = new GameObject(name, typeof(RectTransform), typeof(T));
        go.transform.SetParent(parent.transform, false);
        return go.GetComponent<T>();
    }

    public static bool IsVisible() => instance != null && instance.m_visible;
    public void Show(Container container, int activeGroup = 1) { m_visible = true; }
    public void Hide() { m_visible = false; }
}

public class KeyHints : MonoBehaviour {
    public static KeyHints instance;
    public GameObject m_buildHints;
    public GameObject m_combatHints;
    public GameObject m_primaryAttackGP;
    public GameObject m_primaryAttackKB;

    private void Awake() {
        instance = this;
        m_buildHints = Group("BuildHints");
        m_combatHints = Group("CombatHints");
        var hint = m_combatHints.GetComponent<UIInputHint>();
        m_primaryAttackKB = new GameObject("Attack", typeof(RectTransform));
        m_primaryAttackKB.transform.SetParent(hint.m_mouseKeyboardHint.transform, false);
        Child<TextMeshProUGUI>(m_primaryAttackKB, "Text").text = "$settings_attack";
        var cap = Child<Image>(m_primaryAttackKB, "key_bkg");
        Child<TextMeshProUGUI>(cap.gameObject, "Key").text = "Mouse 1";
        Child<TextMeshProUGUI>(m_primaryAttackKB, "Text2");
        m_primaryAttackGP = new GameObject("Attack", typeof(RectTransform));
        m_primaryAttackGP.transform.SetParent(hint.m_gamepadHint.transform, false);
        Child<TextMeshProUGUI>(m_primaryAttackGP, "Text").text = "$settings_attack";
    }

    private GameObject Group(string name) {
        var group = new GameObject(name, typeof(RectTransform), typeof(CanvasGroup), typeof(UIInputHint));
        group.transform.SetParent(transform, false);
        group.SetActive(false);
        var hint = group.GetComponent<UIInputHint>();
        hint.m_mouseKeyboardHint = new GameObject("Keyboard", typeof(RectTransform), typeof(VerticalLayoutGroup));
        hint.m_mouseKeyboardHint.transform.SetParent(group.transform, false);
        hint.m_gamepadHint = new GameObject("Gamepad", typeof(RectTransform), typeof(VerticalLayoutGroup));
        hint.m_gamepadHint.transform.SetParent(group.transform, false);
        hint.m_inputLayoutSettings.Add(name);
        return group;
    }

    private static T Child<T>(GameObject parent, string name) where T : Component {
        var go = new GameObject(name, typeof(RectTransform), typeof(T));
        go.transform.SetParent(parent.transform, false);
        return go.GetComponent<T>();
    }

    private void Update() { UpdateHints(); }

    /// <summary>The build group shows while a piece is chosen, the combat group otherwise.</summary>
    public void UpdateHints() {
        var player = Player.m_localPlayer;
        bool building = player != null && player.GetSelectedPiece() != null;
        m_buildHints.SetActive(building);
        m_combatHints.SetActive(player != null && !building);
    }
}

/// <summary>A hint group's keyboard and gamepad sides, with the layouts the game switches between.</summary>
public class UIInputHint : MonoBehaviour {
    public GameObject m_mouseKeyboardHint;
    public GameObject m_gamepadHint;
    public List<string> m_inputLayoutSettings = new List<string>();
}

/// <summary>A controller prompt on a button; holds nothing here.</summary>
public class UIGamePad : MonoBehaviour { }

/// <summary>Scales a canvas with the game's GUI scale setting; holds nothing here.</summary>
public class GuiScaler : MonoBehaviour { }

public static class StoreGui { public static bool IsVisible() => false; }
public class TextViewer : MonoBehaviour {
    public static TextViewer instance;
    public bool IsVisible() => false;
}
public static class PlayerCustomizaton { public static bool IsBarberGuiVisible() => false; }

public class GameCamera : MonoBehaviour {
    public static GameCamera instance;
    public static bool InFreeFly() => false;
    private void Awake() { instance = this; }
    public void UpdateMouseCapture() { ZCursor.LockState = CursorLockMode.Locked; ZCursor.Visible = false; }
}

public class PlayerController : MonoBehaviour {
    public bool TakeInput(bool look = false) => true;
}

public class Hud : MonoBehaviour {
    public class BuildUi { public bool SearchFieldFocused; }
    public static Hud instance;
    public BuildUi m_buildUi = new BuildUi();
    private void Awake() { instance = this; }
}

public enum CursorLockMode { None, Locked, Confined }

public static class ZCursor {
    public static CursorLockMode LockState = CursorLockMode.None;
    public static bool Visible = true;
    public static void Show() { Visible = true; }
}
