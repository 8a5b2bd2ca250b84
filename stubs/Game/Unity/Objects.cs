// Stand-in for Unity's object model (UnityEngine.Object, GameObject, Component, Behaviour,
// MonoBehaviour, Transform): plain C# objects. Destroyed objects compare equal to null, Instantiate
// copies a hierarchy with its own components, and the start's frame loop (StandIn.Frames) sends
// Awake, Start, Update, LateUpdate, OnGUI and OnDestroy as Unity does.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        static int nextId;
        readonly int id = ++nextId;
        internal bool destroyed;
        string objectName = "";
        public virtual string name { get => objectName; set => objectName = value ?? ""; }
        static bool Dead(Object o) => o is null || o.destroyed;
        public static bool operator ==(Object a, Object b) => Dead(a) ? Dead(b) : !Dead(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Dead(o);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
        public override int GetHashCode() => id;
        public override string ToString() => name;

        /// <summary>
        /// The delay is ignored and the object goes at once, where Unity destroys it after the
        /// delay, at the earliest at the end of the frame.
        /// </summary>
        public static void Destroy(Object o, float t = 0f) => DestroyImmediate(o);
        /// <summary>
        /// A Transform is removed like any other component here, where Unity refuses to destroy a
        /// Transform.
        /// </summary>
        public static void DestroyImmediate(Object o)
        {
            if (Dead(o)) return;
            if (o is GameObject go) go.DestroyTree();
            else if (o is Component c) c.gameObject.RemoveComponent(c);
            else o.destroyed = true;
        }
        /// <summary>
        /// This does nothing here; Unity moves the object to a scene that survives scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) { }
        public static T Instantiate<T>(T original) where T : Object => (T)Copy(original, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Copy(original, parent);
        /// <summary>
        /// worldPositionStays is ignored, and the copy always keeps its local position under the
        /// parent.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Copy(original, parent);
        /// <summary>
        /// The rotation is ignored here, where Unity sets it on the copy.
        /// </summary>
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            var copy = (T)Copy(original, null);
            ((copy as GameObject)?.transform ?? (copy as Component)?.transform).position = position;
            return copy;
        }
        public static Object Instantiate(Object original) => Copy(original, null);
        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object =>
            GameObject.All.Where(g => g.activeInHierarchy).SelectMany(g => g.components).OfType<T>().ToArray();

        static Object Copy(Object original, Transform parent)
        {
            if (original is GameObject go) return go.Clone(parent);
            if (original is Component c)
            {
                var root = c.gameObject.Clone(parent);
                return root.FindCopy(c);
            }
            if (original is ScriptableObject so) return so.CloneObject();
            return original;
        }
        internal Object CloneObject() { var o = (Object)MemberwiseClone(); o.destroyed = false; o.SetId(); return o; }
        void SetId() => typeof(Object).GetField(nameof(id), BindingFlags.NonPublic | BindingFlags.Instance).SetValue(this, ++nextId);
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        bool active = true;
        public Transform transform { get; private set; }
        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, false) { }
        public GameObject(string name, params Type[] types) : this(name, false) { foreach (var t in types) AddComponent(t); }
        GameObject(string name, bool rect)
        {
            this.name = name; All.Add(this);
            transform = rect ? new RectTransform() : new Transform();
            transform.Attach(this); components.Add(transform);
        }
        public GameObject gameObject => this;
        /// <summary>
        /// Any tag is accepted here, where Unity throws for a tag that is not defined in the
        /// project.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public int layer { get; set; }
        public bool activeSelf => active;
        public bool activeInHierarchy => !destroyed && active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Awake and OnEnable go out only once per component, on first activation; deactivating
        /// sends no OnDisable and reactivating sends no OnEnable, unlike Unity.
        /// </summary>
        public void SetActive(bool value)
        {
            if (active == value) return;
            bool was = activeInHierarchy; active = value;
            if (!was && activeInHierarchy) foreach (var g in transform.Tree()) if (g.activeInHierarchy) g.Wake();
        }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (type == typeof(RectTransform) && !(transform is RectTransform))
            {
                var rt = new RectTransform(); rt.CopyFrom(transform); components[0] = rt; rt.Attach(this); transform = rt; return rt;
            }
            var c = (Component)Activator.CreateInstance(type, true);
            c.Attach(this); components.Add(c);
            if (activeInHierarchy) c.Awaken();
            return c;
        }
        internal void RemoveComponent(Component c) { if (components.Remove(c)) { c.SendDestroy(); c.destroyed = true; } }
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public Component GetComponent(Type t) => components.FirstOrDefault(t.IsInstanceOfType);
        public bool TryGetComponent<T>(out T c) { c = GetComponent<T>(); return c != null; }
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            transform.Tree().Where(g => includeInactive || g.activeInHierarchy).SelectMany(g => g.components.OfType<T>()).ToArray();
        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent) { var c = t.gameObject.GetComponent<T>(); if (c != null) return c; }
            return default;
        }
        internal void Wake() { foreach (var c in components.ToArray()) c.Awaken(); }
        internal void DestroyTree()
        {
            foreach (var child in transform.children.ToArray()) child.gameObject.DestroyTree();
            foreach (var c in components.ToArray()) c.SendDestroy();
            foreach (var c in components) c.destroyed = true;
            transform.SetParent(null); destroyed = true; All.Remove(this);
        }
        internal GameObject Clone(Transform parent)
        {
            var map = new Dictionary<Object, Object>();
            var copy = CloneTree(map);
            copy.transform.SetParent(parent, false);
            foreach (var g in copy.transform.Tree()) foreach (var c in g.components) c.Remap(map);
            if (copy.activeInHierarchy) foreach (var g in copy.transform.Tree()) if (g.activeInHierarchy) g.Wake();
            return copy;
        }
        GameObject CloneTree(Dictionary<Object, Object> map)
        {
            var copy = new GameObject(name + "(Clone)", transform is RectTransform) { active = active, tag = tag, layer = layer };
            if (map.Count > 0) copy.name = name;
            map[this] = copy;
            copy.transform.CopyFrom(transform); map[transform] = copy.transform;
            foreach (var c in components.Skip(1))
            {
                var cc = c.CloneComponent(); cc.Attach(copy); copy.components.Add(cc); map[c] = cc;
            }
            foreach (var child in transform.children) child.gameObject.CloneTree(map).transform.SetParent(copy.transform, false);
            return copy;
        }
        internal Component FindCopy(Component original) => transform.Tree().SelectMany(g => g.components).FirstOrDefault(c => c.origin == original);
        /// <summary>
        /// The name must match exactly; Unity also reads a name containing '/' as a path through
        /// the hierarchy.
        /// </summary>
        public static GameObject Find(string name) => All.FirstOrDefault(g => g.activeInHierarchy && g.name == name);
    }

    public class Component : Object
    {
        GameObject owner;
        internal Component origin;
        internal bool awoken;
        internal void Attach(GameObject go) => owner = go;
        public GameObject gameObject => owner;
        public virtual Transform transform => owner?.transform;
        public override string name { get => owner?.name ?? ""; set { if (owner != null) owner.name = value; } }
        public string tag { get => owner.tag; set => owner.tag = value; }
        public T GetComponent<T>() => owner.GetComponent<T>();
        public Component GetComponent(Type t) => owner.GetComponent(t);
        public bool TryGetComponent<T>(out T c) => owner.TryGetComponent(out c);
        public T[] GetComponents<T>() => owner.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => owner.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => owner.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => owner.GetComponentInParent<T>();

        internal void Awaken() { if (awoken) return; awoken = true; Message("Awake"); if (this is Behaviour b && b.enabled) Message("OnEnable"); }
        internal void SendDestroy() { if (awoken && !destroyed) Message("OnDestroy"); }
        internal void Message(string method) => MessageMethod(GetType(), method)?.Invoke(this, null);
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        internal static MethodInfo MessageMethod(Type type, string method)
        {
            if (messages.TryGetValue((type, method), out var m)) return m;
            for (var t = type; m == null && t != typeof(Component); t = t.BaseType)
                m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return messages[(type, method)] = m;
        }
        internal Component CloneComponent()
        {
            var c = (Component)MemberwiseClone(); c.awoken = false; c.origin = this; c.destroyed = false;
            if (c is MonoBehaviour b) b.invokes = new List<(string, float, float)>();
            // Every field is copied, including ones Unity does not serialize and would reset;
            // generic collections stay shared and arrays are copied shallowly, where Unity copies
            // both deeply.
            foreach (var f in Fields(c.GetType()))
            {
                var v = f.GetValue(c);
                if (v != null && !(v is Object) && !(v is Delegate) && f.FieldType.IsClass && f.FieldType.IsSerializable && !(v is string))
                    f.SetValue(c, DeepCopy(v));
            }
            return c;
        }
        static object DeepCopy(object v)
        {
            if (v is Array a) { var arr = (Array)a.Clone(); return arr; }
            if (v.GetType().IsGenericType) return v; // lists of prefabs and values are shared, as plain data
            var clone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(v, null);
            foreach (var f in Fields(clone.GetType()))
            {
                var fv = f.GetValue(clone);
                if (fv != null && !(fv is Object) && !(fv is string) && f.FieldType.IsClass && f.FieldType.IsSerializable && !f.FieldType.IsGenericType && !(fv is Array))
                    f.SetValue(clone, DeepCopy(fv));
            }
            return clone;
        }
        /// <summary>
        /// Only fields that directly hold a Unity object are redirected to the copy. References
        /// inside lists, arrays or nested plain objects still point at the original hierarchy,
        /// unlike Unity.
        /// </summary>
        internal void Remap(Dictionary<Object, Object> map)
        {
            foreach (var f in Fields(GetType()))
                if (typeof(Object).IsAssignableFrom(f.FieldType) && f.GetValue(this) is Object o && map.TryGetValue(o, out var n)) f.SetValue(this, n);
        }
        static IEnumerable<FieldInfo> Fields(Type t)
        {
            for (; t != null && t != typeof(Component) && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)) yield return f;
        }
    }

    public class Behaviour : Component
    {
        bool on = true;
        /// <summary>
        /// Messages go out whenever the component has been awoken, even if its object is now
        /// inactive, where Unity sends OnEnable and OnDisable only while the object is active.
        /// </summary>
        public bool enabled { get => on; set { if (on == value) return; on = value; if (awoken) Message(value ? "OnEnable" : "OnDisable"); } }
        public bool isActiveAndEnabled => on && gameObject != null && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;
        internal List<(string method, float at, float repeat)> invokes = new List<(string, float, float)>();
        public void Invoke(string methodName, float time) => invokes.Add((methodName, Time.time + time, -1f));
        public void InvokeRepeating(string methodName, float time, float repeatRate) => invokes.Add((methodName, Time.time + time, repeatRate));
        public void CancelInvoke() => invokes.Clear();
        public void CancelInvoke(string methodName) => invokes.RemoveAll(i => i.method == methodName);
        internal void RunInvokes()
        {
            for (int i = 0; i < invokes.Count; i++)
            {
                var (m, at, repeat) = invokes[i];
                if (at > Time.time) continue;
                if (repeat >= 0) invokes[i] = (m, at + Math.Max(repeat, Time.deltaTime), repeat); else invokes.RemoveAt(i--);
                Message(m);
            }
        }
    }

    public class Transform : Component, IEnumerable<Transform>
    {
        internal readonly List<Transform> children = new List<Transform>();
        Transform parentTransform;
        public override Transform transform => this;
        public Vector3 localPosition { get; set; }
        public Vector3 localScale { get; set; } = Vector3.one;
        public Quaternion rotation { get; set; } = Quaternion.identity;
        /// <summary>
        /// Position adds parent positions only, and parent rotation and scale are ignored. Rotation
        /// is stored as it is, not combined with the parent's.
        /// </summary>
        public Vector3 position
        {
            get => parentTransform == null ? localPosition : parentTransform.position + localPosition;
            set => localPosition = parentTransform == null ? value : value - parentTransform.position;
        }
        public Vector3 forward => rotation * Vector3.forward;
        public Transform parent { get => parentTransform; set => SetParent(value); }
        public Transform root => parentTransform == null ? this : parentTransform.root;
        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            var world = position;
            parentTransform?.children.Remove(this);
            parentTransform = p;
            p?.children.Add(this);
            if (worldPositionStays) position = world;
        }
        public void SetAsLastSibling() { if (parentTransform == null) return; parentTransform.children.Remove(this); parentTransform.children.Add(this); }
        public Transform Find(string path)
        {
            Transform t = this;
            foreach (var part in path.Split('/')) { t = t.children.FirstOrDefault(c => c.gameObject.name == part); if (t == null) return null; }
            return t;
        }
        internal IEnumerable<GameObject> Tree() { yield return gameObject; foreach (var c in children.ToArray()) foreach (var g in c.Tree()) yield return g; }
        internal virtual void CopyFrom(Transform other) { localPosition = other.localPosition; localScale = other.localScale; rotation = other.rotation; }
        public IEnumerator<Transform> GetEnumerator() => children.ToList().GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
