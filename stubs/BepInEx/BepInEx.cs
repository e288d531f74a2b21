// Stand-in for BepInEx (the plug-in loader): BepInEx cannot be had here. The loader creates each
// plug-in as BepInEx does, on a GameObject of its own, and the log prints to the console.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin() => Logger = new Logging.ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>()?.Name ?? GetType().Name);
        public Logging.ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string name) => SourceName = name;
        void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
        public void LogDebug(object data) => Log("Debug", data);
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>Loads every plug-in class of the assemblies in a folder, each on its own
        /// GameObject, as BepInEx loads its plugins folder.</summary>
        public static BaseUnityPlugin[] LoadFolder(string folder)
        {
            var plugins = Directory.GetFiles(folder, "*.dll")
                .Select(path => { try { return Assembly.LoadFrom(path); } catch (BadImageFormatException) { return null; } })
                .Where(assembly => assembly != null && assembly.GetReferencedAssemblies().Any(name => name.Name == typeof(BaseUnityPlugin).Assembly.GetName().Name))
                .SelectMany(assembly => assembly.GetTypes())
                .Where(type => typeof(BaseUnityPlugin).IsAssignableFrom(type) && !type.IsAbstract && type.GetCustomAttribute<BepInPlugin>() != null);
            return plugins.Select(type =>
            {
                var host = new GameObject(type.GetCustomAttribute<BepInPlugin>().GUID);
                UnityEngine.Object.DontDestroyOnLoad(host);
                return (BaseUnityPlugin)host.AddComponent(type);
            }).ToArray();
        }
    }
}
