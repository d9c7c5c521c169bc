/*
 * Stand-in for BepInEx's config entries: not the real loader, only what Runeskald uses. An entry
 * holds one setting's typed value, clamped by its acceptable values; setting a different value
 * raises the entry's SettingChanged and then its file's (which saves the file when
 * SaveOnConfigSet is on). GetSerializedValue and SetSerializedValue turn the value into config
 * text and back through TomlTypeConverter.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace BepInEx.Configuration {
    /// <summary>Carries the entry whose value changed.</summary>
    public sealed class SettingChangedEventArgs : EventArgs {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) { ChangedSetting = changedSetting; }

        public ConfigEntryBase ChangedSetting { get; private set; }
    }

    /// <summary>One setting in a config file, without its value's type.</summary>
    public abstract class ConfigEntryBase {
        protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription configDescription) {
            ConfigFile = configFile ?? throw new ArgumentNullException(nameof(configFile));
            Definition = definition ?? throw new ArgumentNullException(nameof(definition));
            SettingType = settingType ?? throw new ArgumentNullException(nameof(settingType));
            Description = configDescription ?? ConfigDescription.Empty;
            if (Description.AcceptableValues != null && !SettingType.IsAssignableFrom(Description.AcceptableValues.ValueType))
                throw new ArgumentException("The acceptable values are of another type than the setting.");
            DefaultValue = defaultValue;
        }

        public ConfigFile ConfigFile { get; private set; }
        public ConfigDefinition Definition { get; private set; }
        public ConfigDescription Description { get; private set; }
        public Type SettingType { get; private set; }
        public object DefaultValue { get; private set; }

        /// <summary>The value, boxed.</summary>
        public abstract object BoxedValue { get; set; }

        /// <summary>The value as config text.</summary>
        public string GetSerializedValue() {
            string text = TomlTypeConverter.ConvertToString(BoxedValue, SettingType);
            return text;
        }

        /// <summary>Sets the value from config text; unreadable text is logged and leaves the value as it is.</summary>
        public void SetSerializedValue(string value) {
            try {
                BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType);
            } catch (Exception e) {
                System.Console.Out.WriteLine("[Warning:BepInEx] Config value of setting \"" + Definition + "\" could not be parsed and will be ignored. Reason: " + e.Message + "; Value: " + value);
            }
        }

        protected T ClampValue<T>(T value) {
            if (Description.AcceptableValues != null) return (T)Description.AcceptableValues.Clamp(value);
            return value;
        }

        /// <summary>Passes the change on to the file (its event and its save).</summary>
        protected void OnSettingChanged(object sender) {
            ConfigFile.OnSettingChanged(sender, this);
        }

        /// <summary>Writes the "##" description and "#" type/default/acceptable lines above the key.</summary>
        public void WriteDescription(TextWriter writer) {
            if (!string.IsNullOrEmpty(Description.Description))
                writer.WriteLine("## " + Description.Description.Replace("\n", "\n## "));
            writer.WriteLine("# Setting type: " + SettingType.Name);
            writer.WriteLine("# Default value: " + TomlTypeConverter.ConvertToString(DefaultValue, SettingType));
            if (Description.AcceptableValues != null)
                writer.WriteLine(Description.AcceptableValues.ToDescriptionString());
            else if (SettingType.IsEnum) {
                writer.WriteLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(SettingType)));
                if (SettingType.IsDefined(typeof(FlagsAttribute), false))
                    writer.WriteLine("# Multiple values can be set at the same time by separating them with , (e.g. Debug, Warning)");
            }
        }
    }

    /// <summary>One setting with a value of type T.</summary>
    public sealed class ConfigEntry<T> : ConfigEntryBase {
        private T _typedValue;

        /// <summary>Raised after Value changed to something different.</summary>
        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription) {
            _typedValue = ClampValue(defaultValue);
        }

        public T Value {
            get { return _typedValue; }
            set {
                value = ClampValue(value);
                if (EqualityComparer<T>.Default.Equals(_typedValue, value)) return;
                _typedValue = value;
                var handler = SettingChanged;
                if (handler != null) handler(this, EventArgs.Empty);
                OnSettingChanged(this);
            }
        }

        public override object BoxedValue {
            get { return Value; }
            set { Value = (T)value; }
        }
    }
}
