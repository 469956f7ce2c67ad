// Stand-in for BepInEx's configuration: ConfigFile reads <GUID>.cfg once, Bind returns an entry
// holding the saved value (or the default) and writes the file again with every bound setting
// (section header, description, type, default and value) plus any saved but unbound ones;
// setting ConfigEntry<T>.Value saves the file and raises SettingChanged.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; private set; }
        public string Key { get; private set; }

        /// <summary>
        /// Section and key are stored as given; BepInEx's constructor throws on a null name and on
        /// names containing characters reserved by the file format, such as '=' or brackets.
        /// </summary>
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }

        public bool Equals(ConfigDefinition other) { return other != null && Section == other.Section && Key == other.Key; }
        public override bool Equals(object obj) { return Equals(obj as ConfigDefinition); }
        public override int GetHashCode() { return (Section + "\n" + Key).GetHashCode(); }
        public override string ToString() { return Section + "." + Key; }
    }

    public class ConfigDescription
    {
        public string Description { get; private set; }

        /// <summary>
        /// A null description becomes empty text in this stub, whereas BepInEx throws
        /// ArgumentNullException.
        /// </summary>
        public ConfigDescription(string description) { Description = description ?? ""; }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; private set; }
        public ConfigDefinition Definition { get; private set; }
        public ConfigDescription Description { get; private set; }
        public Type SettingType { get; private set; }
        public object DefaultValue { get; private set; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description ?? new ConfigDescription("");
        }

        public string GetSerializedValue() { return ToText(BoxedValue); }

        public void SetSerializedValue(string value)
        {
            object v;
            // Text that fails to parse is dropped silently here, while BepInEx logs a warning and
            // keeps the current value.
            if (TryParse(value, SettingType, out v)) BoxedValue = v;
        }

        internal static string ToText(object value)
        {
            if (value is IFormattable) return ((IFormattable)value).ToString(null, CultureInfo.InvariantCulture);
            if (value is bool) return (bool)value ? "true" : "false";
            return value == null ? "" : value.ToString();
        }

        internal static bool TryParse(string text, Type type, out object value)
        {
            value = null;
            try
            {
                // Strings are written and read back exactly as they are, with no escaping, unlike
                // BepInEx, which escapes backslashes and line breaks in string values.
                if (type == typeof(string)) value = text;
                else if (type.IsEnum) value = Enum.Parse(type, text.Trim(), true);
                else value = Convert.ChangeType(text.Trim(), type, CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException || e is InvalidCastException) { return false; }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T m_value;

        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            m_value = defaultValue;
        }

        public T Value
        {
            get { return m_value; }
            set
            {
                if (Equals(m_value, value)) return;
                m_value = value;
                if (ConfigFile.SaveOnConfigSet) ConfigFile.Save();
                EventHandler h = SettingChanged;
                if (h != null) h(this, EventArgs.Empty);
            }
        }

        public override object BoxedValue { get { return m_value; } set { Value = (T)value; } }

        internal void Load(string text)
        {
            object v;
            if (TryParse(text, typeof(T), out v)) m_value = (T)v;
        }
    }

    public class ConfigFile
    {
        readonly List<ConfigEntryBase> m_entries = new List<ConfigEntryBase>();
        // Values read from the file, kept (and written back) even while nothing binds them.
        readonly Dictionary<ConfigDefinition, string> m_saved = new Dictionary<ConfigDefinition, string>();
        readonly List<ConfigDefinition> m_savedOrder = new List<ConfigDefinition>();
        readonly BepInPlugin m_owner;

        public string ConfigFilePath { get; private set; }
        public bool SaveOnConfigSet { get; set; } = true;


        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            m_owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public void Reload()
        {
            m_saved.Clear();
            m_savedOrder.Clear();
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                ConfigDefinition def = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                if (!m_saved.ContainsKey(def)) m_savedOrder.Add(def);
                m_saved[def] = line.Substring(eq + 1).Trim();
            }
            foreach (ConfigEntryBase e in m_entries)
            {
                string text;
                if (m_saved.TryGetValue(e.Definition, out text)) e.SetSerializedValue(text);
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));
        }

        /// <summary>
        /// Any type is accepted and later parsed through Convert.ChangeType, whereas BepInEx's Bind
        /// throws ArgumentException for a type that has no registered converter.
        /// </summary>
        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            foreach (ConfigEntryBase e in m_entries)
                if (e.Definition.Equals(configDefinition))
                    return (ConfigEntry<T>)e;
            ConfigEntry<T> entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
            string text;
            if (m_saved.TryGetValue(configDefinition, out text)) entry.Load(text);
            m_entries.Add(entry);
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public void Save()
        {
            // Sections in order of first appearance (bound settings first), settings in bind order.
            List<string> sections = new List<string>();
            // Sections are written in order of first appearance, whereas BepInEx sorts them
            // alphabetically when it saves.
            foreach (ConfigEntryBase e in m_entries) if (!sections.Contains(e.Definition.Section)) sections.Add(e.Definition.Section);
            foreach (ConfigDefinition d in m_savedOrder) if (!sections.Contains(d.Section)) sections.Add(d.Section);

            StringBuilder sb = new StringBuilder();
            if (m_owner != null)
            {
                sb.Append("## Settings file was created by plugin ").Append(m_owner.Name).Append(" v").Append(m_owner.Version).AppendLine();
                sb.Append("## Plugin GUID: ").Append(m_owner.GUID).AppendLine();
                sb.AppendLine();
            }
            foreach (string section in sections)
            {
                sb.Append('[').Append(section).Append(']').AppendLine().AppendLine();
                foreach (ConfigEntryBase e in m_entries)
                {
                    if (e.Definition.Section != section) continue;
                    if (e.Description.Description.Length > 0)
                        foreach (string l in e.Description.Description.Split('\n'))
                            sb.Append("## ").Append(l.TrimEnd('\r')).AppendLine();
                    sb.Append("# Setting type: ").Append(e.SettingType.Name).AppendLine();
                    sb.Append("# Default value: ").Append(ConfigEntryBase.ToText(e.DefaultValue)).AppendLine();
                    if (e.SettingType.IsEnum)
                        sb.Append("# Acceptable values: ").Append(string.Join(", ", Enum.GetNames(e.SettingType))).AppendLine();
                    sb.Append(e.Definition.Key).Append(" = ").Append(e.GetSerializedValue()).AppendLine().AppendLine();
                }
                foreach (ConfigDefinition d in m_savedOrder)
                {
                    if (d.Section != section || m_entries.Exists(e => e.Definition.Equals(d))) continue;
                    sb.Append(d.Key).Append(" = ").Append(m_saved[d]).AppendLine().AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }
    }
}
