/*
 * Stand-in for the game's Minimap: not the real game, only what Runeskald calls and patches. It
 * keeps a list of pins; LoadMapData (called by the host when a world's map is read) marks the map
 * generated.
 */
using System.Collections.Generic;
using UnityEngine;

public class Minimap : MonoBehaviour {
    public enum PinType { Icon0 = 0, Icon1, Icon2, Icon3, Death, Bed, Icon4, Shout, None, Boss, Player, RandomEvent, Ping, EventArea }

    public class PinData {
        public string m_name;
        public PinType m_type;
        public Vector3 m_pos;
        public bool m_save;
        public bool m_checked;
        public long m_ownerID;
        public Splatform.PlatformUserID m_author;
        public Sprite m_icon;
    }

    public static Minimap instance;

    /// <summary>Host API: whether the large map is open, and whether a pin name is being typed.</summary>
    public bool m_largeMapOpen, m_nameInput;

    private readonly List<PinData> m_pins = new List<PinData>();
    private bool m_hasGenerated;

    private void Awake() { instance = this; }

    private void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsOpen() { return instance != null && instance.m_largeMapOpen; }
    public static bool InTextInput() { return instance != null && instance.m_nameInput; }

    /// <summary>Reads the world's explored map and saved pins; the stand-in has none saved.</summary>
    public void LoadMapData() { m_hasGenerated = true; }

    public List<PinData> StandInPins { get { return m_pins; } }

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L, Splatform.PlatformUserID author = default(Splatform.PlatformUserID)) {
        var pin = new PinData { m_name = name, m_type = type, m_pos = pos, m_save = save, m_checked = isChecked, m_ownerID = ownerID, m_author = author };
        m_pins.Add(pin);
        return pin;
    }

    public void RemovePin(PinData pin) { m_pins.Remove(pin); }
}
