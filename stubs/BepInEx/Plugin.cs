// Stand-in for BepInEx's plug-in base (BaseUnityPlugin, BepInPlugin) and its folders (Paths):
// a plug-in is a MonoBehaviour with its own log source and its own .cfg file.
using System;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID; this.Name = Name; this.Version = new Version(Version);
        }
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        // Made by the chainloader's AddComponent, before Awake: Logger and Config are ready there.
        protected BaseUnityPlugin()
        {
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), meta);
        }
    }

    public static class Paths
    {
        // The game's folder is the one holding DIDIBoats.exe, the entry program.
        internal static string GameRootPath => AppDomain.CurrentDomain.BaseDirectory;
        internal static string BepInExRootPath => Path.Combine(GameRootPath, "BepInEx");
        internal static string PluginPath => Path.Combine(BepInExRootPath, "plugins");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        public static string CachePath => Path.Combine(BepInExRootPath, "cache");
    }
}
