/*
 * Lets mods add console commands that run either locally or on the server. Init registers one
 * request channel for every command and patches the game's InitTerminal. Add validates a
 * definition and then either creates the game command at once or queues it until the InitTerminal
 * postfix runs. Typing a command calls RunFromTerminal. For a server command on a client, that
 * method sends the name and arguments over the channel; OnServerCommand checks them and runs them
 * on the server, and PrintReply prints the lines that come back. Every other command goes straight
 * to Execute.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using Runeskald.Compat;
using Runeskald.Core;
using Patches = Runeskald.Core.Patches;
using Runeskald.Net;
using Runeskald.Pure;

namespace Runeskald.Commands
{
    /// <summary>Where a command runs. Client commands run on the console the player typed into;
    /// server commands are sent to the host (locally for singleplayer) and answered.</summary>
    public enum CommandTarget
    {
        Client,
        Server,
    }


    /// <summary>
    /// One console command. Register with ModCommands.Add.
    /// </summary>
    public sealed class CommandDef
    {
        /// <summary>
        /// Must be non-empty and contain no space; stored lowercased, so names that differ only by
        /// case collide.
        /// </summary>
        public string Name;
        public string Description = "";
        /// <summary>
        /// Checked where the command is typed and, for server commands, again on the host.
        /// </summary>
        public CommandAccess Access;
        public CommandTarget Target;
        /// <summary>
        /// Exceptions from Run are caught by Execute, logged and sent back as a reply line.
        /// </summary>
        public Action<CommandContext> Run;

        // Tab completion options for the console. Exceptions are
        // swallowed there.
        public Func<List<string>> Options;

        // Hidden from the console's command list; still executes.
        public bool Secret;
    }


    /// <summary>One call of a command, with its arguments split as
    /// CommandLine splits them.</summary>
    public sealed class CommandContext
    {
        /// <summary>
        /// May be null, in which case Reply discards every line.
        /// </summary>
        readonly Action<string> _reply;

        public readonly string Name;
        public readonly string[] Args;
        public readonly string ArgsAll;
        public readonly NetPeer Sender;
        /// <summary>
        /// On the host this is the sender's own admin flag; for local runs it is the value
        /// RunFromTerminal computed.
        /// </summary>
        public readonly bool IsAdmin;

        internal CommandContext(string name, string argsAll, NetPeer sender,
            bool isAdmin, Action<string> reply)
        {
            Name = name;
            ArgsAll = argsAll ?? "";
            Args = CommandLine.Split(ArgsAll);
            Sender = sender;
            IsAdmin = isAdmin;
            _reply = reply;
        }


        /// <summary>Reply lines; they arrive after the server finishes.</summary>
        public void Reply(string text)
        {
            if (_reply != null && text != null)
                _reply(text);
        }

        public int Count { get { return Args.Length; } }

        /// <summary>
        /// Any out-of-range index, negative ones included, returns fallback.
        /// </summary>
        public string Arg(int index, string fallback = "")
        {
            return index < 0 || index >= Args.Length ? fallback : Args[index];
        }

        public int ArgInt(int index, int fallback)
        {
            int value;
            // Invariant-culture parse; "-5" gives -5, while a missing argument or "abc" gives
            // fallback.
            return int.TryParse(Arg(index), NumberStyles.Integer,
                CultureInfo.InvariantCulture, out value) ? value : fallback;
        }

        public float ArgFloat(int index, float fallback)
        {
            float value;
            // Commas become dots before parsing, so "2,5" reads as 2.5 in any locale, and "1,000"
            // reads as 1.
            return float.TryParse(Arg(index).Replace(',', '.'), NumberStyles.Float,
                CultureInfo.InvariantCulture, out value) ? value : fallback;
        }
    }


    /// <summary>
    /// Console commands a mod adds with no plugin code: they are typed in the game's console
    /// and, when their <see cref="CommandTarget"/> is the server, run there and get the answer
    /// printed back. Registered commands join the game's own <c>help</c> list, its completion,
    /// and the history, because they are the same commands.
    /// </summary>
    public static partial class ModCommands
    {
        const string ChannelName = "runeskald/command";
        /// <summary>
        /// Caps reply lines both when the host collects them and when the client reads the count.
        /// </summary>
        const int MaxReplyLines = 200;

        static Channel _channel;
        /// <summary>
        /// Takes the result of Patches.Apply; while false, Add refuses every command.
        /// </summary>
        static bool _active;

        /// <summary>
        /// Keys are lowercased names; the comparer also ignores case on lookup.
        /// </summary>
        static readonly Dictionary<string, CommandDef> Defs = new Dictionary<string, CommandDef>(
            StringComparer.OrdinalIgnoreCase);

        // Names waiting for the game's command table.
        static readonly List<string> Pending = new List<string>();

        /// <summary>
        /// Both are read by reflection; a missing field makes GameTableReady false and VanillaHas
        /// false.
        /// </summary>
        static FieldInfo _terminalInitialized;
        static FieldInfo _commandsField;


        /// <summary>
        /// Must run before Add. It also gives OnServerCommand its channel and fills the reflected
        /// Terminal fields through the member checks.
        /// </summary>
        internal static void Init()
        {
            // Requests and replies travel both ways on this channel, each up to 1 << 18 bytes (256
            // KiB).
            _channel = RuneNet.RegisterRequests(ChannelName, OnServerCommand,
                new ChannelOptions { Direction = ChannelDirection.Both, MaxMessageBytes = 1 << 18 });

            MethodInfo addString = null;

            var members = new List<MemberInfoCheck>
            {
                MemberInfoCheck.Method(typeof(Terminal), "AddString", new Type[] { typeof(string) },
                    out addString),
                MemberInfoCheck.Field(typeof(Terminal), "m_terminalInitialized",
                    out _terminalInitialized),
                MemberInfoCheck.Field(typeof(Terminal), "commands", out _commandsField),
            };

            var specs = new List<PatchSpec>
            {
                PatchSpec.Of(typeof(Terminal), "InitTerminal", Type.EmptyTypes,
                    PatchKind.Postfix, typeof(ModCommands), "InitTerminalPostfix",
                    priority: Priority.Normal)
            };

            // Patches.Apply also receives the three member checks.
            _active = Patches.Apply("Commands", specs, members);
        }


        /// <summary>
        /// Register a command. Normally to be called from the mod's own
        /// Awake; until the game builds its own command table, the
        /// command is held back and added with it, here or a bit later.
        /// Returns false when the owner must pick another name (taken by
        /// a command of another mod, by a game command, or the module is
        /// off).
        /// </summary>
        public static bool Add(CommandDef def)
        {
            if (def == null)
                throw new ArgumentNullException("def");
            // Caller errors throw: "give item" throws, while "Heal" is accepted and stored as
            // "heal".
            if (string.IsNullOrEmpty(def.Name) || def.Name.IndexOf(' ') >= 0)
                throw new ArgumentException("A command needs a name without spaces");
            if (def.Run == null)
                throw new ArgumentException("Command '" + def.Name + "' has no Run");

            // The whole command process is dead with the module; saying so
            // beats accepting the command and never running it.
            if (!_active)
            {
                Log.Error("Command '" + def.Name + "' not added: the Commands module is off.");
                return false;
            }

            string key = def.Name.ToLowerInvariant();

            // Admit decides from the key, whether this library already holds it, whether the game
            // table is built and the game's own lookup; each outcome is handled below.
            switch (CommandAdmissionRules.Admit(key, Defs.ContainsKey(key), GameTableReady,
                        VanillaHas))
            {
                case CommandAdmission.RefusedDuplicate:
                    Log.Error("Command '" + key + "' is already registered by another mod; " +
                        Owner() + " must pick another name.");
                    return false;

                case CommandAdmission.RefusedGame:
                    Log.Error("Command '" + key + "' is a game command; " + Owner() +
                        " must pick another name.");
                    return false;

                case CommandAdmission.Queued:
                    // Registered here; the game's table arrives later and
                    // InitTerminalPostfix adds the command then.
                    Defs[key] = def;
                    Pending.Add(key);
                    return true;

                // With the table ready, the game command is created first, and the definition is
                // kept only if that worked.
                default:
                    if (!CreateInGame(key, def))
                        return false;
                    Defs[key] = def;
                    return true;
            }
        }

        /// <summary>
        /// Any reflection failure reads as not ready, which queues the command instead of losing
        /// it.
        /// </summary>
        static bool GameTableReady
        {
            get
            {
                try
                {
                    return _terminalInitialized != null &&
                        (bool)_terminalInitialized.GetValue(null);
                }
                catch (Exception) { return false; }
            }
        }


        // Adds the held-back commands once the game's table is built.
        static void InitTerminalPostfix()
        {
            if (Pending.Count == 0)
                return;

            // Pending is emptied before the loop, so a later InitTerminal call does not add the
            // same names again.
            var names = new List<string>(Pending);
            Pending.Clear();

            foreach (var name in names)
            {
                CommandDef def;
                if (!Defs.TryGetValue(name, out def))
                    continue;

                // A queued name can only be checked against the game's table now, so a clash drops
                // it from Defs here.
                if (VanillaHas(name))
                {
                    // A game command; refuse it out loud.
                    Defs.Remove(name);
                    Log.Error("Command '" + name + "' is a game command; the mod's command " +
                        "was not added. Pick another name.");
                    continue;
                }

                if (!CreateInGame(name, def))
                    Defs.Remove(name);
            }
        }

        /// <summary>Adds the command to the game's console; false with
        /// the reason logged.</summary>
        static bool CreateInGame(string name, CommandDef def)
        {
            try
            {
                // Wraps Options so that a throwing fetcher, or one that returns null, gives the
                // console an empty list.
                Terminal.ConsoleOptionsFetcher options = null;
                if (def.Options != null)
                {
                    var fetch = def.Options;
                    options = delegate
                    {
                        try { return fetch() ?? new List<string>(); }
                        catch (Exception) { return new List<string>(); }
                    };
                }

                // Only construction is needed here; the object is not kept. Secret and the
                // presence of Options are passed through, and the other flags are fixed.
                new Terminal.ConsoleCommand(name, def.Description ?? "",
                    delegate(Terminal.ConsoleEventArgs args) { RunFromTerminal(def, args); },
                    false,
                    def.Target == CommandTarget.Server,
                    false,
                    def.Secret,
                    true,
                    false,
                    options,
                    options != null,
                    false,
                    false);

                return true;
            }
            catch (Exception e)
            {
                Log.Error("Command '" + name + "' could not be added to the game " +
                    "console: " + e.Message);
                return false;
            }
        }


        internal static int Count { get { return Defs.Count; } }

        /// <summary>Whether the game's own command list has a command of this name.</summary>
        static bool VanillaHas(string name)
        {
            // Reads the game's static commands table as a non-generic IDictionary; when the field
            // is missing or of another type, no name counts as a game command.
            var table = _commandsField != null ?
                _commandsField.GetValue(null) as System.Collections.IDictionary : null;

            return table != null && table.Contains(name);
        }


        /// <summary>The mod assembly behind the owner's call, for the refusal messages.</summary>
        static string Owner()
        {
            // Walks the stack from the innermost frame and returns the first assembly that is not
            // this library's; when every frame is ours, the text is "the mod".
            var frames = new System.Diagnostics.StackTrace().GetFrames() ?? new System.Diagnostics.StackFrame[0];

            foreach (var frame in frames)
            {
                var type = frame.GetMethod() != null ? frame.GetMethod().DeclaringType : null;

                if (type != null && type.Assembly != typeof(ModCommands).Assembly)
                    return type.Assembly.GetName().Name;
            }

            return "the mod";
        }


        // ---- Running ----

        static void RunFromTerminal(CommandDef def, Terminal.ConsoleEventArgs args)
        {
            // Output goes back to the terminal the player typed into; with a null terminal it is
            // dropped.
            var terminal = args.Context;
            Action<string> print = delegate(string text)
            {
                if (terminal != null)
                    terminal.AddString(text);
            };

            string all = args.ArgsAll ?? "";

            // Server commands go where the session is. On a client the
            // answer comes back on our channel; no reply in time is
            // printed too.
            if (def.Target == CommandTarget.Server && Session.IsClient)
            {
                // Server commands on a connected client take this branch; a host or a session with
                // no connection runs them locally below.
                if (RuneNet.ServerPeer == null)
                {
                    print("Not connected to a server.");
                    return;
                }

                // Proven mod absence: say so instead of sending it.
                if (Compat.ModCompat.ServerHas(RuneskaldPlugin.Guid) ==
                        Compat.ServerModState.Absent)
                {
                    // Only a proven Absent stops the send; while the verdict is Unknown the
                    // request still goes out and may end in the timeout message.
                    print("The server does not have Runeskald, so '" + def.Name +
                        "' cannot run there.");
                    return;
                }

                // This check only saves a round trip; the host checks Access again against its own
                // view of the sender.
                bool adminNow = Session.LocalIsAdmin;
                if (def.Access == CommandAccess.AdminOnly && !adminNow)
                {
                    print("'" + def.Name + "' is for admins only.");
                    return;
                }

                var request = new ZPackage();
                // The lowercased name matches the Defs key on the host.
                request.Write(def.Name.ToLowerInvariant());
                request.Write(all);

                // Reply lines are printed from the answer; after the 15f timeout without one, a
                // no-answer line is printed instead.
                _channel.RequestFromServer(request,
                    delegate(NetPeer from, ZPackage reply) { PrintReply(reply, print); },
                    delegate { print("No answer from the server for '" + def.Name + "'."); },
                    timeoutSeconds: 15f);

                return;
            }

            // Local: the singleplayer host, or a client command.
            bool local = Session.LocalIsAdmin || !Session.IsActive;

            // local is true for an admin in an active session, or whenever no session is active;
            // it serves both as the access check and as the IsAdmin flag the command sees.
            if (!CommandRules.Allowed(def.Access, local))
            {
                print("'" + def.Name + "' is for admins only.");
                return;
            }

            // Only a server command run locally gets the local peer as Sender; client commands see
            // a null Sender.
            var sender = def.Target == CommandTarget.Server ? RuneNet.LocalPeer : null;
            Execute(def, all, sender, local, print);
        }


        /// <summary>
        /// Returns null for a malformed request or when this side is not the server. Reply layout:
        /// a line count, then each line cut to 2000 characters.
        /// </summary>
        static ZPackage OnServerCommand(NetPeer from, ZPackage request)
        {
            var lines = new List<string>();
            string name, rest;

            try
            {
                // A request that cannot be read returns null instead of an answer.
                name = request.ReadString();
                rest = request.ReadString();
            }
            catch (Exception)
            {
                return null;
            }

            // Only the host runs server commands; any other receiver returns null.
            if (!Session.IsServer)
                return null;

            CommandDef def;

            // Client-target commands cannot be reached from remote peers, and a null name is
            // looked up as empty and reported as unknown.
            if (!Defs.TryGetValue(name ?? "", out def) || def.Target != CommandTarget.Server)
            {
                lines.Add("The server has no command '" + name + "'.");
            }
            else if (!CommandRules.Allowed(def.Access, from.IsAdmin))
            {
                Log.Warn(from + " tried admin command '" + name + "'; refused.");
                lines.Add("'" + name + "' is for admins only.");
            }
            else
            {
                Log.Info(from + " ran server command: " + name + " " + rest);
                // Lines past MaxReplyLines are silently dropped, so at most 200 lines are sent
                // back.
                Execute(def, rest, from, from.IsAdmin,
                    delegate(string text)
                    {
                        if (lines.Count < MaxReplyLines)
                            lines.Add(text);
                    });
            }

            var answer = new ZPackage();
            // Answer layout: the line count, then each line cut to 2000 characters; PrintReply
            // reads it back in the same order.
            answer.Write(lines.Count);
            foreach (var line in lines)
                answer.Write(line.Length > 2000 ? line.Substring(0, 2000) : line);

            return answer;
        }


        /// <summary>
        /// A count outside 0 to MaxReplyLines drops the whole reply without a message. A read error
        /// partway through prints an error after the lines already shown.
        /// </summary>
        static void PrintReply(ZPackage reply, Action<string> print)
        {
            try
            {
                int count = reply.ReadInt();
                // A count outside 0 to 200 prints nothing, and no error line either.
                if (count < 0 || count > MaxReplyLines)
                    return;
                for (int i = 0; i < count; i++)
                    print(reply.ReadString());
            }
            catch (Exception)
            {
                // A short or malformed answer prints whatever lines were read before the failure,
                // then this line.
                print("The server's answer could not be read.");
            }
        }


        static void Execute(CommandDef def, string argsAll, NetPeer sender, bool admin,
            Action<string> reply)
        {
            // The context name is lowercased, so Run sees "heal" even when the command was
            // registered as "Heal".
            var context = new CommandContext(def.Name.ToLowerInvariant(), argsAll,
                sender, admin, reply);

            try
            {
                def.Run(context);
            }
            catch (Exception e)
            {
                // The full exception goes to the log; the player only gets its message.
                Log.Error("Command '" + def.Name + "' failed: " + e);
                reply("'" + def.Name + "' failed: " + e.Message);
            }
        }
    }
}
