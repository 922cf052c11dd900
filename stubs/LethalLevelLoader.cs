// Stand-in for the mod LethalLevelLoader: its level content and the two events SysaVex listens
// to. The host (the example, the tests) fills the content and raises the events, as LLL would.
using System;
using System.Collections.Generic;

namespace LethalLevelLoader
{
    public class ExtendedEvent
    {
        private event Action listeners;

        public void AddListener(Action listener) => listeners += listener;

        public void Invoke() => listeners?.Invoke();
    }

    public static class LethalBundleManager
    {
        // raised when LLL has processed every .lethalbundle
        public static ExtendedEvent OnFinishedProcessing = new ExtendedEvent();
    }

    public static class Plugin
    {
        // raised when LLL has finished its setup
        public static Action onSetupComplete;
    }

    public static class PatchedContent
    {
        public static readonly List<ExtendedLevel> ExtendedLevels = new List<ExtendedLevel>();

        // every scene the loaded bundles bring
        public static readonly List<string> AllLevelSceneNames = new List<string>();
    }

    public class ExtendedLevel
    {
        public SelectableLevel SelectableLevel;
        public List<StringWithRarity> SceneSelections = new List<StringWithRarity>();
    }

    public class StringWithRarity
    {
        public string Name;
    }
}
