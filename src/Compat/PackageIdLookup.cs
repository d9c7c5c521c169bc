/*
 * Finds a plugin's package id. It takes a valid attribute override if there is one; otherwise it
 * walks up from the dll's folder, inside the BepInEx plugins folder, to the first folder holding
 * manifest.json. It builds the id from that folder's name and the manifest's name field.
 */
using System;
using System.IO;
using BepInEx;
using Newtonsoft.Json.Linq;
using Runeskald.Core;
using Runeskald.Pure;

namespace Runeskald.Compat
{
    /// <summary>
    /// Reads a plugin's package id (<c>Namespace-Name</c>): first a
    /// <see cref="RuneskaldModAttribute.ThunderstorePackage"/> override, then the plugin's
    /// own install folder (<c>&lt;profile&gt;/BepInEx/plugins/&lt;package&gt;/&lt;dll&gt;</c>),
    /// whose name is <c>Namespace-Name-Version</c> when the plugin was installed by
    /// r2modman, the Thunderstore mod manager, or anything else that downloads from
    /// Thunderstore.
    /// </summary>
    internal static class PackageIdLookup
    {
        /// <summary>
        /// How far up from the plugin's folder to look for the install folder's manifest.json.
        /// </summary>
        private const int MaxLevels = 4;

        /// <summary>
        /// An invalid override is only warned about, and the folder search still runs; null comes
        /// back when there is no metadata, when no folder matches, or when reading throws.
        /// </summary>
        internal static string For(PluginInfo info, RuneskaldModAttribute attr)
        {
            if (info == null || info.Metadata == null) return null;

            if (attr != null && !string.IsNullOrEmpty(attr.ThunderstorePackage))
            {
                if (PackageIds.IsValid(attr.ThunderstorePackage)) return attr.ThunderstorePackage;
                Log.Warn($"{info.Metadata.GUID}: ThunderstorePackage '{attr.ThunderstorePackage}' is not a package id (Namespace-Name); ignored.");
            }

            try
            {
                return FromInstallFolder(info.Location);
            }
            catch (Exception ex)
            {
                Log.Warn($"{info.Metadata.GUID}: could not read its install folder for a package id: {ex.Message}");
                return null;
            }
        }

        private static string FromInstallFolder(string dllPath)
        {
            if (string.IsNullOrEmpty(dllPath) || string.IsNullOrEmpty(Paths.PluginPath)) return null;

            // Trailing separators are trimmed so the prefix test below adds exactly one separator,
            // whichever way the root was written.
            string pluginsRoot = Path.GetFullPath(Paths.PluginPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string dir = Path.GetDirectoryName(Path.GetFullPath(dllPath));

            for (int i = 0; i < MaxLevels && !string.IsNullOrEmpty(dir); i++)
            {
                string folder = dir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                // Leaving the plugins folder stops the walk. The plugins folder itself also fails
                // this test, so a manifest lying directly in it is never used.
                if (!folder.StartsWith(pluginsRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) return null;

                string manifest = Path.Combine(folder, "manifest.json");
                if (File.Exists(manifest))
                {
                    JObject json = JObject.Parse(File.ReadAllText(manifest));
                    JToken name = json["name"];
                    // The manifest's name is passed only when it is a JSON string, else null.
                    return PackageIds.FromInstallFolder(Path.GetFileName(folder), name != null && name.Type == JTokenType.String ? (string)name : null);
                }

                // Example: for plugins/A-B-1.0/sub/x.dll, sub is checked first, then A-B-1.0.
                dir = Path.GetDirectoryName(folder);
            }

            return null;
        }
    }
}
