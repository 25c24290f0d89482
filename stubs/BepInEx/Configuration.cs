// Stand-in for BepInEx.Configuration: a plugin's config file, whose entries are bound with defaults and kept in memory.
using System.Collections.Generic;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        readonly Dictionary<string, object> entries = new Dictionary<string, object>();
        public ConfigFile(string configFilePath) { ConfigFilePath = configFilePath; }
        public string ConfigFilePath { get; }

        /// <summary>Returns the entry for section and key, made with the default value on first bind.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            object entry;
            if (!entries.TryGetValue(section + "." + key, out entry)) entries[section + "." + key] = entry = new ConfigEntry<T> { Value = defaultValue };
            return (ConfigEntry<T>)entry;
        }
    }

    public class ConfigEntry<T> { public T Value { get; set; } }
}
