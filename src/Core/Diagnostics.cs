/*
 * Registers a console command that prints the session state, then the per-module patch self-test
 * and the announced mods with registry counts; Init must run before the command exists.
 */
using System;
using Runeskald.Assets;
using Runeskald.Commands;
using Runeskald.Compat;
using Runeskald.Content;
using Runeskald.Input;
using Runeskald.Localization;
using Runeskald.Sync;

namespace Runeskald.Core {
    internal static class Diagnostics {
        internal static void Init() {
            ModCommands.Add(new CommandDef {
                Name = "runeskald",
                Description = "Runeskald status: session, modules and registered content",
                Run = Run,
                Options = () => new System.Collections.Generic.List<string> { "modules", "mods", "translations", "assets" }
            });
        }

        /// <summary>
        /// With no argument every section is printed; "modules" or "mods" limits the output to that
        /// section; "translations [reload]" lists the translations (reading the players' folder
        /// again first), "assets &lt;prefab&gt;" what a prefab holds; any other argument prints only
        /// the header line.
        /// </summary>
        private static void Run(CommandContext c) {
            var arg = c.Arg(0, "");
            c.Reply("Runeskald 0.2.4 - session: " + Session.Kind
                + (Session.IsActive ? "" : " (not in a game)")
                + ", admin: " + (Session.LocalIsAdmin ? "yes" : "no"));
            if (arg == "" || arg == "modules") {
                // Report builds its text with AppendLine, so splitting on '\n' can leave a
                // trailing '\r' on each line, which TrimEnd removes.
                foreach (var line in Patches.Report().Split('\n'))
                    c.Reply(line.TrimEnd());
            }
            if (arg == "" || arg == "mods") {
                c.Reply("Local mods announced: " + ModCompat.LocalMods.Count);
                foreach (var mod in ModCompat.LocalMods)
                    c.Reply("  " + mod.Guid + " " + mod.Version);
                if (Session.IsClient)
                    c.Reply("Server has Runeskald: " + ModCompat.ServerHas("dalsalix.runeskald"));
                c.Reply("Synced mod configs: " + ConfigSync.Count + ", hotkeys: " + Hotkeys.Count + ", commands: " + ModCommands.Count + ", custom skills: " + CustomSkills.Count);
            }
            if (arg == "translations")
                Translations.Command(c.Arg(1) == "reload", c.Reply);
            if (arg == "assets")
                foreach (var line in GameAssets.Describe(c.Arg(1)))
                    c.Reply(line);
        }
    }
}
