/*
 * Represents one connected game, or the host's own game, as the peer record the network layer
 * sends to and receives from. A remote instance carries the game's peer record, a reassembler for
 * incoming fragments, an inbound byte budget, and an outbox of frames that RuneNet drains each
 * tick. The local instance has none of these and answers its properties from the running session
 * instead.
 */
using System;
using System.Collections.Generic;
using Runeskald.Pure;

namespace Runeskald.Net
{
    /// <summary>
    /// One connected game on the other end of an RPC. The local session is also represented, by an instance
    /// that owns no network object: see IsLocal. Messages addressed to it never touch the network and never
    /// leave the machine.
    /// </summary>
    public sealed class NetPeer
    {
        /// <summary>The game's own peer record. Null for the local host's.</summary>
        internal readonly ZNetPeer Peer;
        /// <summary>
        /// Both are built from the limits and rates current when the connection opened. Changing
        /// RuneNet.InboundBytesPerSecond later does not affect peers that already exist.
        /// </summary>
        internal readonly Reassembler Reassembler;
        internal readonly TokenBucket Inbound;

        /// <summary>
        /// RuneNet.Send and Tick keep OutboxBytes equal to the summed length of the queued frames.
        /// Closed is set only by RuneNet's close paths and is never reset.
        /// </summary>
        internal readonly Queue<byte[]> Outbox = new Queue<byte[]>();
        internal long OutboxBytes;
        internal bool Closed;

        readonly bool _local;

        internal NetPeer(ZNetPeer peer, WireLimits limits, double now)
        {
            Peer = peer;
            Reassembler = new Reassembler(limits);
            Inbound = new TokenBucket(RuneNet.InboundBytesPerSecond, RuneNet.InboundBurstBytes, now);
        }

        /// <summary>
        /// Leaves Peer, Reassembler and Inbound null. The members that would touch them test _local
        /// first.
        /// </summary>
        NetPeer() { _local = true; }

        internal static NetPeer CreateLocal() { return new NetPeer(); }

        public bool IsLocal { get { return _local; } }

        /// <summary>The platform unique id. Zero for the local peer when no session is running.</summary>
        public long Uid
        {
            get
            {
                if (_local)
                {
                    // Any failure reading the session's id yields 0 instead of throwing.
                    try { return ZNet.GetUID(); } catch (Exception) { return 0; }
                }
                return Peer.m_uid;
            }
        }

        public string HostName { get { return _local || Peer.m_socket == null ? "" : Peer.m_socket.GetHostName(); } }
        public string PlayerName { get { return _local ? (Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : "local") : Peer.m_playerName; } }
        public bool IsServer { get { return _local || Peer.m_server; } }

        /// <summary>Whether the game regards this peer as an admin. Always true for the local host.</summary>
        public bool IsAdmin
        {
            get
            {
                if (_local) return true;
                var zn = ZNet.instance;
                // Only the server can answer this, by looking up the host name. On a client every
                // remote peer reports false.
                return zn != null && zn.IsServer() && !string.IsNullOrEmpty(HostName) && zn.IsAdmin(HostName);
            }
        }

        /// <summary>False once the connection has closed. The local peer is connected for the whole session.</summary>
        public bool IsConnected
        {
            get
            {
                // The local peer counts as connected until CloseLocal marks it closed.
                if (_local) return !Closed;
                return !Closed && Peer.m_rpc != null && Peer.m_rpc.IsConnected();
            }
        }

        public override string ToString()
        {
            if (_local) return PlayerName + " (local)";
            return (string.IsNullOrEmpty(PlayerName) ? "peer" : PlayerName) + " (" + (IsServer ? "server" : HostName) + ")";
        }

        /// <summary>
        /// Real time since startup, unaffected by the game's time scale. Deadlines, buckets and
        /// reassembly expiry all read this clock.
        /// </summary>
        internal static double Now { get { return UnityEngine.Time.realtimeSinceStartup; } }
    }
}
