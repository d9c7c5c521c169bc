/*
 * Stand-in for BepInEx's plugin attribute and plugin record: not the real loader, only what
 * Runeskald reads. BepInPlugin names a plugin (GUID, Name, Version); PluginInfo is what the
 * chainloader lists for a loaded plugin (its metadata, instance and DLL location).
 */
using System;

namespace BepInEx {
    /// <summary>Marks a plugin class with its unique id, display name and version.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute {
        public string GUID { get; protected set; }
        public string Name { get; protected set; }
        public Version Version { get; protected set; }

        public BepInPlugin(string GUID, string Name, string Version) {
            this.GUID = GUID;
            this.Name = Name;
            System.Version parsed;
            this.Version = System.Version.TryParse(Version, out parsed) ? parsed : null;
        }
    }

    /// <summary>A loaded plugin as the chainloader lists it.</summary>
    public class PluginInfo {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        /// <summary>Path of the plugin's DLL.</summary>
        public string Location { get; internal set; }

        public override string ToString() {
            return Metadata != null ? Metadata.Name + " " + Metadata.Version : "plugin";
        }
    }
}
