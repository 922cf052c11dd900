// Stand-in for BepInEx: the plug-in base class, its attributes and a log source that writes to
// the console. BepInEx itself loads a plug-in by adding it to a GameObject (see the example).
using System;
using System.Reflection;
using UnityEngine;

namespace BepInEx
{
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.Name = Name;
        }

        internal string Name { get; }
    }

    public class BepInDependency : Attribute
    {
        public enum DependencyFlags
        {
            HardDependency = 1,
        }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags) { }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            Logger = new Logging.ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>().Name);
        }

        protected Logging.ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string sourceName;

        public ManualLogSource(string sourceName)
        {
            this.sourceName = sourceName;
        }

        public void LogInfo(object data) => Write("Info   ", data);

        public void LogWarning(object data) => Write("Warning", data);

        public void LogError(object data) => Write("Error  ", data);

        private void Write(string level, object data) => Console.WriteLine($"[{level}: {sourceName,10}] {data}");
    }
}
