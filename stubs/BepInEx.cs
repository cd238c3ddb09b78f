// Stand-in for the BepInEx mod loader: plug-in attributes, config binding, logging, paths and a
// chainloader that loads a plug-in type the way the loader does. HarmonyX's UnpatchSelf is
// handed on to Lib.Harmony.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = new Version(Version); }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        /// <summary>
        /// Both arguments are ignored in this stub. The BepInEx attribute keeps the dependency GUID
        /// and minimum version, and the chainloader checks them before it loads the plug-in.
        /// </summary>
        public BepInDependency(string guid, string minimumVersion) { }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; }
        public ManualLogSource Logger { get; }
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(metadata.Name);
            // The config is held in memory only. BepInEx instead opens it as a .cfg file named
            // after the plug-in's GUID in the config folder.
            Config = new ConfigFile();
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();

        // As the loader does: the plug-in is registered, then added to the manager object, which
        // runs its Awake.
        public static BaseUnityPlugin Load(Type type)
        {
            BepInPlugin metadata = type.GetCustomAttribute<BepInPlugin>();
            var info = new PluginInfo { Metadata = metadata };
            PluginInfos[metadata.GUID] = info;
            var manager = new GameObject("BepInEx_Manager_" + metadata.GUID);
            info.Instance = (BaseUnityPlugin)manager.AddComponent(type);
            return info.Instance;
        }

        public static void Unload(BaseUnityPlugin plugin)
        {
            PluginInfos.Remove(plugin.GetType().GetCustomAttribute<BepInPlugin>().GUID);
            UnityEngine.Object.Destroy(plugin.gameObject);
        }
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        /// <summary>
        /// This stub does not check the bounds. BepInEx throws an ArgumentException unless the
        /// minimum is below the maximum.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public override object Clamp(object value)
            => MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) { Description = description; AcceptableValues = acceptableValues; }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigDescription Description { get; protected set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;
        public event EventHandler SettingChanged;
        internal ConfigEntry(T defaultValue, ConfigDescription description) { Description = description; _value = Clamp(defaultValue); }
        private T Clamp(T value) => Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
        public T Value
        {
            get => _value;
            set
            {
                T clamped = Clamp(value);
                if (EqualityComparer<T>.Default.Equals(clamped, _value)) return;
                _value = clamped;
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    // Binding the same section and key again returns the entry that was bound first; nothing is
    // written to disk.
    public class ConfigFile
    {
        private readonly Dictionary<(string, string), ConfigEntryBase> _entries = new();
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) => Bind(section, key, defaultValue, new ConfigDescription(description));
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            if (_entries.TryGetValue((section, key), out ConfigEntryBase entry)) return (ConfigEntry<T>)entry;
            var created = new ConfigEntry<T>(defaultValue, description);
            _entries[(section, key)] = created;
            return created;
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
        /// <summary>
        /// Each message goes straight to standard output. BepInEx instead hands it to its
        /// registered log listeners.
        /// </summary>
        private void Log(string level, object data) => System.Console.Out.WriteLine($"[{level,-7}:{SourceName}] {data}");
    }
}

namespace HarmonyLib
{
    // HarmonyX, which the loader ships, has UnpatchSelf; Lib.Harmony does the same by id.
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
