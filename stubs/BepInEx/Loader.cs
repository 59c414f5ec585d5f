/*
 * Stand-in for the BepInEx mod loader: the plugin attribute, BaseUnityPlugin with its Config,
 * Logger and Info, Paths and ManualLogSource, with only the members that the plugin calls, plus
 * the one Harmony method that the loader's Harmony has and Lib.Harmony lacks.
 */
using System;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = new Version(Version); }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
    }

    /// <summary>
    /// The folder of config files. Host side: set it before a plugin is created. Example: with
    /// "cfg", the plugin "ixtavo.mods.axeclues" keeps its settings in "cfg/ixtavo.mods.axeclues.cfg".
    /// </summary>
    public static class Paths
    {
        public static string ConfigPath { get; set; }
    }

    /// <summary>
    /// A plugin's base: the loader gives it its metadata, a logger named after it and its main
    /// config file when it is created, before Awake.
    /// </summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Info = new PluginInfo { Metadata = metadata };
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false);
        }

        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    /// <summary>
    /// Writes each line to the console with its level and source. Example: "[Info:MelveDex] ready".
    /// </summary>
    public sealed class ManualLogSource
    {
        readonly string source;

        public ManualLogSource(string source) { this.source = source; }

        public void LogInfo(object data) { Write("Info", data); }
        public void LogWarning(object data) { Write("Warning", data); }
        public void LogError(object data) { Write("Error", data); }

        void Write(string level, object data) { Console.WriteLine("[" + level + ":" + source + "] " + data); }
    }
}

namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        /// <summary>
        /// Removes every patch made under this instance's id. Example: after "ixtavo.mods.axeclues"
        /// unpatches itself, the game's methods run as they were.
        /// </summary>
        public static void UnpatchSelf(this Harmony harmony) { harmony.UnpatchAll(harmony.Id); }
    }
}
