/*
 * Stand-in for BepInEx's chainloader: not the real loader, only its list of loaded plugins. A
 * plugin enters the list when its BaseUnityPlugin is constructed (see BaseUnityPlugin), keyed by
 * its GUID.
 */
using System.Collections.Generic;

namespace BepInEx.Bootstrap {
    /// <summary>The plugins loaded in this process.</summary>
    public static class Chainloader {
        /// <summary>Loaded plugins by GUID.</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}
