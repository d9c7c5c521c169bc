/*
 * Stand-in for the game's ZNet: not the real game, only what Runeskald calls and patches, with a
 * small transport so a server and a client can be two processes on one machine.
 *
 * Host API (the example program and the tests set these before ZNet wakes):
 *   ZNet.StandInRole      SinglePlayer (default), DedicatedServer, Host or Client.
 *   ZNet.StandInAddress   where a client connects, and where a server listens ("localhost").
 *   ZNet.StandInPort      the TCP port a server listens on and a client connects to.
 *   ZNet.StandInPassword  the server's password / the password a client sends ("" = none).
 *   ZNet.StandInPlayerName, StandInWorldName, StandInAdmins (host names the server treats as admins).
 * Then: new GameObject("ZNet").AddComponent<ZNet>() wakes it (Awake). The frame loop calls Update,
 * which does all network work on the calling thread: accepting connections, reading arrived RPCs,
 * dropping closed peers and acting on a client's error status. Save() raises WorldSaveStarted.
 *
 * What happens around the RPCs, as in the game:
 *   - A new connection (accepted by the server, or made by the client) becomes a ZNetPeer and
 *     OnNewConnection(peer) runs (Runeskald registers its own RPC in a postfix).
 *   - The server sends "ServerHandshake"; the client answers with SendPeerInfo (uid, version,
 *     player name, password). The server's RPC_PeerInfo checks version, password and duplicates,
 *     accepts the peer (gives it its uid, so it is ready) and answers with its own SendPeerInfo
 *     (uid, version, world name and uid, whether the client is an admin). The client's
 *     RPC_PeerInfo accepts it and the connection status becomes Connected.
 *   - The server refuses with rpc.Invoke("Error", (int)status); the client's RPC_Error stores the
 *     status. A client whose status turns into an error (or whose server went away) disconnects,
 *     is destroyed like the game's return to the menu, and the main menu (FejdStartup) shows the
 *     error through ShowConnectError.
 *   - Disconnect(peer) drops a peer; OnDestroy closes everything.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using UnityEngine;

/// <summary>The session's network: role, peers, PeerInfo exchange and connection status.</summary>
public class ZNet : MonoBehaviour {
    /// <summary>What this process is in the session (host API).</summary>
    public enum StandInRoleKind {
        /// <summary>A server with a local player and no listening port.</summary>
        SinglePlayer,
        /// <summary>A listening server without a local player.</summary>
        DedicatedServer,
        /// <summary>A listening server with a local player.</summary>
        Host,
        /// <summary>Joins a server at StandInAddress:StandInPort.</summary>
        Client
    }

    /// <summary>How a connection attempt stands; the order matches the numbers the game sends in "Error".</summary>
    public enum ConnectionStatus {
        None,
        Connecting,
        Connected,
        ErrorVersion,
        ErrorDisconnected,
        ErrorConnectFailed,
        ErrorPassword,
        ErrorAlreadyConnected,
        ErrorBanned,
        ErrorFull
    }

    /// <summary>The version both sides must share for PeerInfo to be accepted.</summary>
    public const string StandInGameVersion = "0.0.1-standin";

    public static StandInRoleKind StandInRole = StandInRoleKind.SinglePlayer;
    public static string StandInAddress = "localhost";
    public static int StandInPort = 47800;
    public static string StandInPassword = "";
    public static string StandInPlayerName = "Player";
    public static string StandInWorldName = "StandIn";
    /// <summary>Host names (remote addresses) the server treats as admins.</summary>
    public static readonly List<string> StandInAdmins = new List<string>();

    public static ZNet instance;

    /// <summary>Read by the main menu to show why a join failed; survives ZNet's destruction.</summary>
    private static ConnectionStatus m_connectionStatus = ConnectionStatus.None;

    private static World m_world;
    private static long _uid;

    /// <summary>Raised on the server when a world save starts, before anything is written.</summary>
    public static event Action WorldSaveStarted;

    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private bool m_isServer;
    private bool m_isDedicated;
    private bool m_openServer;
    private bool m_localAdmin;
    private bool m_errorHandled;
    private TcpListener m_listener;
    private Socket m_connecting;
    private Task m_connectTask;
    private ZRoutedRpc m_routedRpc;

    public static World World { get { return m_world; } }

    private void Awake() {
        instance = this;
        _uid = NewUid();
        m_peers.Clear();
        m_errorHandled = false;
        m_isServer = StandInRole != StandInRoleKind.Client;
        m_isDedicated = StandInRole == StandInRoleKind.DedicatedServer;
        m_routedRpc = new ZRoutedRpc(m_isServer);
        m_routedRpc.SetUID(_uid);
        m_routedRpc.Register<int, string>("ShowMessage", MessageHud.RPC_ShowMessage);
        if (m_isServer) {
            m_world = new World(StandInWorldName, WorldUid(StandInWorldName));
            m_connectionStatus = ConnectionStatus.Connected;
            if (StandInRole != StandInRoleKind.SinglePlayer) OpenServer();
        } else {
            m_world = null;
            m_connectionStatus = ConnectionStatus.Connecting;
            Connect();
        }
    }

    private static long NewUid() {
        var bytes = new byte[8];
        long uid = 0;
        var random = new System.Random();
        while (uid <= 0) {
            random.NextBytes(bytes);
            uid = BitConverter.ToInt64(bytes, 0) & long.MaxValue;
        }
        return uid;
    }

    /// <summary>A world's uid from its name, so a server restarted on the same world keeps it.</summary>
    private static long WorldUid(string name) {
        long h = 1469598103934665603L;
        foreach (char c in name ?? "") h = unchecked((h ^ c) * 1099511628211L);
        return h == 0 ? 1 : h & long.MaxValue;
    }

    private static IPAddress Resolve(string address) {
        foreach (var ip in Dns.GetHostAddresses(address))
            if (ip.AddressFamily == AddressFamily.InterNetwork) return ip;
        return Dns.GetHostAddresses(address)[0];
    }

    private void OpenServer() {
        m_listener = new TcpListener(Resolve(StandInAddress), StandInPort);
        m_listener.Start();
        m_openServer = true;
        ZLog.Log("Server listening on " + StandInAddress + ":" + StandInPort);
    }

    private void Connect() {
        ZLog.Log("Connecting to " + StandInAddress + ":" + StandInPort);
        m_connecting = new Socket(SocketType.Stream, ProtocolType.Tcp);
        m_connectTask = m_connecting.ConnectAsync(StandInAddress, StandInPort);
    }

    private void Update() {
        if (m_listener != null) {
            while (m_listener.Pending()) {
                var peer = new ZNetPeer(new ZTcpSocket(m_listener.AcceptSocket()), false);
                ZLog.Log("New connection from " + peer.m_socket.GetHostName());
                OnNewConnection(peer);
            }
        }
        if (m_connectTask != null && m_connectTask.IsCompleted) {
            var task = m_connectTask;
            m_connectTask = null;
            if (task.IsFaulted || task.IsCanceled || !m_connecting.Connected) {
                ZLog.LogWarning("Failed to connect to " + StandInAddress + ":" + StandInPort);
                m_connecting.Close();
                m_connectionStatus = ConnectionStatus.ErrorConnectFailed;
            } else {
                OnNewConnection(new ZNetPeer(new ZTcpSocket(m_connecting), true));
            }
            m_connecting = null;
        }
        foreach (var peer in new List<ZNetPeer>(m_peers)) {
            peer.m_rpc.Update(Time.deltaTime);
            if (!peer.m_rpc.IsConnected() && m_peers.Contains(peer)) {
                ZLog.Log("Connection to " + peer.m_socket.GetHostName() + " closed");
                Disconnect(peer);
            }
        }
        if (!m_isServer && !m_errorHandled && m_connectionStatus > ConnectionStatus.Connected) {
            m_errorHandled = true;
            ZLog.Log("Connection failed: " + m_connectionStatus);
            foreach (var peer in new List<ZNetPeer>(m_peers)) Disconnect(peer);
            // Back to the main menu, as the game does: the session ends and the menu shows the error.
            ConnectionStatus status = m_connectionStatus;
            Destroy(gameObject);
            FejdStartup.StandInShowConnectError(status);
        }
    }

    /// <summary>Adds a connection made outside the TCP transport (e.g. a ZMemorySocket in a test).</summary>
    public ZNetPeer StandInConnect(ISocket socket, bool toServer) {
        var peer = new ZNetPeer(socket, toServer);
        OnNewConnection(peer);
        return peer;
    }

    /// <summary>A new connection: register the game's RPCs and start the PeerInfo exchange.</summary>
    private void OnNewConnection(ZNetPeer peer) {
        m_peers.Add(peer);
        peer.m_rpc.Register<ZPackage>("PeerInfo", RPC_PeerInfo);
        peer.m_rpc.Register("Disconnect", RPC_Disconnect);
        if (m_isServer) {
            peer.m_rpc.Invoke("ServerHandshake", StandInPassword.Length > 0);
        } else {
            peer.m_rpc.Register<int>("Error", RPC_Error);
            peer.m_rpc.Register<bool>("ServerHandshake", RPC_ServerHandshake);
        }
    }

    private void RPC_ServerHandshake(ZRpc rpc, bool needPassword) {
        SendPeerInfo(rpc, needPassword ? StandInPassword : "");
    }

    /// <summary>Sends this side's PeerInfo: a client its name and password, the server its world.</summary>
    private void SendPeerInfo(ZRpc rpc, string password = "") {
        var pkg = new ZPackage();
        pkg.Write(GetUID());
        pkg.Write(StandInGameVersion);
        if (m_isServer) {
            pkg.Write(m_world != null ? m_world.m_name : "");
            pkg.Write(m_world != null ? m_world.m_uid : 0L);
            ZNetPeer peer = GetPeer(rpc);
            pkg.Write(peer != null && IsAdmin(peer.m_socket.GetHostName()));
        } else {
            pkg.Write(Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : StandInPlayerName);
            pkg.Write(password ?? "");
        }
        rpc.Invoke("PeerInfo", pkg);
    }

    /// <summary>The other side's PeerInfo arrived: accept or refuse the peer.</summary>
    private void RPC_PeerInfo(ZRpc rpc, ZPackage pkg) {
        ZNetPeer peer = GetPeer(rpc);
        if (peer == null) return;
        long uid = pkg.ReadLong();
        string version = pkg.ReadString();
        if (m_isServer) {
            string playerName = pkg.ReadString();
            string password = pkg.ReadString();
            if (version != StandInGameVersion) {
                ZLog.Log("Peer " + peer.m_socket.GetHostName() + " has incompatible version " + version);
                rpc.Invoke("Error", (int)ConnectionStatus.ErrorVersion);
                return;
            }
            if (StandInPassword.Length > 0 && password != StandInPassword) {
                rpc.Invoke("Error", (int)ConnectionStatus.ErrorPassword);
                return;
            }
            if (uid == 0 || GetPeer(uid) != null || uid == _uid) {
                rpc.Invoke("Error", (int)ConnectionStatus.ErrorAlreadyConnected);
                return;
            }
            peer.m_uid = uid;
            peer.m_playerName = playerName;
            SendPeerInfo(rpc);
            m_routedRpc.AddPeer(peer);
            ZLog.Log("Player " + playerName + " (" + peer.m_socket.GetHostName() + ") joined");
        } else {
            string worldName = pkg.ReadString();
            long worldUid = pkg.ReadLong();
            bool admin = pkg.ReadBool();
            if (version != StandInGameVersion) {
                m_connectionStatus = ConnectionStatus.ErrorVersion;
                return;
            }
            peer.m_uid = uid;
            peer.m_playerName = "Server";
            m_world = new World(worldName, worldUid);
            m_localAdmin = admin;
            m_routedRpc.AddPeer(peer);
            m_connectionStatus = ConnectionStatus.Connected;
            ZLog.Log("Connected to world " + worldName);
        }
    }

    private void RPC_Error(ZRpc rpc, int error) {
        m_connectionStatus = (ConnectionStatus)error;
        ZLog.Log("Got connection error: " + m_connectionStatus);
    }

    private void RPC_Disconnect(ZRpc rpc) {
        ZNetPeer peer = GetPeer(rpc);
        if (peer == null) return;
        if (peer.m_server && m_connectionStatus <= ConnectionStatus.Connected) m_connectionStatus = ConnectionStatus.ErrorDisconnected;
        Disconnect(peer);
    }

    /// <summary>Drops a peer: stops routing to it and closes its connection.</summary>
    public void Disconnect(ZNetPeer peer) {
        if (!m_peers.Remove(peer)) return;
        m_routedRpc.RemovePeer(peer);
        if (peer.m_rpc.IsConnected()) peer.m_rpc.Invoke("Disconnect");
        peer.Dispose();
        if (peer.m_server && m_connectionStatus <= ConnectionStatus.Connected) m_connectionStatus = ConnectionStatus.ErrorDisconnected;
    }

    /// <summary>Closes every connection and the listener; the session is over.</summary>
    private void OnDestroy() {
        foreach (var peer in new List<ZNetPeer>(m_peers)) {
            if (peer.m_rpc.IsConnected()) peer.m_rpc.Invoke("Disconnect");
            peer.Dispose();
        }
        m_peers.Clear();
        if (m_listener != null) m_listener.Stop();
        m_listener = null;
        if (m_connecting != null) m_connecting.Close();
        m_connecting = null;
        m_connectTask = null;
        m_openServer = false;
        if (ZRoutedRpc.instance == m_routedRpc) ZRoutedRpc.instance = null;
        if (instance == this) instance = null;
        m_world = null;
    }

    /// <summary>Starts a world save: raises WorldSaveStarted on the server.</summary>
    public void Save(bool sync = false) {
        if (!m_isServer) return;
        var handler = WorldSaveStarted;
        if (handler != null) handler();
        ZLog.Log("World saved");
    }

    public bool IsServer() { return m_isServer; }
    public bool IsDedicated() { return m_isDedicated; }

    /// <summary>True while this process is a server accepting connections.</summary>
    public static bool IsOpenServer() { return instance != null && instance.m_openServer; }

    /// <summary>This process's session id.</summary>
    public static long GetUID() { return _uid; }

    public static ConnectionStatus GetConnectionStatus() { return m_connectionStatus; }

    public bool IsAdmin(string hostName) { return StandInAdmins.Contains(hostName); }

    /// <summary>The server itself, or a client the server told it is an admin.</summary>
    public bool LocalPlayerIsAdminOrHost() { return m_isServer || m_localAdmin; }

    public List<ZNetPeer> GetPeers() { return m_peers; }

    /// <summary>Peers that passed the PeerInfo exchange.</summary>
    public List<ZNetPeer> GetConnectedPeers() { return m_peers.FindAll(p => p.IsReady()); }

    public ZNetPeer GetServerPeer() { return m_isServer ? null : m_peers.Find(p => p.m_server); }

    public ZNetPeer GetPeer(ZRpc rpc) { return m_peers.Find(p => p.m_rpc == rpc); }

    public ZNetPeer GetPeer(long uid) { return m_peers.Find(p => p.m_uid == uid); }

    public int GetNrOfPlayers() { return GetConnectedPeers().Count + (m_isDedicated ? 0 : 1); }

    public string GetWorldName() { return m_world != null ? m_world.m_name : null; }
}
