/*
 * Builds a server card from the config, the lines mods add, the world's progress and the mod list,
 * and hands it out in two ways: sent once to each visitor over a server-to-client channel after
 * the peer info arrives, and, on headless servers, packed into Steam server rule values that are
 * refreshed on a timer. On the client, Request merges all callers for the same server key and
 * resolves the dedicated address on another thread. It then queues a Steam rules query on the game
 * port plus one, and ClientTick answers every waiter together, falling back to the card remembered
 * from the last visit. Cards received while joining are stored in a file under the BepInEx root,
 * keyed by the server being joined. Tick drives both publishing and client polling, and it does
 * nothing until Init has applied the patches.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Runeskald.Compat;
using Runeskald.Content;
using Runeskald.Core;
using Runeskald.Pure;
using Steamworks;
using UnityEngine;

namespace Runeskald.Net
{
    /// <summary>
    /// The answer to a request for a server's card: fresh from the server's public
    /// query, or remembered from the last visit.
    /// </summary>
    public sealed class ServerCardAnswer
    {
        /// <summary>Where the card came from.</summary>
        public CardSource Source { get; internal set; }

        /// <summary>
        /// Null when neither the public query nor the memory holds a card; Source is then None.
        /// </summary>
        public ServerCard Card { get; internal set; }
        /// <summary>
        /// When the fresh card arrived, or when the remembered card was saved; the default value
        /// when there is no card.
        /// </summary>
        public DateTime Utc { get; internal set; }
        public CardVerdict Verdict { get; internal set; }
        /// <summary>
        /// A read-only list filled by the same judgement that set Verdict.
        /// </summary>
        public IList<CompatibilityProblem> Problems { get; internal set; }
        /// <summary>True when the fresh card named no mods, so the mods are the last visit's.</summary>
        public bool ModsFromLastVisit { get; internal set; }
    }

    public static class ServerCards
    {
        /// <summary>
        /// The name RuneNet registers the card channel under; both sides must use the same name.
        /// </summary>
        const string ChannelName = "runeskald/card";

        /// <summary>How often the card is refreshed in the public query.</summary>
        const double PublishEverySeconds = 30d;
        /// <summary>
        /// After waiters are answered, the answer stays reusable for this long: Request joins it
        /// instead of asking Steam again.
        /// </summary>
        const double AskAgainSeconds = 10d;
        const string BossPrefix = "defeated_";

        /// <summary>
        /// Visitors reporting an older Runeskald, or none, are not sent the card.
        /// </summary>
        static readonly SemVer Since = new SemVer(1, 6, 0);

        /// <summary>
        /// Keyed by calling assembly and name, so two mods can use the same line name without
        /// overwriting each other; Build turns the assembly into its owner GUID.
        /// </summary>
        static readonly Dictionary<KeyValuePair<System.Reflection.Assembly, string>, string> Lines
            = new Dictionary<KeyValuePair<System.Reflection.Assembly, string>, string>();

        /// <summary>
        /// Peers that already got the card this session, so a repeated peer info does not resend
        /// it; emptied at session end and trimmed on disconnect.
        /// </summary>
        static readonly HashSet<NetPeer> SentTo = new HashSet<NetPeer>();

        /// <summary>
        /// Computed once from the GlobalKeys names with the prefix; for example a name "defeated_x"
        /// yields "x".
        /// </summary>
        static readonly string[] BossKeys = Enum.GetNames(typeof(GlobalKeys))
            .Where(n => n.StartsWith(BossPrefix, StringComparison.Ordinal))
            .Select(n => n.Substring(BossPrefix.Length))
            .ToArray();

        static Channel _channel;
        static bool _active;
        static ConfigEntry<CardAudience> _show;
        static ConfigEntry<string> _message, _about, _color, _emblem;
        static ConfigEntry<bool> _showMods, _showProgress;

        /// <summary>
        /// Must run once before Tick; Tick does nothing unless every patch applied.
        /// </summary>
        internal static void Init()
        {
            // Incoming card messages are handled by OnCard; a card message may be at most 128 KiB.
            _channel = RuneNet.Register(ChannelName, OnCard, new ChannelOptions
            {
                Direction = ChannelDirection.ServerToClient,
                MaxMessageBytes = 128 * 1024
            });

            BindConfig();

            // False when the patches or the Compat module check fail, which leaves Tick and
            // Request inert.
            _active = Patches.Apply("ServerCards", new List<PatchSpec>
            {
                PatchSpec.Of(typeof(ZNet), "RPC_PeerInfo", new[] { typeof(ZRpc), typeof(ZPackage) },
                    PatchKind.Postfix, typeof(ServerCards), "PeerInfoPostfix", priority: 400),
                PatchSpec.Of(typeof(ZSteamMatchmaking), "RegisterServer", null,
                    PatchKind.Postfix, typeof(ServerCards), "RegisterServerPostfix", priority: 400),
                PatchSpec.Of(typeof(FejdStartup), "JoinServer", Type.EmptyTypes,
                    PatchKind.Prefix, typeof(ServerCards), "JoinServerPrefix", priority: 400),
            }, checks: new List<MemberInfoCheck>
            {
                MemberInfoCheck.Module("Compat"),
            });

            // Resets publishing so the next session starts clean; with _publishedCount at 0, no
            // keys from the old session are blanked later.
            Session.Ended += () =>
            {
                _registered = false;
                _published = null;
                _publishedCount = 0;
                SentTo.Clear();
            };
            RuneNet.PeerDisconnected += p => SentTo.Remove(p);
        }

        /// <summary>
        /// Publishes only when registered and due, and polls client requests only while some are
        /// open.
        /// </summary>
        internal static void Tick()
        {
            if (!_active) return;

            if (_registered && NetPeer.Now >= _nextPublish) Publish();
            if (Answers.Count > 0) ClientTick();
        }

        /// <summary>
        /// Without a plugin instance every entry stays null; each reader treats null as Off, empty
        /// or false.
        /// </summary>
        static void BindConfig()
        {
            RuneskaldPlugin plugin = RuneskaldPlugin.Instance;
            if (plugin == null) return;

            _show = plugin.Config.Bind("ServerCard", "Show", CardAudience.Visitors,
                "Who is given this server's card. Off: nobody. Visitors: players who joined; " +
                "their start menu remembers it. Everyone: anyone can read it without joining " +
                "or knowing the password (dedicated Steam servers on the public list, without crossplay).");
            _message = plugin.Config.Bind("ServerCard", "Message", "",
                "One line for players in the start menu, at most 160 characters.");
            _about = plugin.Config.Bind("ServerCard", "About", "",
                "A longer text, for example the rules, at most 600 characters. Write \\n for a new line.");
            _color = plugin.Config.Bind("ServerCard", "Color", "",
                "The card's colour as #RRGGBB. Empty: the menu's own.");
            _emblem = plugin.Config.Bind("ServerCard", "Emblem", "",
                "Prefab name of an item of the game whose icon stands for this server, " +
                "for example TrophyEikthyr.");
            _showMods = plugin.Config.Bind("ServerCard", "ShowMods", false,
                "Show = Everyone only: also publish the mods the join check needs, with " +
                "versions, so players see before joining whether they fit and what to install.");
            _showProgress = plugin.Config.Bind("ServerCard", "ShowProgress", true,
                "Show = Everyone only: also publish the world's day and the defeated bosses.");
        }

        /// <summary>
        /// Sets a line the calling mod adds to this server's card, under the given name.
        /// Empty text removes the line.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SetLine(string name, string text)
        {
            // A name is required; the same name from another assembly is a different line.
            if (string.IsNullOrEmpty(name)) throw new ArgumentException("The line needs a name.", "name");

            // NoInlining keeps this method its own stack frame, so GetCallingAssembly names the
            // mod that called it.
            var key = new KeyValuePair<System.Reflection.Assembly, string>(
                System.Reflection.Assembly.GetCallingAssembly(), name);
            if (string.IsNullOrEmpty(text)) Lines.Remove(key);
            else Lines[key] = text;
        }

        /// <summary>
        /// forEveryone false builds the visitors' card; true builds the public one, limited by
        /// ShowProgress and ShowMods.
        /// </summary>
        static ServerCard Build(bool forEveryone)
        {
            // A literal backslash-n in the About setting becomes a real line break.
            var card = new ServerCard
            {
                Message = Value(_message), About = Value(_about).Replace("\\n", "\n"),
                Color = Value(_color), Emblem = Value(_emblem),
                Runeskald = SemVer.Parse("1.6.0"), Game = ModCompat.LocalTerms()
            };
            // Keyed owner GUID slash name and sorted ordinally, so equal lines always give equal
            // text, and Publish can skip an unchanged card.
            card.Lines.AddRange(Lines
                .Select(p => new CardLine(ContentRegistry.OwnerGuid(p.Key.Key) + "/" + p.Key.Value, p.Value))
                .OrderBy(l => l.Key, StringComparer.Ordinal));

            // The world's state and the mod list are always given to visitors; to everyone
            // only where the config allows it.
            if (!forEveryone || _showProgress != null && _showProgress.Value)
            {
                // Day is set only while both the environment and the network exist; otherwise it
                // keeps the card's default.
                if (EnvMan.instance != null && ZNet.instance != null) card.Day = EnvMan.instance.GetDay();
                // Only bosses whose global key is set in this world are listed.
                if (ZoneSystem.instance != null)
                    card.Bosses = BossKeys.Where(b => ZoneSystem.instance.GetGlobalKey(BossPrefix + b)).ToList();
            }

            // A copy, so later changes to the local list do not alter the card.
            if (!forEveryone || _showMods != null && _showMods.Value)
                card.Mods = new List<ModInfo>(ModCompat.LocalMods);

            return card;
        }

        /// <summary>
        /// Every boss the world records as defeated by a global key, named without the
        /// key's "defeated_" prefix.
        /// </summary>
        public static IList<string> KnownBosses { get { return Array.AsReadOnly(BossKeys); } }

        /// <summary>
        /// A missing entry or a null value reads as empty text.
        /// </summary>
        static string Value(ConfigEntry<string> e) { return e != null && e.Value != null ? e.Value : ""; }

        // ------------------------------------------------------------------ on the server

        static void PeerInfoPostfix(ZNet __instance, ZRpc rpc)
        {
            // Visitors and Everyone both send to visitors; only Off stops it.
            if (!__instance.IsServer() || _show == null || _show.Value == CardAudience.Off) return;

            // The peer must be known to RuneNet, ready, and not yet served.
            NetPeer peer = RuneNet.Find(rpc);
            if (peer == null || !peer.Peer.IsReady() || SentTo.Contains(peer)) return;

            // Only to a visitor whose Runeskald knows the card's channel.
            SemVer? version = ModCompat.ClientRuneskaldVersion(peer);
            if (!version.HasValue || version.Value < Since) return;

            // Marked before sending, so a failing send is not retried for this peer until it
            // disconnects or the session ends.
            SentTo.Add(peer);
            try { _channel.Send(peer, new ZPackage(ServerCardCodec.Write(Build(false))), false); }
            catch (Exception ex) { Log.WarnOnce("card-send", "The server card could not be sent to a visitor: " + ex.Message); }
        }

        /// <summary>
        /// _registered is set only on a headless server after registration; _listed records whether
        /// it went on the public list.
        /// </summary>
        static bool _registered, _listed;
        static double _nextPublish;
        /// <summary>
        /// _published holds the joined text last handed to Steam; _publishedCount holds how many
        /// keys were set, so a shorter card can blank the rest.
        /// </summary>
        static string _published;
        static int _publishedCount;

        /// <summary>
        /// Only dedicated, headless servers publish through Steam rules.
        /// </summary>
        static void RegisterServerPostfix(bool publicServer)
        {
            if (!Session.IsHeadless) return;

            _registered = true;
            _listed = publicServer;
            // Zero makes the next Tick publish at once.
            _nextPublish = 0;

            if (_show != null && _show.Value == CardAudience.Everyone && !publicServer)
                Log.Warn("[ServerCard] Show = Everyone, but this server is not on the public list " +
                         "(-public 0): Steam answers nobody, so only visitors get the card.");
        }

        static void Publish()
        {
            // Scheduled first, so an unchanged card or a failure still waits a full interval.
            _nextPublish = NetPeer.Now + PublishEverySeconds;

            try
            {
                // Off, or Visitors: nothing is published, and the keys published before are cleared.
                List<string> values = _show != null && _show.Value == CardAudience.Everyone
                                              ? CardRules.Pack(Build(true))
                                              : new List<string>();
                // With Visitors or Off this is empty; if nothing was published before, the
                // comparison below returns and Steam is not touched.
                string joined = string.Join("\n", values.ToArray());
                if (joined == (_published ?? "")) return;

                // The previous count lets Steam blank the keys the new card no longer uses.
                SteamRules.Publish(values, _publishedCount);

                // True after any clearing too, so a card shown again is logged again.
                bool first = string.IsNullOrEmpty(_published);
                _published = joined;
                _publishedCount = values.Count;

                // Reported on its first appearing and when it stops, not on every change.
                if (_listed && (first || values.Count == 0))
                    Log.Info(values.Count == 0
                                 ? "Server card: no longer shown to everyone."
                                 : "Server card: shown to everyone, " + joined.Length + " characters" +
                                   (CardRules.TryUnpack(Keyed(values), out var sent) && sent.IsCut
                                        ? "; it was too large, so parts were left out " +
                                          "(mod lines first, then the long text, then the mod list)."
                                        : "."));
            }
            catch (Exception ex)
            {
                // Stops publishing until the server registers again.
                _registered = false;
                Log.Warn("The server card cannot be shown to everyone in this session: " + ex.Message);
            }
        }

        /// <summary>
        /// Rebuilds the key-to-value map a client would receive, using the same CardRules.Key
        /// numbering as Publish, so the server can unpack its own card to see if it was cut.
        /// </summary>
        static Dictionary<string, string> Keyed(IList<string> values)
        {
            var dictionary = new Dictionary<string, string>();
            for (int i = 0; i < values.Count; i++) dictionary[CardRules.Key(i)] = values[i];
            return dictionary;
        }

        // ------------------------------------------------------------------ on the client

        sealed class Asked
        {
            /// <summary>
            /// Null until Steam answered with a card that unpacks.
            /// </summary>
            public ServerCard Card;
            public DateTime Utc;
            /// <summary>
            /// Several meanings in turn: the address deadline while resolving, zero after Steam
            /// answers, then the end of the reuse window.
            /// </summary>
            public double Until;
            /// <summary>
            /// Set when an answer can be given, with or without a fresh card.
            /// </summary>
            public bool Ready;
            /// <summary>
            /// Written by the lookup callback's thread and read on the game thread through
            /// Volatile.
            /// </summary>
            public bool Resolved;
            /// <summary>What the domain resolved to is written on another thread</summary>
            public uint Ip;
            // Resolving the domain is only done for a card that is asked for.
            public bool Resolving;
            public ushort Port;

            /// <summary>
            /// Callers of Request still to be answered; each gets the answer once.
            /// </summary>
            public readonly List<Action<ServerCardAnswer>> Waiting = new List<Action<ServerCardAnswer>>();
        }

        /// <summary>
        /// Keyed by KeyOf; every invalid server shares the empty key.
        /// </summary>
        static readonly Dictionary<string, Asked> Answers
            = new Dictionary<string, Asked>(StringComparer.Ordinal);

        /// <summary>
        /// The server's card: first from its public query, then what was remembered from the
        /// last visit. One request is made for everyone who asks while it runs.
        /// </summary>
        public static void Request(ServerJoinData server, Action<ServerCardAnswer> done)
        {
            // The callback is required; it is invoked from ClientTick, not from here.
            if (done == null) throw new ArgumentNullException("done");

            string key = KeyOf(server);
            Asked a;
            // A running request or a fresh answer is joined; a stale ready entry is replaced
            // below.
            if (Answers.TryGetValue(key, out a))
            {
                // Joins a request still running, or an answer that is still fresh.
                if (!a.Ready || NetPeer.Now < a.Until)
                {
                    a.Waiting.Add(done);
                    return;
                }
            }

            a = new Asked();
            a.Waiting.Add(done);
            Answers[key] = a;

            // Inactive, invalid or not dedicated: ready at once with no card, so the next
            // ClientTick answers from memory alone.
            if (!_active || !server.IsValid || server.m_type != ServerJoinDataType.Dedicated)
            {
                a.Ready = true;
                return;
            }

            // The Steam rules are asked on the game port plus one.
            a.Port = (ushort)(server.Dedicated.m_port + 1);
            a.Resolving = true;
            try
            {
                MultiBackendMatchmaking.GetServerIPAsync(server.Dedicated, (ok, address) =>
                {
                    // The callback arrives on another thread: the asking only reads the result
                    // once this flag is seen, on the game's thread.
                    if (ok && address.HasValue && address.Value.AddressRange == NetworkingUtils.IPv6AddressRange.IPv4)
                        a.Ip = address.Value.IPv4.m_value;
                    // Written after Ip, so a game-thread reader that sees true also sees the
                    // address.
                    Volatile.Write(ref a.Resolved, true);
                });
            }
            catch (Exception ex)
            {
                // A failed lookup is ready at once and falls back to memory.
                Log.WarnOnce("card-address", "A server's address could not be looked up: " + ex.Message);
                a.Resolving = false;
                a.Ready = true;
            }
            // Waiting for the address has a limit of its own.
            a.Until = NetPeer.Now + 3;
        }

        /// <summary>
        /// Works on a snapshot because entries are removed here and callbacks may call Request.
        /// </summary>
        static void ClientTick()
        {
            foreach (KeyValuePair<string, Asked> item in Answers.ToArray())
            {
                Asked a = item.Value;

                // Waits for the lookup until Until, three seconds after the request; a lookup that
                // ends with no IPv4 address, or times out, leaves the entry without a card.
                if (a.Resolving)
                {
                    bool got = Volatile.Read(ref a.Resolved);
                    if (!got && NetPeer.Now < a.Until) continue;

                    a.Resolving = false;
                    // A usable address queues a Steam query; the entry stays unready until
                    // SteamRules calls back.
                    if (got && a.Ip != 0) AskSteam(a);
                    else a.Ready = true;
                }

                if (!a.Ready) continue;

                // Steam's callback set Until to 0, so it becomes now plus 10 seconds; a Request
                // within that window joins and is answered on the next tick.
                if (a.Waiting.Count > 0)
                {
                    // Answered once for everyone waiting.
                    if (a.Until < NetPeer.Now) a.Until = NetPeer.Now + AskAgainSeconds;

                    // Copied and cleared before invoking, so a callback that calls Request is
                    // queued for the next round.
                    Action<ServerCardAnswer>[] waiting = a.Waiting.ToArray();
                    a.Waiting.Clear();
                    // One answer object is shared by every waiter of this round.
                    ServerCardAnswer answer = Answer(item.Key, a);
                    foreach (Action<ServerCardAnswer> done in waiting)
                    {
                        try { done(answer); }
                        catch (Exception ex) { Log.Error("A mod's server card callback failed: " + ex); }
                    }
                }
                else if (NetPeer.Now >= a.Until) Answers.Remove(item.Key);
            }

            // Steam queries advance only while some request is open, and every running query
            // belongs to one.
            CallSteamTick();
        }

        /// <summary>
        /// The Steamworks calls sit in their own non-inlined methods, so the JIT compiles those
        /// references only when they are first called.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void AskSteam(Asked a)
        {
            SteamRules.Ask(a.Ip, a.Port, values =>
            {
                // A null map means no answer arrived; Card stays null and the memory is used.
                if (values != null && CardRules.TryUnpack(values, out ServerCard card))
                {
                    a.Card = card;
                    a.Utc = DateTime.UtcNow;
                }
                // Zero makes ClientTick start the reuse window from the moment of answering.
                a.Until = 0;
                a.Ready = true;
            });
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static void CallSteamTick()
        {
            SteamRules.Tick();
        }

        /// <summary>
        /// The fresh card wins over the remembered one, and the time follows whichever is used.
        /// </summary>
        static ServerCardAnswer Answer(string key, Asked a)
        {
            DateTime remembered;
            ServerCard memory = Remembered(key, out remembered);
            var answer = new ServerCardAnswer
            {
                Card = a.Card ?? memory,
                Source = a.Card != null ? CardSource.Network : memory != null ? CardSource.LastVisit : CardSource.None,
                Utc = a.Card != null ? a.Utc : remembered
            };

            List<CompatibilityProblem> problems;
            answer.Verdict = Judge(answer.Card, out problems);
            // The fresh card cannot tell: the last visit's mods are judged with its game terms.
            if (answer.Verdict == CardVerdict.CannotTell &&
                a.Card != null && memory != null && memory.Mods != null)
            {
                memory.Game = a.Card.Game;
                answer.Verdict = Judge(memory, out problems);
                answer.ModsFromLastVisit = true;
            }
            else answer.ModsFromLastVisit = answer.Source == CardSource.LastVisit && memory.Mods != null;

            answer.Problems = problems.AsReadOnly();
            return answer;
        }

        /// <summary>
        /// The card is judged against the local game terms, this Runeskald version and the locally
        /// loaded mods.
        /// </summary>
        static CardVerdict Judge(ServerCard card, out List<CompatibilityProblem> problems)
        {
            return CardJudge.Judge(card, ModCompat.LocalTerms(), SemVer.Parse("1.6.0"),
                                   1, ModCompat.LocalMods, out problems);
        }

        public static ServerCard Remembered(ServerJoinData server, out DateTime visitedUtc)
        {
            return Remembered(KeyOf(server), out visitedUtc);
        }

        /// <summary>
        /// Returns null with a default time when there is no entry or its bytes do not read.
        /// </summary>
        static ServerCard Remembered(string key, out DateTime utc)
        {
            utc = default(DateTime);
            CardMemory.Entry entry = Memory.Find(key);
            ServerCard card;
            if (entry == null || !ServerCardCodec.TryRead(entry.Data, out card)) return null;
            utc = entry.SavedUtc;
            return card;
        }

        /// <summary>
        /// The file is rewritten only when an entry was actually removed.
        /// </summary>
        public static void Forget(ServerJoinData server)
        {
            if (Memory.Remove(KeyOf(server))) SaveMemory();
        }

        // The key a server is remembered and asked for by.
        static string KeyOf(ServerJoinData server)
        {
            // The same key serves requests, the memory and the join in progress; an invalid server
            // gives the empty key.
            return server.IsValid ? CardText.Clean(server.m_type + ":" + server, 300, false) : "";
        }

        /// <summary>
        /// Set when the start menu begins a join; OnCard stores the received card under it.
        /// </summary>
        static string _joining;

        static void JoinServerPrefix(FejdStartup __instance)
        {
            _joining = KeyOf(__instance.GetServerToJoin());
        }

        static void OnCard(NetPeer from, ZPackage message)
        {
            // Ignored on the server itself, and when no join key was recorded.
            if (Session.IsServer || string.IsNullOrEmpty(_joining)) return;

            byte[] data = message.GetArray();
            // Kept as sent, once it is known to be readable.
            ServerCard card;
            // An unreadable card is dropped and the stored one is kept.
            if (!ServerCardCodec.TryRead(data, out card))
            {
                Log.WarnOnce("card-read", "The server's card could not be read and was left out.");
                return;
            }
            // Each received card is written to disk right away.
            Memory.Put(_joining, DateTime.UtcNow, data);
            SaveMemory();
        }

        // ------------------------------------------------------------------ memory

        static string MemoryPath
        {
            // The file visited-servers.txt in a Runeskald folder under the BepInEx root.
            get { return Path.Combine(Path.Combine(Paths.BepInExRootPath, "Runeskald"), "visited-servers.txt"); }
        }

        /// <summary>
        /// Loaded lazily on first use and then kept for the process.
        /// </summary>
        static CardMemory _memory;

        static CardMemory Memory
        {
            get
            {
                if (_memory != null) return _memory;
                string text = "";
                try
                {
                    // A missing or unreadable file leaves the text empty, which is parsed as the
                    // starting memory.
                    if (File.Exists(MemoryPath)) text = File.ReadAllText(MemoryPath, Encoding.UTF8);
                }
                catch (Exception ex) { Log.Warn("The cards of visited servers could not be read: " + ex.Message); }
                return _memory = CardMemory.Read(text);
            }
        }

        /// <summary>
        /// Writes a temporary file and then swaps it in, so an interrupted write leaves the old
        /// file whole; File.Replace needs an existing target, hence Move the first time.
        /// </summary>
        static void SaveMemory()
        {
            try
            {
                string path = MemoryPath;
                string tmp = path + ".tmp";
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // UTF-8 without a byte order mark.
                File.WriteAllText(tmp, Memory.Write(), new UTF8Encoding(false));
                if (File.Exists(path)) File.Replace(tmp, path, null);
                else File.Move(tmp, path);
            }
            catch (Exception ex) { Log.WarnOnce("card-save", "The card of this server could not be saved: " + ex.Message); }
        }

        /// <summary>
        /// One status line; it loads the memory file if it was not read yet.
        /// </summary>
        internal static IEnumerable<string> Describe()
        {
            yield return "Server card: " + (_active ? "on" : "OFF") + ", given to " +
                (_show == null ? "nobody" : _show.Value.ToString()) +
                (_publishedCount > 0 ? " (public, " + _published.Length + " characters)" : "") +
                ", lines of mods " + Lines.Count +
                ", remembered servers " + Memory.Entries.Count;
        }
    }

    // ------------------------------------------------------------------ Steam's own channel

    /// <summary>
    /// A server's card through Steam's server rules. The server publishes the card as its
    /// rule values; the asking client queries them, a few servers at a time, each question
    /// under a timeout of its own.
    /// </summary>
    static class SteamRules
    {
        /// <summary>
        /// At most eight queries run together; the rest wait in order.
        /// </summary>
        const int MaxAtOnce = 8;
        const double TimeoutSeconds = 3;

        sealed class Query
        {
            public uint Ip;
            public ushort Port;
            public Action<Dictionary<string, string>> Done;
            /// <summary>
            /// Holds the response object for as long as the query runs, so Steam's callbacks stay
            /// reachable.
            /// </summary>
            public ISteamMatchmakingRulesResponse Response;
            public HServerQuery Handle;
            public double Deadline;
            /// <summary>
            /// Ended is set by either Steam callback; Answered only by the completion one.
            /// </summary>
            public bool Ended;
            public bool Answered;
            public readonly Dictionary<string, string> Got = new Dictionary<string, string>(StringComparer.Ordinal);
        }

        static readonly List<Query> Running = new List<Query>();
        static readonly Queue<Query> Waiting = new Queue<Query>();

        /// <summary>
        /// Only queues; the query starts on a later Tick.
        /// </summary>
        internal static void Ask(uint ip, ushort queryPort, Action<Dictionary<string, string>> done)
        {
            Waiting.Enqueue(new Query { Ip = ip, Port = queryPort, Done = done });
        }

        /// <summary>
        /// Finished and timed-out queries are handed back first, which frees slots for queued ones.
        /// </summary>
        internal static void Tick()
        {
            if (Running.Count == 0 && Waiting.Count == 0) return;

            for (int i = Running.Count - 1; i >= 0; i--)
            {
                Query q = Running[i];
                if (!q.Ended && NetPeer.Now < q.Deadline) continue;
                // A timed-out query is cancelled so Steam stops calling back for it.
                if (!q.Ended) SteamMatchmakingServers.CancelServerQuery(q.Handle);
                Running.RemoveAt(i);
                Finish(q);
            }

            while (Running.Count < MaxAtOnce && Waiting.Count > 0)
            {
                Query q = Waiting.Dequeue();
                try
                {
                    // If Start throws, Finish reports null because Answered is still false.
                    Start(q);
                    Running.Add(q);
                }
                catch (Exception ex)
                {
                    Log.WarnOnce("steam-rules", "Steam could not ask a server for its card: " + ex.Message);
                    Finish(q);
                }
            }
        }

        static void Start(Query q)
        {
            // Keeps only keys with the prefix checked here, at most 16; the second callback marks
            // failure, the third completion.
            q.Response = new ISteamMatchmakingRulesResponse(
                (key, value) => { if (key != null && key.StartsWith("rskald", StringComparison.Ordinal) && q.Got.Count < 16) q.Got[key] = value; },
                () => q.Ended = true,
                () => { q.Answered = true; q.Ended = true; });
            q.Deadline = NetPeer.Now + TimeoutSeconds;
            q.Handle = SteamMatchmakingServers.ServerRules(q.Ip, q.Port, q.Response);
        }

        /// <summary>
        /// Partial rules from a failed or timed-out query are dropped and null is passed instead.
        /// </summary>
        static void Finish(Query q)
        {
            try { q.Done(q.Answered ? q.Got : null); }
            catch (Exception ex) { Log.Error("A server card answer failed: " + ex); }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void Publish(IList<string> values, int previousCount)
        {
            // For example, with 3 values after 5 before, keys 3 and 4 are set to empty; an empty
            // list blanks all earlier keys.
            int total = Math.Max(values.Count, previousCount);
            for (int i = 0; i < total; i++)
                SteamGameServer.SetKeyValue(CardRules.Key(i), i < values.Count ? values[i] : "");
        }
    }
}
