// Stand-in for BepInEx.Configuration.ConfigFile, ConfigEntryBase and ConfigEntry<T>: settings bound in code, kept
// in a .cfg text file. The file holds "[Section]" headers and "Key = value" lines, each setting preceded by its
// description ("## " lines), "# Setting type:", "# Default value:" and, with acceptable values, their line.
// Values in the file that no binding claims are kept as orphans and written back on save.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;

namespace BepInEx.Configuration
{
    public sealed class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) { ChangedSetting = changedSetting; }

        public ConfigEntryBase ChangedSetting { get; }
    }

    public class ConfigFile
    {
        
        private readonly object ioLock = new object();
        private bool disableSaving;

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            if (configPath == null) throw new ArgumentNullException(nameof(configPath));
            ConfigFilePath = Path.GetFullPath(configPath);
            OwnerMetadata = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        /// <summary>The bound settings by definition.</summary>
        public Dictionary<ConfigDefinition, ConfigEntryBase> Entries { get; } = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        public BepInPlugin OwnerMetadata { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        /// <summary>Values read from the file that no binding has claimed, by definition, as raw text.</summary>
        public Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        public event EventHandler<SettingChangedEventArgs> SettingChanged;
        public event EventHandler ConfigReloaded;

        public ICollection<ConfigDefinition> Keys => Entries.Keys;
        public ICollection<ConfigEntryBase> Values => Entries.Values;
        public int Count => Entries.Count;
        public ConfigEntryBase this[ConfigDefinition key] => Entries[key];
        public ConfigEntryBase this[string section, string key] => Entries[new ConfigDefinition(section, key)];
        public bool ContainsKey(ConfigDefinition key) => Entries.ContainsKey(key);
        public bool Remove(ConfigDefinition key) => Entries.Remove(key);

        public bool TryGetEntry<T>(ConfigDefinition configDefinition, out ConfigEntry<T> entry)
        {
            entry = Entries.TryGetValue(configDefinition, out ConfigEntryBase found) ? found as ConfigEntry<T> : null;
            return entry != null;
        }

        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!TomlTypeConverter.CanConvert(typeof(T)))
                throw new ArgumentException("Type " + typeof(T) + " is not supported by the config system.");
            lock (ioLock)
            {
                if (Entries.TryGetValue(configDefinition, out ConfigEntryBase existing))
                    return existing as ConfigEntry<T> ?? throw new ArgumentException("The setting " + configDefinition + " is already bound with type " + existing.SettingType.Name + ".");
                var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
                Entries[configDefinition] = entry;
                if (OrphanedEntries.TryGetValue(configDefinition, out string stored))
                {
                    entry.SetSerializedValue(stored);
                    OrphanedEntries.Remove(configDefinition);
                }
                if (SaveOnConfigSet) Save();
                return entry;
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) =>
            Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description ?? string.Empty));

        /// <summary>Reads the file again: bound settings take their stored values, the rest become orphans.</summary>
        public void Reload()
        {
            lock (ioLock)
            {
                OrphanedEntries.Clear();
                string section = string.Empty;
                disableSaving = true;
                try
                {
                    foreach (string raw in File.ReadAllLines(ConfigFilePath))
                    {
                        string line = raw.Trim();
                        if (line.StartsWith("#")) continue;
                        if (line.StartsWith("[") && line.EndsWith("]"))
                        {
                            section = line.Substring(1, line.Length - 2);
                            continue;
                        }
                        int separator = line.IndexOf('=');
                        if (separator < 0) continue;
                        string key = line.Substring(0, separator).Trim();
                        string value = line.Substring(separator + 1).Trim();
                        if (key.Length == 0) continue;
                        var definition = new ConfigDefinition(section, key);
                        if (Entries.TryGetValue(definition, out ConfigEntryBase entry)) entry.SetSerializedValue(value);
                        else OrphanedEntries[definition] = value;
                    }
                }
                finally
                {
                    disableSaving = false;
                }
            }
            ConfigReloaded?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Writes every setting and orphan, section by section.</summary>
        public void Save()
        {
            lock (ioLock)
            {
                if (disableSaving) return;
                string directory = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
                var text = new StringBuilder();
                if (OwnerMetadata != null)
                {
                    text.AppendLine("## Settings file was created by plugin " + OwnerMetadata.Name + " v" + OwnerMetadata.Version);
                    text.AppendLine("## Plugin GUID: " + OwnerMetadata.GUID);
                    text.AppendLine();
                }
                var sections = Entries.Keys.Select(definition => definition.Section)
                    .Concat(OrphanedEntries.Keys.Select(definition => definition.Section))
                    .Distinct().OrderBy(name => name, StringComparer.Ordinal);
                foreach (string section in sections)
                {
                    text.AppendLine("[" + section + "]");
                    foreach (ConfigEntryBase entry in Entries.Values.Where(entry => entry.Definition.Section == section))
                    {
                        text.AppendLine();
                        entry.WriteDescription(text);
                        text.AppendLine(entry.Definition.Key + " = " + entry.GetSerializedValue());
                    }
                    foreach (KeyValuePair<ConfigDefinition, string> orphan in OrphanedEntries.Where(orphan => orphan.Key.Section == section))
                    {
                        text.AppendLine();
                        text.AppendLine(orphan.Key.Key + " = " + orphan.Value);
                    }
                    text.AppendLine();
                }
                File.WriteAllText(ConfigFilePath, text.ToString(), new UTF8Encoding(false));
            }
        }

        internal void OnSettingChanged(ConfigEntryBase changedEntry)
        {
            if (changedEntry == null) throw new ArgumentNullException(nameof(changedEntry));
            if (changedEntry.ConfigFile != this) throw new ArgumentException("Wrong config file", nameof(changedEntry));
            if (SaveOnConfigSet) Save();
            // Handlers are called directly here, so one that throws stops the rest and its
            // exception reaches the value setter; BepInEx calls each handler in turn and logs any
            // exception it throws.
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(changedEntry));
        }
    }

    public abstract class ConfigEntryBase
    {
        protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription configDescription)
        {
            ConfigFile = configFile ?? throw new ArgumentNullException(nameof(configFile));
            Definition = definition ?? throw new ArgumentNullException(nameof(definition));
            SettingType = settingType ?? throw new ArgumentNullException(nameof(settingType));
            Description = configDescription ?? ConfigDescription.Empty;
            if (Description.AcceptableValues != null && !SettingType.IsAssignableFrom(Description.AcceptableValues.ValueType))
                throw new ArgumentException("configDescription.AcceptableValues is for a different type than the type of this setting");
            DefaultValue = defaultValue;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);

        /// <summary>Sets the value from its file text; text that does not parse is ignored with a warning.</summary>
        public void SetSerializedValue(string value)
        {
            try
            {
                BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType);
            }
            catch (Exception failure)
            {
                ConfigLog.Source.LogWarning("Config value of setting \"" + Definition + "\" could not be parsed and will be ignored. Reason: " + failure.Message + "; Value: " + value);
            }
        }

        protected T ClampValue<T>(T value)
        {
            if (Description.AcceptableValues != null) return (T)Description.AcceptableValues.Clamp(value);
            return value;
        }

        protected void OnSettingChanged(object sender) => ConfigFile.OnSettingChanged(this);

        public void WriteDescription(StringBuilder text)
        {
            if (!string.IsNullOrEmpty(Description.Description))
                foreach (string line in Description.Description.Split('\n'))
                    text.AppendLine("## " + line.TrimEnd('\r'));
            text.AppendLine("# Setting type: " + SettingType.Name);
            text.AppendLine("# Default value: " + TomlTypeConverter.ConvertToString(DefaultValue, SettingType));
            // Enum settings with no acceptable values get no extra line in this stub, while
            // BepInEx writes their value names as the acceptable values.
            if (Description.AcceptableValues != null) text.AppendLine(Description.AcceptableValues.ToDescriptionString());
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T typedValue;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription)
        {
            typedValue = ClampValue(defaultValue);
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get { return typedValue; }
            set
            {
                value = ClampValue(value);
                if (EqualityComparer<T>.Default.Equals(typedValue, value)) return;
                typedValue = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                OnSettingChanged(this);
            }
        }

        public override object BoxedValue
        {
            get { return Value; }
            set { Value = (T)value; }
        }
    }

    internal static class ConfigLog
    {
        internal static readonly ManualLogSource Source = Logger.CreateLogSource("BepInEx");
    }
}
