/*
 * Stand-in for the game's title menu (FejdStartup): not the real game, only what Runeskald reads
 * and patches. ShowConnectError writes the failed connection's status into the error text, as the
 * game's connection error screen does. SetupGui (from Start) builds the plain objects Runeskald reads
 * and copies: the menu list with its buttons, the start panel, the patch log scrollbar, the world
 * name field and the settings prefab with its widgets; Update runs UpdateKeyboard (counting Escape
 * presses the menu handled) and UpdateGamepad.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class FejdStartup : MonoBehaviour {
    public static FejdStartup instance;

    public TMP_Text m_connectionFailedError;
    public GameObject m_menuList;
    private Button[] m_menuButtons;
    public GameObject m_startGamePanel;
    public Scrollbar m_patchLogScroll;
    public GameObject m_settingsPrefab;
    public TMP_InputField m_newWorldName;
    /// <summary>Host API: Escape presses the menu's own keyboard handling saw.</summary>
    public int StandInEscapes;

    private void Awake() {
        instance = this;
        if (m_connectionFailedError == null) m_connectionFailedError = new GameObject("ConnectionFailedError").AddComponent<TextMeshProUGUI>();
        m_connectionFailedError.font = StandInFonts.Averia;
    }

    private void Start() { SetupGui(); }

    private void SetupGui() {
        m_menuList = Part<VerticalLayoutGroup>(gameObject, "MenuList").gameObject;
        m_menuList.GetComponent<VerticalLayoutGroup>().spacing = 10f;
        var names = new[] { "Start game", "Settings", "Credits", "Exit" };
        m_menuButtons = new Button[names.Length];
        for (int i = 0; i < names.Length; i++) {
            m_menuButtons[i] = Part<Button>(m_menuList, names[i]);
            ((RectTransform)m_menuButtons[i].transform).sizeDelta = new Vector2(200f, 40f);
            var label = Part<TextMeshProUGUI>(m_menuButtons[i].gameObject, "Text");
            label.text = names[i];
            label.font = StandInFonts.Norse;
        }
        m_startGamePanel = new GameObject("StartGame", typeof(RectTransform));
        m_startGamePanel.transform.SetParent(transform, false);
        var wood = Sprite.Create(new Texture2D(4, 4), new Rect(0, 0, 4, 4), new Vector2(0.5f, 0.5f));
        wood.name = "woodpanel_settings";
        Part<Image>(m_startGamePanel, "Bkg").sprite = wood;
        m_newWorldName = Part<TMP_InputField>(m_startGamePanel, "WorldName");
        m_patchLogScroll = Part<Scrollbar>(gameObject, "PatchLogScroll");
        m_settingsPrefab = StandInSettings();
    }

    /// <summary>The settings prefab with its widgets, which the title menu and the game menu both hold.</summary>
    internal static GameObject StandInSettings() {
        var settings = new GameObject("Settings", typeof(RectTransform));
        Part<Slider>(settings, "MouseSensitivity");
        Part<TMP_Dropdown>(settings, "Glyphs");
        Part<TextMeshProUGUI>(Part<Button>(settings, "ResetControls").gameObject, "Text");
        Part<Toggle>(settings, "InvertMouse");
        Part<Scrollbar>(settings, "Scrollbar");
        return settings;
    }

    private static T Part<T>(GameObject parent, string name) where T : Component {
        var go = new GameObject(name, typeof(RectTransform), typeof(T));
        go.transform.SetParent(parent.transform, false);
        return go.GetComponent<T>();
    }

    private void Update() {
        ZInput.instance.InternalUpdate(Time.deltaTime);
        UpdateKeyboard();
        UpdateGamepad();
    }

    private void UpdateKeyboard() { if (ZInput.GetKeyDown(KeyCode.Escape)) StandInEscapes++; }
    private void UpdateGamepad() { }

    private void OnDestroy() { if (instance == this) instance = null; }

    public void ShowConnectError(ZNet.ConnectionStatus statusOverride = ZNet.ConnectionStatus.None) {
        ZNet.ConnectionStatus status = statusOverride == ZNet.ConnectionStatus.None ? ZNet.GetConnectionStatus() : statusOverride;
        m_connectionFailedError.text = status == ZNet.ConnectionStatus.ErrorVersion ? "Incompatible version" : "Connection failed: " + status;
    }

    /// <summary>Host API: the menu the game returns to after a failed connection shows the error.</summary>
    public static void StandInShowConnectError(ZNet.ConnectionStatus status) {
        if (instance == null) new GameObject("FejdStartup").AddComponent<FejdStartup>();
        instance.ShowConnectError(status);
        System.Console.Out.WriteLine("[Menu] " + instance.m_connectionFailedError.text);
    }
}
