/*
 * Exercises scene replacement. Each test registers moons, lists replacement scenes as loaded,
 * supplies replacer entries, runs Moon.FinishLoading and checks each level's scene name and the
 * log. Entries are expected to be trimmed, checked against moon scenes and loaded scene names, and
 * applied first-come per original scene. The last test covers editor validation of dragged-in
 * assets.
 */
using Example;
using LethalLevelLoader;
using SceneReplacer;
using UnityEditor;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class SceneReplacerTests : World
    {
        /// <summary>
        /// Runs after World's constructor has reset the host, so each test loads the plugin into a
        /// fresh world.
        /// </summary>
        public SceneReplacerTests()
        {
            Moon.LoadPlugin();
        }

        [Fact]
        public void SwapsEveryMoonsScenesFromAnAssetInABundle()
        {
            ExtendedLevel assurance = Moon.AddLevel("220 Assurance", "Level2Assurance", "Level2AssuranceAlt");
            ExtendedLevel vow = Moon.AddLevel("56 Vow", "Level3Vow");
            PatchedContent.AllLevelSceneNames.Add("QuameliaAssurance");
            // The asset lives only inside this bundle. The second bundle, built with the flag set,
            // must not make the search log a failure.
            new AssetBundle("quamelia", false, Moon.ReplacerAsset("Replacer",
                new SceneReplacement { originalSceneName = "Level2Assurance", replacementSceneName = "QuameliaAssurance" }));
            new AssetBundle("quamelia scenes", true);
            // The asset cannot be found through Resources, so the swap can only come from
            // searching the loaded bundles.
            Assert.Empty(Resources.FindObjectsOfTypeAll<SceneReplacerAsset>());

            Moon.FinishLoading();

            Assert.Equal("QuameliaAssurance", assurance.SelectableLevel.sceneName);
            // Only the first selection, the scene named in the entry, is renamed; the alternate
            // keeps its name and position.
            Assert.Equal(new[] { "QuameliaAssurance", "Level2AssuranceAlt" }, assurance.SceneSelections.ConvertAll(s => s.Name));
            Assert.Equal("Level3Vow", vow.SelectableLevel.sceneName);
            Assert.DoesNotContain("Could not search bundle", Log.ToString());
        }

        [Fact]
        public void SkipsAndLogsEntriesThatWouldNotWork()
        {
            ExtendedLevel experimentation = Moon.AddLevel("41 Experimentation", "Level1Experimentation");
            ExtendedLevel assurance = Moon.AddLevel("220 Assurance", "Level2Assurance");
            ExtendedLevel vow = Moon.AddLevel("56 Vow", "Level3Vow");
            PatchedContent.AllLevelSceneNames.AddRange(new[] { "NewExperimentation", "QuameliaAssurance", "OtherAssurance", "NewNowhere" });
            // One entry per rule: disabled, blank replacement, self-replacement, unloaded
            // replacement, a padded original that must be trimmed, a second entry for the same
            // original, and an original no moon uses.
            Moon.ReplacerAsset("Replacer",
                new SceneReplacement { originalSceneName = "Level1Experimentation", replacementSceneName = "NewExperimentation", enabled = false },
                new SceneReplacement { originalSceneName = "Level3Vow", replacementSceneName = " " },
                new SceneReplacement { originalSceneName = "Level3Vow", replacementSceneName = "Level3Vow" },
                new SceneReplacement { originalSceneName = "Level3Vow", replacementSceneName = "MissingVow" },
                new SceneReplacement { originalSceneName = " Level2Assurance ", replacementSceneName = "QuameliaAssurance" },
                new SceneReplacement { originalSceneName = "Level2Assurance", replacementSceneName = "OtherAssurance" },
                new SceneReplacement { originalSceneName = "Level9Nowhere", replacementSceneName = "NewNowhere" });

            Moon.FinishLoading();

            string log = Log.ToString();
            Assert.Equal("Level1Experimentation", experimentation.SelectableLevel.sceneName);
            Assert.Equal("Level3Vow", vow.SelectableLevel.sceneName);
            Assert.Equal("QuameliaAssurance", assurance.SelectableLevel.sceneName);
            // A replacement of a single space counts as empty, so names are trimmed before the
            // emptiness check.
            Assert.Contains("Skipping an entry with an empty scene name (in 'Replacer').", log);
            Assert.Contains("Not replacing 'Level3Vow': scene 'MissingVow' isn't in any loaded .lethalbundle", log);
            Assert.Contains("'Level2Assurance' is already being replaced with 'QuameliaAssurance'; ignoring 'OtherAssurance'", log);
            Assert.Contains("No moon uses the scene 'Level9Nowhere'", log);
            // A disabled entry is dropped without any log line naming its scene.
            Assert.DoesNotContain("Level1Experimentation", log);
        }

        [Fact]
        public void ADroppedSceneFillsItsNameAndAnythingElseIsCleared()
        {
            SceneReplacement entry = new SceneReplacement
            {
                dropOriginalSceneHere = new SceneAsset { name = "Level2Assurance" },
                dropReplacementSceneHere = new GameObject("Cube"),
                replacementSceneName = "MyAssurance",
            };
            // The typed replacement name must survive when the dropped object turns out not to be
            // a scene.
            Stubs.Host.Validate(Moon.ReplacerAsset("Replacer", entry));

            Assert.Equal("Level2Assurance", entry.originalSceneName);
            Assert.Equal("MyAssurance", entry.replacementSceneName);
            Assert.True(entry.dropOriginalSceneHere == null);
            Assert.True(entry.dropReplacementSceneHere == null);
            Assert.Contains("'Cube' is not a scene", Log.ToString());
        }
    }
}
