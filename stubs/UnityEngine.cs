/*
 * Stand-in for the Unity engine's core, which can't be had here: objects with Unity's null for
 * destroyed ones, game objects, components, transforms, MonoBehaviour's Awake, Start and Update,
 * Instantiate with Unity's copy rules, and the frame loop (Engine) that the start and the tests step.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    public class Object
    {
        internal bool destroyed;
        private string objectName = "";

        public virtual string name { get => objectName; set => objectName = value; }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;
        public override bool Equals(object other) => other is Object o ? this == o : other is null && destroyed;
        public override int GetHashCode() => base.GetHashCode();
        public override string ToString() => name;

        /// <summary>
        /// Destroy here ignores the delay and destroys at once, so the object reads as null on the
        /// very next line. Unity waits out the delay, and at least until the end of the current
        /// frame.
        /// </summary>
        public static void Destroy(Object o, float delay = 0f) => DestroyImmediate(o);

        public static void DestroyImmediate(Object o)
        {
            if (o == null) return;
            switch (o)
            {
                case GameObject go:
                    foreach (Transform child in go.transform.children.ToList()) DestroyImmediate(child.gameObject);
                    go.transform.Detach();
                    foreach (Component c in go.components) c.destroyed = true;
                    Engine.objects.Remove(go);
                    break;
                // A Transform is skipped here with no message. Unity also refuses to destroy a
                // Transform, but it logs an error.
                case Transform:
                    return;
                case Component c:
                    c.go.components.Remove(c);
                    break;
            }
            o.destroyed = true;
        }

        /// <summary>
        /// The body is empty here, whereas Unity keeps such an object through scene loads;
        /// Engine.Clear destroys every root, these included.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) { }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => Clone(original, null, true, t => { t.position = position; t.rotation = rotation; });

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
            => Clone(original, parent, worldPositionStays, null);

        private static T Clone<T>(T original, Transform parent, bool worldPositionStays, Action<Transform> place) where T : Object
        {
            GameObject source = original as GameObject ?? ((Component)(Object)original).gameObject;
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            GameObject copy = CopyTree(source, map);
            copy.name = source.name + "(Clone)";
            foreach (var (from, to) in map.Where(p => p.Key is Component && p.Key is not Transform).ToList())
                CopyFields(from, to, from.GetType(), map);
            if (parent == null) { copy.transform.position = source.transform.position; copy.transform.rotation = source.transform.rotation; }
            else
            {
                Vector3 at = source.transform.position;
                Quaternion turn = source.transform.rotation;
                copy.transform.SetParent(parent, false);
                if (worldPositionStays) { copy.transform.position = at; copy.transform.rotation = turn; }
            }
            place?.Invoke(copy.transform);
            Engine.WakeTree(copy);
            return (T)map[original];
        }

        private static GameObject CopyTree(GameObject source, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name, source.transform is RectTransform) { layer = source.layer, tag = source.tag };
            copy.active = source.active;
            Transform s = source.transform, t = copy.transform;
            (t.lp, t.lr, t.ls) = (s.lp, s.lr, s.ls);
            map[source] = copy;
            map[s] = t;
            foreach (Component c in source.components.Where(c => c is not Transform))
                map[c] = copy.Attach((Component)Activator.CreateInstance(c.GetType(), true));
            foreach (Transform child in s.children)
                CopyTree(child.gameObject, map).transform.SetParent(t, false);
            return copy;
        }

        // Unity copies public and [SerializeField] fields; other fields keep what the constructor set.
        private static void CopyFields(object from, object to, Type type, Dictionary<Object, Object> map)
        {
            // Readonly fields are copied here too, where Unity's serializer skips them and leaves
            // them as the constructor set them.
            for (; type != null && type != typeof(Component) && type != typeof(object); type = type.BaseType)
                foreach (FieldInfo f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if ((f.IsPublic || f.IsDefined(typeof(SerializeField))) && !f.IsNotSerialized && Copyable(f.FieldType))
                        f.SetValue(to, CopyValue(f.GetValue(from), map));
        }

        /// <summary>
        /// This is broader than Unity's serializer: any struct passes, not only [Serializable] and
        /// built-in ones, and arrays of arrays or lists of lists are copied, where Unity does not
        /// copy such fields.
        /// </summary>
        private static bool Copyable(Type t) =>
            t.IsValueType || t == typeof(string) || typeof(Object).IsAssignableFrom(t) || (t.IsArray && Copyable(t.GetElementType())) ||
            (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>) && Copyable(t.GetGenericArguments()[0])) ||
            (t.IsClass && t.IsSerializable && !typeof(Delegate).IsAssignableFrom(t) && !t.IsGenericType);

        private static object CopyValue(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out Object mapped) ? mapped : o;
                case string: return value;
                case Array a:
                    Array array = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                    for (int i = 0; i < a.Length; i++) array.SetValue(CopyValue(a.GetValue(i), map), i);
                    return array;
                case IList list:
                    var copy = (IList)Activator.CreateInstance(value.GetType());
                    foreach (object item in list) copy.Add(CopyValue(item, map));
                    return copy;
            }
            if (value.GetType().IsValueType) return value;
            object clone = Activator.CreateInstance(value.GetType(), true);
            CopyFields(value, clone, value.GetType(), map);
            return clone;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool active = true;
        /// <summary>A prefab of the game's files: not in the scene, so never awake.</summary>
        internal bool asset;
        public int layer;
        public string tag = "Untagged";

        public GameObject() : this("New Game Object") { }

        public GameObject(string name) : this(name, false) { }

        internal GameObject(string name, bool rect)
        {
            this.name = name;
            Attach(rect ? new RectTransform() : new Transform());
            Engine.objects.Add(this);
        }

        public Transform transform => (Transform)components[0];
        public bool activeSelf => active;
        public bool activeInHierarchy => active && !asset && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            active = value;
            if (value) Engine.WakeTree(this);
        }

        internal Component Attach(Component c)
        {
            c.go = this;
            components.Add(c);
            if (c is MonoBehaviour b) Engine.behaviours.Add(b);
            return c;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            Component c = Attach((Component)Activator.CreateInstance(type, true));
            if (c is ParticleSystem) AddComponent<ParticleSystemRenderer>();
            if (activeInHierarchy) Engine.Wake(c);
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            found.AddRange(go.components.OfType<T>());
            foreach (Transform child in go.transform.children) Collect(child.gameObject, includeInactive, found);
        }
    }

    public class Component : Object
    {
        internal GameObject go;

        public GameObject gameObject => go;
        public Transform transform => go.transform;
        public override string name { get => go.name; set => go.name = value; }
        public string tag => go.tag;
        public T GetComponent<T>() => go.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// This is a plain field here, so setting it sends no OnEnable or OnDisable, as Unity's
        /// enabled property does; only Running reads it, to skip Start, Update and LateUpdate.
        /// </summary>
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;
    }

    public class Transform : Component, IEnumerable
    {
        internal Vector3 lp;
        internal Quaternion lr = Quaternion.identity;
        internal Vector3 ls = Vector3.one;
        internal Transform up;
        internal readonly List<Transform> children = new List<Transform>();

        public Transform parent { get => up; set => SetParent(value, true); }
        public Transform root => up == null ? this : up.root;
        public Vector3 localPosition { get => lp; set => lp = value; }
        public Quaternion localRotation { get => lr; set => lr = value; }
        public Vector3 localScale { get => ls; set => ls = value; }
        public Vector3 localEulerAngles { get => lr.eulerAngles; set => lr = Quaternion.Euler(value); }

        public Vector3 position
        {
            get => up == null ? lp : up.TransformPoint(lp);
            set => lp = up == null ? value : up.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => up == null ? lr : up.rotation * lr;
            set => lr = up == null ? value : Quaternion.Inverse(up.rotation) * value;
        }

        /// <summary>
        /// With worldPositionStays, only position and rotation are kept and the local scale is left
        /// as it was; Unity also adjusts the local scale so the world scale stays the same.
        /// </summary>
        public void SetParent(Transform parent, bool worldPositionStays = true)
        {
            Vector3 at = position;
            Quaternion turn = rotation;
            Detach();
            up = parent;
            parent?.children.Add(this);
            if (worldPositionStays) { position = at; rotation = turn; }
            if (parent != null && gameObject.activeInHierarchy) Engine.WakeTree(gameObject);
        }

        internal void Detach()
        {
            up?.children.Remove(this);
            up = null;
        }

        public Vector3 TransformPoint(Vector3 point)
        {
            Vector3 local = lp + lr * Vector3.Scale(ls, point);
            return up == null ? local : up.TransformPoint(local);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 local = Quaternion.Inverse(lr) * ((up == null ? point : up.InverseTransformPoint(point)) - lp);
            return new Vector3(local.x / ls.x, local.y / ls.y, local.z / ls.z);
        }

        public Transform Find(string path)
        {
            Transform at = this;
            foreach (string part in path.Split('/'))
                if ((at = at?.children.FirstOrDefault(c => c.name == part)) == null) return null;
            return at;
        }

        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
    }

    public class RectTransform : Transform
    {
        public Vector3 anchoredPosition3D { get => localPosition; set => localPosition = value; }
    }

    /// <summary>The frame loop: what Unity's player loop does for the scripts, stepped by the start and the tests.</summary>
    public static class Engine
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>The objects at the top of the scene, in the order they were made.</summary>
        public static List<GameObject> Roots => objects.Where(o => o.transform.parent == null && !o.asset).ToList();

        /// <summary>
        /// Only Start, Update and LateUpdate go out here, plus Awake through Wake. Unity's
        /// FixedUpdate, OnEnable, OnDisable and OnDestroy are never sent by this loop.
        /// </summary>
        public static void Step(float seconds)
        {
            Time.deltaTime = seconds;
            Time.time += seconds;
            Time.frameCount++;
            List<MonoBehaviour> live = behaviours.Where(b => b != null).ToList();
            behaviours.Clear();
            behaviours.AddRange(live);
            foreach (MonoBehaviour b in live.Where(Running).Where(b => !b.started).ToList())
            {
                b.started = true;
                Send(b, "Start");
            }
            foreach (string message in new[] { "Update", "LateUpdate" })
                foreach (MonoBehaviour b in live.Where(b => b.started))
                    if (Running(b)) Send(b, message);
        }

        /// <summary>Destroys every object, as a scene unload does.</summary>
        public static void Clear()
        {
            foreach (GameObject root in objects.Where(o => o.transform.parent == null).ToList()) Object.DestroyImmediate(root);
            behaviours.Clear();
        }

        private static bool Running(MonoBehaviour b) => b != null && b.enabled && b.gameObject.activeInHierarchy;

        internal static void WakeTree(GameObject go)
        {
            if (!go.activeInHierarchy) return;
            foreach (Component c in go.GetComponentsInChildren<Component>()) Wake(c);
        }

        internal static void Wake(Component c)
        {
            if (c is not MonoBehaviour b || b.awoken) return;
            b.awoken = true;
            Send(b, "Awake");
        }

        private static void Send(MonoBehaviour b, string message)
        {
            Type type = b.GetType();
            if (!messages.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; method == null && t != null; t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, Type.EmptyTypes);
                messages[(type, message)] = method;
            }
            try { method?.Invoke(b, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }
    }

    public static class Debug
    {
        public static void LogException(Exception e) => Console.WriteLine("[Error  :Unity] " + e);
    }

    public static class Time
    {
        public static float time;
        public static float deltaTime;
        public static int frameCount;
    }
}
