/*
 * Stand-in for the game's Game object: not the real game, only what Runeskald uses, plus the host
 * API that spawns the local player. StandInSpawnPlayer creates the local Player, loads its saved
 * profile (Player.Load) when one exists, loads the map (Minimap.LoadMapData) and raises m_playerInitialSpawn, as the game does the
 * first time the player appears in a world. With StandInAutoSpawn on, Update does this by itself
 * once the session allows a local player: on a single player or host server at once, on a client
 * once its connection status is Connected; never on a dedicated server. Update also runs ZInput's
 * per-frame update.
 */
using System;
using System.IO;
using UnityEngine;

/// <summary>The running world's game object.</summary>
public class Game : MonoBehaviour {
    public static Game instance;

    /// <summary>Raised when the local player first spawns.</summary>
    public static event Action m_playerInitialSpawn;

    /// <summary>Host API: spawn the local player by itself once the session allows it (default on).</summary>
    public static bool StandInAutoSpawn = true;

    /// <summary>Host API: where the local player's profile is kept; null means characters/&lt;name&gt;.bin in the save data folder.</summary>
    public static string StandInProfilePath;

    private bool m_firstSpawn = true;

    private void Awake() {
        instance = this;
    }

    private void Update() {
        ZInput.instance.InternalUpdate(Time.deltaTime);
        ZInput.instance.InternalUpdateFixed(Time.deltaTime);
        if (!StandInAutoSpawn || Player.m_localPlayer != null || !m_firstSpawn) return;
        ZNet net = ZNet.instance;
        if (net == null || net.IsDedicated()) return;
        if (net.IsServer() || ZNet.GetConnectionStatus() == ZNet.ConnectionStatus.Connected) StandInSpawnPlayer();
    }

    private void OnDestroy() {
        if (Player.m_localPlayer != null) {
            StandInSavePlayer();
            Destroy(Player.m_localPlayer.gameObject);
            Player.m_localPlayer = null;
        }
        if (instance == this) instance = null;
    }

    private static string ProfilePath() {
        if (!string.IsNullOrEmpty(StandInProfilePath)) return StandInProfilePath;
        return Path.Combine(Path.Combine(Utils.GetSaveDataPath(FileHelpers.FileSource.Local), "characters"), ZNet.StandInPlayerName + ".bin");
    }

    /// <summary>
    /// Host API: creates the local player, loads its profile if one was saved, and raises
    /// m_playerInitialSpawn (only for the first spawn of this Game). Returns the player.
    /// </summary>
    public static Player StandInSpawnPlayer() {
        if (Player.m_localPlayer != null) return Player.m_localPlayer;
        var player = new GameObject("Player").AddComponent<Player>();
        player.SetPlayerName(ZNet.StandInPlayerName);
        Player.m_localPlayer = player;
        string path = ProfilePath();
        if (File.Exists(path)) player.Load(new ZPackage(File.ReadAllBytes(path)));
        if (Minimap.instance != null) Minimap.instance.LoadMapData();
        ZLog.Log("Local player " + player.GetPlayerName() + " spawned");
        bool first = instance == null || instance.m_firstSpawn;
        if (instance != null) instance.m_firstSpawn = false;
        if (first) {
            var handler = m_playerInitialSpawn;
            if (handler != null) handler();
        }
        return player;
    }

    /// <summary>Host API: writes the local player's profile (Player.Save) to its file.</summary>
    public static void StandInSavePlayer() {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        var pkg = new ZPackage();
        player.Save(pkg);
        string path = ProfilePath();
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllBytes(path, pkg.GetArray());
    }
}
