// Stand-in for the Unity engine: objects, components, the scene and their lifetime.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8,
        DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61
    }

    public class Object
    {
        static int nextId;
        readonly int id = ++nextId;
        internal bool destroyed;

        public string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => id;

        // A destroyed object equals null, as in the engine.
        static bool Dead(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool an = Dead(a), bn = Dead(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Dead(o);
        public override bool Equals(object o) => o is Object ob ? this == ob : o == null && destroyed;
        public override int GetHashCode() => id;
        public override string ToString() => name + " (" + GetType().FullName + ")";

        public static void Destroy(Object obj) { if (!Dead(obj)) Engine.QueueDestroy(obj); }
        /// <summary>
        /// Any object here marks the root of its hierarchy as surviving loads, while Unity acts
        /// only on root GameObjects or their components and otherwise just logs a warning.
        /// </summary>
        public static void DontDestroyOnLoad(Object obj)
        {
            var go = obj as GameObject ?? (obj as Component)?.gameObject;
            if (go != null) go.transform.Root.gameObject.dontDestroy = true;
        }
        public static T FindFirstObjectByType<T>() where T : Object => (T)Engine.FindFirst(typeof(T));
    }

    public class Component : Object
    {
        internal GameObject go;
        public GameObject gameObject => go;
        public Transform transform => go?.transform;
        public T GetComponent<T>() => go.GetComponent<T>();
    }

    public class Behaviour : Component
    {
        bool on = true;
        public bool enabled
        {
            get => on;
            set
            {
                if (on == value) return;
                on = value;
                if (this is MonoBehaviour mb && mb.awoken && !destroyed && go != null && go.activeInHierarchy)
                    Engine.Send(mb, value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled => !destroyed && enabled && go != null && go.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;
        internal int order, seq, guiDepth;

        public Coroutine StartCoroutine(IEnumerator routine) => Engine.StartCoroutine(this, routine);
    }

    public sealed class Coroutine
    {
        internal MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal object waiting;
        internal float waitUntil;
        internal bool done;
        internal int frame;
    }

    public class YieldInstruction { }

    public class WaitForEndOfFrame : YieldInstruction { }

    public class WaitForSecondsRealtime
    {
        internal readonly float seconds;
        public WaitForSecondsRealtime(float time) { seconds = time; }
    }

    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; internal set; }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool activeSelf = true, dontDestroy;
        readonly Transform t;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            t = new Transform { go = this, name = name };
            components.Add(t);
            Engine.Register(this);
        }

        public Transform transform => t;
        public int layer { get; set; }
        public SceneManagement.Scene scene => new SceneManagement.Scene(!transform.Root.gameObject.dontDestroy);
        public bool activeInHierarchy => !destroyed && activeSelf && (t.parent == null || t.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// DisallowMultipleComponent is not checked here, so a second copy is always added, while
        /// Unity refuses to add it.
        /// </summary>
        public T AddComponent<T>() where T : Component
        {
            var c = (T)Activator.CreateInstance(typeof(T), true);
            c.go = this;
            c.name = name;
            components.Add(c);
            if (c is MonoBehaviour mb)
            {
                Engine.AddBehaviour(mb);
                if (activeInHierarchy) Engine.Awake(mb);
            }
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (var c in components)
                if (!c.destroyed && c is T t1) return t1;
            return default;
        }

        public void GetComponentsInChildren<T>(List<T> results)
        {
            results.Clear();
            Collect(this, results);
        }

        static void Collect<T>(GameObject g, List<T> results)
        {
            if (!g.activeInHierarchy) return;
            foreach (var c in g.components)
                if (!c.destroyed && c is T t1) results.Add(t1);
            foreach (var ch in g.transform.children) Collect(ch.gameObject, results);
        }

        /// <summary>
        /// Turning an object off sends no OnDisable here, unlike Unity, which calls OnDisable on
        /// the enabled behaviours beneath it.
        /// </summary>
        public void SetActive(bool value)
        {
            if (activeSelf == value) return;
            activeSelf = value;
            // Objects that were inactive since creation wake now.
            if (activeInHierarchy) Engine.AwakeTree(this);
        }
    }

    public class Transform : Component
    {
        internal Transform parent;
        internal readonly List<Transform> children = new List<Transform>();
        Vector3 world;
        Quaternion rot = Quaternion.identity;

        internal Transform Root => parent == null ? this : parent.Root;

        // The world position is stored exactly as set; children move with it.
        public Vector3 position
        {
            get => world;
            set
            {
                var delta = value - world;
                world = value;
                foreach (var c in children) c.Shift(delta);
            }
        }

        void Shift(Vector3 d)
        {
            world += d;
            foreach (var c in children) c.Shift(d);
        }

        /// <summary>
        /// The local position here is the plain difference of the two world positions, while Unity
        /// expresses it in the parent's rotated and scaled space.
        /// </summary>
        public Vector3 localPosition => parent == null ? world : world - parent.world;

        /// <summary>
        /// Setting rotation here neither turns nor moves any child, unlike Unity, where children
        /// follow their parent's rotation.
        /// </summary>
        public Quaternion rotation { get => rot; set => rot = value; }

        public Transform GetParent() => parent;

        public void SetParent(Transform p, bool worldPositionStays)
        {
            var local = localPosition;
            parent?.children.Remove(this);
            parent = p;
            p?.children.Add(this);
            if (!worldPositionStays) position = p == null ? local : p.world + local;
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public int order { get; }
        public DefaultExecutionOrder(int order) { this.order = order; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DisallowMultipleComponent : Attribute { }

    public enum RuntimeInitializeLoadType
    {
        AfterSceneLoad = 0, BeforeSceneLoad = 1, AfterAssembliesLoaded = 2, BeforeSplashScreen = 3, SubsystemRegistration = 4
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public RuntimeInitializeLoadType loadType { get; }
        public RuntimeInitializeOnLoadMethodAttribute() { loadType = RuntimeInitializeLoadType.AfterSceneLoad; }
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType) { this.loadType = loadType; }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        readonly bool main;
        internal Scene(bool main) { this.main = main; }

        // Roots in creation order; DontDestroyOnLoad roots belong to another scene.
        public GameObject[] GetRootGameObjects() => Engine.Roots(main);
    }
}
