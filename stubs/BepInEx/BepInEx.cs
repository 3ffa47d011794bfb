// Stand-in for BepInEx 5's plug-in API (plain, in-memory, logs to Console.Out): plug-in attributes,
// BaseUnityPlugin, Paths, PluginInfo, Chainloader, ManualLogSource, ConfigFile and ConfigEntry.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx {
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute {
        /// <summary>
        /// Only Name is kept. The real BepInPlugin also exposes the GUID and Version it is given.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version) { this.Name = Name; }
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInProcess : Attribute {
        public BepInProcess(string ProcessName) { }
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour {
        protected BaseUnityPlugin() {
            Logger = new ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>()?.Name ?? GetType().Name);
            // This ConfigFile is in memory only. In BepInEx, each plug-in's config is a file on
            // disk named after its GUID.
            Config = new ConfigFile();
        }
        protected ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }

    public static class Paths {
        /// <summary>
        /// The folder of this assembly. In BepInEx, it is the game's Managed folder.
        /// </summary>
        public static string ManagedPath = Path.GetDirectoryName(typeof(Paths).Assembly.Location);
    }

    public class PluginInfo {
        public BaseUnityPlugin Instance { get; set; }
    }
}

namespace BepInEx.Bootstrap {
    public static class Chainloader {
        public static Dictionary<string, PluginInfo> PluginInfos = new Dictionary<string, PluginInfo>();
    }
}

namespace BepInEx.Logging {
    public class ManualLogSource {
        readonly string source;
        public ManualLogSource(string sourceName) { source = sourceName; }
        public void LogInfo(object data) => Write("Info   ", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error  ", data);
        void Write(string level, object data) => Console.Out.WriteLine("[" + level + ": " + source + "] " + data);
    }
}

namespace BepInEx.Configuration {
    public class ConfigFile {
        readonly Dictionary<(string, string), object> entries = new Dictionary<(string, string), object>();
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) {
            if (entries.TryGetValue((section, key), out var found))
                return found as ConfigEntry<T> ?? throw new ArgumentException("[" + section + "] " + key + " is already bound with another type.");
            var entry = new ConfigEntry<T>(defaultValue);
            entries.Add((section, key), entry);
            return entry;
        }
    }

    public class ConfigEntry<T> {
        T value;
        internal ConfigEntry(T defaultValue) { value = defaultValue; }
        public event EventHandler SettingChanged;
        public T Value {
            get => value;
            set {
                if (EqualityComparer<T>.Default.Equals(this.value, value)) return;
                this.value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }
}
