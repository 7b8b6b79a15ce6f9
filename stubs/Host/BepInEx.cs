// Stand-in for BepInEx, the plugin loader: the plugin attributes, BaseUnityPlugin with a Logger that
// prints, and a Chainloader that starts the plugins it finds in dependency order.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = new Version(Version); }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public string DependencyGUID { get; }
        public Version MinimumVersion { get; }
        public BepInDependency(string DependencyGUID, string MinimumDependencyVersion = "0.0.0") { this.DependencyGUID = DependencyGUID; MinimumVersion = new Version(MinimumDependencyVersion); }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        protected BaseUnityPlugin() { Logger = new ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>().Name); }
    }

    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        /// <summary>
        /// Each message is printed straight away, unlike BepInEx, which hands log events to its
        /// registered log listeners.
        /// </summary>
        void Log(string level, object data) => EngineLoop.Print($"[{level,-7}:{SourceName}] {data}");
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        static GameObject manager;
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>
        /// Starts the plugin classes of the given assemblies on one manager object, each after the plugins it
        /// depends on. A plugin whose dependency is missing or too old is skipped, and one already loaded is
        /// not loaded again.
        /// </summary>
        public static void Start(params Assembly[] assemblies)
        {
            if (!manager) { manager = new GameObject("BepInEx_Manager"); UnityEngine.Object.DontDestroyOnLoad(manager); }
            // Plugins are found only in the assemblies passed in, unlike BepInEx, which finds them
            // by scanning the DLLs in its plugins folder.
            var waiting = assemblies.SelectMany(a => a.GetTypes())
                .Where(t => t.IsSubclassOf(typeof(BaseUnityPlugin)) && !t.IsAbstract && t.GetCustomAttribute<BepInPlugin>() != null)
                .Where(t => !PluginInfos.ContainsKey(t.GetCustomAttribute<BepInPlugin>().GUID)).ToList();
            bool Ready(Type t) => t.GetCustomAttributes<BepInDependency>().All(d => PluginInfos.TryGetValue(d.DependencyGUID, out var info) && info.Metadata.Version >= d.MinimumVersion);
            for (Type next; (next = waiting.FirstOrDefault(Ready)) != null; waiting.Remove(next))
            {
                var metadata = next.GetCustomAttribute<BepInPlugin>();
                var info = PluginInfos[metadata.GUID] = new PluginInfo { Metadata = metadata };
                info.Instance = (BaseUnityPlugin)manager.AddComponent(next);
            }
            foreach (Type t in waiting) EngineLoop.Print($"[Error  :BepInEx] Could not load {t.GetCustomAttribute<BepInPlugin>().Name}: a dependency is missing or too old.");
        }
    }
}
