/*
 * Stand-in for the game's ZRoutedRpc: not the real game, only what Runeskald and the stand-ins
 * call. Calls addressed by session id (0 = everybody) travel through the server: a client sends
 * every routed call to the server; the server runs calls meant for it or for everybody and passes
 * the rest on to the addressed peer (or to every other peer for everybody). Handlers take the
 * sender's id and up to three typed arguments.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

/// <summary>Calls routed between all the peers of a session.</summary>
public class ZRoutedRpc {
    /// <summary>The address meaning every peer.</summary>
    public const long Everybody = 0L;

    public static ZRoutedRpc instance;

    private sealed class Method {
        public string Name;
        public Delegate Handler;
        public Type[] Args;
    }

    private readonly bool m_server;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private readonly Dictionary<int, Method> m_functions = new Dictionary<int, Method>();
    private long m_id;

    public ZRoutedRpc(bool server) {
        m_server = server;
        instance = this;
    }

    /// <summary>This process's session id, used as the sender of its calls.</summary>
    public void SetUID(long uid) { m_id = uid; }

    public void AddPeer(ZNetPeer peer) {
        if (m_peers.Contains(peer)) return;
        m_peers.Add(peer);
        peer.m_rpc.Register<ZPackage>("RoutedRPC", RPC_RoutedRPC);
    }

    public void RemovePeer(ZNetPeer peer) { m_peers.Remove(peer); }

    public void Register(string name, Action<long> f) { Add(name, f, new Type[0]); }
    public void Register<T>(string name, Action<long, T> f) { Add(name, f, new[] { typeof(T) }); }
    public void Register<T, U>(string name, Action<long, T, U> f) { Add(name, f, new[] { typeof(T), typeof(U) }); }
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) { Add(name, f, new[] { typeof(T), typeof(U), typeof(V) }); }

    private void Add(string name, Delegate f, Type[] args) {
        m_functions[ZRpc.Hash(name)] = new Method { Name = name, Handler = f, Args = args };
    }

    /// <summary>A call to the server.</summary>
    public void InvokeRoutedRPC(string methodName, params object[] parameters) {
        InvokeRoutedRPC(GetServerPeerID(), methodName, parameters);
    }

    /// <summary>A call to the peer with this id, or to everybody (0), this process included.</summary>
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters) {
        var args = new ZPackage();
        ZRpc.Serialize(parameters ?? new object[0], args);
        var msg = new ZPackage();
        msg.Write(m_id);
        msg.Write(targetPeerID);
        msg.Write(ZRpc.Hash(methodName));
        msg.Write(args);
        Route(msg.GetArray(), null);
    }

    private long GetServerPeerID() {
        if (m_server) return m_id;
        foreach (var peer in m_peers) if (peer.m_server) return peer.m_uid;
        return 0L;
    }

    private void RPC_RoutedRPC(ZRpc rpc, ZPackage pkg) {
        ZNetPeer from = null;
        foreach (var peer in m_peers) if (peer.m_rpc == rpc) from = peer;
        Route(pkg.GetArray(), from);
    }

    /// <summary>Runs the call here when it is for this process, and passes it on where it must go.</summary>
    private void Route(byte[] message, ZNetPeer from) {
        var msg = new ZPackage(message);
        long sender = msg.ReadLong();
        long target = msg.ReadLong();
        int hash = msg.ReadInt();
        ZPackage args = msg.ReadPackage();
        if (target == Everybody || target == m_id) Handle(sender, hash, args);
        if (target == m_id) return;
        foreach (var peer in new List<ZNetPeer>(m_peers)) {
            if (peer == from || !peer.m_rpc.IsConnected()) continue;
            // A client sends everything to the server; the server to the addressed peer or to all others.
            bool send = m_server ? (target == Everybody || target == peer.m_uid) : peer.m_server && from == null;
            if (send) peer.m_rpc.Invoke("RoutedRPC", new ZPackage(message));
        }
    }

    private void Handle(long sender, int hash, ZPackage args) {
        Method method;
        if (!m_functions.TryGetValue(hash, out method)) return;
        var values = new object[method.Args.Length + 1];
        values[0] = sender;
        try {
            for (int i = 0; i < method.Args.Length; i++) values[i + 1] = ZRpc.Read(method.Args[i], args);
        } catch (Exception e) {
            ZLog.LogWarning("Unreadable routed call " + method.Name + ": " + e.Message);
            return;
        }
        try {
            method.Handler.DynamicInvoke(values);
        } catch (TargetInvocationException e) {
            ZLog.LogError("Routed call " + method.Name + " failed: " + e.InnerException);
        }
    }
}
