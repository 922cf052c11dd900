// Host hooks: what Unity, the editor and the game's loop do around SysaVex, for the example and
// the tests. Not part of any real API.
using System.Linq;
using LethalLevelLoader;
using UnityEngine;

namespace Stubs
{
    public static class Host
    {
        // A fresh world: no objects, bundles, level content or listeners, time at zero, Random seeded.
        public static void Reset(int seed = 1)
        {
            foreach (Object obj in Object.all)
            {
                obj.destroyed = true;
            }
            Object.all.Clear();
            Coroutine.running.Clear();
            AssetBundle.loaded.Clear();
            PatchedContent.ExtendedLevels.Clear();
            PatchedContent.AllLevelSceneNames.Clear();
            LethalBundleManager.OnFinishedProcessing = new ExtendedEvent();
            LethalLevelLoader.Plugin.onSetupComplete = null;
            Time.time = 0f;
            Time.frameCount = 0;
            Random.InitState(seed);
        }

        // One frame: Start once, then Update on every live behaviour, resume coroutines, then LateUpdate.
        public static void Step(float deltaTime = 0.05f)
        {
            Time.frameCount++;
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            MonoBehaviour[] behaviours = Object.all.OfType<MonoBehaviour>().Where(b => !b.gameObject.isPrefab).ToArray();
            foreach (MonoBehaviour behaviour in behaviours.Where(b => b != null && !b.started))
            {
                behaviour.started = true;
                Object.Send(behaviour, "Start");
            }
            foreach (MonoBehaviour behaviour in behaviours.Where(b => b != null))
            {
                Object.Send(behaviour, "Update");
            }
            foreach (Coroutine coroutine in Coroutine.running.ToArray())
            {
                if (coroutine.owner == null || (!coroutine.Waiting && !coroutine.MoveNext()))
                {
                    Coroutine.running.Remove(coroutine);
                }
            }
            foreach (MonoBehaviour behaviour in behaviours.Where(b => b != null))
            {
                Object.Send(behaviour, "LateUpdate");
            }
        }

        public static void Run(float seconds)
        {
            for (float end = Time.time + seconds; Time.time < end;)
            {
                Step();
            }
        }

        // Makes a GameObject and its children a prefab: an asset that Instantiate copies, never run itself.
        public static GameObject MarkAsPrefab(GameObject gameObject)
        {
            gameObject.isPrefab = true;
            foreach (Transform child in gameObject.transform.children)
            {
                MarkAsPrefab(child.gameObject);
            }
            return gameObject;
        }

        // The editor calls OnValidate after each edit of an object.
        public static void Validate(Object obj)
        {
            Object.Send(obj, "OnValidate");
        }
    }
}
