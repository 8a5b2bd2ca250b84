// Stand-in for the BepInEx mod loader's plugin side (BaseUnityPlugin, plugin attributes, Paths, Chainloader, logging):
// plugins are loaded as BepInEx does, each with its own config file and log source.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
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
        public string Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInIncompatibility : Attribute
    {
        public string IncompatibilityGUID { get; }
        public BepInIncompatibility(string IncompatibilityGUID) => this.IncompatibilityGUID = IncompatibilityGUID;
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        /// <summary>
        /// Both arguments are dropped, so Load neither orders plugins by their dependencies nor
        /// skips one whose hard dependency is missing, which BepInEx's chainloader does.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public override string ToString() => $"{Metadata.Name} {Metadata.Version}";
    }

    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine("BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var metadata = (BepInPlugin)GetType().GetCustomAttributes(typeof(BepInPlugin), false).Single();
            Info = Bootstrap.Chainloader.PluginInfos.TryGetValue(metadata.GUID, out var info) ? info : new PluginInfo { Metadata = metadata };
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        static GameObject manager;

        /// <summary>Loads each [BepInPlugin] type in the given order onto the manager object, which runs its Awake.</summary>
        public static void Load(IEnumerable<Type> pluginTypes)
        {
            if (manager == null) manager = new GameObject("BepInEx_Manager");
            foreach (var type in pluginTypes)
            {
                var metadata = (BepInPlugin)type.GetCustomAttributes(typeof(BepInPlugin), false).FirstOrDefault();
                if (metadata == null) continue;
                var info = new PluginInfo { Metadata = metadata };
                var incompatible = type.GetCustomAttributes(typeof(BepInIncompatibility), false).Cast<BepInIncompatibility>()
                    .Select(i => i.IncompatibilityGUID).Where(PluginInfos.ContainsKey).ToArray();
                if (incompatible.Length > 0) { Logger.Source.LogError($"Could not load [{info}] because it is incompatible with: {string.Join(", ", incompatible)}"); continue; }
                Logger.Source.LogInfo($"Loading [{info}]");
                PluginInfos[metadata.GUID] = info;
                try { info.Instance = (BaseUnityPlugin)manager.AddComponent(type); }
                catch (Exception e)
                {
                    // Unity logs an exception thrown by Awake and keeps the component.
                    Logger.Source.LogError(e.InnerException ?? e);
                    info.Instance = manager.GetComponents<BaseUnityPlugin>().LastOrDefault(p => p.GetType() == type);
                }
            }
        }
    }
}

namespace BepInEx.Logging
{
    /// <summary>
    /// BepInEx's LogLevel is a flags enum that also has Fatal, Message and Debug, with matching
    /// LogFatal, LogMessage and LogDebug methods; this stub has only these three levels.
    /// </summary>
    public enum LogLevel { Error, Warning, Info }

    public static class Logger
    {
        /// <summary>Receives every log line; the start may replace it.</summary>
        public static Action<string> Output = System.Console.WriteLine;
        internal static readonly ManualLogSource Source = new ManualLogSource("BepInEx");
    }

    public class ManualLogSource
    {
        readonly string source;
        public ManualLogSource(string sourceName) => source = sourceName;
        public void Log(LogLevel level, object data) => Logger.Output($"[{level,-7}:{source,10}] {data}");
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }
}
