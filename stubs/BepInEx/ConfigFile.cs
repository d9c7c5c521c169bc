/*
 * Stand-in for BepInEx's ConfigFile: not the real loader, only what Runeskald and its host use. It
 * binds typed settings by section and key, reads the BepInEx-style text file ("[Section]" headers,
 * "key = value" lines, "#" comments) and writes it back with each setting's description, type and
 * default. Values read for keys nobody has bound yet are kept as orphans and taken up by a later
 * Bind; orphans are written back on Save so nothing in the file is lost.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration {
    /// <summary>A plugin's settings, kept in one .cfg file.</summary>
    public class ConfigFile {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly BepInPlugin _owner;
        private bool _loading;

        /// <summary>Values read from the file whose keys are not bound (yet).</summary>
        protected Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        public string ConfigFilePath { get; private set; }

        /// <summary>When on (the default), every changed value and every new Bind saves the file.</summary>
        public bool SaveOnConfigSet { get; set; } = true;

        /// <summary>Raised after any entry's value changed.</summary>
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        /// <summary>Raised after Reload read the file.</summary>
        public event EventHandler ConfigReloaded;

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata) {
            if (configPath == null) throw new ArgumentNullException(nameof(configPath));
            ConfigFilePath = Path.GetFullPath(configPath);
            _owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public ICollection<ConfigDefinition> Keys { get { return _entries.Keys; } }
        public int Count { get { return _entries.Count; } }

        public ConfigEntryBase this[ConfigDefinition key] { get { return _entries[key]; } }
        public ConfigEntryBase this[string section, string key] { get { return _entries[new ConfigDefinition(section, key)]; } }

        public bool ContainsKey(ConfigDefinition key) { return _entries.ContainsKey(key); }

        public bool TryGetEntry<T>(ConfigDefinition configDefinition, out ConfigEntry<T> entry) {
            ConfigEntryBase found;
            entry = _entries.TryGetValue(configDefinition, out found) ? found as ConfigEntry<T> : null;
            return entry != null;
        }

        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry) {
            return TryGetEntry(new ConfigDefinition(section, key), out entry);
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) {
            return Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description ?? ""));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) {
            return Bind(new ConfigDefinition(section, key), defaultValue, configDescription);
        }

        /// <summary>
        /// The entry for this key, created on first use. A value the file already holds for the key
        /// replaces the default. Binding an existing key again returns the first entry (its type must match).
        /// </summary>
        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null) {
            if (!TomlTypeConverter.CanConvert(typeof(T)))
                throw new ArgumentException("Type " + typeof(T) + " is not supported by the config system. Supported types: "
                    + string.Join(", ", TomlTypeConverter.GetSupportedTypes().Select(t => t.Name).ToArray()));
            ConfigEntryBase existing;
            if (_entries.TryGetValue(configDefinition, out existing)) {
                var typed = existing as ConfigEntry<T>;
                if (typed == null) throw new InvalidOperationException("Setting " + configDefinition + " is already bound with type " + existing.SettingType.Name);
                return typed;
            }
            var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
            _entries[configDefinition] = entry;
            string stored;
            if (OrphanedEntries.TryGetValue(configDefinition, out stored)) {
                bool wasLoading = _loading;
                _loading = true;
                try { entry.SetSerializedValue(stored); } finally { _loading = wasLoading; }
                OrphanedEntries.Remove(configDefinition);
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public bool Remove(ConfigDefinition key) { return _entries.Remove(key); }

        /// <summary>Reads the file again: bound entries take its values, the rest are kept as orphans.</summary>
        public void Reload() {
            _loading = true;
            try {
                OrphanedEntries.Clear();
                string section = string.Empty;
                foreach (string raw in File.ReadAllLines(ConfigFilePath)) {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]")) {
                        section = line.Substring(1, line.Length - 2).Trim();
                        continue;
                    }
                    int eq = line.IndexOf('=');
                    if (eq <= 0) continue;
                    string key = line.Substring(0, eq).Trim();
                    string value = line.Substring(eq + 1).Trim();
                    ConfigDefinition definition;
                    try { definition = new ConfigDefinition(section, key); } catch (ArgumentException) { continue; }
                    ConfigEntryBase entry;
                    if (_entries.TryGetValue(definition, out entry)) entry.SetSerializedValue(value);
                    else OrphanedEntries[definition] = value;
                }
            } finally {
                _loading = false;
            }
            var handler = ConfigReloaded;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        /// <summary>Writes every entry (with its comments) and every orphan, grouped by section.</summary>
        public void Save() {
            string directory = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            var text = new StringBuilder();
            using (var writer = new StringWriter(text)) {
                writer.NewLine = "\n";
                if (_owner != null) {
                    writer.WriteLine("## Settings file was created by plugin " + _owner.Name + " v" + _owner.Version);
                    writer.WriteLine("## Plugin GUID: " + _owner.GUID);
                    writer.WriteLine();
                }
                var all = _entries.Select(kv => new { Key = kv.Key, Entry = kv.Value, Value = (string)null })
                    .Concat(OrphanedEntries.Select(kv => new { Key = kv.Key, Entry = (ConfigEntryBase)null, Value = kv.Value }));
                foreach (var section in all.GroupBy(x => x.Key.Section).OrderBy(g => g.Key, StringComparer.Ordinal)) {
                    writer.WriteLine("[" + section.Key + "]");
                    foreach (var item in section) {
                        writer.WriteLine();
                        if (item.Entry != null) item.Entry.WriteDescription(writer);
                        writer.WriteLine(item.Key.Key + " = " + (item.Entry != null ? item.Entry.GetSerializedValue() : item.Value));
                    }
                    writer.WriteLine();
                }
            }
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        /// <summary>Raises SettingChanged and saves when SaveOnConfigSet is on (not while the file is being read).</summary>
        internal void OnSettingChanged(object sender, ConfigEntryBase changedEntryBase) {
            if (changedEntryBase == null) throw new ArgumentNullException(nameof(changedEntryBase));
            var handler = SettingChanged;
            if (handler != null) handler(sender, new SettingChangedEventArgs(changedEntryBase));
            if (SaveOnConfigSet && !_loading) Save();
        }
    }
}
