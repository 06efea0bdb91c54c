// Stand-in for the BepInEx 5 mod loader's plug-in API: the BepInPlugin attribute, BaseUnityPlugin
// with its logger and settings, settings held in memory and a logger that writes to the console.
// Not BepInEx's code.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new Logging.ManualLogSource(info.Name);
            Config = new Configuration.ConfigFile();
        }

        protected Logging.ManualLogSource Logger { get; }
        public Configuration.ConfigFile Config { get; }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        internal ConfigEntry(T value) { Value = value; }

        public T Value { get; set; }
    }

    public class ConfigFile
    {
        private readonly Dictionary<string, object> _entries = new Dictionary<string, object>();

        // Binding a key again returns the entry already bound.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            string id = section + "." + key;
            if (!_entries.TryGetValue(id, out object entry)) _entries[id] = entry = new ConfigEntry<T>(defaultValue);
            return (ConfigEntry<T>)entry;
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string _source;

        public ManualLogSource(string source) { _source = source; }

        public void LogInfo(object data) { Console.WriteLine("[Info   :" + _source + "] " + data); }
        public void LogWarning(object data) { Console.WriteLine("[Warning:" + _source + "] " + data); }
    }
}
