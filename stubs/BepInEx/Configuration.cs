/*
 * Stand-in for BepInEx's configuration: ConfigDefinition, ConfigEntry and ConfigFile, with only the
 * members that the plugin calls. A real file: the served ini-parser reads and writes it, with "#"
 * for comments, since stored values hold ';', '|', ',' and '='.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using IniParser;
using IniParser.Model;

namespace BepInEx.Configuration
{
    /// <summary>
    /// A setting's place in the file, equal by value. Example: ("Clues", "Avoid water crossings").
    /// </summary>
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }

        public string Section { get; }
        public string Key { get; }

        public bool Equals(ConfigDefinition other) { return other != null && Section == other.Section && Key == other.Key; }
        public override bool Equals(object obj) { return Equals(obj as ConfigDefinition); }
        public override int GetHashCode() { return (Section + "\n" + Key).GetHashCode(); }
    }

    public abstract class ConfigEntryBase
    {
        internal abstract string Text { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        readonly ConfigFile file;
        T value;

        internal ConfigEntry(ConfigFile file, T value) { this.file = file; this.value = value; }

        /// <summary>
        /// Setting the value saves the file when its SaveOnConfigSet is on.
        /// </summary>
        public T Value
        {
            get { return value; }
            set { this.value = value; if (file.SaveOnConfigSet) file.Save(); }
        }

        internal override string Text => Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    public class ConfigFile
    {
        readonly string path;
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();

        /// <summary>
        /// Reads the file, if there is one, into the orphaned entries, which Bind then takes.
        /// </summary>
        public ConfigFile(string configPath, bool saveOnInit)
        {
            path = configPath;
            OrphanedEntries = new Dictionary<ConfigDefinition, string>();
            if (File.Exists(path))
                foreach (SectionData section in Parser().ReadFile(path, Encoding.UTF8).Sections)
                    foreach (KeyData key in section.Keys) OrphanedEntries[new ConfigDefinition(section.SectionName, key.KeyName)] = key.Value;
            if (saveOnInit) Save();
        }

        /// <summary>
        /// Entries read from the file that nothing has bound yet, by their stored text.
        /// </summary>
        protected Dictionary<ConfigDefinition, string> OrphanedEntries { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public ICollection<ConfigDefinition> Keys => entries.Keys;

        /// <summary>
        /// The entry for this section and key: the one already bound, else a new one holding the
        /// stored value or, with none, the default. A new entry saves the file when SaveOnConfigSet
        /// is on. Example: with "Maximum clue distance = 900" stored, a default of 1800 gives 900.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            ConfigDefinition definition = new ConfigDefinition(section, key);
            if (entries.TryGetValue(definition, out ConfigEntryBase bound)) return (ConfigEntry<T>)bound;
            T value = defaultValue;
            if (OrphanedEntries.TryGetValue(definition, out string stored))
            {
                value = (T)Convert.ChangeType(stored, typeof(T), CultureInfo.InvariantCulture);
                OrphanedEntries.Remove(definition);
            }
            ConfigEntry<T> entry = new ConfigEntry<T>(this, value);
            entries.Add(definition, entry);
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public bool Remove(ConfigDefinition key) { return entries.Remove(key) | OrphanedEntries.Remove(key); }

        /// <summary>
        /// Writes every bound and orphaned entry, by section, with invariant-culture values.
        /// Example: "[Clues]" then "Maximum clue distance = 1800".
        /// </summary>
        public void Save()
        {
            IniData data = new IniData();
            foreach (KeyValuePair<ConfigDefinition, ConfigEntryBase> entry in entries) Add(data, entry.Key, entry.Value.Text);
            foreach (KeyValuePair<ConfigDefinition, string> entry in OrphanedEntries) Add(data, entry.Key, entry.Value);
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            Parser().WriteFile(path, data, Encoding.UTF8);
        }

        static void Add(IniData data, ConfigDefinition definition, string value)
        {
            data.Sections.AddSection(definition.Section);
            data[definition.Section].AddKey(definition.Key, value);
        }

        static FileIniDataParser Parser()
        {
            FileIniDataParser parser = new FileIniDataParser();
            parser.Parser.Configuration.CommentString = "#";
            return parser;
        }
    }
}
