/*
 * Boots the plugin. Awake stores the instance and starts logging, then starts each module in a
 * fixed order. Each module runs inside its own guard, so an exception is logged and the next
 * module still starts, and the patch report is logged last. Update polls four modules every
 * frame.
 */
using System;
using BepInEx;
using BepInEx.Logging;
using Runeskald.Compat;
using Runeskald.Content;
using Runeskald.Core;
using Runeskald.Data;
using Runeskald.Map;
using Runeskald.Commands;
using Runeskald.Input;
using Runeskald.Localization;
using Runeskald.Net;
using Runeskald.Sync;
using Runeskald.UI;
using Runeskald.Worldgen;

namespace Runeskald {
    /// <summary>
    /// Entry point. Boots every module in turn, each inside its own guard, and then logs
    /// the patch report.
    /// </summary>
    [BepInPlugin(PluginGuid, Name, PluginVersion)]
    public sealed class RuneskaldPlugin : BaseUnityPlugin {
        public const string PluginGuid = "dalsalix.runeskald";
        public const string Guid = "dalsalix.runeskald";
        public const string Name = "Runeskald";
        public const string PluginVersion = "0.2.4";
        public const string Version = "0.2.4";

        internal static RuneskaldPlugin Instance { get; private set; }

        private void Awake() {
            Instance = this;
            // Must come first because Try reports module failures through Log.
            Log.Init(Logger);
            // Keep booting on a failure: a module that cannot start logs its own error, and
            // the others still come up.
            Try("Session", Session.Init);
            Try("Net", RuneNet.Init);
            Try("Compat", ModCompat.Init);
            Try("Sync", ConfigSync.InitModule);
            Try("Content", ContentModule.Init);
            Try("Skills", CustomSkills.Init);
            Try("Localization", Translations.Init);
            Try("UI", GameUI.Init);
            Try("Input", Hotkeys.Init);
            Try("Commands", ModCommands.Init);
            Try("Map", MapPins.Init);
            Try("PlayerData", PlayerData.Init);
            Try("WorldData", WorldData.Init);
            Try("Spawns", Spawns.Init);
            Try("Vegetation", Vegetation.Init);
            Try("Diagnostics", Diagnostics.Init);
            // Logged after every module has run so the report covers all the patches they tried to
            // apply.
            Log.Info(Patches.Report());
        }

        private static void Try(string module, Action init) {
            // Nothing a failing module set up before its exception is undone; only the exception
            // is logged.
            try { init(); } catch (Exception ex) { Log.Error("Module " + module + " failed to start: " + ex); }
        }

        private void Update() {
            // Per-frame polls of the network, the config sync, the hotkeys and the translations.
            RuneNet.Tick();
            ConfigSync.Tick();
            Hotkeys.Tick();
            Translations.Tick();
        }
    }
}
