/*
 * Stand-in for the game's Humanoid and Player: not the real game, only what Runeskald calls and
 * patches. The player keeps its name, custom data (string pairs mods store with it) and skills;
 * Save writes them to a package and Load reads them back (both patched by Runeskald). TakeInput
 * says whether the character may take input now (nothing is typing or in a menu).
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>A character with hands: the items it holds.</summary>
public class Humanoid : MonoBehaviour {
    public ItemDrop.ItemData m_rightItem;
    public ItemDrop.ItemData m_leftItem;

    public ItemDrop.ItemData RightItem { get { return m_rightItem; } }
    public ItemDrop.ItemData LeftItem { get { return m_leftItem; } }
}

/// <summary>A player character; m_localPlayer is the one this process controls.</summary>
public class Player : Humanoid {
    private const int SaveVersion = 1;

    public static Player m_localPlayer;

    /// <summary>Mods' data kept with the character.</summary>
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();

    /// <summary>The build piece chosen in placement mode, or null.</summary>
    public Piece m_selectedPiece;

    private string m_playerName = "";
    private Skills m_skills;

    private void Awake() {
        m_skills = GetComponent<Skills>();
        if (m_skills == null) m_skills = gameObject.AddComponent<Skills>();
    }

    private void OnDestroy() {
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public string GetPlayerName() { return m_playerName; }
    public void SetPlayerName(string name) { m_playerName = name ?? ""; }

    public Skills GetSkills() { return m_skills; }

    public void RaiseSkill(Skills.SkillType skill, float value = 1f) {
        if (m_skills != null) m_skills.RaiseSkill(skill, value);
    }

    public Piece GetSelectedPiece() { return m_selectedPiece; }

    /// <summary>A message on this player's screen.</summary>
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) {
        if (m_localPlayer != this || MessageHud.instance == null) return;
        MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    /// <summary>False while the player types somewhere or a menu stands in front of the world.</summary>
    public bool TakeInput() {
        bool typing = (Chat.instance != null && Chat.instance.HasFocus()) || Console.IsVisible() || TextInput.IsVisible() || Minimap.InTextInput();
        bool inMenu = Menu.IsVisible() || Minimap.IsOpen();
        return !typing && !inMenu;
    }

    /// <summary>Writes the character: version, name, custom data.</summary>
    public void Save(ZPackage pkg) {
        pkg.Write(SaveVersion);
        pkg.Write(m_playerName);
        pkg.Write(m_customData.Count);
        foreach (var pair in m_customData) {
            pkg.Write(pair.Key);
            pkg.Write(pair.Value);
        }
    }

    /// <summary>Reads what Save wrote; the custom data is replaced.</summary>
    public void Load(ZPackage pkg) {
        int version = pkg.ReadInt();
        if (version > SaveVersion) {
            ZLog.LogWarning("Player data of a newer version " + version + " was not loaded");
            return;
        }
        m_playerName = pkg.ReadString();
        m_customData.Clear();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++) {
            string key = pkg.ReadString();
            m_customData[key] = pkg.ReadString();
        }
    }
}
