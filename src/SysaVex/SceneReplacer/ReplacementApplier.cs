using System.Collections.Generic;
using LethalLevelLoader;
using SysaVex;
using Plugin = SysaVex.Plugin;
using UnityEngine;

namespace SceneReplacer
{
    // Assets are found once and remembered. The scene names are then swapped in
    // LLL's level data, so every moon that used the old scene loads the new one.
    internal static class ReplacementApplier
    {
        /// <summary>
        /// Filled by FindAssets only. Apply reads it through BuildSwapTable and never changes it.
        /// </summary>
        static readonly List<SceneReplacerAsset> Assets = new List<SceneReplacerAsset>();
        static bool assetsFound;

        // Saves the replacement assets that are in memory at that moment, so the
        // later lookups do not need any bundle to be loaded. Can be called again:
        // it starts over from an empty list.
        internal static void FindAssets()
        {
            // Set before the search, so Apply searches only once even when nothing is found.
            assetsFound = true;
            Assets.Clear();

            foreach (var asset in Resources.FindObjectsOfTypeAll<SceneReplacerAsset>())
            {
                AddAsset(asset);
            }

            // FindObjectsOfTypeAll does not look inside loaded bundles, so search there too.
            // A scene bundle goes wrong if asked for all its assets on top of being
            // opened for scenes, so those are skipped.
            foreach (var bundle in AssetBundle.GetAllLoadedAssetBundles())
            {
                if (bundle == null || bundle.isStreamedSceneAssetBundle)
                {
                    continue;
                }
                try
                {
                    foreach (var asset in bundle.LoadAllAssets<SceneReplacerAsset>())
                    {
                        AddAsset(asset);
                    }
                }
                catch (System.Exception e)
                {
                    // A bundle that throws is logged and skipped, and the remaining bundles are
                    // still searched.
                    Plugin.Log.LogWarning($"Could not search bundle '{bundle.name}': {e.Message}");
                }
            }

            Plugin.Log.LogInfo($"Found {Assets.Count} Scene Replacer asset(s).");
        }

        static void AddAsset(SceneReplacerAsset asset)
        {
            // The same asset can be returned by both searches, so duplicates are dropped here.
            if (asset != null && !Assets.Contains(asset))
            {
                Assets.Add(asset);
            }
        }

        // Changes, for every moon, the scene names LLL gave it when the game started,
        // for the replaced names. After that the game loads the new scene and never
        // the old one. The game's own list of all level scenes is left alone.
        internal static void Apply()
        {
            if (!assetsFound)
            {
                FindAssets();
            }

            Dictionary<string, string> swaps = BuildSwapTable();
            if (swaps.Count == 0)
            {
                // With no usable swaps, no level data is touched.
                return;
            }

            // Original names that matched at least one moon. Any swap key not in here gets a
            // warning below.
            HashSet<string> replaced = new HashSet<string>();
            foreach (ExtendedLevel level in PatchedContent.ExtendedLevels)
            {
                if (level == null || level.SelectableLevel == null)
                {
                    continue;
                }

                foreach (StringWithRarity sceneChoice in level.SceneSelections)
                {
                    if (sceneChoice != null && swaps.TryGetValue(sceneChoice.Name, out string replacement))
                    {
                        Plugin.Log.LogInfo($"{level.SelectableLevel.PlanetName}: {sceneChoice.Name} -> {replacement}");
                        // Recorded before the overwrite, because after the next line the old name
                        // is gone.
                        replaced.Add(sceneChoice.Name);
                        // Only the name changes; the choice keeps its rarity.
                        sceneChoice.Name = replacement;
                    }
                }

                SelectableLevel vanilla = level.SelectableLevel;
                // Dictionary lookups throw on a null key, so a null sceneName is checked first.
                if (vanilla.sceneName != null && swaps.TryGetValue(vanilla.sceneName, out string replacementMain))
                {
                    replaced.Add(vanilla.sceneName);
                    vanilla.sceneName = replacementMain;
                }
            }

            foreach (string name in swaps.Keys)
            {
                if (!replaced.Contains(name))
                {
                    Plugin.Log.LogWarning($"No moon uses the scene '{name}', so nothing was replaced for it. " +
                        "Check the spelling (vanilla Assurance is 'Level2Assurance').");
                }
            }
        }

        // Builds the original scene name -> replacement scene name table, skipping and
        // logging every entry that would not work.
        static Dictionary<string, string> BuildSwapTable()
        {
            Dictionary<string, string> swaps = new Dictionary<string, string>();

            foreach (var asset in Assets)
            {
                if (asset.replacements == null)
                {
                    continue;
                }
                foreach (var replacement in asset.replacements)
                {
                    if (replacement == null || !replacement.enabled)
                    {
                        continue;
                    }

                    // Trimmed so that stray spaces typed into the inspector do not stop a name
                    // from matching. A null name stays null.
                    string original = replacement.originalSceneName?.Trim();
                    string replacementName = replacement.replacementSceneName?.Trim();
                    string where = $" (in '{asset.name}')";

                    if (string.IsNullOrEmpty(original) || string.IsNullOrEmpty(replacementName))
                    {
                        Plugin.Log.LogWarning($"Skipping an entry with an empty scene name{where}.");
                    }
                    else if (original == replacementName)
                    {
                        // Nothing to change.
                    }
                    else if (!PatchedContent.AllLevelSceneNames.Contains(replacementName))
                    {
                        // The original is left out of the table, so the moon keeps its old scene
                        // rather than one that cannot load.
                        Plugin.Log.LogError($"Not replacing '{original}': scene '{replacementName}' isn't in any loaded .lethalbundle{where}. The original scene will load instead.");
                    }
                    else if (swaps.TryGetValue(original, out string alreadyReplacedBy))
                    {
                        // The first enabled entry wins, in asset order and then in list order.
                        // With A->B and then A->C, A->B is kept.
                        Plugin.Log.LogWarning($"'{original}' is already being replaced with '{alreadyReplacedBy}'; ignoring '{replacementName}'{where}.");
                    }
                    else
                    {
                        // Swaps are not chained. With A->B and B->C, a moon on A gets B, because
                        // each name is looked up once.
                        swaps.Add(original, replacementName);
                    }
                }
            }

            return swaps;
        }
    }
}
