/*
 * Stand-in for the game's screens that Runeskald asks about or writes to: MessageHud (messages on
 * the player's screen, kept in a list and written to standard output), Menu (the game menu, which
 * Escape opens and closes, holding the settings prefab) and TextInput (the text dialog, with its
 * input field); the flags tell whether they stand in front of the world. Not the real game; the
 * host may set their flags.
 */
using System.Collections.Generic;
using UnityEngine;

public class MessageHud : MonoBehaviour {
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;

    /// <summary>Every message shown, oldest first.</summary>
    public readonly List<string> StandInShown = new List<string>();

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool notifyPlayer = false, bool localize = true) {
        StandInShown.Add(text);
        System.Console.Out.WriteLine("[Message " + type + "] " + text);
    }

    /// <summary>A message on every player's screen, through the routed "ShowMessage" RPC.</summary>
    public void MessageAll(MessageType type, string text) {
        ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, "ShowMessage", (int)type, text);
    }

    /// <summary>The routed "ShowMessage" RPC: a message another peer sent to this screen.</summary>
    public static void RPC_ShowMessage(long sender, int type, string text) {
        if (instance != null) instance.ShowMessage((MessageType)type, text);
        else System.Console.Out.WriteLine("[Message " + (MessageType)type + "] " + text);
    }
}

public class Menu : MonoBehaviour {
    public static Menu instance;
    /// <summary>Host API: whether the pause menu is open.</summary>
    public bool m_visible;
    public GameObject m_settingsPrefab;

    private void Awake() {
        instance = this;
        m_settingsPrefab = FejdStartup.StandInSettings();
        m_settingsPrefab.transform.SetParent(transform, false);
        m_settingsPrefab.SetActive(false);
    }
    private void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() { return instance != null && instance.m_visible; }
    public void Show() { m_visible = true; System.Console.Out.WriteLine("[Menu] The game menu is open"); }
    public void Hide() { m_visible = false; }

    /// <summary>Escape opens the game menu, or closes it when open.</summary>
    private void Update() {
        if (!ZInput.GetKeyDown(KeyCode.Escape)) return;
        if (m_visible) Hide(); else Show();
    }
}

public class TextInput : MonoBehaviour {
    public static TextInput instance;
    /// <summary>Host API: whether the text dialog is open.</summary>
    public bool m_visible;
    public TMPro.TMP_InputField m_inputField;

    /// <summary>The dialog's own input field, as the game's has.</summary>
    private void Awake() {
        instance = this;
        var field = new GameObject("InputField", typeof(RectTransform), typeof(TMPro.TMP_InputField));
        field.transform.SetParent(transform, false);
        m_inputField = field.GetComponent<TMPro.TMP_InputField>();
    }
    private void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() { return instance != null && instance.m_visible; }
}
