/*
 * Entry point for the BepInEx plugin, with LethalLevelLoader as a hard dependency. On load it
 * stores the logger for the other classes, runs every runtime-initialize method in this assembly,
 * and hooks ReplacementApplier's asset lookup and apply steps to LethalLevelLoader's
 * bundle-processing and setup-complete events.
 */
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using LethalLevelLoader;
using SceneReplacer;
using UnityEngine;

namespace SysaVex;

[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
[BepInDependency("imabatby.lethallevelloader", BepInDependency.DependencyFlags.HardDependency)]
public class Plugin : BaseUnityPlugin
{
    public const string PluginGuid = "com.rensafen.sysavex";
    public const string PluginName = "SysaVex";
    public const string PluginVersion = "1.0.0";

    internal static ManualLogSource Log;

    private void Awake()
    {
        Log = Logger;
        
        this.InitializeNetcodeRpcs(); // necessary even if this is empty or netcode rpcs break
        
        LethalBundleManager.OnFinishedProcessing.AddListener(ReplacementApplier.FindAssets);
        LethalLevelLoader.Plugin.onSetupComplete += ReplacementApplier.Apply;

        Log.LogInfo($"{PluginName} {PluginVersion} loaded.");
    }
    
    private void InitializeNetcodeRpcs()
    {
        Assembly assembly = Assembly.GetExecutingAssembly();
        var types = assembly.GetTypes();
        var count = 0;
        foreach (var type in types)
        {
            // Scans static methods declared directly on each type, public or not, and invokes each
            // one carrying RuntimeInitializeOnLoadMethod with no target or arguments.
            var methods = type.GetMethods(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static | BindingFlags.DeclaredOnly);
            foreach (var method in methods)
            {
                var attributes = method.GetCustomAttributes(typeof(RuntimeInitializeOnLoadMethodAttribute), false);
                if (attributes.Length > 0)
                {
                    method.Invoke(null, null);
                    count++;
                }
            }
        }
        Log.LogInfo($"Netcode patched: initialized {count} runtime-init method(s).");
    }
}
