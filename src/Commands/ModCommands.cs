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
using System.Reflection;
using HarmonyLib;
using Runeskald.Compat;
using Runeskald.Core;
using Runeskald.Net;
using Runeskald.Pure;

namespace Runeskald.Commands
{
    /// <summary>
    /// Console commands a mod adds with no plugin code: they are typed in the game's console
    /// and, when their <see cref="CommandTarget"/> is the server, run there and get the answer
    /// printed back. Registered commands join the game's own <c>help</c> list, its completion,
    /// and the history, because they are the same commands.
    /// </summary>
    public static class ModCommands
    {
        /// <summary>
        /// One channel for every command, with the name in the message.
        /// </summary>
        private const string ChannelName = "runeskald/command";
        /// <summary>
        /// Caps the lines the server collects for one reply. The client rejects a reply that claims
        /// more.
        /// </summary>
        private const int MaxReplyLines = 200;

        private static Channel _channel;
        /// <summary>
        /// Keyed by lowercased name with a case-insensitive comparer; it holds queued commands as
        /// well as created ones.
        /// </summary>
        private static readonly Dictionary<string, CommandDef> Defs = new Dictionary<string, CommandDef>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Registered while the game's own table was not yet built, so they can be added
        /// after it.
        /// </summary>
        private static readonly List<string> Pending = new List<string>();
        private static FieldInfo _terminalInitialized;
        private static FieldInfo _commandsField;
        /// <summary>
        /// Stays false until Init runs and Patches.Apply reports success; while it is false, Add
        /// refuses every command.
        /// </summary>
        private static bool _active;

        /// <summary>
        /// Must run before Add. It also gives OnServerCommand its channel and fills the reflected
        /// Terminal fields through the member checks.
        /// </summary>
        internal static void Init()
        {
            _channel = RuneNet.RegisterRequests(ChannelName, OnServerCommand,
                new ChannelOptions { Direction = ChannelDirection.Both, MaxMessageBytes = 262144 });

            var specs = new List<PatchSpec>
            {
                PatchSpec.Of(typeof(Terminal), "InitTerminal", Type.EmptyTypes, PatchKind.Postfix, typeof(ModCommands), nameof(InitTerminalPostfix), 400),
            };
            var checks = new List<MemberInfoCheck>
            {
                MemberInfoCheck.Method(typeof(Terminal), "AddString", new[] { typeof(string) }, out _),
                MemberInfoCheck.Field(typeof(Terminal), "m_terminalInitialized", out _terminalInitialized),
                MemberInfoCheck.Field(typeof(Terminal), "commands", out _commandsField),
            };
            _active = Patches.Apply("Commands", specs, checks);
        }

        /// <summary>
        /// Adds a console command. Before the game has built its console it is queued and
        /// added when InitTerminal ends. Returns false if the name is already taken,
        /// or if the Commands module did not start; the reason goes to the log.
        /// </summary>
        public static bool Add(CommandDef def)
        {
            // Names with spaces are rejected because the console splits what is typed on spaces.
            if (def == null) throw new ArgumentNullException(nameof(def));
            if (string.IsNullOrEmpty(def.Name) || def.Name.IndexOf(' ') >= 0)
                throw new ArgumentException("A command needs a name without spaces");
            if (def.Run == null) throw new ArgumentException("Command '" + def.Name + "' has no Run");
            if (!_active)
            {
                Log.Error("Command '" + def.Name + "' not added: the Commands module is off.");
                return false;
            }

            string key = def.Name.ToLowerInvariant();
            // Admit decides from three things: whether another mod already holds the name, whether
            // the game table exists, and whether the game owns the name.
            switch (CommandAdmissionRules.Admit(key, Defs.ContainsKey(key), GameTableReady, VanillaHas))
            {
                case CommandAdmission.RefusedDuplicate:
                    Log.Error("Command '" + key + "' is already registered by another mod; " + Owner() + " must pick another name.");
                    return false;
                case CommandAdmission.RefusedGame:
                    Log.Error("Command '" + key + "' is a game command; " + Owner() + " must pick another name.");
                    return false;
                // The name is stored in Defs at once, so a second mod asking before the game table
                // exists is refused as a duplicate.
                case CommandAdmission.Queued:
                    Defs[key] = def;
                    Pending.Add(key);
                    return true;
                default:
                    // Defs is written only after the game command exists, so a failed creation
                    // leaves no entry.
                    if (!CreateInGame(key, def)) return false;
                    Defs[key] = def;
                    return true;
            }
        }

        /// <summary>True once the game's command set exists, so additions go on top of it.</summary>
        private static bool GameTableReady
        {
            get
            {
                // Any reflection failure counts as not ready, which sends new commands to the
                // queue.
                try { return _terminalInitialized != null && (bool)_terminalInitialized.GetValue(null); }
                catch (Exception) { return false; }
            }
        }

        /// <summary>
        /// Adds the queued commands after the game has built its own table. The list is copied and
        /// cleared first, so a later InitTerminal call finds nothing left and no name is created
        /// twice.
        /// </summary>
        private static void InitTerminalPostfix()
        {
            if (Pending.Count == 0) return;
            List<string> pending = new List<string>(Pending);
            Pending.Clear();
            foreach (string name in pending)
            {
                CommandDef def;
                if (!Defs.TryGetValue(name, out def)) continue;
                // Checked again because the game table did not exist when Add queued the name.
                if (VanillaHas(name))
                {
                    Defs.Remove(name);
                    Log.Error("Command '" + name + "' is a game command; the mod's command was not added. Pick another name.");
                    continue;
                }
                if (!CreateInGame(name, def)) Defs.Remove(name);
            }
        }

        private static bool CreateInGame(string name, CommandDef def)
        {
            try
            {
                Terminal.ConsoleOptionsFetcher optionsFetcher = null;
                if (def.Options != null)
                {
                    Func<List<string>> options = def.Options;
                    // Wraps the mod's option source so the game receives an empty list instead of
                    // null or an exception.
                    optionsFetcher = delegate
                    {
                        try { return options() ?? new List<string>(); }
                        catch (Exception) { return new List<string>(); }
                    };
                }

                // The created object is not stored here. The delegate captures def, so every run
                // uses the definition given to Add.
                new Terminal.ConsoleCommand(name, def.Description ?? "", delegate (Terminal.ConsoleEventArgs args)
                {
                    RunFromTerminal(def, args);
                }, false, def.Target == CommandTarget.Server, false, def.Secret, true, false,
                   optionsFetcher, optionsFetcher != null, false, false);
                return true;
            }
            catch (Exception ex)
            {
                Log.Error("Command '" + name + "' could not be added to the game console: " + ex.Message);
                return false;
            }
        }

        internal static int Count => Defs.Count;

        /// <summary>
        /// Whether the game's command set already holds this name. Writes nothing.
        /// </summary>
        private static bool VanillaHas(string name)
        {
            // Null when the field was not found or does not hold an IDictionary; both cases count
            // as the game not having the name.
            IDictionary commands = _commandsField != null ? _commandsField.GetValue(null) as IDictionary : null;
            return commands != null && commands.Contains(name);
        }

        /// <summary>Names the mod that asked: the first assembly on the stack that is not this one.</summary>
        private static string Owner()
        {
            // Example: when a mod's plugin calls Add, the first frame outside this assembly is the
            // plugin's method, so its assembly name is returned. Frames without a method are
            // skipped.
            StackTrace trace = new StackTrace();
            foreach (StackFrame frame in trace.GetFrames() ?? new StackFrame[0])
            {
                Type t = frame.GetMethod() != null ? frame.GetMethod().DeclaringType : null;
                if (t != null && t.Assembly != typeof(ModCommands).Assembly) return t.Assembly.GetName().Name;
            }
            return "the mod";
        }

        private static void RunFromTerminal(CommandDef def, Terminal.ConsoleEventArgs args)
        {
            Terminal terminal = args.Context;
            Action<string> print = delegate (string text)
            {
                if (terminal != null) terminal.AddString(text);
            };
            string argsAll = args.ArgsAll ?? "";

            // A server command typed on a client is forwarded. The admin test here is only a local
            // shortcut; OnServerCommand checks again using the server's own view of the peer.
            if (def.Target == CommandTarget.Server && Session.IsClient)
            {
                if (RuneNet.ServerPeer == null)
                {
                    print("Not connected to a server.");
                    return;
                }
                // Only a definite Absent stops the request; any other state still sends it.
                if (ModCompat.ServerHas("dalsalix.runeskald") == ServerModState.Absent)
                {
                    print("The server does not have Runeskald, so '" + def.Name + "' cannot run there.");
                    return;
                }
                if (def.Access == CommandAccess.AdminOnly && !Session.LocalIsAdmin)
                {
                    print("'" + def.Name + "' is for admins only.");
                    return;
                }

                // Request layout: lowercased name, then the raw argument text. OnServerCommand
                // reads them in the same order.
                ZPackage request = new ZPackage();
                request.Write(def.Name.ToLowerInvariant());
                request.Write(argsAll);
                // The third argument is the failure callback, used when no answer comes within the
                // 15 given to the request.
                _channel.RequestFromServer(request, delegate (NetPeer from, ZPackage reply) { PrintReply(reply, print); },
                    delegate { print("No answer from the server for '" + def.Name + "'."); }, 15f);
                return;
            }

            // With no active session, for example an offline console, the local user counts as
            // admin.
            bool localIsAdmin = Session.LocalIsAdmin || !Session.IsActive;
            if (!CommandRules.Allowed(def.Access, localIsAdmin))
            {
                print("'" + def.Name + "' is for admins only.");
                return;
            }
            // A server command run here, on a host or offline, gets the local peer as its sender;
            // a local command gets null.
            Execute(def, argsAll, def.Target == CommandTarget.Server ? RuneNet.LocalPeer : null, localIsAdmin, print);
        }

        /// <summary>
        /// Returns null for a malformed request or when this side is not the server. Reply layout:
        /// a line count, then each line cut to 2000 characters.
        /// </summary>
        private static ZPackage OnServerCommand(NetPeer from, ZPackage request)
        {
            List<string> lines = new List<string>();
            string name, argsAll;
            try
            {
                name = request.ReadString();
                argsAll = request.ReadString();
            }
            catch (Exception) { return null; }

            if (!Session.IsServer) return null;

            CommandDef def;
            // Unknown names and client-side commands get the same answer, so a client cannot run a
            // local command on the server.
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
                Log.Info(from + " ran server command: " + name + " " + argsAll);
                // Lines past the cap are dropped, which keeps the count within what PrintReply
                // accepts.
                Execute(def, argsAll, from, from.IsAdmin, delegate (string text) { if (lines.Count < MaxReplyLines) lines.Add(text); });
            }

            ZPackage reply = new ZPackage();
            reply.Write(lines.Count);
            foreach (string line in lines) reply.Write(line.Length > 2000 ? line.Substring(0, 2000) : line);
            return reply;
        }

        /// <summary>
        /// A count outside 0 to MaxReplyLines drops the whole reply without a message. A read error
        /// partway through prints an error after the lines already shown.
        /// </summary>
        private static void PrintReply(ZPackage reply, Action<string> print)
        {
            try
            {
                int count = reply.ReadInt();
                if (count < 0 || count > MaxReplyLines) return;
                for (int i = 0; i < count; i++) print(reply.ReadString());
            }
            catch (Exception) { print("The server's answer could not be read."); }
        }

        private static void Execute(CommandDef def, string argsAll, NetPeer sender, bool admin, Action<string> reply)
        {
            // The context always carries the lowercased name, whatever casing the definition used.
            var ctx = new CommandContext(def.Name.ToLowerInvariant(), argsAll, sender, admin, reply);
            try { def.Run(ctx); }
            catch (Exception ex)
            {
                Log.Error("Command '" + def.Name + "' failed: " + ex);
                reply("'" + def.Name + "' failed: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Name must be non-empty and contain no spaces, and Run must be set, or Add throws. Options
    /// feeds the console's completion list.
    /// </summary>
    public sealed class CommandDef
    {
        public string Name;
        public string Description = "";
        public CommandAccess Access;
        public CommandTarget Target;
        public Action<CommandContext> Run;
        public Func<List<string>> Options;
        public bool Secret;
    }

    public sealed class CommandContext
    {
        public readonly string Name;
        public readonly string[] Args;
        public readonly string ArgsAll;
        public readonly NetPeer Sender;
        public readonly bool IsAdmin;

        private readonly Action<string> _reply;

        internal CommandContext(string name, string argsAll, NetPeer sender, bool isAdmin, Action<string> reply)
        {
            Name = name;
            ArgsAll = argsAll ?? "";
            // ArgsAll is never null, so Args always exists and Count is at least zero.
            Args = CommandLine.Split(ArgsAll);
            Sender = sender;
            IsAdmin = isAdmin;
            _reply = reply;
        }

        /// <summary>Sends a line back: to the game console locally, or to the asking client over the server.</summary>
        public void Reply(string text)
        {
            // Null text and a missing reply target are both ignored.
            if (_reply != null && text != null) _reply(text);
        }

        public int Count => Args.Length;

        public string Arg(int index, string fallback = "")
        {
            // A negative or too-large index gives the fallback instead of throwing.
            return index >= 0 && index < Args.Length ? Args[index] : fallback;
        }

        public int ArgInt(int index, int fallback)
        {
            int value;
            // Parsed with the invariant culture; for example, "12" gives 12 and "abc" gives the
            // fallback.
            return int.TryParse(Arg(index), System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out value) ? value : fallback;
        }

        public float ArgFloat(int index, float fallback)
        {
            float value;
            // Commas become dots first, so both "1,5" and "1.5" give 1.5.
            return float.TryParse(Arg(index).Replace(',', '.'), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out value) ? value : fallback;
        }
    }
}
