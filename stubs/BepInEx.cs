// Stand-in for the BepInEx plug-in loader, which no registry serves: only the members that the
// plug-in, the example and the tests call. Settings live in memory, with no file behind them.
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version)
        {
            Name = name;
        }

        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public BepInDependency(string dependencyGuid)
        {
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            Logger = new ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>().Name);
        }

        public ConfigFile Config { get; } = new ConfigFile();

        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string _sourceName;

        public ManualLogSource(string sourceName)
        {
            _sourceName = sourceName;
        }

        public void LogInfo(string data) => Console.WriteLine($"[Info   :{_sourceName}] {data}");

        public void LogError(string data) => Console.WriteLine($"[Error  :{_sourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly Dictionary<(string, string), object> _entries = new Dictionary<(string, string), object>();

        public event EventHandler SettingChanged;

        // Binding a section and key again hands back the entry bound first, with its current value.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            if (!_entries.TryGetValue((section, key), out object entry))
            {
                entry = new ConfigEntry<T>(this, defaultValue);
                _entries[(section, key)] = entry;
            }
            return (ConfigEntry<T>)entry;
        }

        internal void OnSettingChanged(object entry) => SettingChanged?.Invoke(entry, EventArgs.Empty);
    }

    public class ConfigEntry<T>
    {
        private readonly ConfigFile _file;
        private T _value;

        internal ConfigEntry(ConfigFile file, T value)
        {
            _file = file;
            _value = value;
        }

        public T Value
        {
            get { return _value; }
            set
            {
                _value = value;
                _file.OnSettingChanged(this);
            }
        }
    }

    public class ConfigDescription
    {
        // Descriptions and tags serve the loader's settings screen, which is not here.
        public ConfigDescription(string description, object acceptableValues, params object[] tags)
        {
        }
    }
}
