/*
 * Wraps every mod message in a named channel that enforces a size cap, a direction rule and an
 * admin rule. Sends go through CheckSize and then RuneNet.Send, which either queues frames for a
 * remote peer or puts the message on the local loopback. RuneNet calls Receive for each whole
 * message. A reply is routed to its waiting request; anything else passes the direction, admin and
 * size checks before reaching the message or request handler. Each outstanding request leaves the
 * per-channel table exactly once: when its reply arrives, when RuneNet's tick finds its deadline
 * passed, or when its peer or the whole network goes away.
 */
using System;
using System.Collections.Generic;
using Runeskald.Core;
using Runeskald.Pure;

namespace Runeskald.Net
{
    /// <summary>How a channel's messages may flow.</summary>
    public enum ChannelDirection
    {
        /// <summary>Clients send to the server; the server does not broadcast it back implicitly.</summary>
        ClientToServer,
        /// <summary>
        /// Either side may send. DirectionAllowed applies no check for this value.
        /// </summary>
        Both,
        /// <summary>The server sends; clients only receive.</summary>
        ServerToClient,
    }

    /// <summary>Per-channel limits and policy, fixed when the channel is registered.</summary>
    public sealed class ChannelOptions
    {
        /// <summary>
        /// Both is the default, so a channel registered without options accepts traffic from either
        /// side.
        /// </summary>
        public ChannelDirection Direction = ChannelDirection.Both;
        /// <summary>Only peers the game already recognizes as admins may send here; anyone else is dropped.</summary>
        public bool AdminOnly;
        /// <summary>Largest accepted payload, in bytes. Zero (the default) uses RuneNet.Limits.MaxMessageBytes.</summary>
        public int MaxMessageBytes;
        /// <summary>
        /// Internal: the one channel the library may open before the game itself finishes the connection
        /// handshake (the mod-version exchange). Everything else waits until the peer has accepted.
        /// </summary>
        internal bool Handshake;
    }

    /// <summary>
    /// A named message lane. Mods obtain one from RuneNet.Register and use it for every send; the library
    /// does the hashing, sizing, direction checking, and delivery.
    /// </summary>
    public sealed class Channel
    {
        /// <summary>
        /// Hash is derived from Name by Wire.ChannelHash and is what goes on the wire. RuneNet
        /// refuses to register a second channel that has the same hash.
        /// </summary>
        public readonly string Name;
        public readonly int Hash;
        public readonly ChannelOptions Options;

        /// <summary>
        /// RuneNet sets only one of the two handlers. Register passes a message handler and
        /// RegisterRequests passes a request handler. Receive silently ignores the kind of message
        /// whose handler is null.
        /// </summary>
        readonly MessageHandler _handler;
        readonly RequestHandler _requestHandler;
        /// <summary>
        /// Requests awaiting an answer, keyed by the correlation id that goes out with the request
        /// frame and comes back on the response frame.
        /// </summary>
        readonly Dictionary<uint, PendingRequest> _requests = new Dictionary<uint, PendingRequest>();
        /// <summary>
        /// Starts at 1 and skips 0 when it wraps, because plain sends carry a correlation of 0.
        /// </summary>
        uint _nextCorrelation = 1;

        internal Channel(string name, ChannelOptions options, MessageHandler handler, RequestHandler requestHandler)
        {
            if (string.IsNullOrEmpty(name)) throw new ArgumentException("Channel name is empty");
            Name = name;
            Hash = Wire.ChannelHash(name);
            Options = options;
            _handler = handler;
            _requestHandler = requestHandler;
        }

        // ---------------- sending ----------------

        /// <summary>Send to one peer. Safe to call any time a connection exists; the queue drains over frames.</summary>
        public void Send(NetPeer to, ZPackage message, bool immediate = false)
        {
            // Throws before anything is queued, so an oversized message fails at the caller
            // instead of being dropped by the receiver.
            CheckSize(message);
            RuneNet.Send(to, Hash, 0, FrameFlags.None, Bytes(message), immediate);
        }

        /// <summary>From a client to the server. Does nothing on a dedicated server.</summary>
        public void SendToServer(ZPackage message, bool immediate = false)
        {
            // On a host ServerPeer is the local peer, so the message takes the loopback path with
            // toServer set. When there is no server peer at all, the call returns without error.
            var server = RuneNet.ServerPeer;
            if (server == null) return;
            CheckSize(message);
            RuneNet.Send(server, Hash, 0, FrameFlags.None, Bytes(message), immediate, toServer: true);
        }

        /// <summary>Send to every peer except the sender's, and to the local host server's own game.</summary>
        public void Broadcast(ZPackage message, NetPeer except = null, bool immediate = false)
        {
            BroadcastToRemote(message, except, immediate);

            var local = RuneNet.LocalPeer;
            // The host's own game gets a copy only when it has a local player and the channel is
            // not ClientToServer. For ClientToServer, a loopback message with toServer false would
            // fail DirectionAllowed anyway.
            if (local != null && local != except && Session.HasLocalPlayer && Options.Direction != ChannelDirection.ClientToServer)
            {
                RuneNet.Send(local, Hash, 0, FrameFlags.None, Bytes(message), immediate);
            }
        }

        /// <summary>Send to every peer except the sender's. Never reaches the local host server's own game.</summary>
        public void BroadcastToRemote(ZPackage message, NetPeer except = null, bool immediate = false)
        {
            CheckSize(message);
            var bytes = Bytes(message);
            // Iterates over a snapshot of the peer table rather than the live dictionary values.
            foreach (var peer in new List<NetPeer>(RuneNet.Peers))
            {
                // Server peers are skipped, so only client connections that are still open receive
                // the message.
                if (peer == except || peer.IsServer || !peer.IsConnected) continue;
                RuneNet.Send(peer, Hash, 0, FrameFlags.None, bytes, immediate);
            }
        }

        /// <summary>
        /// A question and its answer. At most one of the two callbacks is called, at most once.
        /// The reply is paid for out of the same budgets as any message.
        /// </summary>
        public void Request(NetPeer to, ZPackage request, Action<NetPeer, ZPackage> onReply, Action onFail = null, float timeoutSeconds = 15f)
        {
            // A missing reply callback throws. An unconnected target instead fails synchronously
            // through onFail, and no correlation id is used up.
            if (onReply == null) throw new ArgumentNullException("onReply");
            CheckSize(request);
            if (to == null || !to.IsConnected)
            {
                if (onFail != null) SafeInvoke(onFail);
                return;
            }

            // Example: once id 4294967295 has been handed out, the counter wraps to 0 and is moved
            // on to 1.
            uint id = _nextCorrelation++;
            if (_nextCorrelation == 0) _nextCorrelation = 1;   // 0 is taken to mean "no answer wanted"
            // The timeout is clamped to at least one second, so 0.2 becomes 1. ExpireRequests
            // compares the deadline against the clock that Tick passes in.
            _requests[id] = new PendingRequest
            {
                To = to,
                OnReply = onReply,
                OnFail = onFail,
                Deadline = NetPeer.Now + Math.Max(1f, timeoutSeconds),
            };
            // For the local peer, toServer marks the loopback item as addressed to the host's
            // server side. Receive later flips that flag on the reply.
            RuneNet.Send(to, Hash, id, FrameFlags.Request, Bytes(request), false, toServer: to.IsLocal);
        }

        /// <summary>Request from a client to the server. Does nothing on a dedicated server.</summary>
        public void RequestFromServer(ZPackage request, Action<NetPeer, ZPackage> onReply, Action onFail = null, float timeoutSeconds = 15f)
        {
            Request(RuneNet.ServerPeer, request, onReply, onFail, timeoutSeconds);
        }

        // ---------------- receiving ----------------

        internal void Receive(NetPeer from, WireMessage m, bool toServer)
        {
            // Response frames skip the direction, admin and handler checks. They are matched only
            // against this channel's pending requests.
            if ((m.Flags & FrameFlags.Response) != 0)
            {
                PendingRequest request;
                // Both the id and the peer the request was sent to must match. A reply from any
                // other peer leaves the request waiting.
                if (!_requests.TryGetValue(m.CorrelationId, out request) || request.To != from)
                    return;   // late, or answered by the wrong peer

                int replyCap = Options.MaxMessageBytes > 0 ? Options.MaxMessageBytes : RuneNet.Limits.MaxMessageBytes;
                // The entry is removed before the size check, so an oversized reply still ends the
                // request, through onFail rather than onReply.
                _requests.Remove(m.CorrelationId);
                if (m.Payload.Length > replyCap)
                {
                    Log.Warn("Reply on '" + Name + "' from " + from + " is " + m.Payload.Length + " bytes, over " + replyCap + "; the request failed.");
                    if (request.OnFail != null) SafeInvoke(request.OnFail);
                    return;
                }

                try { request.OnReply(from, new ZPackage(m.Payload)); }
                catch (Exception e) { Log.Error("Reply handler of '" + Name + "' failed: " + e); }
                return;
            }

            // Checks run in this order: direction, then admin, then size. A message is handled
            // only after passing all three.
            if (!DirectionAllowed(from, toServer))
            {
                // Rejected, not dropped silently. (The reason is logged once per reason per sender.)
                Log.WarnOnce("dir:" + Name + ":" + from.HostName, "Dropped a '" + Name + "' message from " + from + ": wrong direction.");
                return;
            }

            // This check applies only on the server to messages addressed to it. The local peer
            // always passes, because its IsAdmin is always true.
            if (RuneNet.IsServer && toServer && Options.AdminOnly && !from.IsAdmin)
            {
                Log.WarnOnce("admin:" + Name + ":" + from.HostName, "Dropped a '" + Name + "' message from " + from + ": admins only.");
                return;
            }

            int cap = Options.MaxMessageBytes > 0 ? Options.MaxMessageBytes : RuneNet.Limits.MaxMessageBytes;
            if (m.Payload.Length > cap)
            {
                Log.WarnOnce("size:" + Name + ":" + from.HostName, "Dropped a '" + Name + "' message from " + from + ": " + m.Payload.Length + " bytes is over " + cap + ".");
                return;
            }

            if ((m.Flags & FrameFlags.Request) != 0)
            {
                // If the handler throws or returns null, no answer goes back, and the asker's
                // request ends by timeout or disconnect.
                if (_requestHandler == null) return;
                ZPackage reply = null;
                try { reply = _requestHandler(from, new ZPackage(m.Payload)); }
                catch (Exception e) { Log.Error("Request handler of '" + Name + "' failed: " + e); }

                if (reply != null)
                    RuneNet.Send(from, Hash, m.CorrelationId, FrameFlags.Response, Bytes(reply), immediate: false, toServer: !toServer);
                return;
            }

            if (_handler == null) return;
            try { _handler(from, new ZPackage(m.Payload)); }
            catch (Exception e) { Log.Error("Handler of '" + Name + "' failed on a message from " + from + ": " + e); }
        }

        /// <summary>
        /// ClientToServer requires this game to be the server and the message to be addressed to
        /// it. ServerToClient requires the sender to be a server and the message to be addressed to
        /// a client. Example: the host's local peer sending on a ServerToClient channel with
        /// toServer false passes, because the local peer's IsServer is always true.
        /// </summary>
        bool DirectionAllowed(NetPeer from, bool toServer)
        {
            switch (Options.Direction)
            {
                case ChannelDirection.ClientToServer: return RuneNet.IsServer && toServer;
                case ChannelDirection.ServerToClient: return from.IsServer && !toServer;
                default: return true;
            }
        }

        // ---------------- requests ----------------

        internal void ExpireRequests(double now)
        {
            if (_requests.Count == 0) return;

            // Ids are collected first because removing entries while enumerating a Dictionary
            // throws. A request only expires once now is strictly past its deadline.
            List<uint> expired = null;
            foreach (var kv in _requests)
                if (now > kv.Value.Deadline) (expired ?? (expired = new List<uint>())).Add(kv.Key);
            if (expired == null) return;

            foreach (uint id in expired)
            {
                // Each entry is removed before its callback runs, so a callback cannot see or fail
                // it a second time.
                var request = _requests[id];
                _requests.Remove(id);
                if (request.OnFail != null) SafeInvoke(request.OnFail);
            }
        }

        /// <summary>Fail every request still waiting on this peer, for example when the connection closed.</summary>
        internal void FailRequestsOf(NetPeer peer)
        {
            // Used when a single peer closes. Requests to other peers stay pending.
            List<uint> gone = null;
            foreach (var kv in _requests)
                if (kv.Value.To == peer) (gone ?? (gone = new List<uint>())).Add(kv.Key);
            if (gone == null) return;

            foreach (uint id in gone)
            {
                var request = _requests[id];
                _requests.Remove(id);
                if (request.OnFail != null) SafeInvoke(request.OnFail);
            }
        }

        internal void FailAllRequests()
        {
            // Values are copied and the table is cleared before any callback runs. A request made
            // from inside a failure callback therefore lands in the fresh table and is not failed
            // in this pass.
            var all = new List<PendingRequest>(_requests.Values);
            _requests.Clear();
            foreach (var request in all)
                if (request.OnFail != null) SafeInvoke(request.OnFail);
        }

        // ---------------- helpers ----------------

        void SafeInvoke(Action a)
        {
            // Catches and logs, so one faulty callback cannot stop the loops that call it or leave
            // later requests unfailed.
            try { a(); }
            catch (Exception e) { Log.Error("Failure callback of '" + Name + "' failed: " + e); }
        }

        void CheckSize(ZPackage message)
        {
            if (message == null) throw new ArgumentNullException("message");
            // Zero or a negative per-channel value falls back to the global limit. For example,
            // with MaxMessageBytes 0 and a global limit of 65536, a 70000-byte package throws.
            int cap = Options.MaxMessageBytes > 0 ? Options.MaxMessageBytes : RuneNet.Limits.MaxMessageBytes;
            if (message.Size() > cap)
                throw new ArgumentException("Message on '" + Name + "' is " + message.Size() + " bytes, over the " + cap + " byte limit");
        }

        /// <summary>
        /// The bytes returned by ZPackage.GetArray are what gets framed or queued.
        /// </summary>
        static byte[] Bytes(ZPackage p) { return p.GetArray(); }

        /// <summary>
        /// Everything needed to finish one request: the peer that must answer, both callbacks and
        /// the absolute deadline.
        /// </summary>
        sealed class PendingRequest
        {
            public NetPeer To;
            public Action<NetPeer, ZPackage> OnReply;
            public Action OnFail;
            public double Deadline;
        }
    }
}
