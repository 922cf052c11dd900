using System.Collections.Generic;
using UnityEngine;

namespace SceneReplacer
{
    // One moon's scene becomes another one.
    //
    // In Unity:
    //   right click in the Project window > Create > Quamelia Moons > Scene Replacer
    //
    // Then, for each replacement you want:
    //   1. drag the scene you want to replace onto "Scene to replace"
    //      (e.g. Level2Assurance, which is under
    //      Assets/LethalCompany/Game/Scenes/Level2Assurance) - its name is filled in for you.
    //   2. drag your own version of the scene onto "Your scene" - its name is filled in too.
    [CreateAssetMenu(fileName = "New Scene Replacer", menuName = "Quamelia Moons/Scene Replacer")]
    public class SceneReplacerAsset : ScriptableObject
    {
        public List<SceneReplacement> replacements = new List<SceneReplacement>();

        /// <summary>
        /// Unity calls this in the editor when the asset is loaded or changed in the inspector.
        /// Each call turns dropped scenes into names.
        /// </summary>
        void OnValidate()
        {
            if (replacements == null)
            {
                return;
            }
            foreach (SceneReplacement replacement in replacements)
            {
                replacement?.TakeDroppedScenes(this);
            }
        }
    }

    [System.Serializable]
    public class SceneReplacement
    {
        [Header("Scene to replace")]
        [Tooltip("Drag the scene you want to get rid of here, e.g. Level2Assurance from Assets/LethalCompany/Game/Scenes. Its name is copied into the field below.")]
        public Object dropOriginalSceneHere;

        // The name that is actually used. It is filled in from the drop box above, or
        // can be typed in directly, e.g. "Level4AssuranceDrone".
        [Tooltip("The scene that gets replaced. Filled in when you drop a scene above, or type it by hand.")]
        public string originalSceneName;

        [Header("Your scene")]
        [Tooltip("Drag your own scene here. It must be inside one of your scene .lethalbundles.")]
        public Object dropReplacementSceneHere;

        [Tooltip("The scene that loads instead. Filled in when you drop a scene above, or type it by hand.")]
        public string replacementSceneName;

        // Empties a drop box and fills the matching name field from it. Only scene
        // assets count; anything else is cleared and says so, so a half-wrong value
        // never just sits there. Keeps the field's own name when the box is empty.
        internal void TakeDroppedScenes(Object owner)
        {
            // The drop fields are passed by ref so they are emptied. After that, only the name
            // fields carry the choice.
            originalSceneName = TakeSceneName(ref dropOriginalSceneHere, originalSceneName, owner);
            replacementSceneName = TakeSceneName(ref dropReplacementSceneHere, replacementSceneName, owner);
        }

        static string TakeSceneName(ref Object slot, string current, Object owner)
        {
            if (slot == null)
            {
                return current;
            }

            // The type is matched by name, so this file never refers to the editor-only SceneAsset
            // type.
            string sceneName = slot.GetType().Name == "SceneAsset" ? slot.name : null;
            if (sceneName == null)
            {
                Debug.LogWarning($"[SceneReplacer] '{slot.name}' is not a scene - drop a .unity scene file.", owner);
            }
            // The box is emptied whether or not the dropped object was a scene.
            slot = null;
            // A non-scene drop keeps the name that was already there.
            return sceneName ?? current;
        }

        /// <summary>
        /// Entries switched off are skipped before any check, so they log nothing.
        /// </summary>
        [Tooltip("Untick to switch this replacement off without deleting it.")]
        public bool enabled = true;
    }
}
