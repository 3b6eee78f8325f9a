// Stand-in for the Unity engine's object model (UnityEngine.Object, GameObject, Component,
// Transform, MonoBehaviour, ScriptableObject, Resources), written from the calls of the plug-in
// and of the game stand-in. Awake runs when a behaviour becomes active, OnDestroy when it is
// destroyed, and Instantiate copies a hierarchy the way the engine's serializer does.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Threading;

namespace UnityEngine
{
    public class Object
    {
        private static int _nextId;
        [NonSerialized] private int _id;
        [NonSerialized] internal bool _destroyed;

        public Object() { NewId(); }

        private void NewId() => _id = Interlocked.Increment(ref _nextId);

        public virtual string name { get; set; }

        public int GetInstanceID() => _id;

        // A destroyed object compares equal to null, as in the engine.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a._destroyed, bNull = b is null || b._destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        /// <summary>
        /// Equals compares references only, so a destroyed object is not Equals(null) here, unlike
        /// Unity, where Equals treats a destroyed object as equal to null, as == does.
        /// </summary>
        public override bool Equals(object other) => ReferenceEquals(this, other);

        public override int GetHashCode() => _id;

        // There is no frame end here, so Destroy acts at once.
        public static void Destroy(Object obj) => DestroyImmediate(obj);

        public static void DestroyImmediate(Object obj)
        {
            if (obj is null || obj._destroyed) return;
            obj.OnDestroying();
        }

        internal virtual void OnDestroying() => _destroyed = true;

        // The stand-in loads no scenes, so every object already outlives a scene load.
        public static void DontDestroyOnLoad(Object target) { }

        public static T Instantiate<T>(T original) where T : Object
        {
            if (original is GameObject go) return (T)(Object)Instantiate(go, null);
            // MemberwiseClone is a shallow copy that also carries [NonSerialized] fields, so a
            // list field such as SE_Stats.m_mods is shared with the original; Unity's Instantiate
            // copies only serialized data and gives the clone its own lists.
            var copy = (T)original.MemberwiseClone();
            copy.NewId();
            copy.name = original.name + "(Clone)";
            return copy;
        }

        public static GameObject Instantiate(GameObject original, Transform parent)
        {
            // Shells first, so that references into the copied hierarchy can be remapped.
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var clone = Shell(original, map);
            var pairs = new List<KeyValuePair<object, object>>(map);
            foreach (var pair in pairs)
                if (pair.Key is Component c && !(c is Transform))
                    CopyFields(pair.Key, pair.Value, typeof(Component), map);
            clone.name = original.name + "(Clone)";
            clone.transform.SetParent(parent, false);
            return clone;
        }

        private static GameObject Shell(GameObject original, Dictionary<object, object> map)
        {
            var copy = new GameObject(original.name) { _active = original._active };
            map[original] = copy;
            map[original.transform] = copy.transform;
            foreach (var c in original._components)
            {
                if (c is Transform) continue;
                var cc = (Component)Activator.CreateInstance(c.GetType(), true);
                cc._gameObject = copy;
                copy._components.Add(cc);
                map[c] = cc;
            }
            foreach (var child in original.transform._children)
            {
                var childCopy = Shell(child.gameObject, map);
                childCopy.transform._parent = copy.transform;
                copy.transform._children.Add(childCopy.transform);
            }
            return copy;
        }

        // Copies the serialized fields declared below stopAt: engine objects outside the
        // hierarchy (assets) are shared, plain classes, lists and arrays are copied.
        private static void CopyFields(object src, object dst, Type stopAt, Dictionary<object, object> map)
        {
            for (var t = src.GetType(); t != null && t != stopAt; t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsNotSerialized) f.SetValue(dst, CloneValue(f.GetValue(src), map));
        }

        private static object CloneValue(object value, Dictionary<object, object> map)
        {
            if (value == null) return null;
            if (map.TryGetValue(value, out var mapped)) return mapped;
            var type = value.GetType();
            if (value is Object || type.IsValueType || value is string) return value;
            if (value is Delegate) return null;
            if (value is Array array)
            {
                var copy = Array.CreateInstance(type.GetElementType(), array.Length);
                map[value] = copy;
                for (int i = 0; i < array.Length; i++) copy.SetValue(CloneValue(array.GetValue(i), map), i);
                return copy;
            }
            if (value is IList list && type.IsGenericType)
            {
                var copy = (IList)Activator.CreateInstance(type);
                map[value] = copy;
                foreach (var item in list) copy.Add(CloneValue(item, map));
                return copy;
            }
            // The serializer leaves classes it can't serialize out, as null.
            if ((type.Attributes & TypeAttributes.Serializable) == 0) return null;
            var obj = RuntimeHelpers.GetUninitializedObject(type);
            map[value] = obj;
            CopyFields(value, obj, null, map);
            return obj;
        }
    }

    public sealed class GameObject : Object
    {
        // Every game object, so that Resources can find them; weak so that the garbage
        // collector still frees the ones nobody holds.
        private static readonly List<WeakReference<GameObject>> _all = new List<WeakReference<GameObject>>();

        [NonSerialized] internal readonly List<Component> _components = new List<Component>();
        [NonSerialized] internal bool _active = true;

        public GameObject(string name)
        {
            this.name = name;
            var t = new Transform { _gameObject = this };
            _components.Add(t);
            lock (_all) _all.Add(new WeakReference<GameObject>(this));
        }

        public Transform transform => (Transform)_components[0];

        public bool activeInHierarchy => _active && (transform._parent == null || transform._parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            _active = value;
            Wake();
        }

        public T AddComponent<T>() where T : Component
        {
            var c = (T)Activator.CreateInstance(typeof(T), true);
            c._gameObject = this;
            _components.Add(c);
            Wake();
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (var c in _components)
                if (c is T found) return found;
            return default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }

        private void Collect<T>(List<T> found, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            foreach (var c in _components)
                if (c is T t) found.Add(t);
            foreach (var child in transform._children) child.gameObject.Collect(found, includeInactive);
        }

        /// <summary>Calls the named method, public or not, on every behaviour of this object.</summary>
        public void SendMessage(string methodName)
        {
            // A name that no behaviour declares does nothing here, unlike Unity, whose default
            // SendMessage logs an error when there is no receiver.
            foreach (var c in _components.ToArray())
                if (c is MonoBehaviour b) b.Call(methodName);
        }

        // Awake runs once, for the behaviours of the active part of this hierarchy.
        internal void Wake()
        {
            if (!activeInHierarchy) return;
            foreach (var c in _components.ToArray())
                if (c is MonoBehaviour b && !b._awoken && !b._destroyed)
                {
                    b._awoken = true;
                    b.Call("Awake");
                }
            foreach (var child in transform._children.ToArray()) child.gameObject.Wake();
        }

        internal override void OnDestroying()
        {
            foreach (var child in transform._children.ToArray()) child.gameObject.OnDestroying();
            foreach (var c in _components.ToArray()) c.OnDestroying();
            transform.SetParent(null, false);
            base.OnDestroying();
        }

        internal static IEnumerable<GameObject> All()
        {
            var live = new List<GameObject>();
            lock (_all)
            {
                _all.RemoveAll(w => !w.TryGetTarget(out var go) || go._destroyed);
                foreach (var w in _all) if (w.TryGetTarget(out var go)) live.Add(go);
            }
            return live;
        }
    }

    public class Component : Object
    {
        [NonSerialized] internal GameObject _gameObject;

        public GameObject gameObject => _gameObject;

        public Transform transform => _gameObject.transform;

        public override string name { get => _gameObject?.name; set => _gameObject.name = value; }

        public T GetComponent<T>() => _gameObject.GetComponent<T>();

        public T[] GetComponentsInChildren<T>(bool includeInactive) => _gameObject.GetComponentsInChildren<T>(includeInactive);

        internal override void OnDestroying()
        {
            if (this is MonoBehaviour b && b._awoken) b.Call("OnDestroy");
            _gameObject._components.Remove(this);
            base.OnDestroying();
        }
    }

    public class Transform : Component
    {
        [NonSerialized] internal Transform _parent;
        [NonSerialized] internal readonly List<Transform> _children = new List<Transform>();

        internal Transform() { }

        public Transform parent => _parent;

        public int childCount => _children.Count;

        public Transform GetChild(int index) => _children[index];

        /// <summary>
        /// Only a direct child with exactly this name matches; Unity's Find also follows a path
        /// separated by '/' down the hierarchy.
        /// </summary>
        public Transform Find(string n) => _children.Find(c => c.name == n);

        public void SetParent(Transform p, bool worldPositionStays)
        {
            _parent?._children.Remove(this);
            _parent = p;
            p?._children.Add(this);
            gameObject.Wake();
        }

        internal override void OnDestroying() => _destroyed = true;
    }

    public class MonoBehaviour : Component
    {
        [NonSerialized] internal bool _awoken;

        internal void Call(string methodName)
        {
            for (var t = GetType(); t != typeof(MonoBehaviour); t = t.BaseType)
            {
                var m = t.GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m == null) continue;
                // An exception from the called method reaches the caller with its own stack trace,
                // so a throwing Awake also stops AddComponent, SetActive or Instantiate; Unity
                // logs such exceptions and lets the caller go on.
                try { m.Invoke(this, null); }
                catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
                return;
            }
        }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Awake and OnEnable are not called on the new instance, unlike Unity, which calls them
        /// from CreateInstance.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            // Only live game objects and their components are searched, so ScriptableObjects,
            // materials and other assets are never found, unlike Unity, which also returns loaded
            // assets.
            var found = new List<T>();
            foreach (var go in GameObject.All())
            {
                if (go is T t) found.Add(t);
                foreach (var c in go._components)
                    if (c is T tc) found.Add(tc);
            }
            return found.ToArray();
        }
    }
}
