/*
 * Stand-in for BepInEx's Paths: not the real loader, only the folders Runeskald reads. The host
 * may set each one before the plugin wakes; by default they lie under a "BepInEx" folder next to
 * the running program.
 */
using System;
using System.IO;

namespace BepInEx {
    /// <summary>The loader's folders. Settable by the host (example program, tests).</summary>
    public static class Paths {
        private static string _bepInExRootPath;
        private static string _configPath;
        private static string _pluginPath;

        /// <summary>The game's folder: the running program's folder.</summary>
        public static string GameRootPath { get; set; } = AppContext.BaseDirectory;

        public static string BepInExRootPath {
            get { return _bepInExRootPath ?? Path.Combine(GameRootPath, "BepInEx"); }
            set { _bepInExRootPath = value; }
        }

        /// <summary>Folder of the .cfg files (BepInEx/config).</summary>
        public static string ConfigPath {
            get { return _configPath ?? Path.Combine(BepInExRootPath, "config"); }
            set { _configPath = value; }
        }

        /// <summary>Folder of the plugin DLLs (BepInEx/plugins).</summary>
        public static string PluginPath {
            get { return _pluginPath ?? Path.Combine(BepInExRootPath, "plugins"); }
            set { _pluginPath = value; }
        }
    }
}
