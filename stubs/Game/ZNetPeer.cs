/*
 * Stand-in for the game's ZNetPeer: not the real game, only what Runeskald and the ZNet stand-in
 * call. One connection as ZNet sees it: its socket, the ZRpc over it, and what the PeerInfo
 * exchange told about the other side (uid, player name). A peer is ready once that exchange
 * gave it a uid.
 */
using System;

/// <summary>One connected game.</summary>
public class ZNetPeer : IDisposable {
    public ZRpc m_rpc;
    public ISocket m_socket;
    /// <summary>The other side's session id; 0 until its PeerInfo was accepted.</summary>
    public long m_uid;
    /// <summary>True when the other side is the server (on a client).</summary>
    public bool m_server;
    public string m_playerName = "";

    public ZNetPeer(ISocket socket, bool server) {
        m_socket = socket;
        m_rpc = new ZRpc(socket);
        m_server = server;
    }

    /// <summary>True once the PeerInfo exchange accepted this peer.</summary>
    public bool IsReady() { return m_uid != 0; }

    public void Dispose() {
        m_socket.Dispose();
        m_rpc.Dispose();
    }
}
