// Stand-in for the BepInEx plug-in loader: plug-in attributes, BaseUnityPlugin, the Chainloader that
// loads the plug-ins of a folder in dependency order, config files and log sources.
using System;
using System.Collections.Generic;
using System.IO;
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
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new Version(Version);
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2
        }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
        public static string PluginPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "plugins");
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public string Location { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin meta = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"));
        }

        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        public static GameObject ManagerObject { get; private set; }

        /// <summary>Loads every plug-in class found in the DLLs of the folder, each after its dependencies.</summary>
        public static void Start(string pluginFolder)
        {
            PluginInfos.Clear();
            var found = new Dictionary<string, (Type type, BepInPlugin meta, string path)>();
            foreach (string path in Directory.GetFiles(pluginFolder, "*.dll", SearchOption.AllDirectories).OrderBy(p => p))
            {
                foreach (Type t in LoadAssembly(path).GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract))
                {
                    BepInPlugin meta = t.GetCustomAttribute<BepInPlugin>();
                    if (meta != null) found[meta.GUID] = (t, meta, path);
                }
            }
            Log.LogInfo(found.Count + " plugins to load");
            ManagerObject = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            var visiting = new HashSet<string>();
            foreach (string guid in found.Keys.OrderBy(g => g)) Load(guid, found, visiting);
        }

        private static bool Load(string guid, Dictionary<string, (Type type, BepInPlugin meta, string path)> found, HashSet<string> visiting)
        {
            if (PluginInfos.ContainsKey(guid)) return true;
            if (!found.TryGetValue(guid, out var entry) || !visiting.Add(guid)) return false;
            List<string> missing = new List<string>();
            foreach (BepInDependency dep in entry.type.GetCustomAttributes<BepInDependency>())
            {
                bool loaded = Load(dep.DependencyGUID, found, visiting);
                if (!loaded && (dep.Flags & BepInDependency.DependencyFlags.HardDependency) != 0) missing.Add(dep.DependencyGUID);
            }
            if (missing.Count > 0)
            {
                Log.LogError($"Could not load [{entry.meta.Name} {entry.meta.Version}] because it has missing dependencies: {string.Join(", ", missing)}");
                return false;
            }
            Log.LogInfo($"Loading [{entry.meta.Name} {entry.meta.Version}]");
            var info = new PluginInfo { Metadata = entry.meta, Location = entry.path };
            PluginInfos[guid] = info;
            info.Instance = (BaseUnityPlugin)ManagerObject.AddComponent(entry.type);
            return true;
        }

        private static Assembly LoadAssembly(string path)
        {
            string name = AssemblyName.GetAssemblyName(path).Name;
            return AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name) ?? Assembly.LoadFrom(path);
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        /// <summary>
        /// Writes straight to the console with a level and source prefix; in BepInEx a log source
        /// instead raises its LogEvent for the registered listeners, such as the console and the
        /// LogOutput.log file.
        /// </summary>
        private void Write(string level, object data) => Console.WriteLine($"[{level}:{SourceName}] {data}");
    }
}
