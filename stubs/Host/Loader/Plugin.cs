// Stand-in for the mod loader's plug-in base, attribute and folders: plain, written from what the plug-in calls.
using System;
using System.IO;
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

        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
            Version = version;
        }
    }

    public class BaseUnityPlugin : MonoBehaviour
    {
        ManualLogSource logger;

        public ManualLogSource Logger => logger ??= new ManualLogSource(
            (Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin)) as BepInPlugin)?.Name ?? GetType().Name);
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public BaseUnityPlugin Instance { get; set; }
    }

    public static class Paths
    {
        /// <summary>
        /// Rooted under the test run's own folder, where the loader roots it at the game's folder.
        /// </summary>
        public static string BepInExRootPath => Path.Combine(AppContext.BaseDirectory, "run", "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        public static string CachePath => Path.Combine(BepInExRootPath, "cache");
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static System.Collections.Generic.Dictionary<string, PluginInfo> PluginInfos { get; } = new();

        /// <summary>Records a loaded plug-in under its attribute's GUID.</summary>
        public static PluginInfo Add(BaseUnityPlugin plugin)
        {
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(plugin.GetType(), typeof(BepInPlugin));
            var info = new PluginInfo { Metadata = meta, Instance = plugin };
            PluginInfos[meta.GUID] = info;
            return info;
        }
    }
}
