// Stand-in of the mod loader (BepInEx): plug-in attribute and base class, settings, log, and
// the loading of a plug-in assembly's [BepInPlugin] classes onto game objects.
using System;
using System.Collections.Generic;
using System.Linq;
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
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = new Version(version); }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public BepInPlugin Info { get; }
        public ConfigFile Config { get; } = new ConfigFile();
        protected ManualLogSource Logger { get; }

        /// <summary>
        /// Info stays null and the log takes the type's name when the class has no BepInPlugin
        /// attribute; BepInEx itself throws in that case.
        /// </summary>
        protected BaseUnityPlugin()
        {
            Info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(Info?.Name ?? GetType().Name);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static readonly Dictionary<string, BaseUnityPlugin> Plugins = new Dictionary<string, BaseUnityPlugin>();

        // Each [BepInPlugin] class of the assembly goes on a game object of its own; Awake runs there.
        public static List<BaseUnityPlugin> Load(Assembly asm)
        {
            var loaded = new List<BaseUnityPlugin>();
            foreach (var t in asm.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null))
            {
                var p = (BaseUnityPlugin)new GameObject(t.FullName).AddComponent(t);
                // A second plug-in with the same GUID replaces the first in Plugins here, while
                // BepInEx skips the duplicate.
                Plugins[p.Info.GUID] = p;
                loaded.Add(p);
            }
            return loaded;
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly Dictionary<(string, string), ConfigEntryBase> _entries = new Dictionary<(string, string), ConfigEntryBase>();

        /// <summary>
        /// Binding the same section and key again makes a fresh entry at the default value, while
        /// BepInEx returns the entry already bound; nothing is read from or saved to a file here.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var e = new ConfigEntry<T>(defaultValue, description);
            _entries[(section, key)] = e;
            return e;
        }

        public ConfigEntryBase this[string section, string key] => _entries[(section, key)];
    }

    public abstract class ConfigEntryBase
    {
        public string Description { get; protected set; }
        public abstract object BoxedValue { get; set; }
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        public T Value { get; set; }
        public ConfigEntry(T value, string description) { Value = value; Description = description; }
        public override object BoxedValue { get => Value; set => Value = (T)Convert.ChangeType(value, typeof(T)); }
    }

    public struct KeyboardShortcut
    {
        public KeyCode MainKey { get; }
        public KeyCode[] Modifiers { get; }
        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers) { MainKey = mainKey; Modifiers = modifiers; }
        public bool IsDown() => Input.GetKeyDown(MainKey) && (Modifiers ?? new KeyCode[0]).All(Input.GetKey);
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        // Every line logged by every source, in order.
        public static readonly List<string> Lines = new List<string>();
        public string SourceName { get; }
        public ManualLogSource(string name) { SourceName = name; }

        private void Log(string level, object data)
        {
            string line = $"[{level,-7}:{SourceName,10}] {data}";
            lock (Lines) Lines.Add(line);
            Console.WriteLine(line);
        }
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
    }
}
