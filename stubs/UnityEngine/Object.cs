// Stand-in for Unity's object model (UnityEngine.CoreModule): objects, GameObjects, components,
// transforms, coroutines, Resources, Debug and Time. Only what SysaVex calls, plus what the host
// (Stubs.Host) needs to run frames. Not Unity's code: written from SysaVex's calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        // every live object, as Resources.FindObjectsOfTypeAll sees them
        internal static readonly List<Object> all = new List<Object>();
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        private static readonly MethodInfo memberwiseClone =
            typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        internal bool destroyed;

        public string name { get; set; }

        public Object()
        {
            all.Add(this);
        }

        // A destroyed object equals null, as in Unity.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = (object)a == null || a.destroyed;
            bool bNull = (object)b == null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        /// <summary>
        /// Equals is plain reference equality here, so a destroyed object's Equals(null) is false;
        /// Unity's Equals treats a destroyed object as null, just as == does.
        /// </summary>
        public override bool Equals(object other) => base.Equals(other);

        public override int GetHashCode() => base.GetHashCode();

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            Dictionary<Object, Object> copies = new Dictionary<Object, Object>();
            GameObject copy = CopyTree(original, null, copies);
            copy.name = original.name + "(Clone)";
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            List<KeyValuePair<Object, Object>> components = copies.Where(pair => pair.Key is Component && !(pair.Key is Transform)).ToList();
            foreach (KeyValuePair<Object, Object> pair in components)
            {
                CopyFields(pair.Key, pair.Value, copies);
            }
            foreach (KeyValuePair<Object, Object> pair in components)
            {
                Send(pair.Value, "Awake");
            }
            return copy;
        }

        private static GameObject CopyTree(GameObject source, Transform parent, Dictionary<Object, Object> copies)
        {
            GameObject copy = new GameObject(source.name) { layer = source.layer };
            copies[source] = copy;
            copies[source.transform] = copy.transform;
            copy.transform.parent = parent;
            copy.transform.localPosition = source.transform.localPosition;
            copy.transform.localRotation = source.transform.localRotation;
            copy.transform.localScale = source.transform.localScale;
            foreach (Component component in source.components)
            {
                copies[component] = copy.Attach((Component)Activator.CreateInstance(component.GetType()));
            }
            foreach (Transform child in source.transform.children)
            {
                CopyTree(child.gameObject, copy.transform, copies);
            }
            return copy;
        }

        // Public fields are copied as Unity's serializer copies them: references into the copied
        // tree point at the copy, and serializable classes are copied by value.
        private static void CopyFields(Object source, Object copy, Dictionary<Object, Object> copies)
        {
            // Only public fields are copied, so private fields marked for serialization keep their
            // defaults on the copy, where Unity would copy them too.
            foreach (FieldInfo field in source.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public))
            {
                if (field.IsInitOnly)
                {
                    continue;
                }
                object value = field.GetValue(source);
                if (value is Object reference && copies.TryGetValue(reference, out Object inside))
                {
                    value = inside;
                }
                else if (value != null && !(value is IEnumerable) && value.GetType().IsClass && value.GetType().IsSerializable)
                {
                    value = memberwiseClone.Invoke(value, null);
                }
                field.SetValue(copy, value);
            }
        }

        /// <summary>
        /// Destruction happens at once in this stub, children and components included, while
        /// Unity's Destroy waits until the end of the current frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj == null)
            {
                return;
            }
            if (obj is GameObject gameObject)
            {
                foreach (Transform child in gameObject.transform.children.ToList())
                {
                    Destroy(child.gameObject);
                }
                foreach (Component component in gameObject.components.ToList())
                {
                    Destroy(component);
                }
                gameObject.transform.parent = null;
                gameObject.transform.destroyed = true;
                all.Remove(gameObject.transform);
            }
            else if (obj is Component component)
            {
                Send(component, "OnDestroy");
                component.gameObject.components.Remove(component);
            }
            obj.destroyed = true;
            all.Remove(obj);
        }

        // Calls a message such as Awake or Update by name, private ones too, as Unity does.
        internal static void Send(Object target, string message)
        {
            Type type = target.GetType();
            if (!messages.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; t != null && method == null; t = t.BaseType)
                {
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null, Type.EmptyTypes, null);
                }
                messages[(type, message)] = method;
            }
            method?.Invoke(target, BindingFlags.DoNotWrapExceptions, null, null, null);
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool isPrefab;

        internal int layer;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
        }

        public Transform transform { get; }

        public T AddComponent<T>() where T : Component, new()
        {
            T component = (T)Attach(new T());
            // Only Awake is sent here, whereas Unity also sends OnEnable at this point to a
            // component on an active object.
            Send(component, "Awake");
            return component;
        }

        internal Component Attach(Component component)
        {
            component.gameObject = this;
            components.Add(component);
            return component;
        }

        public T GetComponent<T>()
        {
            return components.OfType<T>().FirstOrDefault();
        }

        public T GetComponentInChildren<T>()
        {
            T found = GetComponent<T>();
            for (int i = 0; found == null && i < transform.children.Count; i++)
            {
                found = transform.children[i].gameObject.GetComponentInChildren<T>();
            }
            return found;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
    }

    public class Behaviour : Component
    {
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine coroutine = new Coroutine(this, routine);
            if (coroutine.MoveNext())
            {
                Coroutine.running.Add(coroutine);
            }
            return coroutine;
        }
    }

    public class ScriptableObject : Object
    {
    }

    public class Animator : Behaviour
    {
        public float speed = 1f;
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Transform parentTransform;

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.Euler(0f, 0f, 0f);
        public Vector3 localScale { get; set; } = Vector3.one;

        // Setting the parent keeps the world position and rotation, as Unity's parent setter does.
        public Transform parent
        {
            get => parentTransform;
            set
            {
                // World scale is not kept: localScale stays as it was, so lossyScale changes with
                // the new parent, while Unity's parent setter keeps world scale as well as
                // position and rotation.
                Vector3 worldPosition = position;
                Quaternion worldRotation = rotation;
                parentTransform?.children.Remove(this);
                parentTransform = value;
                value?.children.Add(this);
                position = worldPosition;
                rotation = worldRotation;
            }
        }

        public Vector3 position
        {
            get => parent == null ? localPosition : parent.position + parent.rotation * Vector3.Scale(parent.lossyScale, localPosition);
            set => localPosition = parent == null ? value
                : Vector3.Scale(Quaternion.Inverse(parent.rotation) * (value - parent.position), parent.lossyScale.Reciprocal());
        }

        internal Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }

        public Vector3 eulerAngles => rotation.eulerAngles;

        public Vector3 lossyScale => parent == null ? localScale : Vector3.Scale(parent.lossyScale, localScale);
    }

    public sealed class Coroutine
    {
        internal static readonly List<Coroutine> running = new List<Coroutine>();

        internal readonly MonoBehaviour owner;
        private readonly IEnumerator routine;
        private int resumeFrame;
        private float resumeTime;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            this.routine = routine;
        }

        internal bool Waiting => Time.frameCount < resumeFrame || Time.time < resumeTime;

        // Runs to the next yield: null waits a frame, WaitForSeconds that long. False once done.
        internal bool MoveNext()
        {
            if (!routine.MoveNext())
            {
                return false;
            }
            resumeFrame = Time.frameCount + 1;
            resumeTime = routine.Current is WaitForSeconds wait ? Time.time + wait.seconds : 0f;
            return true;
        }
    }

    public sealed class WaitForSeconds
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            return Object.all.OfType<T>().ToArray();
        }
    }

    public class AssetBundle : Object
    {
        internal static readonly List<AssetBundle> loaded = new List<AssetBundle>();
        private readonly Object[] assets;

        // Host hook: a bundle the game has loaded. Its assets live in the bundle, not in memory.
        public AssetBundle(string name, bool isStreamedSceneAssetBundle, params Object[] assets)
        {
            this.name = name;
            this.isStreamedSceneAssetBundle = isStreamedSceneAssetBundle;
            this.assets = assets;
            all.RemoveAll(assets.Contains);
            loaded.Add(this);
        }

        public bool isStreamedSceneAssetBundle { get; }

        public static AssetBundle[] GetAllLoadedAssetBundles() => loaded.ToArray();

        public T[] LoadAllAssets<T>() where T : Object
        {
            if (isStreamedSceneAssetBundle)
            {
                throw new InvalidOperationException($"'{name}' is a scene bundle; its assets cannot be loaded.");
            }
            return assets.OfType<T>().ToArray();
        }
    }

    public static class Debug
    {
        public static void LogWarning(object message, Object context = null) => Console.WriteLine($"[Warning:  Unity Log] {message}");

        public static void LogError(object message, Object context = null) => Console.WriteLine($"[Error  :  Unity Log] {message}");
    }

    public static class Time
    {
        internal static int frameCount;

        public static float time { get; internal set; }

        public static float deltaTime { get; internal set; }
    }
}

namespace UnityEditor
{
    // Stand-in for the editor's scene file asset.
    public class SceneAsset : UnityEngine.Object
    {
    }
}
