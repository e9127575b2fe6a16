// Stand-in for BepInEx's configuration (ConfigFile, ConfigEntry<T>, ConfigEntryBase, ConfigDefinition):
// one .cfg file per plug-in, read back when it is opened, written again whenever a value is set.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }
        /// <summary>
        /// Section and key are taken as given here; BepInEx's ConfigDefinition throws
        /// ArgumentException for a section or key with invalid characters or surrounding
        /// whitespace.
        /// </summary>
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public bool Equals(ConfigDefinition o) => o != null && o.Section == Section && o.Key == Key;
        public override bool Equals(object o) => Equals(o as ConfigDefinition);
        public override int GetHashCode() => (Section + "\n" + Key).GetHashCode();
        public override string ToString() => Section + "." + Key;
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public string Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile file, ConfigDefinition def, Type type, object defaultValue, string description)
        {
            ConfigFile = file; Definition = def; SettingType = type; DefaultValue = defaultValue; Description = description;
        }

        internal string Serialized => Write(BoxedValue);
        internal static string Write(object v) =>
            v is bool b ? (b ? "true" : "false") : v is IConvertible c && !(v is Enum) ? c.ToString(CultureInfo.InvariantCulture) : v.ToString();
        internal object Read(string s)
        {
            if (SettingType.IsEnum) return Enum.Parse(SettingType, s.Trim(), true);
            return Convert.ChangeType(s.Trim(), SettingType, CultureInfo.InvariantCulture);
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;
        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile file, ConfigDefinition def, T defaultValue, string description)
            : base(file, def, typeof(T), defaultValue, description) { value = defaultValue; }

        public T Value
        {
            get { return value; }
            set
            {
                if (Equals(this.value, value)) return;
                this.value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                // Every change is saved at once here, whereas BepInEx's ConfigFile saves only
                // while SaveOnConfigSet is true and also raises its own SettingChanged event,
                // which this stub lacks.
                ConfigFile.Save();
            }
        }
        public override object BoxedValue { get { return Value; } set { Value = (T)value; } }
    }

    public class ConfigFile
    {
        readonly string path;
        readonly BepInPlugin owner;
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        // Values read from the file: bound keys take theirs, the others are kept and written back.
        readonly Dictionary<ConfigDefinition, string> read = new Dictionary<ConfigDefinition, string>();

        internal ConfigFile(string path, BepInPlugin owner)
        {
            this.path = path; this.owner = owner;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("#") || line.Length == 0) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) read[new ConfigDefinition(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        public ICollection<ConfigDefinition> Keys => entries.Keys;
        public ConfigEntryBase this[ConfigDefinition key] => entries[key];

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var def = new ConfigDefinition(section, key);
            ConfigEntryBase old;
            if (entries.TryGetValue(def, out old)) return (ConfigEntry<T>)old;
            var e = new ConfigEntry<T>(this, def, defaultValue, description);
            string s;
            // A value that can't be read keeps the default, as BepInEx does.
            if (read.TryGetValue(def, out s)) try { e.BoxedValue = e.Read(s); } catch { }
            entries[def] = e;
            Save();
            return e;
        }

        public void Save()
        {
            var all = new SortedDictionary<string, List<string>>(StringComparer.Ordinal);
            Func<string, List<string>> at = s => all.TryGetValue(s, out var l) ? l : all[s] = new List<string>();
            foreach (var e in entries.Values)
                at(e.Definition.Section).Add("## " + e.Description + "\n# Setting type: " + e.SettingType.Name
                    + "\n# Default value: " + ConfigEntryBase.Write(e.DefaultValue) + "\n" + e.Definition.Key + " = " + e.Serialized + "\n");
            foreach (var kv in read)
                if (!entries.ContainsKey(kv.Key)) at(kv.Key.Section).Add(kv.Key.Key + " = " + kv.Value + "\n");
            var sb = new StringBuilder("## Settings file was created by plugin " + owner.Name + " v" + owner.Version
                + "\n## Plugin GUID: " + owner.GUID + "\n\n");
            foreach (var kv in all)
            {
                sb.Append("[" + kv.Key + "]\n\n");
                foreach (string item in kv.Value) sb.Append(item + "\n");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, sb.ToString());
        }
    }
}
