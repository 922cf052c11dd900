/*
 * Checks plugin start-up end to end. Loading sets the plugin's log and reports one runtime-init
 * method. Firing the bundle manager's finished-processing event and then the setup-complete
 * callback finds an in-memory replacer asset and swaps Assurance's scene.
 */
using Example;
using LethalLevelLoader;
using SceneReplacer;
using Xunit;

namespace Tests
{
    public class PluginTests : World
    {
        [Fact]
        public void LoadingThePluginSetsItsLogRunsTheRuntimeInitAndHooksBothEvents()
        {
            // Cleared first so the NotNull check proves that loading assigns the log, not an
            // earlier test.
            SysaVex.Plugin.Log = null;
            Moon.LoadPlugin();
            Assert.NotNull(SysaVex.Plugin.Log);
            Assert.Contains("initialized 1 runtime-init method(s)", Log.ToString());
            Assert.Contains("SysaVex 1.0.0 loaded.", Log.ToString());

            ExtendedLevel assurance = Moon.AddLevel("220 Assurance", "Level2Assurance");
            PatchedContent.AllLevelSceneNames.Add("QuameliaAssurance");
            Moon.ReplacerAsset("In memory", new SceneReplacement { originalSceneName = "Level2Assurance", replacementSceneName = "QuameliaAssurance" });
            LethalBundleManager.OnFinishedProcessing.Invoke();
            Assert.Contains("Found 1 Scene Replacer asset(s).", Log.ToString());
            LethalLevelLoader.Plugin.onSetupComplete();
            Assert.Equal("QuameliaAssurance", assurance.SelectableLevel.sceneName);
        }
    }
}
