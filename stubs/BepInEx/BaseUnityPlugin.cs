/*
 * Stand-in for BepInEx's BaseUnityPlugin: not the real loader, only what Runeskald uses. On
 * construction a plugin reads its BepInPlugin attribute, gets a log source named after it, a
 * config file at <Paths.ConfigPath>/<GUID>.cfg and a PluginInfo, and registers itself in
 * Chainloader.PluginInfos.
 */
using System;
using System.IO;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx {
    /// <summary>Base class of every plugin: a MonoBehaviour with a logger, a config file and its metadata.</summary>
    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour {
        protected BaseUnityPlugin() {
            var metadata = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            if (metadata == null) throw new InvalidOperationException("Plugin " + GetType().FullName + " has no BepInPlugin attribute.");
            Info = new PluginInfo { Metadata = metadata, Instance = this, Location = GetType().Assembly.Location };
            Logger = BepInEx.Logging.Logger.CreateLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
            Chainloader.PluginInfos[metadata.GUID] = Info;
        }

        public PluginInfo Info { get; private set; }
        protected ManualLogSource Logger { get; private set; }
        public ConfigFile Config { get; private set; }
    }
}
