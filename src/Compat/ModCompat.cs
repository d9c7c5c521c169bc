/*
 * Decides whether a joining client and the host may play together by comparing their mod lists.
 * Init registers two handshake channels and patches the game's peer-info RPC, its connection-error
 * screen and ZNet teardown. A connecting client sends its HELLO as soon as the server peer
 * appears, and the server stores it. When the peer-info RPC arrives, the prefix on the server
 * compares the lists and answers with its own HELLO, or with a REJECT text and an ErrorVersion
 * kick. On the client, the same prefix compares the stored server HELLO, marks the server as known
 * and either raises ServerModsKnown or keeps the reason for the error screen. All state is static
 * per session and is cleared by ResetSession at session start and when ZNet is destroyed.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Runeskald.Core;
using Patches = Runeskald.Core.Patches;
using Runeskald.Net;
using Runeskald.Pure;
using UnityEngine;

namespace Runeskald.Compat
{
    // Mod compatibility when joining. A client that connects sends its
    // mod list (HELLO). The host checks that list against its own. If
    // they do not match, the host refuses the connection and gives a
    // readable reason (REJECT).
    //
    // ZNet.RPC_PeerInfo is patched so that this check runs before the
    // game's own version check. If there is any problem, the patch
    // refuses the connection and the game's check never runs. A
    // handshake that uses another protocol also counts as a problem.
    //
    // Only GUIDs, names, versions and requirement settings are sent.
    /// <summary>How well the handshake can vouch for what a mod needs from the server right now.</summary>
    public enum ServerModState
    {
        /// <summary>The server carries this mod (or we are the host and carry it).</summary>
        Present,

        /// <summary>No verdict yet: this client's check of the server has not run.</summary>
        Unknown,

        /// <summary>The server has been heard from and does not carry the mod. A server
        /// without Runeskald lands here too.</summary>
        Absent,
    }


    public static class ModCompat
    {
        /// <summary>
        /// Both channels are registered by name on every side; a client whose HELLO never arrives
        /// is checked on the server as if it carried no mods.
        /// </summary>
        const string HelloChannel = "runeskald/hello";
        const string RejectChannel = "runeskald/reject";

        // The game's own kick for a failed startup handshake
        // (ZNet.ConnectionStatus.ErrorVersion); refusing with it sends
        // the player straight back to the server list.
        const int ErrorVersion = 3;


        /// <summary>
        /// Set by Init; every send path below assumes Init has already run.
        /// </summary>
        static Channel _hello;
        static Channel _reject;

        // Our own mod list, cached once the chainloader has listed plugins.
        static List<ModInfo> _localMods;

        /// <summary>
        /// Server-side HELLOs, one per client, written by OnHello and read by ServerCheck and
        /// ClientMods; entries are removed on disconnect and when the session resets.
        /// </summary>
        static readonly Dictionary<NetPeer, Hello> ClientHellos = new Dictionary<NetPeer, Hello>();

        // The server's HELLO, as seen by a joining client.
        static Hello _serverHello;
        /// <summary>
        /// Becomes true in ClientCheck whether that check passes or refuses, or when a hosted
        /// session starts; ServerHas answers Unknown until then.
        /// </summary>
        static bool _serverKnown;
        /// <summary>
        /// Raised at most once per session: after a client's check passes, or at the start of a
        /// hosted session; never on refusal.
        /// </summary>
        public static event Action ServerModsKnown;

        /// <summary>
        /// True once this client has checked the server's mod list, or
        /// once a hosted session has started.
        /// </summary>
        public static bool IsServerModsKnown
        {
            get { return _serverKnown; }
        }

        /// <summary>True when the joined server confirmed it runs Runeskald too.</summary>
        internal static bool ServerRunsRuneskald
        {
            // Also false when the server's HELLO had not arrived before the check, so a silent
            // server looks like one without Runeskald.
            get { return _serverHello != null; }
        }

        // Set on a joining client when its version check rejects the
        // server; shown on the join screen when the connection fails.
        static string _rejectText;

        // ZNet.m_connectionStatus, which the game's FejdStartup reads
        // to show its connection errors.
        static FieldInfo _connectionStatus;


        internal static void Init()
        {
            // HELLO may reach 1 << 20 bytes (1 MiB) because it carries the whole mod list; REJECT
            // carries one text, goes only server to client and is capped at 1 << 16 (64 KiB).
            _hello = RuneNet.Register(HelloChannel, OnHello,
                new ChannelOptions { MaxMessageBytes = 1 << 20, Handshake = true });

            _reject = RuneNet.Register(RejectChannel, OnReject,
                new ChannelOptions
                {
                    Direction = ChannelDirection.ServerToClient,
                    MaxMessageBytes = 1 << 16,
                    Handshake = true,
                });

            RuneNet.PeerConnected += OnPeerConnected;
            // Keeps the dictionary to live peers, so a stored list never outlives its connection.
            RuneNet.PeerDisconnected += delegate(NetPeer p) { ClientHellos.Remove(p); };

            // ClientCheck writes this field through SetValue(null, ...), so it is treated as a
            // static field of ZNet.
            var members = new List<MemberInfoCheck>
            {
                MemberInfoCheck.Field(typeof(ZNet), "m_connectionStatus", out _connectionStatus),
            };

            // ResetSession doubles as the ZNet.OnDestroy postfix, so leaving a world clears the
            // session even when OnSessionStarted is not called again.
            var specs = new List<PatchSpec>
            {
                PatchSpec.Of(typeof(ZNet), "RPC_PeerInfo",
                    new Type[] { typeof(ZRpc), typeof(ZPackage) },
                    PatchKind.Prefix, typeof(ModCompat), "PeerInfoPrefix",
                    priority: Patches.FrameworkPriority),

                PatchSpec.Of(typeof(FejdStartup), "ShowConnectError",
                    new Type[] { typeof(ZNet.ConnectionStatus) },
                    PatchKind.Postfix, typeof(ModCompat), "ShowConnectErrorPostfix",
                    priority: Priority.Normal),

                PatchSpec.Of(typeof(ZNet), "OnDestroy", null,
                    PatchKind.Postfix, typeof(ModCompat), "ResetSession",
                    priority: Priority.Normal),
            };

            Patches.Apply("Compat", specs, members);
        }


        /// <summary>Our own mod list, at this side's protocol.</summary>
        public static IList<ModInfo> LocalMods
        {
            get
            {
                // Returns the cache once it is set; before that, each call builds a new list.
                if (_localMods != null)
                    return _localMods;

                var result = new List<ModInfo>();

                // Ourselves, for clients that know Runeskald by name.
                result.Add(new ModInfo(RuneskaldPlugin.Guid, RuneskaldPlugin.Name,
                    SemVer.Parse(RuneskaldPlugin.Version),
                    ModRequirement.VersionCheckOnly, VersionMatch.Major));

                // One entry for each instantiated plugin that carries RuneskaldModAttribute; a
                // System.Version of 1.4 has Build -1 and is sent as 1.4.0.
                foreach (var info in Chainloader.PluginInfos.Values)
                {
                    if (info == null || info.Instance == null || info.Metadata == null)
                        continue;

                    // Only plugins that carry our attribute take part.
                    var type = info.Instance.GetType();
                    var attribute = (RuneskaldModAttribute)Attribute.GetCustomAttribute(
                        type, typeof(RuneskaldModAttribute));

                    if (attribute == null)
                        continue;

                    // An unparsable MinimumOtherVersion is logged and treated as unset; it never
                    // refuses the plugin.
                    SemVer? minimumOther = null;
                    if (!string.IsNullOrEmpty(attribute.MinimumOtherVersion))
                    {
                        SemVer parsed;
                        if (SemVer.TryParse(attribute.MinimumOtherVersion, out parsed))
                            minimumOther = parsed;
                        else
                            Log.Warn(info.Metadata.GUID + ": MinimumOtherVersion '" +
                                attribute.MinimumOtherVersion + "' is not a version; ignored.");
                    }

                    // The plugin's version as major.minor.patch; a missing
                    // build number counts as 0.
                    result.Add(new ModInfo(
                        info.Metadata.GUID, info.Metadata.Name,
                        new SemVer(
                            info.Metadata.Version.Major,
                            info.Metadata.Version.Minor,
                            Math.Max(0, info.Metadata.Version.Build)),
                        attribute.Requirement, attribute.VersionRule, minimumOther));
                }

                // Cache only once the chainloader has listed plugins.
                if (Chainloader.PluginInfos.Count > 0)
                    _localMods = result;

                // Before the chainloader lists plugins, callers get a list holding only Runeskald,
                // and the next call builds it again.
                return result;
            }
        }


        /// <summary>Mods known for a client (remote peer or local host), or empty if unknown.</summary>
        public static IList<ModInfo> ClientMods(NetPeer client)
        {
            // Never returns null: a null peer, or a remote peer with no stored HELLO or no mod
            // list, gets a new empty list.
            if (client == null)
                return new List<ModInfo>();

            if (client.IsLocal)
                return LocalMods;

            Hello hello;
            return ClientHellos.TryGetValue(client, out hello) && hello.Mods != null ?
                hello.Mods : new List<ModInfo>();
        }

        /// <summary>
        /// The Runeskald version a client sent in its HELLO; this side's own for the local peer,
        /// null while no HELLO of that peer is known.
        /// </summary>
        public static SemVer? ClientRuneskaldVersion(NetPeer client)
        {
            if (client == null) return null;
            if (client.IsLocal) return SemVer.Parse(RuneskaldPlugin.Version);
            Hello hello;
            return ClientHellos.TryGetValue(client, out hello) ? hello.LibraryVersion : (SemVer?)null;
        }


        /// <summary>True when the peer's mods include this GUID.</summary>
        public static bool ClientHas(NetPeer client, string guid)
        {
            return Find(ClientMods(client), guid) != null;
        }


        /// <summary>
        /// Whether the server this session is on carries a mod, as far
        /// as the handshake can tell. Never Unknown on the host itself,
        /// whether or not the host has the mod.
        /// </summary>
        public static ServerModState ServerHas(string guid)
        {
            // On the host the answer comes only from LocalMods, which is why Unknown cannot occur
            // there.
            if (ZNet.instance != null && ZNet.instance.IsServer())
                return Find(LocalMods, guid) != null ?
                    ServerModState.Present : ServerModState.Absent;

            // This client's check of the server has not run yet.
            if (!_serverKnown)
                return ServerModState.Unknown;

            // After the check has run without any server HELLO, every GUID is Absent, Runeskald's
            // own included; RunFromTerminal relies on this to refuse server commands.
            return _serverHello != null &&
                (Find(_serverHello.Mods, guid) != null) ?
                ServerModState.Present : ServerModState.Absent;
        }


        /// <summary>What version of that mod the server reports (its
        /// major.minor.patch so far), or null where there is no
        /// verdict.</summary>
        public static SemVer? ServerVersion(string guid)
        {
            if (ZNet.instance != null && ZNet.instance.IsServer())
            {
                var local = Find(LocalMods, guid);
                return local != null ? (SemVer?)local.Version : null;
            }

            // Unlike ServerHas, this ignores _serverKnown: a HELLO that arrived before the check
            // already yields a version.
            var hit = _serverHello == null ?
                null : Find(_serverHello.Mods, guid);
            return hit != null ? (SemVer?)hit.Version : null;
        }


        /// <summary>
        /// Linear scan that ignores case; when two entries differ only by case, the earlier one
        /// wins.
        /// </summary>
        static ModInfo Find(IEnumerable<ModInfo> mods, string guid)
        {
            foreach (var mod in mods)
                if (string.Equals(mod.Guid, guid, StringComparison.OrdinalIgnoreCase))
                    return mod;
            return null;
        }


        /// <summary>
        /// Built fresh for each send; the mod list is copied into a new List, so the message does
        /// not share the cached list.
        /// </summary>
        static ZPackage HelloPackage()
        {
            var hello = new Hello {
                HandshakeProtocol = HelloCodec.CurrentProtocol,
                LibraryVersion      = SemVer.Parse(RuneskaldPlugin.Version),
                Mods                = new List<ModInfo>(LocalMods),
            };

            return new ZPackage(HelloCodec.Write(hello));
        }


        static void OnPeerConnected(NetPeer peer)
        {
            // Only clients send their mods; the server answers later.
            if (!peer.IsServer)
                return;

            // Clears the reason from an earlier failed join so the error screen cannot show it for
            // this attempt.
            _rejectText = null;
            _hello.Send(peer, HelloPackage(), immediate: true);
        }


        /// <summary>
        /// An unreadable HELLO is only logged, and the sender then counts as having sent none.
        /// </summary>
        static void OnHello(NetPeer from, ZPackage pkg)
        {
            Hello hello;
            string problem;
            if (!HelloCodec.TryRead(pkg.GetArray(), out hello, out problem))
            {
                Log.Warn("Unreadable handshake from " + from +
                    ": " + problem);
                return;
            }

            // The server's HELLO is kept as the server list; a client's HELLO is kept only when
            // this side is the server; any other HELLO is dropped.
            if (from.IsServer)
                _serverHello = hello;
            else if (RuneNet.IsServer)
                ClientHellos[from] = hello;
        }


        static void OnReject(NetPeer from, ZPackage pkg)
        {
            // Only stored here; ShowConnectErrorPostfix shows it later. A 5000-character reason
            // keeps its first 2000 characters.
            _rejectText = pkg.ReadString();

            // The host's text rides an RPC; keep it to something the
            // join screen can show.
            if (_rejectText != null && _rejectText.Length > 2000)
                _rejectText = _rejectText.Substring(0, 2000);
        }


        // ---- The game's own check ----

        // RPC_PeerInfo on the receiving side, before its game version
        // and password checks. Returning false skips them. The method
        // is private in assembly_valheim; patch by name.
        static bool PeerInfoPrefix(ZNet __instance, ZRpc rpc)
        {
            try
            {
                NetPeer peer = RuneNet.Find(rpc);
                // Connections that RuneNet does not track are left entirely to the game.
                if (peer == null)
                    return true;

                return __instance.IsServer() ? ServerCheck(peer, rpc) :
                    ClientCheck();
            }
            catch (Exception e)
            {
                // An exception lets the join go on to the game's own checks instead of refusing
                // it.
                Log.Error("Handshake check failed, letting the game decide: " + e);
                return true;
            }
        }


        static bool ServerCheck(NetPeer peer, ZRpc rpc)
        {
            Hello theirs;
            // theirs stays null when the client sent no readable HELLO; it is then compared as an
            // empty list and gets no REJECT text.
            ClientHellos.TryGetValue(peer, out theirs);

            // On any problem here the patch returns false and the game's
            // version check never runs, so the refusal must reach the
            // player from here. A different handshake protocol is a
            // problem of its own: the two lists cannot be compared.
            var problems = new List<CompatibilityProblem>();

            // Lists are compared only when both protocols match; on a mismatch the single problem
            // names both library versions and both protocol numbers.
            if (theirs != null && theirs.HandshakeProtocol != HelloCodec.CurrentProtocol)
                problems.Add(new CompatibilityProblem(RuneskaldPlugin.Guid,
                    "Runeskald " + theirs.LibraryVersion + " uses handshake " +
                    theirs.HandshakeProtocol + ", the server's Runeskald " + RuneskaldPlugin.Version +
                    " uses " + HelloCodec.CurrentProtocol + "."));
            else
                problems = Compatibility.Evaluate(LocalMods,
                    theirs != null ? theirs.Mods : new List<ModInfo>());

            if (problems.Count == 0)
            {
                // Success answers with the host's own HELLO so the client can run its own check
                // against it.
                _hello.Send(peer, HelloPackage(), immediate: true);
                return true;
            }

            var text = Describe(problems);
            Log.Warn("Refused " + peer + ": " + text.Replace("\n", " "));

            // REJECT goes only to a client that sent a HELLO, since only such a client is
            // listening on the channel.
            if (theirs != null)
            {
                var answer = new ZPackage();
                answer.Write(text);
                _reject.Send(peer, answer, immediate: true);
            }
            // A vanilla client (no HELLO back) keeps the plain refusal
            // and the game's generic version message.

            rpc.Invoke("Error", ErrorVersion);
            return false;
        }


        static bool ClientCheck()
        {
            // From here on the server's mod list counts as known.
            _serverKnown = true;

            // Without a server HELLO the server is compared as carrying no mods.
            var theirs = _serverHello != null ? _serverHello.Mods : new List<ModInfo>();
            List<CompatibilityProblem> problems;
            // On both sides Evaluate takes the server's list first and the client's list second.
            if (_serverHello != null && _serverHello.HandshakeProtocol != HelloCodec.CurrentProtocol)
            {
                problems = new List<CompatibilityProblem> {
                    new CompatibilityProblem(RuneskaldPlugin.Guid,
                        "The server's Runeskald " + _serverHello.LibraryVersion +
                        " uses another handshake; update Runeskald on both sides.")
                };
            }
            else
                problems = Compatibility.Evaluate(theirs, LocalMods);

            if (problems.Count == 0)
            {
                // SafeEvents: the subscribers are other mods'.
                SafeEvents.Invoke(ServerModsKnown, "ModCompat.ServerModsKnown");
                return true;
            }

            // Kept for ShowConnectErrorPostfix, which appends it to the game's failure message.
            _rejectText = Describe(problems);
            Log.Warn("Not joining: " + _rejectText.Replace("\n", " "));

            // The game's own failed-handshake report.
            _connectionStatus.SetValue(null, ZNet.ConnectionStatus.ErrorVersion);
            // The ErrorVersion status is what ShowConnectErrorPostfix later checks before
            // appending the reason.
            return false;
        }


        static string Describe(List<CompatibilityProblem> problems)
        {
            var lines = new List<string>();
            foreach (var problem in problems)
                lines.Add(problem.Message);

            // With 15 problems the text holds the first 12 messages followed by the line "... and
            // 3 more.", one message per line.
            const int max = 12;
            if (lines.Count > max)
            {
                int more = lines.Count - max;
                lines = lines.GetRange(0, max);
                lines.Add("... and " + more + " more.");
            }

            return string.Join("\n", lines.ToArray());
        }


        // ---- The connection-error screen ----

        // Appends the reject text to the game's red connection error.
        static void ShowConnectErrorPostfix(FejdStartup __instance)
        {
            // Does nothing without a stored reason or without the game's error text object.
            if (string.IsNullOrEmpty(_rejectText) ||
                __instance.m_connectionFailedError == null)
                return;

            // Appends only under the version-error status, the one both refusal paths lead to;
            // other failures keep the reason for the next version error.
            if (ZNet.GetConnectionStatus() != ZNet.ConnectionStatus.ErrorVersion)
                return;

            __instance.m_connectionFailedError.text =
                __instance.m_connectionFailedError.text + "\n\n" + _rejectText;

            // Once only; the next unrelated failure must not repeat it.
            _rejectText = null;
        }


        // A new session starts unvouched; a host knows its own mods.
        internal static void OnSessionStarted()
        {
            // Nothing from a previous session carries over.
            ResetSession();

            // A client stays unvouched until ClientCheck runs for its join.
            if (!Session.IsServer)
                return;

            _serverKnown = true;
            SafeEvents.Invoke(ServerModsKnown, "ModCompat.ServerModsKnown");
        }


        // ZNet and the singleton die on world exit; the next session
        // must never believe the previous one was vouched for.
        static void ResetSession()
        {
            // _rejectText is not cleared here, so a reason set just before teardown can still
            // reach the error screen shown afterwards.
            ClientHellos.Clear();
            _serverHello = null;
            _serverKnown = false;
        }
    }
}
