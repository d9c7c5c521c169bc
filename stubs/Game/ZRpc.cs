/*
 * Stand-in for the game's ZRpc: not the real game, only what Runeskald and the ZNet stand-in call.
 * Named methods are registered with handlers taking the ZRpc and up to four typed arguments;
 * Invoke writes the method's name hash and the arguments into one package and sends it through
 * the socket. Update (pumped on the main thread by ZNet) reads arrived packages and calls the
 * matching handler with the arguments read back by the handler's own parameter types. Unknown
 * methods are ignored, as a peer without a mod ignores that mod's RPCs.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

/// <summary>Remote calls over one connection.</summary>
public class ZRpc : IDisposable {
    private sealed class Method {
        public string Name;
        public Delegate Handler;
        public Type[] Args;
    }

    private readonly ISocket m_socket;
    private readonly Dictionary<int, Method> m_functions = new Dictionary<int, Method>();

    /// <summary>Set for the duration of a handler call: the number of packages this connection has delivered.</summary>
    public int m_receivedCount;

    public ZRpc(ISocket socket) {
        m_socket = socket;
    }

    public ISocket GetSocket() { return m_socket; }

    public bool IsConnected() { return m_socket != null && m_socket.IsConnected(); }

    public void Register(string name, Action<ZRpc> f) { Add(name, f, new Type[0]); }
    public void Register<T>(string name, Action<ZRpc, T> f) { Add(name, f, new[] { typeof(T) }); }
    public void Register<T, U>(string name, Action<ZRpc, T, U> f) { Add(name, f, new[] { typeof(T), typeof(U) }); }
    public void Register<T, U, V>(string name, Action<ZRpc, T, U, V> f) { Add(name, f, new[] { typeof(T), typeof(U), typeof(V) }); }
    public void Register<T, U, V, W>(string name, Action<ZRpc, T, U, V, W> f) { Add(name, f, new[] { typeof(T), typeof(U), typeof(V), typeof(W) }); }

    /// <summary>Registering a name again replaces its handler.</summary>
    private void Add(string name, Delegate f, Type[] args) {
        m_functions[Hash(name)] = new Method { Name = name, Handler = f, Args = args };
    }

    public void Unregister(string name) { m_functions.Remove(Hash(name)); }

    /// <summary>Sends a call of the named method with these arguments to the other end.</summary>
    public void Invoke(string method, params object[] parameters) {
        if (!IsConnected()) return;
        var pkg = new ZPackage();
        pkg.Write(Hash(method));
        Serialize(parameters ?? new object[0], pkg);
        m_socket.Send(pkg);
    }

    /// <summary>Runs the handlers of every call that has arrived.</summary>
    public void Update(float dt) {
        if (m_socket == null) return;
        ZPackage pkg;
        while ((pkg = m_socket.Recv()) != null) {
            m_receivedCount++;
            HandlePackage(pkg);
        }
    }

    private void HandlePackage(ZPackage pkg) {
        Method method;
        object[] args;
        try {
            if (!m_functions.TryGetValue(pkg.ReadInt(), out method)) return;
            args = new object[method.Args.Length + 1];
            args[0] = this;
            for (int i = 0; i < method.Args.Length; i++) args[i + 1] = Read(method.Args[i], pkg);
        } catch (Exception e) {
            ZLog.LogWarning("Unreadable RPC package from " + (m_socket != null ? m_socket.GetHostName() : "?") + ": " + e.Message);
            return;
        }
        try {
            method.Handler.DynamicInvoke(args);
        } catch (TargetInvocationException e) {
            ZLog.LogError("RPC " + method.Name + " failed: " + e.InnerException);
        }
    }

    public void Dispose() {
        if (m_socket != null) m_socket.Dispose();
    }

    /// <summary>A name's hash, the same in every process.</summary>
    public static int Hash(string name) {
        unchecked {
            int h = (int)2166136261;
            foreach (char c in name) h = (h ^ c) * 16777619;
            return h;
        }
    }

    /// <summary>Writes each argument by its runtime type; enums go as int.</summary>
    public static void Serialize(object[] parameters, ZPackage pkg) {
        foreach (object p in parameters) {
            if (p == null) throw new ArgumentException("RPC arguments cannot be null.");
            if (p is int) pkg.Write((int)p);
            else if (p is uint) pkg.Write((uint)p);
            else if (p is long) pkg.Write((long)p);
            else if (p is ulong) pkg.Write((ulong)p);
            else if (p is float) pkg.Write((float)p);
            else if (p is double) pkg.Write((double)p);
            else if (p is bool) pkg.Write((bool)p);
            else if (p is byte) pkg.Write((byte)p);
            else if (p is short) pkg.Write((short)p);
            else if (p is string) pkg.Write((string)p);
            else if (p is byte[]) pkg.Write((byte[])p);
            else if (p is ZPackage) pkg.Write((ZPackage)p);
            else if (p is Vector3) pkg.Write((Vector3)p);
            else if (p is string[]) {
                var list = (string[])p;
                pkg.Write(list.Length);
                foreach (string s in list) pkg.Write(s);
            } else if (p is Enum) pkg.Write(Convert.ToInt32(p));
            else throw new ArgumentException("RPC argument type " + p.GetType() + " is not supported.");
        }
    }

    /// <summary>Reads one argument of the given type.</summary>
    public static object Read(Type t, ZPackage pkg) {
        if (t == typeof(int)) return pkg.ReadInt();
        if (t == typeof(uint)) return pkg.ReadUInt();
        if (t == typeof(long)) return pkg.ReadLong();
        if (t == typeof(ulong)) return pkg.ReadULong();
        if (t == typeof(float)) return pkg.ReadSingle();
        if (t == typeof(double)) return pkg.ReadDouble();
        if (t == typeof(bool)) return pkg.ReadBool();
        if (t == typeof(byte)) return pkg.ReadByte();
        if (t == typeof(short)) return pkg.ReadShort();
        if (t == typeof(string)) return pkg.ReadString();
        if (t == typeof(byte[])) return pkg.ReadByteArray();
        if (t == typeof(ZPackage)) return pkg.ReadPackage();
        if (t == typeof(Vector3)) return pkg.ReadVector3();
        if (t == typeof(string[])) {
            var list = new string[pkg.ReadInt()];
            for (int i = 0; i < list.Length; i++) list[i] = pkg.ReadString();
            return list;
        }
        if (t.IsEnum) return Enum.ToObject(t, pkg.ReadInt());
        throw new ArgumentException("RPC argument type " + t + " is not supported.");
    }
}
