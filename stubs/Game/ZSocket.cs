/*
 * Stand-in for the game's socket layer: not the real game, only what the ZNet stand-in needs to
 * carry RPC packages. ISocket is the transport a ZRpc talks through. ZTcpSocket carries whole
 * packages over a TCP connection as frames (a 4-byte little-endian length, then the package
 * bytes); it reads only when pumped (Recv, on the main thread), never from a background thread.
 * ZMemorySocket.Pair gives two connected in-process ends, for tests that play both sides of a
 * connection in one process.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;

/// <summary>A connection that moves whole packages.</summary>
public interface ISocket : IDisposable {
    bool IsConnected();
    void Send(ZPackage pkg);
    /// <summary>The next received package, or null when none is waiting.</summary>
    ZPackage Recv();
    bool GotNewData();
    /// <summary>Who is on the other end (the remote address for TCP).</summary>
    string GetHostName();
    void Close();
}

/// <summary>A TCP connection carrying length-prefixed packages.</summary>
public class ZTcpSocket : ISocket {
    /// <summary>Frames larger than this close the connection (a broken or hostile peer).</summary>
    public const int MaxFrameBytes = 64 * 1024 * 1024;

    private readonly Socket _socket;
    private readonly string _hostName;
    private readonly byte[] _chunk = new byte[64 * 1024];
    private byte[] _pending = new byte[0];
    private readonly Queue<ZPackage> _received = new Queue<ZPackage>();
    private bool _closed;

    public ZTcpSocket(Socket connected) {
        _socket = connected;
        _socket.NoDelay = true;
        var remote = _socket.RemoteEndPoint as IPEndPoint;
        _hostName = remote != null ? (remote.Address.IsIPv4MappedToIPv6 ? remote.Address.MapToIPv4() : remote.Address).ToString() : "?";
    }

    public bool IsConnected() { return !_closed; }

    public string GetHostName() { return _hostName; }

    public void Send(ZPackage pkg) {
        if (_closed) return;
        byte[] body = pkg.GetArray();
        byte[] frame = new byte[4 + body.Length];
        BitConverter.GetBytes(body.Length).CopyTo(frame, 0);
        if (!BitConverter.IsLittleEndian) Array.Reverse(frame, 0, 4);
        body.CopyTo(frame, 4);
        try {
            int sent = 0;
            while (sent < frame.Length) sent += _socket.Send(frame, sent, frame.Length - sent, SocketFlags.None);
        } catch (Exception) {
            Close();
        }
    }

    public bool GotNewData() {
        Pump();
        return _received.Count > 0;
    }

    public ZPackage Recv() {
        Pump();
        return _received.Count > 0 ? _received.Dequeue() : null;
    }

    /// <summary>Reads what has arrived without blocking and splits it into packages; notices a closed peer.</summary>
    private void Pump() {
        if (_closed) return;
        try {
            while (_socket.Available > 0) {
                int n = _socket.Receive(_chunk, 0, Math.Min(_chunk.Length, _socket.Available), SocketFlags.None);
                if (n <= 0) break;
                int old = _pending.Length;
                Array.Resize(ref _pending, old + n);
                Buffer.BlockCopy(_chunk, 0, _pending, old, n);
            }
            // Readable with nothing to read means the other end closed the connection.
            if (_socket.Poll(0, SelectMode.SelectRead) && _socket.Available == 0) Close();
        } catch (Exception) {
            Close();
        }
        int offset = 0;
        while (_pending.Length - offset >= 4) {
            byte[] head = new byte[4];
            Buffer.BlockCopy(_pending, offset, head, 0, 4);
            if (!BitConverter.IsLittleEndian) Array.Reverse(head);
            int length = BitConverter.ToInt32(head, 0);
            if (length < 0 || length > MaxFrameBytes) {
                Close();
                _pending = new byte[0];
                return;
            }
            if (_pending.Length - offset - 4 < length) break;
            byte[] body = new byte[length];
            Buffer.BlockCopy(_pending, offset + 4, body, 0, length);
            _received.Enqueue(new ZPackage(body));
            offset += 4 + length;
        }
        if (offset > 0) {
            byte[] rest = new byte[_pending.Length - offset];
            Buffer.BlockCopy(_pending, offset, rest, 0, rest.Length);
            _pending = rest;
        }
    }

    public void Close() {
        if (_closed) return;
        _closed = true;
        try { _socket.Shutdown(SocketShutdown.Both); } catch (Exception) { }
        try { _socket.Close(); } catch (Exception) { }
    }

    public void Dispose() { Close(); }
}

/// <summary>One end of an in-process connection; packages sent on one end are received on the other.</summary>
public class ZMemorySocket : ISocket {
    private readonly Queue<ZPackage> _inbox = new Queue<ZPackage>();
    private readonly string _hostName;
    private ZMemorySocket _other;
    private bool _closed;

    private ZMemorySocket(string hostName) { _hostName = hostName; }

    /// <summary>Two connected ends; each reports the given host name for the other side.</summary>
    public static void Pair(string hostNameA, string hostNameB, out ZMemorySocket a, out ZMemorySocket b) {
        a = new ZMemorySocket(hostNameB);
        b = new ZMemorySocket(hostNameA);
        a._other = b;
        b._other = a;
    }

    public bool IsConnected() { return !_closed; }
    public string GetHostName() { return _hostName; }

    public void Send(ZPackage pkg) {
        if (_closed || _other._closed) return;
        _other._inbox.Enqueue(new ZPackage(pkg.GetArray()));
    }

    public bool GotNewData() { return _inbox.Count > 0; }
    public ZPackage Recv() { return _inbox.Count > 0 ? _inbox.Dequeue() : null; }

    /// <summary>Closes both ends, as a dropped connection would.</summary>
    public void Close() {
        _closed = true;
        if (_other != null) _other._closed = true;
    }

    public void Dispose() { Close(); }
}
