/*
 * Keeps the registry of channels and connected peers, and carries their messages over a single
 * game RPC. Harmony patches on the game's network code add a peer when a connection opens, close
 * it on disconnect, and close everything when the network object is destroyed. An incoming RPC
 * payload is charged to the sender's byte budget, then reassembled with AdmitMessage as an early
 * check, then gated by handshake state, before reaching Channel.Receive. Outgoing messages are
 * encoded to frames and either written at once or queued. Tick must run every frame: it delivers
 * loopback traffic, drains outboxes, expires partial messages and requests, and closes stale
 * peers.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Runeskald.Core;
using Patches = Runeskald.Core.Patches;
using Runeskald.Pure;

namespace Runeskald.Net
{
    /// <summary>Called once per whole message, on the thread the game reads its network on.</summary>
    public delegate void MessageHandler(NetPeer from, ZPackage message);
    /// <summary>Called once per whole request; the returned package is sent back as the answer. Null sends no answer.</summary>
    public delegate ZPackage RequestHandler(NetPeer from, ZPackage request);

    /// <summary>The mod's network layer.</summary>
    public static class RuneNet
    {
        /// <summary>
        /// Every connection registers this one RPC name, and all channels share it, distinguished
        /// by the channel hash inside each frame.
        /// </summary>
        internal const string RpcName = "Runeskald.Net";

        /// <summary>Policy and size limits. Fixed before the first channel is registered.</summary>
        public static readonly WireLimits Limits = new WireLimits();

        /// <summary>Inbound bytes accepted per peer per second, before anything is read.</summary>
        public static double InboundBytesPerSecond = 4.0 * 1024 * 1024;
        /// <summary>Inbound bytes a peer may send at once above the rate, so a rejoining client is not refused.</summary>
        public static double InboundBurstBytes = 24.0 * 1024 * 1024;
        /// <summary>Outbound bytes handed to each peer's game per frame. Unsent bytes wait; none are dropped.</summary>
        public static int SendBytesPerFrame = 256 * 1024;

        /// <summary>
        /// Keyed by hash, which is why Add refuses a name whose hash is already taken.
        /// </summary>
        static readonly Dictionary<int, Channel> Channels = new Dictionary<int, Channel>();
        /// <summary>
        /// Keyed by the game's RPC object, which is how OnRpc finds the sending peer.
        /// </summary>
        static readonly Dictionary<ZRpc, NetPeer> PeersByRpc = new Dictionary<ZRpc, NetPeer>();
        static NetPeer _local;
        static LoopbackQueue _loopback;
        static uint _nextMessageId = 1;

        public static event Action<NetPeer> PeerConnected;
        public static event Action<NetPeer> PeerDisconnected;
        /// <summary>
        /// This exposes the live dictionary values. Broadcasting and closing loops iterate over
        /// copies of it.
        /// </summary>
        public static IEnumerable<NetPeer> Peers { get { return PeersByRpc.Values; } }

        /// <summary>The server: the host's own game on the host, the server's connection on a client. Null when there is none.</summary>
        public static NetPeer ServerPeer
        {
            get
            {
                // While the local peer exists and this game is the server, the server is the
                // host's own game. Otherwise it is the first connected remote peer that is a
                // server.
                if (_local != null && IsServer) return _local;
                foreach (var peer in PeersByRpc.Values)
                    if (peer.IsServer && peer.IsConnected) return peer;
                return null;
            }
        }

        public static NetPeer LocalPeer { get { return _local; } }
        public static bool IsServer { get { return ZNet.instance != null && ZNet.instance.IsServer(); } }

        // ---------------- registration ----------------

        /// <summary>
        /// Register a channel. Fails loudly rather than silently routing two names to one channel, which
        /// would misdeliver data to the wrong mod.
        /// </summary>
        public static Channel Register(string name, MessageHandler handler, ChannelOptions options = null)
        {
            return Add(new Channel(name, options ?? new ChannelOptions(), handler, null));
        }

        /// <summary>Register a channel that expects an answer. Use Channel.Request to ask.</summary>
        public static Channel RegisterRequests(string name, RequestHandler handler, ChannelOptions options = null)
        {
            return Add(new Channel(name, options ?? new ChannelOptions(), null, handler));
        }

        static Channel Add(Channel c)
        {
            Channel existing;
            // Throws and keeps the first registration. Two names whose hashes collide can never
            // both be registered.
            if (Channels.TryGetValue(c.Hash, out existing))
                throw new InvalidOperationException("Channel '" + c.Name + "' collides with '" + existing.Name + "'. Use a different name.");
            Channels[c.Hash] = c;
            return c;
        }

        // ---------------- lifecycle ----------------

        internal static void Init()
        {
            // Limits are validated before any patch is applied, so bad limits fail before the
            // network layer attaches to the game.
            Limits.Validate();

            var patches = new List<PatchSpec>
            {
                PatchSpec.Of(typeof(ZNet), "OnNewConnection", new[] { typeof(ZNetPeer) }, PatchKind.Postfix,
                    typeof(RuneNet), "OnNewConnectionPostfix", Priority.Normal),
                PatchSpec.Of(typeof(ZNet), "Disconnect", new[] { typeof(ZNetPeer) }, PatchKind.Prefix,
                    typeof(RuneNet), "DisconnectPrefix", Priority.Normal),
                PatchSpec.Of(typeof(ZNet), "OnDestroy", null, PatchKind.Postfix,
                    typeof(RuneNet), "ZNetDestroyPostfix", Priority.Normal),
            };
            Patches.Apply("Net", patches, null);
        }

        static void OnNewConnectionPostfix(ZNetPeer peer)
        {
            if (peer == null || peer.m_rpc == null) return;

            // The admit check is bound to this peer, so reassembly can charge inflation to the
            // right budget. The peer is recorded before the RPC is registered, so the first call
            // already finds it.
            var np = new NetPeer(peer, Limits, NetPeer.Now);
            np.Reassembler.Admit = (channel, flags, sent, original) => AdmitMessage(np, channel, flags, sent, original);
            PeersByRpc[peer.m_rpc] = np;
            peer.m_rpc.Register<ZPackage>(RpcName, OnRpc);

            SafeEvents.Invoke(PeerConnected, np, "RuneNet.PeerConnected");
        }

        static void DisconnectPrefix(ZNetPeer peer)
        {
            if (peer == null || peer.m_rpc == null) return;
            NetPeer np;
            // Running as a prefix means the game's peer record still holds its RPC object when the
            // lookup happens.
            if (PeersByRpc.TryGetValue(peer.m_rpc, out np)) Close(np);
        }

        /// <summary>
        /// A host session started. The session's local peer exists only while that session is running, and
        /// the loopback queue with it. Called by the session machinery, on the game thread.
        /// </summary>
        internal static void OnSessionStarted()
        {
            // The previous local peer is closed first, which fails any request still waiting on
            // it.
            if (_local != null) CloseLocal();
            if (!Session.IsServer) return;      // only the host has its own game as a server
            _local = NetPeer.CreateLocal();
            _loopback = new LoopbackQueue(Limits.MaxPendingBytesPerPeer);
        }

        static void CloseLocal()
        {
            var np = _local;
            // The fields are cleared before requests are failed, so failure callbacks already see
            // no LocalPeer and no loopback queue.
            _local = null;
            if (_loopback != null) _loopback.Clear();
            _loopback = null;
            if (np == null || np.Closed) return;

            np.Closed = true;
            foreach (var c in Channels.Values) c.FailRequestsOf(np);
        }

        static void ZNetDestroyPostfix()
        {
            // A copy is needed because Close removes each peer from PeersByRpc.
            foreach (var peer in new List<NetPeer>(PeersByRpc.Values)) Close(peer);
            PeersByRpc.Clear();
            CloseLocal();
            // Requests left in any channel after all peers are closed are failed here as well.
            foreach (var c in Channels.Values) c.FailAllRequests();
        }

        static void Close(NetPeer np)
        {
            // Closing twice does nothing, so the disconnect prefix, Tick's stale check and destroy
            // can all call this.
            if (np.Closed) return;
            np.Closed = true;
            // A message half a queue of fragments long is thrown away now, on the game thread, rather than
            // waiting for the next receive that will never come. Nothing queued is delivered late.
            np.Reassembler.Clear();
            np.Outbox.Clear();
            np.OutboxBytes = 0;

            if (np.Peer.m_rpc != null) PeersByRpc.Remove(np.Peer.m_rpc);
            foreach (var c in Channels.Values) c.FailRequestsOf(np);
            SafeEvents.Invoke(PeerDisconnected, np, "RuneNet.PeerDisconnected");
        }

        // ---------------- the single receive gate ----------------

        static string AdmitMessage(NetPeer from, int channelHash, FrameFlags flags, int sent, int original)
        {
            Channel channel;
            if (!Channels.TryGetValue(channelHash, out channel))
                return "unknown channel (is a mod missing here?)";
            if (!PeerGate.Allowed(IsServer, from.IsServer, from.Peer.IsReady(), channel.Options.Handshake))
                return "'" + channel.Name + "' message before the game accepted the connection";

            int cap = channel.Options.MaxMessageBytes > 0 ? channel.Options.MaxMessageBytes : Limits.MaxMessageBytes;
            if (original > cap) return "'" + channel.Name + "' message larger than the channel allows";

            // A message that grows when it is inflated is charged the bytes it gains, from the sender's own
            // budget, up front, before anything is inflated.
            int inflation = original - sent;
            if (inflation > 0 && !from.Inbound.TryTake(inflation, NetPeer.Now))
                return "inflated size over the sender's byte budget";

            return null;
        }

        // ---------------- receive ----------------

        static void OnRpc(ZRpc rpc, ZPackage pkg)
        {
            NetPeer from;
            if (rpc == null || !PeersByRpc.TryGetValue(rpc, out from) || from.Closed) return;

            byte[] wire = pkg.GetArray();

            // Rate first, and before decoding anything: a flood costs one comparison per transport message.
            double now = NetPeer.Now;
            // Charges the full transport payload, fragment headers included, before any parsing.
            if (!from.Inbound.TryTake(wire.Length, now))
            {
                Log.WarnOnce("rate:" + from.HostName, "Dropping messages from " + from + ": over " + (InboundBytesPerSecond / (1024.0 * 1024.0)).ToString("0.#") + " MiB/s.");
                return;
            }

            AcceptResult result = from.Reassembler.Accept(wire, now);
            if (result.Status == AcceptStatus.Rejected)
            {
                // Logged once per peer, not per frame: a peer that sends garbage would otherwise spam the log.
                Log.WarnOnce("bad:" + from.HostName, "Refused a message from " + from + ": " + result.Reason + " (further refusals from this connection are not logged).");
                return;
            }
            // A fragment of an unfinished message ends here and waits for the rest.
            if (result.Status != AcceptStatus.Complete) return;

            Channel channel;
            if (!Channels.TryGetValue(result.Message.ChannelHash, out channel)) return;
            // The handshake gate is checked again on the assembled message. Messages from a client
            // are marked as addressed to the server.
            if (!PeerGate.Allowed(IsServer, from.IsServer, from.Peer.IsReady(), channel.Options.Handshake)) return;
            channel.Receive(from, result.Message, toServer: !from.IsServer);
        }

        // ---------------- send ----------------

        /// <summary>
        /// Send one message. The message is split into frames right away; the frames are written out to the
        /// peer's game over the following frames, up to SendBytesPerFrame per peer per frame, leaving the
        /// peer's send buffer free for the game's own traffic.
        /// </summary>
        internal static void Send(NetPeer to, int channelHash, uint correlation, FrameFlags flags, byte[] payload, bool immediate, bool toServer = false)
        {
            if (to == null || !to.IsConnected) return;

            if (!to.IsLocal)
            {
                Channel channel;
                bool handshake = Channels.TryGetValue(channelHash, out channel) && channel.Options.Handshake;
                // Until the game has accepted a remote peer, only the handshake channel may be
                // sent to it. Anything else is dropped without a message.
                if (!PeerGate.Allowed(IsServer, to.IsServer, to.Peer.IsReady(), handshake)) return;
            }

            if (to.IsLocal)
            {
                // A null payload becomes an empty array. A full or absent loopback queue drops the
                // message with a one-time warning.
                var item = new LoopbackQueue.Item { ChannelHash = channelHash, CorrelationId = correlation, Flags = flags, Payload = payload ?? new byte[0], ToServer = toServer };
                if (_loopback == null || !_loopback.TryEnqueue(item))
                    Log.WarnOnce("loopfull", "Dropping a local message: over " + Limits.MaxPendingBytesPerPeer / (1024 * 1024) + " MiB waiting for the next frame.");
                return;
            }

            // Every remote message gets a fresh id, and 0 is skipped when the counter wraps.
            List<byte[]> frames = Wire.Encode(channelHash, _nextMessageId++, correlation, flags, payload, Limits);
            if (_nextMessageId == 0) _nextMessageId = 1;   // 0 is never handed out

            // An immediate send writes all its frames now, ahead of anything already queued for
            // that peer.
            if (immediate || (to.Outbox.Count == 0 && frames.Count == 1))
            {
                // An empty queue and a single frame: no reason to wait for the tick.
                foreach (var f in frames) to.Peer.m_rpc.Invoke(RpcName, new object[] { new ZPackage(f) });
                return;
            }

            foreach (var f in frames)
            {
                to.Outbox.Enqueue(f);
                to.OutboxBytes += f.Length;
            }
        }

        // ---------------- frame tick ----------------

        internal static void Tick()
        {
            double now = NetPeer.Now;

            // Local traffic is delivered first each tick, before remote outboxes are drained.
            DeliverLoopback();

            List<NetPeer> dropped = null;
            foreach (var np in PeersByRpc.Values)
            {
                if (np.Closed) continue;

                var rpc = np.Peer.m_rpc;
                if (rpc == null || !rpc.IsConnected())
                {
                    // The connection went stale without walking through OnNewConnection's counterpart.
                    (dropped ?? (dropped = new List<NetPeer>())).Add(np);
                    continue;
                }

                np.Reassembler.Expire(now);

                // Example: with a 262144-byte budget and 100000-byte frames, three frames are
                // written (162144, then 62144, then -37856 remaining) and the rest wait for the
                // next tick.
                int budget = SendBytesPerFrame;
                while (np.Outbox.Count > 0 && budget > 0 && np.IsConnected)
                {
                    byte[] frame = np.Outbox.Dequeue();
                    np.OutboxBytes -= frame.Length;
                    budget -= frame.Length;
                    rpc.Invoke(RpcName, new object[] { new ZPackage(frame) });
                }
            }

            if (dropped != null) foreach (var np in dropped) Close(np);
            // Requests expire after stale peers are closed. Requests to those peers have already
            // failed through FailRequestsOf.
            foreach (var c in Channels.Values) c.ExpireRequests(now);
        }

        /// <summary>
        /// Hand the local traffic queued by RuneNet.Send to its channels, once per frame. It passes the same
        /// channel checks as anything off the wire.
        /// </summary>
        static void DeliverLoopback()
        {
            // Nothing is delivered when there is no local peer, even if items remain queued.
            if (_loopback == null || _loopback.Count == 0 || _local == null) return;

            var local = _local;
            foreach (var item in _loopback.TakeAll())
            {
                // A handler can close the session mid-loop, and then the rest of the batch is
                // dropped.
                if (local.Closed) return;
                Channel channel;
                if (!Channels.TryGetValue(item.ChannelHash, out channel)) continue;

                var wm = new WireMessage { ChannelHash = item.ChannelHash, CorrelationId = item.CorrelationId, Flags = item.Flags, Payload = item.Payload };
                channel.Receive(local, wm, item.ToServer);
            }
        }

        /// <summary>
        /// Returns null for an unknown RPC object. The local peer has no RPC object, so it is never
        /// found here.
        /// </summary>
        internal static NetPeer Find(ZRpc rpc)
        {
            NetPeer np;
            return rpc != null && PeersByRpc.TryGetValue(rpc, out np) ? np : null;
        }

        internal static NetPeer Find(ZNetPeer peer)
        {
            return peer != null ? Find(peer.m_rpc) : null;
        }
    }
}
