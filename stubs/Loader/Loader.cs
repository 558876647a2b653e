// Stand-in for the plug-in loader (BepInEx): the [BepInPlugin] attribute, BaseUnityPlugin with its
// Logger and Info.Location, ManualLogSource writing each line to standard output, Paths, and the
// Chainloader that loads a plug-in DLL and puts each plug-in class on a GameObject.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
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

    public class PluginInfo
    {
        public string Location { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin meta = GetType().GetCustomAttribute<BepInPlugin>();
            if (meta == null || !Bootstrap.Chainloader.PluginInfos.TryGetValue(meta.GUID, out PluginInfo info))
                throw new InvalidOperationException("Plugin " + GetType() + " was not loaded by the chainloader");
            Info = info;
            Logger = Logging.Logger.CreateLogSource(meta.Name);
        }
        public PluginInfo Info { get; }
        protected Logging.ManualLogSource Logger { get; }
    }

    public static class Paths
    {
        public static string GameRootPath { get; internal set; }
        public static string PluginPath { get; internal set; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        public static GameObject ManagerObject { get; private set; }

        /// <summary>The loader's part: loads the plug-in DLL and creates each plug-in on the manager object.</summary>
        public static List<BaseUnityPlugin> Start(string gameRoot, string pluginsPath, string dllPath)
        {
            Paths.GameRootPath = gameRoot;
            Paths.PluginPath = pluginsPath;
            if (ManagerObject == null)
            {
                ManagerObject = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            }
            var made = new List<BaseUnityPlugin>();
            Assembly asm = Assembly.LoadFrom(dllPath);
            foreach (Type t in asm.GetTypes())
            {
                BepInPlugin meta = t.GetCustomAttribute<BepInPlugin>();
                if (meta == null || t.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(t)) continue;
                var info = new PluginInfo { Location = Path.GetFullPath(dllPath) };
                PluginInfos[meta.GUID] = info;
                Logging.Logger.CreateLogSource("BepInEx").LogInfo("Loading [" + meta.Name + " " + meta.Version + "]");
                made.Add((BaseUnityPlugin)ManagerObject.AddComponent(t));
            }
            return made;
        }
    }
}

namespace BepInEx.Logging
{
    /// <summary>
    /// BepInEx's LogLevel also has Fatal, Message, Debug and All. This stub keeps only these four.
    /// </summary>
    public enum LogLevel { None = 0, Error = 2, Warning = 4, Info = 16 }

    public static class Logger
    {
        /// <summary>
        /// In BepInEx the new source is also added to Logger.Sources. This stub only constructs it.
        /// </summary>
        public static ManualLogSource CreateLogSource(string name) => new ManualLogSource(name);
    }

    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        /// <summary>
        /// This stub writes each line straight to standard output. In BepInEx, a log source raises
        /// an event, and the registered listeners write the line out.
        /// </summary>
        public void Log(LogLevel level, object data) => Console.WriteLine("[" + level.ToString().PadRight(7) + ":" + SourceName + "] " + data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }
}
