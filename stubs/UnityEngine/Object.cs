// Stand-in for the Unity engine: objects with Unity's destroyed-is-null semantics, GameObjects and their
// components, Instantiate, Resources, and the frame loop that sends Awake/Start/Update.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Keeps every engine object in an id-ordered live table and treats destroyed objects as null.
    /// Builds GameObjects whose first component is always the Transform, clones hierarchies by
    /// reflection, and sends Awake, Start and Update through EngineLoop. Removal queued by Destroy
    /// runs only when a frame ends.
    /// </summary>
    public class Object
    {
        static int lastId;
        internal static readonly SortedDictionary<int, Object> Live = new SortedDictionary<int, Object>();
        readonly int id;
        string objectName = "";
        internal bool destroyed;

        public Object()
        {
            id = ++lastId;
            Live[id] = this;
        }

        public virtual string name { get => objectName; set => objectName = value; }
        public int GetInstanceID() => id;

        public static implicit operator bool(Object o) => !ReferenceEquals(o, null) && !o.destroyed;
        public static bool operator ==(Object a, Object b) => a ? ReferenceEquals(a, b) : !b;
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !this;
        public override int GetHashCode() => id;

        static readonly List<Object> pending = new List<Object>();

        // As in Unity, Destroy takes effect at the end of the frame.
        public static void Destroy(Object obj)
        {
            if (obj) pending.Add(obj);
        }

        /// <summary>
        /// Unlike Unity, no OnDestroy or OnDisable message is sent to the objects removed here.
        /// </summary>
        internal static void DestroyPending()
        {
            foreach (var obj in pending.ToArray())
                if (obj) obj.Destroyed();
            pending.Clear();
        }

        internal virtual void Destroyed() => Kill();

        internal void Kill()
        {
            destroyed = true;
            Live.Remove(id);
        }

        // Clones the GameObject (or a component's GameObject) with its children and components; fields are
        // copied, references into the cloned hierarchy point at the clones, UnityEvents keep their listeners.
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            // Throws for a ScriptableObject or any other non-GameObject object, unlike Unity,
            // which can instantiate those as well.
            var source = original as GameObject ?? (original as Component)?.gameObject
                ?? throw new ArgumentException("Only GameObjects and components can be instantiated.");
            var map = new Dictionary<Object, Object>();
            var clone = Clone(source, map);
            clone.name = source.name + "(Clone)";
            foreach (var pair in map)
                if (pair.Key is Component c)
                    CopyFields(c, (Component)pair.Value, map);
            clone.transform.SetParent(parent, false);
            GameObject.Wake(clone.transform);
            return (T)map[original];
        }

        static GameObject Clone(GameObject source, Dictionary<Object, Object> map)
        {
            var go = new GameObject(source.name) { active = source.activeSelf };
            map[source] = go;
            foreach (var c in source.components)
                map[c] = go.Attach(c.GetType());
            foreach (var child in source.transform.children)
            {
                var copy = Clone(child.gameObject, map).transform;
                copy.parentTransform = go.transform;
                go.transform.children.Add(copy);
            }
            return go;
        }

        static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            for (var t = from.GetType(); t != typeof(Component); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // Every instance field is copied, private ones included, and only
                    // [NonSerialized] fields are skipped. List and array references are handed
                    // over as they are. Unity instead copies only serialized fields and gives the
                    // clone its own collections, so private unserialized state carries over here
                    // where Unity would leave it at its default.
                    if (f.IsNotSerialized)
                        continue;
                    var value = f.GetValue(from);
                    if (value is Object o && map.TryGetValue(o, out var mapped))
                        value = mapped;
                    else if (value is Events.UnityEventBase e)
                        value = e.Copy();
                    f.SetValue(to, value);
                }
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        internal readonly Type type;
        public RequireComponent(Type requiredComponent) => type = requiredComponent;
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool active = true;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Attach(typeof(Transform));
            foreach (var type in components)
                AddComponent(type);
        }

        public GameObject gameObject => this;
        public Transform transform => (Transform)components[0];
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only sends Awake to components that have not had it. Unlike Unity, no OnEnable or
        /// OnDisable is ever sent, neither here nor when Behaviour.enabled changes.
        /// </summary>
        public void SetActive(bool value)
        {
            active = value;
            Wake(transform);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = Attach(type);
            if (activeInHierarchy)
                c.Wake();
            return c;
        }

        // Creates the component without sending Awake. A RectTransform replaces the plain Transform.
        internal Component Attach(Type type)
        {
            foreach (RequireComponent r in type.GetCustomAttributes(typeof(RequireComponent), true))
                if (GetComponent(r.type) == null)
                    Attach(r.type);
            if (components.Count > 0 && typeof(Transform).IsAssignableFrom(type))
                return type.IsInstanceOfType(transform) ? transform : transform.ReplaceWith((Transform)Create(type));
            var c = Create(type);
            components.Add(c);
            return c;
        }

        Component Create(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            return c;
        }

        internal override void Destroyed()
        {
            foreach (var child in transform.children.ToArray())
                child.gameObject.Destroyed();
            transform.parent?.children.Remove(transform);
            foreach (var c in components)
                c.Kill();
            Kill();
        }

        // Sends Awake to components of active objects in the tree that have not had it yet.
        internal static void Wake(Transform root)
        {
            if (!root.gameObject.activeInHierarchy)
                return;
            foreach (var c in root.gameObject.components.ToArray())
                c.Wake();
            foreach (var child in root.children.ToArray())
                Wake(child);
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(transform, includeInactive, found);
            return found.ToArray();
        }

        static void Collect<T>(Transform t, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy)
                return;
            found.AddRange(t.gameObject.components.OfType<T>());
            foreach (var child in t.children)
                Collect(child, includeInactive, found);
        }

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (var t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy)
                    foreach (var c in t.gameObject.components.OfType<T>())
                        return c;
            return default;
        }
    }

    public class Component : Object
    {
        internal bool awake;
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => gameObject.GetComponentInParent<T>(includeInactive);

        internal override void Destroyed()
        {
            gameObject.components.Remove(this);
            Kill();
        }

        internal void Wake()
        {
            if (awake || destroyed)
                return;
            awake = true;
            if (this is MonoBehaviour)
                EngineLoop.Send(this, "Awake");
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal bool started;
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Only runs the constructor, whereas Unity's CreateInstance also sends Awake and OnEnable
        /// to the new object.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public static class Resources
    {
        static readonly List<KeyValuePair<string, Object>> assets = new List<KeyValuePair<string, Object>>();

        // Stand-in only: the host registers the game's resources under their Resources paths.
        public static void Register(string path, Object asset) => assets.Add(new KeyValuePair<string, Object>(path, asset));

        public static T Load<T>(string path) where T : Object =>
            assets.Where(a => a.Key == path && a.Value).Select(a => a.Value).OfType<T>().FirstOrDefault();

        public static T[] LoadAll<T>(string path) where T : Object
        {
            var folder = path.TrimEnd('/');
            return assets.Where(a => a.Value && (folder.Length == 0 || a.Key == folder || a.Key.StartsWith(folder + "/")))
                .Select(a => a.Value).OfType<T>().ToArray();
        }

        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.Values.OfType<T>().ToArray();
    }

    // Stand-in only: the host's frame loop.
    public static class EngineLoop
    {
        const float FrameTime = 1f / 60f;
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        // Runs frames: Start (once) and Update on every live, enabled MonoBehaviour whose GameObject is
        // active in the hierarchy; then the keys pressed this frame and the scroll delta are cleared.
        public static void Run(int frames = 1)
        {
            for (var i = 0; i < frames; i++)
            {
                // Fixed at 1/60 of a second each frame, whereas Unity measures real frame time.
                Time.deltaTime = FrameTime;
                Time.time += FrameTime;
                foreach (var b in Object.Live.Values.OfType<MonoBehaviour>().ToArray())
                {
                    if (!b || !b.enabled || !b.gameObject.activeInHierarchy)
                        continue;
                    if (!b.started)
                    {
                        b.started = true;
                        Send(b, "Start");
                    }
                    Send(b, "Update");
                }
                Object.DestroyPending();
                Input.EndFrame();
            }
        }

        // Calls a message method the way Unity does: found by name at any visibility, errors logged.
        internal static void Send(Component target, string message)
        {
            var type = target.GetType();
            if (!messages.TryGetValue((type, message), out var method))
            {
                for (var t = type; method == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null, Type.EmptyTypes, null);
                messages[(type, message)] = method;
            }
            try
            {
                method?.Invoke(target, null);
            }
            catch (TargetInvocationException e)
            {
                Console.Error.WriteLine(e.InnerException);
            }
        }
    }
}
