// Stand-in for the Unity engine's object model (Object, GameObject, Component, Transform, Behaviour,
// MonoBehaviour): plain state and Unity's rules (a destroyed object == null, Instantiate clones a
// GameObject with its components and children, Awake/OnEnable/OnDisable on activation).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public partial class Object
    {
        private static int _nextId;
        internal bool _destroyed;
        private readonly int _id = ++_nextId;

        private string _name;

        // A component's name is its GameObject's.
        public string name
        {
            get => this is Component c && c.gameObject != null ? c.gameObject.name : _name;
            set
            {
                if (this is Component c && c.gameObject != null) c.gameObject.name = value;
                else _name = value;
            }
        }

        public int GetInstanceID() => _id;

        public override string ToString() => name + " (" + GetType().Name + ")";

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a._destroyed;
            bool bNull = b is null || b._destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => o != null;

        public override bool Equals(object other) => other is Object o ? this == o : other == null && this == null;

        public override int GetHashCode() => _id;

        public static GameObject Instantiate(GameObject original) => Instantiate(original, null);

        public static GameObject Instantiate(GameObject original, Transform parent) => GameObject.Clone(original, parent);

        /// <summary>
        /// The rotation argument is ignored in this stub, unlike Unity, which gives the clone that
        /// rotation.
        /// </summary>
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation, Transform parent = null)
        {
            GameObject clone = GameObject.Clone(original, parent);
            clone.transform.position = position;
            return clone;
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            if (original is GameObject go) return (T)(Object)GameObject.Clone(go, parent);
            Component c = (Component)(Object)original;
            GameObject copy = GameObject.Clone(c.gameObject, parent);
            return (T)(Object)copy.GetComponent(c.GetType());
        }

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null);

        /// <summary>
        /// Destruction happens at once in this stub, while Unity defers it until the end of the
        /// current frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj == null) return;
            // Destroying a Transform here removes it from its GameObject, whereas Unity refuses to
            // destroy a Transform and logs an error.
            if (obj is GameObject go) go.DestroyTree();
            else if (obj is Component c) c.gameObject.RemoveComponent(c);
            else obj._destroyed = true;
        }

        /// <summary>
        /// The delay is ignored and the object goes at once, unlike Unity, which waits that many
        /// seconds first.
        /// </summary>
        public static void Destroy(Object obj, float delay) => Destroy(obj);

        public static void DontDestroyOnLoad(Object obj) => (obj as GameObject ?? (obj as Component)?.gameObject).Persistent = true;

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();

        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType(typeof(T)).Cast<T>().ToArray();

        public static Object[] FindObjectsOfType(Type type) =>
            GameObject.All.Where(g => g.activeInHierarchy).SelectMany(g => g.Components)
                .Where(c => type.IsInstanceOfType(c) && (!(c is Behaviour b) || b.enabled)).Cast<Object>()
                .Concat(type == typeof(GameObject) ? GameObject.All.Where(g => g.activeInHierarchy) : Enumerable.Empty<Object>()).ToArray();
    }

    public sealed partial class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();
        private bool _activeSelf = true;
        internal bool Persistent;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name) : this(name, Type.EmptyTypes) { }

        // A RectTransform among the components takes the place of the Transform, as in a UI object.
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            All.Add(this);
            transform = AddComponentInternal(components.Contains(typeof(RectTransform)) ? typeof(RectTransform) : typeof(Transform), false) as Transform;
            foreach (Type t in components) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        public Transform transform { get; }

        public GameObject gameObject => this;

        public bool activeSelf => _activeSelf;

        public bool activeInHierarchy => !_destroyed && _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public string tag { get; set; } = "Untagged";

        public int layer { get; set; }

        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            bool before = activeInHierarchy;
            _activeSelf = value;
            if (before != activeInHierarchy) OnHierarchyActiveChanged(!before);
        }

        internal void OnHierarchyActiveChanged(bool nowActive)
        {
            foreach (Component c in Components.ToArray())
            {
                if (!(c is Behaviour b) || b._destroyed) continue;
                if (nowActive) b.EngineActivate();
                else b.EngineDeactivate();
            }
            foreach (Transform child in transform.Children.ToArray())
            {
                if (child.gameObject._activeSelf) child.gameObject.OnHierarchyActiveChanged(nowActive);
            }
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type) => AddComponentInternal(type, true);

        /// <summary>
        /// RequireComponent and DisallowMultipleComponent are not honoured here, unlike Unity,
        /// which adds required components and refuses a duplicate.
        /// </summary>
        private Component AddComponentInternal(Type type, bool wake)
        {
            Component c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            Components.Add(c);
            if (wake && c is Behaviour b && activeInHierarchy) b.EngineActivate();
            return c;
        }

        internal void RemoveComponent(Component c)
        {
            if (c is Behaviour b) b.EngineDeactivate();
            if (c is MonoBehaviour m) m.StopAllCoroutines();
            Components.Remove(c);
            c._destroyed = true;
            if (c is MonoBehaviour mb) mb.Invoke("OnDestroy");
        }

        internal void DestroyTree()
        {
            if (_destroyed) return;
            foreach (Transform child in transform.Children.ToArray()) child.gameObject.DestroyTree();
            foreach (Component c in Components.ToArray()) if (!(c is Transform)) RemoveComponent(c);
            transform.SetParent(null);
            _destroyed = true;
            transform._destroyed = true;
            All.Remove(this);
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public Component GetComponent(Type type) => Components.FirstOrDefault(c => type.IsInstanceOfType(c));

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T[] GetComponents<T>() => Components.OfType<T>().ToArray();

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive) => (T)(object)GetComponentInChildren(typeof(T), includeInactive);

        public Component GetComponentInChildren(Type type, bool includeInactive) =>
            Walk(includeInactive).SelectMany(g => g.Components).FirstOrDefault(type.IsInstanceOfType);

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive) => Walk(includeInactive).SelectMany(g => g.Components).OfType<T>().ToArray();

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        private IEnumerable<GameObject> Walk(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            yield return this;
            foreach (Transform child in transform.Children.ToArray())
                foreach (GameObject g in child.gameObject.Walk(includeInactive)) yield return g;
        }

        /// <summary>
        /// Only whole names match in this stub, while Unity also accepts a slash-separated path of
        /// parent and child names.
        /// </summary>
        public static GameObject Find(string name) => All.FirstOrDefault(g => g.name == name && g.activeInHierarchy);

        /// <summary>
        /// Any string is compared here, while Unity reports an error for a tag that is not defined
        /// in the project.
        /// </summary>
        public bool CompareTag(string value) => tag == value;

        internal static GameObject Clone(GameObject original, Transform parent)
        {
            var map = new Dictionary<Object, Object>();
            GameObject root = CloneTree(original, parent, map, original.name + "(Clone)");
            foreach (Object copy in map.Values)
            {
                if (!(copy is Component c) || c is Transform) continue;
                for (Type t = c.GetType(); t != typeof(Component); t = t.BaseType)
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        f.SetValue(c, CloneField(f, f.GetValue(c), map));
            }
            root.transform.position = original.transform.position;
            foreach (Object copy in map.Values)
                if (copy is Behaviour b && b.gameObject.activeInHierarchy) b.EngineActivate();
            return root;
        }

        // Unity copies serialized data: a clone gets its own lists, arrays, dictionaries and [Serializable] data
        // objects, references into the cloned hierarchy point at their copies, and runtime ([NonSerialized])
        // state starts empty.
        private static object CloneField(FieldInfo field, object value, Dictionary<Object, Object> map)
        {
            if (field.IsNotSerialized) return field.FieldType.IsValueType ? Activator.CreateInstance(field.FieldType) : null;
            return CloneValue(value, map);
        }

        private static object CloneValue(object value, Dictionary<Object, Object> map)
        {
            if (value is Object o) return map.TryGetValue(o, out Object mapped) ? mapped : value;
            if (value is IDictionary) return Activator.CreateInstance(value.GetType(), value);
            if (value is IList list)
            {
                list = value is Array array ? (IList)array.Clone() : (IList)Activator.CreateInstance(value.GetType(), value);
                for (int i = 0; i < list.Count; i++) list[i] = CloneValue(list[i], map);
                return list;
            }
            if (value == null || value is string || value is Delegate || !value.GetType().IsClass || !value.GetType().IsDefined(typeof(SerializableAttribute), false)) return value;
            object copy = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(value, null);
            foreach (FieldInfo f in value.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                f.SetValue(copy, CloneField(f, f.GetValue(copy), map));
            return copy;
        }

        private static GameObject CloneTree(GameObject source, Transform parent, Dictionary<Object, Object> map, string name)
        {
            var go = new GameObject(name, source.transform.GetType()) { _activeSelf = source._activeSelf, tag = source.tag, layer = source.layer };
            map[source] = go;
            map[source.transform] = go.transform;
            go.transform.SetParent(parent);
            go.transform.localPosition = source.transform.localPosition;
            go.transform.localScale = source.transform.localScale;
            foreach (Component c in source.Components)
            {
                if (c is Transform) continue;
                Component copy = c.CloneInto(go);
                map[c] = copy;
            }
            foreach (Transform child in source.transform.Children)
                CloneTree(child.gameObject, go.transform, map, child.gameObject.name);
            return go;
        }
    }

    public partial class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject?.transform;

        public string tag { get => gameObject.tag; set => gameObject.tag = value; }

        internal Component CloneInto(GameObject target)
        {
            var copy = (Component)MemberwiseClone();
            typeof(Object).GetField("_id", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(copy, GetFreshId());
            copy.gameObject = target;
            if (copy is Behaviour b) b.ResetLifecycle();
            target.Components.Add(copy);
            return copy;
        }

        private static int GetFreshId() => new Object().GetInstanceID();

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public Component GetComponent(Type type) => gameObject.GetComponent(type);

        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);

        public T[] GetComponents<T>() => gameObject.GetComponents<T>();

        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();

        public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);

        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>();

        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);

        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();

        /// <summary>
        /// includeInactive is ignored here, unlike Unity, where true also searches inactive
        /// parents.
        /// </summary>
        public T GetComponentInParent<T>(bool includeInactive) => gameObject.GetComponentInParent<T>();

        public bool CompareTag(string value) => gameObject.CompareTag(value);
    }

    public partial class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> Children = new List<Transform>();
        private Transform _parent;

        public Vector3 localPosition { get; set; }

        public Vector3 localScale { get; set; } = Vector3.one;

        public Quaternion rotation { get; set; } = Quaternion.identity;

        /// <summary>
        /// Only positions add up here, while in Unity a parent's rotation and scale also change a
        /// child's world position.
        /// </summary>
        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.position + localPosition;
            set => localPosition = _parent == null ? value : value - _parent.position;
        }

        public Transform parent
        {
            get => _parent == null || _parent._destroyed ? null : _parent;
            set => SetParent(value);
        }

        /// <summary>
        /// Only direct children match by exact name here, while Unity's Find also follows
        /// slash-separated paths down to grandchildren.
        /// </summary>
        public Transform Find(string name) => Children.FirstOrDefault(c => c.gameObject.name == name);

        public void SetParent(Transform newParent) => SetParent(newParent, true);

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            if (_parent == newParent) return;
            bool wasActive = gameObject.activeInHierarchy;
            Vector3 world = position;
            _parent?.Children.Remove(this);
            _parent = newParent;
            newParent?.Children.Add(this);
            if (worldPositionStays) position = world;
            if (!gameObject._destroyed && wasActive != gameObject.activeInHierarchy) gameObject.OnHierarchyActiveChanged(!wasActive);
        }

        public IEnumerator GetEnumerator() => Children.ToList().GetEnumerator();
    }

    public partial class Behaviour : Component
    {
        private bool _enabled = true;
        internal bool _awoken;
        internal bool _started;
        internal bool _live;

        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (!gameObject.activeInHierarchy) return;
                if (value) EngineActivate();
                else EngineDeactivate();
            }
        }

        public bool isActiveAndEnabled => _enabled && !_destroyed && gameObject != null && gameObject.activeInHierarchy;

        internal void ResetLifecycle()
        {
            _awoken = false;
            _started = false;
            _live = false;
        }

        internal virtual void EngineActivate()
        {
            if (!_awoken)
            {
                _awoken = true;
                EngineLoop.Register(this);
                Invoke("Awake");
            }
            if (_enabled && !_live && !_destroyed && gameObject.activeInHierarchy)
            {
                _live = true;
                Invoke("OnEnable");
            }
        }

        internal virtual void EngineDeactivate()
        {
            if (!_live) return;
            _live = false;
            Invoke("OnDisable");
        }

        internal void Invoke(string message)
        {
            for (Type t = GetType(); t != null && t != typeof(Behaviour); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m == null) continue;
                object result = m.Invoke(this, null);
                if (result is IEnumerator routine && this is MonoBehaviour mb) mb.StartCoroutine(routine);
                return;
            }
        }
    }

    public partial class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) return null;
            var co = new Coroutine(this, routine);
            co.Resume();
            return co;
        }

        public void StopAllCoroutines() => EngineLoop.StopCoroutines(this, null);

        internal override void EngineDeactivate()
        {
            base.EngineDeactivate();
            if (!gameObject.activeInHierarchy || _destroyed) StopAllCoroutines();
        }
    }
}
