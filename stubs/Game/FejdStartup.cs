/*
 * Stand-in for the game's title menu (FejdStartup): not the real game, only what Runeskald reads
 * and patches. ShowConnectError writes the failed connection's status into the error text, as the
 * game's connection error screen does.
 */
using TMPro;
using UnityEngine;

public class FejdStartup : MonoBehaviour {
    public static FejdStartup instance;

    public TMP_Text m_connectionFailedError;

    private void Awake() {
        instance = this;
        if (m_connectionFailedError == null) m_connectionFailedError = new GameObject("ConnectionFailedError").AddComponent<TextMeshProUGUI>();
    }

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
