/*
 * Stand-in for the game's Terminal (the typed-command console behind Console and Chat): not the
 * real game, only what Runeskald calls and patches, plus a host API to feed lines. All commands
 * live in one static table (commands) filled by InitTerminal, which runs once (patched by
 * Runeskald) and adds the game's own commands; each ConsoleCommand adds itself to the table when
 * constructed. TryRunCommand splits a typed line on spaces, finds the command by its first word
 * (case-insensitive), checks it may run here, and runs it. AddString is the output: it keeps the
 * line in the terminal's buffer and writes it to System.Console.Out. The game's commands here: help,
 * echo, clear, devcommands, the raiseskill / resetskill cheats and save.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

/// <summary>A console that runs typed commands and shows their output.</summary>
public class Terminal : MonoBehaviour {
    /// <summary>What a running command gets: the typed line, its words and the terminal it came from.</summary>
    public class ConsoleEventArgs {
        public string[] Args;
        public string ArgsAll;
        public string FullLine;
        public Terminal Context;

        public ConsoleEventArgs(string line, Terminal context) {
            Context = context;
            FullLine = line;
            Args = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            int space = line.IndexOf(' ');
            ArgsAll = space >= 0 ? line.Substring(space + 1).Trim() : "";
        }

        public int Length { get { return Args.Length; } }

        public string this[int i] { get { return Args[i]; } }

        public bool TryParameterInt(int parameterIndex, out int value, int defaultValue = 0) {
            value = defaultValue;
            return Args.Length > parameterIndex && int.TryParse(Args[parameterIndex], NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
        }

        public bool TryParameterFloat(int parameterIndex, out float value, float defaultValue = 0f) {
            value = defaultValue;
            return Args.Length > parameterIndex && float.TryParse(Args[parameterIndex], NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }
    }

    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public delegate List<string> ConsoleOptionsFetcher();

    /// <summary>A command of the console; construction adds it to Terminal.commands.</summary>
    public class ConsoleCommand {
        public string Command;
        public string Description;
        public bool IsCheat;
        public bool IsNetwork;
        public bool OnlyServer;
        public bool IsSecret;
        public bool AllowInDevBuild;
        public bool RemoteCommand;
        public bool OnlyAdmin;
        public bool NeedsWorld;
        private readonly ConsoleEvent _action;
        private readonly ConsoleOptionsFetcher _tabOptionsFetcher;
        private readonly bool _alwaysRefreshTabOptions;
        private List<string> _tabOptions;

        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false, bool isNetwork = false,
            bool onlyServer = false, bool isSecret = false, bool allowInDevBuild = false, bool remoteCommand = false,
            ConsoleOptionsFetcher optionsFetcher = null, bool alwaysRefreshTabOptions = false, bool onlyAdmin = false, bool needsWorld = false) {
            Command = command.ToLowerInvariant();
            Description = description;
            _action = action;
            IsCheat = isCheat;
            IsNetwork = isNetwork;
            OnlyServer = onlyServer;
            IsSecret = isSecret;
            AllowInDevBuild = allowInDevBuild;
            RemoteCommand = remoteCommand;
            _tabOptionsFetcher = optionsFetcher;
            _alwaysRefreshTabOptions = alwaysRefreshTabOptions;
            OnlyAdmin = onlyAdmin;
            NeedsWorld = needsWorld;
            commands[Command] = this;
        }

        /// <summary>Null when the command may run here, else why not.</summary>
        public string Refusal() {
            ZNet net = ZNet.instance;
            if (IsCheat && !m_cheat) return "'" + Command + "' needs cheats (devcommands).";
            if ((NeedsWorld || OnlyServer) && net == null) return "'" + Command + "' needs a running world.";
            if (OnlyServer && !net.IsServer()) return "'" + Command + "' runs only on the server.";
            if (OnlyAdmin && (net == null || !net.LocalPlayerIsAdminOrHost())) return "'" + Command + "' is for admins only.";
            return null;
        }

        public bool IsValid(Terminal context, bool skipAllowedCheck = false) {
            return skipAllowedCheck || Refusal() == null;
        }

        public void RunAction(ConsoleEventArgs args) { _action(args); }

        public List<string> GetTabOptions() {
            if (_tabOptionsFetcher == null) return null;
            if (_tabOptions == null || _alwaysRefreshTabOptions) _tabOptions = _tabOptionsFetcher();
            return _tabOptions;
        }

        public override string ToString() { return Command + " - " + Description; }
    }

    /// <summary>Every command by lowercase name.</summary>
    private static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
    private static bool m_terminalInitialized;
    /// <summary>Whether cheat commands may run (the "devcommands" toggle).</summary>
    public static bool m_cheat;

    /// <summary>The lines this terminal has shown, oldest first.</summary>
    public readonly List<string> m_chatBuffer = new List<string>();
    /// <summary>The console's name on System.Console.Out.</summary>
    protected virtual string OutputName { get { return "Terminal"; } }

    public static Dictionary<string, ConsoleCommand> StandInCommands { get { return commands; } }

    protected virtual void Awake() {
        InitTerminal();
    }

    /// <summary>Builds the game's command table once.</summary>
    public static void InitTerminal() {
        if (m_terminalInitialized) return;
        m_terminalInitialized = true;
        new ConsoleCommand("help", "Shows the commands", delegate (ConsoleEventArgs args) {
            var names = new List<string>(commands.Keys);
            names.Sort(StringComparer.Ordinal);
            foreach (string name in names) if (!commands[name].IsSecret) args.Context.AddString(commands[name].ToString());
        });
        new ConsoleCommand("echo", "Prints its text", delegate (ConsoleEventArgs args) { args.Context.AddString(args.ArgsAll); });
        new ConsoleCommand("clear", "Clears the console", delegate (ConsoleEventArgs args) { args.Context.m_chatBuffer.Clear(); });
        new ConsoleCommand("devcommands", "Toggles cheat commands", delegate (ConsoleEventArgs args) {
            m_cheat = !m_cheat;
            args.Context.AddString("Dev commands: " + m_cheat);
        }, onlyAdmin: true);
        new ConsoleCommand("raiseskill", "[skill] [amount] Raises a skill of the local player", delegate (ConsoleEventArgs args) {
            float amount;
            if (args.Length < 2 || Player.m_localPlayer == null) return;
            args.TryParameterFloat(2, out amount, 1f);
            Player.m_localPlayer.GetSkills().CheatRaiseSkill(args[1], amount);
        }, isCheat: true);
        new ConsoleCommand("resetskill", "[skill] Resets a skill of the local player", delegate (ConsoleEventArgs args) {
            if (args.Length >= 2 && Player.m_localPlayer != null) Player.m_localPlayer.GetSkills().CheatResetSkill(args[1]);
        }, isCheat: true);
        new ConsoleCommand("save", "Saves the world", delegate (ConsoleEventArgs args) {
            ZNet.instance.Save();
            args.Context.AddString("World saved");
        }, onlyServer: true, onlyAdmin: true);
    }

    /// <summary>Runs a typed line (host API too). Returns false for an empty, unknown or refused command.</summary>
    public bool TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false) {
        if (string.IsNullOrWhiteSpace(text)) return false;
        text = text.Trim();
        var args = new ConsoleEventArgs(text, this);
        ConsoleCommand command;
        if (!commands.TryGetValue(args[0].ToLowerInvariant(), out command)) {
            if (!silentFail) AddString("Unknown command " + args[0]);
            return false;
        }
        string refusal = skipAllowedCheck ? null : command.Refusal();
        if (refusal != null) {
            if (!silentFail) AddString(refusal);
            return false;
        }
        command.RunAction(args);
        return true;
    }

    /// <summary>Shows a line: kept in m_chatBuffer and written to System.Console.Out.</summary>
    public void AddString(string text) {
        m_chatBuffer.Add(text);
        System.Console.Out.WriteLine("[" + OutputName + "] " + text);
    }
}

/// <summary>The game's command console (F5).</summary>
public class Console : Terminal {
    public static Console instance;

    /// <summary>Whether the console window is open (host API may set it).</summary>
    public static bool m_consoleVisible;

    protected override string OutputName { get { return "Console"; } }

    protected override void Awake() {
        instance = this;
        base.Awake();
    }

    private void OnDestroy() {
        if (instance == this) instance = null;
    }

    public static bool IsVisible() { return instance != null && m_consoleVisible; }

    public void Print(string text) { AddString(text); }
}

/// <summary>The in-game chat, which also runs commands typed with a leading '/'.</summary>
public class Chat : Terminal {
    public static Chat instance;

    /// <summary>Whether the chat input has the keyboard (host API may set it).</summary>
    public bool m_focused;

    protected override string OutputName { get { return "Chat"; } }

    protected override void Awake() {
        instance = this;
        base.Awake();
    }

    private void OnDestroy() {
        if (instance == this) instance = null;
    }

    public bool HasFocus() { return m_focused; }
}
