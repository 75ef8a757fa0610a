// Stand-in for the mod loader: plug-in attribute and base class, folders, and the chainloader that starts plug-ins.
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
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; protected set; }
        public string Name { get; protected set; }
        public Version Version { get; protected set; }
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID; this.Name = Name;
            this.Version = System.Version.TryParse(Version, out Version v) ? v : null;
        }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public BaseUnityPlugin Instance { get; set; }
        public string Location { get; set; }
        public Type Type { get; set; }
        public override string ToString() => Metadata.Name + " " + Metadata.Version;
    }

    public static class Paths
    {
        public static string GameRootPath { get; set; }
        public static string BepInExRootPath { get; set; }
        public static string ConfigPath { get; set; }
        public static string PluginPath { get; set; }
        public static string BepInExConfigPath { get; set; }

        public static void SetRoot(string gameRoot)
        {
            GameRootPath = Path.GetFullPath(gameRoot);
            BepInExRootPath = Path.Combine(GameRootPath, "BepInEx");
            ConfigPath = Path.Combine(BepInExRootPath, "config");
            PluginPath = Path.Combine(BepInExRootPath, "plugins");
            BepInExConfigPath = Path.Combine(ConfigPath, "BepInEx.cfg");
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        private PluginInfo _info;
        private ConfigFile _config;
        private ManualLogSource _logger;

        public PluginInfo Info
        {
            get
            {
                if (_info != null) return _info;
                // BepInEx builds the info, config and logger in the plug-in's constructor and
                // throws there when the class has no BepInPlugin attribute, but this stub builds
                // them on first use and falls back to the type's name.
                BepInPlugin meta = Bootstrap.Chainloader.MetadataOf(GetType());
                if (meta != null && Bootstrap.Chainloader.PluginInfos.TryGetValue(meta.GUID, out PluginInfo known)) _info = known;
                else _info = new PluginInfo { Metadata = meta, Type = GetType(), Location = GetType().Assembly.Location };
                if (_info.Instance == null) _info.Instance = this;
                return _info;
            }
        }

        public ConfigFile Config => _config ??= new ConfigFile(
            Path.Combine(Paths.ConfigPath ?? "BepInEx/config", (Info.Metadata?.GUID ?? GetType().Name) + ".cfg"), false, Info.Metadata);

        public ManualLogSource Logger => _logger ??= new ManualLogSource(Info.Metadata?.Name ?? GetType().Name);
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        public static List<BaseUnityPlugin> Plugins { get; } = new List<BaseUnityPlugin>();
        public static bool Started { get; private set; }
        private static ManualLogSource _log;

        public static BepInPlugin MetadataOf(Type type) => type?.GetCustomAttribute<BepInPlugin>(false);

        // Sets the folders, starts the log and starts every plug-in class found in the assemblies.
        public static void Load(string gameRoot, params Assembly[] plugins)
        {
            Paths.SetRoot(gameRoot);
            Directory.CreateDirectory(Paths.ConfigPath);
            Directory.CreateDirectory(Paths.PluginPath);
            if (!Started)
            {
                ManualLogSource.OutputPath = Path.Combine(Paths.BepInExRootPath, "LogOutput.log");
                File.WriteAllText(ManualLogSource.OutputPath, "");
                UnityLogSource.Start();
                _log = new ManualLogSource("BepInEx");
                _log.LogMessage("Chainloader ready");
                Started = true;
            }
            var found = new List<(Type Type, BepInPlugin Meta, Assembly From)>();
            foreach (Assembly assembly in plugins ?? new Assembly[0])
            {
                Type[] types;
                try { types = assembly.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                foreach (Type t in types)
                {
                    BepInPlugin meta = MetadataOf(t);
                    if (meta == null || t.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(t)) continue;
                    if (string.IsNullOrEmpty(meta.GUID) || meta.Version == null) { _log.LogWarning("Skipping " + t.FullName + ": its plug-in attribute has no GUID or version"); continue; }
                    found.Add((t, meta, assembly));
                }
            }
            _log.LogInfo(found.Count + " plugin" + (found.Count == 1 ? "" : "s") + " to load");
            // Unlike BepInEx's chainloader, this stub does no dependency, incompatibility or
            // process checks and no ordering by dependencies, so plug-ins start in the order their
            // types were found.
            foreach (var (type, meta, from) in found)
            {
                if (PluginInfos.ContainsKey(meta.GUID)) { _log.LogWarning("Skipping " + meta.Name + ": a plug-in with GUID " + meta.GUID + " is already loaded"); continue; }
                var info = new PluginInfo { Metadata = meta, Type = type, Location = from.Location };
                // Recorded before the component is added: its Awake may read it.
                PluginInfos[meta.GUID] = info;
                _log.LogInfo("Loading [" + meta.Name + " " + meta.Version + "]");
                try
                {
                    // BepInEx adds every plug-in to one shared manager GameObject, but this stub
                    // gives each plug-in its own object, named after it.
                    var holder = new GameObject(meta.Name);
                    UnityEngine.Object.DontDestroyOnLoad(holder);
                    var plugin = (BaseUnityPlugin)holder.AddComponent(type);
                    info.Instance = plugin;
                    Plugins.Add(plugin);
                }
                catch (Exception e)
                {
                    PluginInfos.Remove(meta.GUID);
                    _log.LogError("Error loading [" + meta.Name + "]: " + (e is TargetInvocationException && e.InnerException != null ? e.InnerException : e));
                }
            }
            _log.LogMessage("Chainloader startup complete");
        }
    }
}
