// Stand-in for UnityEngine's core object model (UnityEngine.CoreModule/PhysicsModule): Object with fake null,
// GameObject, Component, Behaviour, MonoBehaviour, Transform, ScriptableObject, Camera, Rigidbody, Collider,
// Resources, Application, Screen, Cursor, Random, Debug, coroutine yield types. The frame loop is in UnityEngine.Engine.cs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
    public enum FindObjectsSortMode { None, InstanceID }
    public enum CursorLockMode { None, Locked, Confined }

    public class Object
    {
        static int _nextId;
        internal static readonly List<Object> Live = new List<Object>();   // every Object made, in creation order; destroyed ones are dropped at frame end
        readonly int _id = ++_nextId;
        string _name = "";
        internal bool _destroyed;
        public HideFlags hideFlags { get; set; }

        public Object() { Live.Add(this); }
        public virtual string name { get => _name; set => _name = value; }
        public int GetInstanceID() => _id;
        public override string ToString() => name + " (" + GetType().FullName + ")";
        public override int GetHashCode() => _id;
        public override bool Equals(object other) => (other == null || other is Object) && this == (Object)other;

        static bool Dead(Object o) => ReferenceEquals(o, null) || o._destroyed;
        public static bool operator ==(Object a, Object b) => Dead(a) || Dead(b) ? Dead(a) && Dead(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Dead(o);

        public static void Destroy(Object obj) { if (!Dead(obj)) Engine.PendingDestroy.Add(obj); }
        public static void DestroyImmediate(Object obj) => Engine.DestroyNow(obj);
        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) go.transform.root.gameObject._keep = true;
        }

        /// <summary>
        /// The sort mode is ignored. Results come in creation order, which here is also rising
        /// instance-ID order. Unlike Unity, objects that are neither a GameObject nor a Component,
        /// such as ScriptableObjects, are never returned.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
            => Live.OfType<T>().Where(o => !o._destroyed && (o is Component c ? c.gameObject != null && c.gameObject.activeInHierarchy : o is GameObject g && g.activeInHierarchy)).ToArray();

        // Clones the whole GameObject (a Component clones its GameObject): components' fields copied shallowly,
        // references into the cloned hierarchy remapped; Awake runs on the clone's components afterwards.
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            var src = original as GameObject ?? (original as Component)?.gameObject ?? throw new ArgumentException("Instantiate: not a GameObject or Component");
            var map = new Dictionary<Object, Object>();
            var root = CloneTree(src, null, map);
            root.name = src.name + "(Clone)";
            foreach (var pair in map) if (pair.Key is Component c && !(c is Transform)) CopyFields(c, (Component)pair.Value, map);
            root.transform.position = position; root.transform.rotation = rotation;
            if (root.activeInHierarchy) root.AwakeTree();
            return (T)map[original];
        }

        static GameObject CloneTree(GameObject src, Transform parent, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.name) { _activeSelf = src._activeSelf };
            map[src] = go; map[src.transform] = go.transform;
            if (parent != null) { go.transform._parent = parent; parent._children.Add(go.transform); }
            go.transform._localPos = src.transform._localPos; go.transform._localRot = src.transform._localRot;
            foreach (var c in src._components) if (!(c is Transform)) map[c] = go.AddComponentRaw(c.GetType());
            foreach (var ch in src.transform._children.ToArray()) CloneTree(ch.gameObject, go.transform, map);
            return go;
        }

        static readonly Dictionary<Type, FieldInfo[]> _fields = new Dictionary<Type, FieldInfo[]>();
        static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            var type = from.GetType();
            if (!_fields.TryGetValue(type, out var fs))
            {
                var list = new List<FieldInfo>();
                // Every instance field is copied, private and non-serialized ones included.
                // Unity's Instantiate copies only serialized fields and leaves the rest at their
                // defaults.
                for (var t = type; t != typeof(Object) && t != typeof(Component) && t != typeof(MonoBehaviour); t = t.BaseType)
                    list.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly));
                _fields[type] = fs = list.ToArray();
            }
            foreach (var f in fs)
            {
                object v = f.GetValue(from);
                if (v is Object o && map.TryGetValue(o, out var m)) v = m;
                else if (v is Array a) { var na = (Array)a.Clone(); for (int i = 0; i < na.Length; i++) na.SetValue(Remap(na.GetValue(i), map), i); v = na; }
                else if (v is IList l && v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>))
                { var nl = (IList)Activator.CreateInstance(v.GetType()); foreach (var e in l) nl.Add(Remap(e, map)); v = nl; }
                f.SetValue(to, v);
            }
            if (from is Behaviour b) ((Behaviour)to).enabled = b.enabled;
        }
        static object Remap(object e, Dictionary<Object, Object> map) => e is Object o && map.TryGetValue(o, out var m) ? m : e;
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> _components = new List<Component>();
        internal bool _activeSelf = true, _keep, _prefab;
        public Transform transform { get; }

        public GameObject(string name) { this.name = name; transform = new Transform(); transform._go = this; _components.Add(transform); }

        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => _activeSelf && !_prefab && !_destroyed && (transform._parent == null || transform._parent.gameObject.activeInHierarchy);
        public void SetActive(bool value) { _activeSelf = value; if (activeInHierarchy) AwakeTree(); }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            var c = AddComponentRaw(componentType);
            if (activeInHierarchy) Engine.Awake(c);
            return c;
        }
        internal Component AddComponentRaw(Type t)
        {
            var c = (Component)Activator.CreateInstance(t, true);
            c._go = this; _components.Add(c);
            if (c is MonoBehaviour mb) Engine.Register(mb);
            return c;
        }
        internal void AwakeTree()
        {
            foreach (var c in _components.ToArray()) if (!c._awoken && !c._destroyed) Engine.Awake(c);
            foreach (var ch in transform._children.ToArray()) if (ch.gameObject.activeInHierarchy) ch.gameObject.AwakeTree();
        }

        public T GetComponent<T>() => _components.OfType<T>().FirstOrDefault(c => !((Object)(object)c)._destroyed);
        public T[] GetComponents<T>() => _components.OfType<T>().Where(c => !((Object)(object)c)._destroyed).ToArray();
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (var t = transform; t != null; t = t._parent)
                if (includeInactive || t.gameObject.activeInHierarchy) { var c = t.gameObject.GetComponent<T>(); if (c != null) return c; }
            return default;
        }
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) { var r = new List<T>(); Collect(r, includeInactive); return r.ToArray(); }
        void Collect<T>(List<T> r, bool inactive)
        {
            if (!inactive && !activeInHierarchy) return;
            r.AddRange(GetComponents<T>());
            foreach (var ch in transform._children) ch.gameObject.Collect(r, inactive);
        }
    }

    public class Component : Object
    {
        internal GameObject _go;
        internal bool _awoken;
        public GameObject gameObject => _go;
        public Transform transform => _go?.transform;
        public override string name { get => _go?.name; set { if (_go != null) _go.name = value; } }
        public T GetComponent<T>() => _go.GetComponent<T>();
        public T GetComponentInParent<T>(bool includeInactive = false) => _go.GetComponentInParent<T>(includeInactive);
        public T GetComponentInChildren<T>(bool includeInactive = false) => _go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => _go.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// A plain flag: setting it calls no OnEnable or OnDisable, as it does in Unity.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool _started;
        internal int _addedFrame = Time.frameCount;
        public Coroutine StartCoroutine(IEnumerator routine) => Engine.StartCoroutine(this, routine);
        public void StopCoroutine(Coroutine routine) { if (routine != null) routine.Done = true; }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            var so = (T)Activator.CreateInstance(typeof(T), true);
            // Only Awake is sent, while Unity also calls OnEnable on a newly created
            // ScriptableObject.
            Engine.Message(so, "Awake");
            return so;
        }
    }

    // No scale: world position = parent.position + parent.rotation * localPosition.
    public sealed class Transform : Component
    {
        internal Transform _parent;
        internal readonly List<Transform> _children = new List<Transform>();
        internal Vector3 _localPos;
        internal Quaternion _localRot = Quaternion.identity;

        static Quaternion Inv(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);
        public Vector3 position
        {
            get => _parent == null ? _localPos : _parent.position + _parent.rotation * _localPos;
            set => _localPos = _parent == null ? value : Inv(_parent.rotation) * (value - _parent.position);
        }
        public Quaternion rotation
        {
            get => _parent == null ? _localRot : _parent.rotation * _localRot;
            set => _localRot = _parent == null ? value : Inv(_parent.rotation) * value;
        }
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Transform root => _parent == null ? this : _parent.root;
        public void SetParent(Transform p, bool worldPositionStays = true)
        {
            Vector3 pos = position; Quaternion rot = rotation;
            _parent?._children.Remove(this);
            _parent = p;
            p?._children.Add(this);
            if (worldPositionStays) { position = pos; rotation = rot; }
        }
    }

    public class Camera : Behaviour
    {
        /// <summary>
        /// Tags are not checked: the first enabled Camera on an active GameObject is returned,
        /// while Unity returns only a camera tagged MainCamera.
        /// </summary>
        public static Camera main => FindObjectsByType<Camera>(FindObjectsSortMode.None).FirstOrDefault(c => c.enabled);
    }

    public class Rigidbody : Component
    {
        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }
        Vector3 _velocity;
        bool _sleeping;
        // Setting a velocity wakes the body, as in Unity.
        public Vector3 linearVelocity { get => _velocity; set { _velocity = value; if (value != Vector3.zero) _sleeping = false; } }
        public Vector3 angularVelocity { get; set; }
        public void Sleep() { _sleeping = true; _velocity = angularVelocity = Vector3.zero; }
        public void WakeUp() => _sleeping = false;
        public bool IsSleeping() => _sleeping;
        public Vector3 position { get => transform.position; set => transform.position = value; }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
    }

    public sealed class Coroutine
    {
        internal MonoBehaviour Owner;
        internal readonly Stack<IEnumerator> Stack = new Stack<IEnumerator>();   // a yielded IEnumerator runs in place
        internal bool Done;
        internal Coroutine WaitFor;
        internal double ResumeAt; internal bool Realtime;
        internal int ReadyFrame;
    }
    public sealed class WaitForSeconds { internal readonly float Seconds; public WaitForSeconds(float seconds) => Seconds = seconds; }
    public sealed class WaitForSecondsRealtime { internal readonly float Seconds; public WaitForSecondsRealtime(float time) => Seconds = time; }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().Where(o => !o._destroyed).ToArray();
    }

    public static class Application { public static bool runInBackground { get; set; } }
    /// <summary>
    /// Fixed values, whereas Unity reports the current size of the game window.
    /// </summary>
    public static class Screen { public static int width => 1920; public static int height => 1080; }
    public static class Cursor { public static CursorLockMode lockState { get; set; } public static bool visible { get; set; } = true; }

    public static class Random
    {
        /// <summary>
        /// Seeded with 1 at start, so every run repeats the same sequence until InitState is
        /// called. Unity seeds its generator differently on each run.
        /// </summary>
        static System.Random _rng = new System.Random(1);
        public static void InitState(int seed) => _rng = new System.Random(seed);
        public static float value => (float)_rng.NextDouble();
        public static int Range(int minInclusive, int maxExclusive) => maxExclusive <= minInclusive ? minInclusive : _rng.Next(minInclusive, maxExclusive);
        /// <summary>
        /// NextDouble stays below 1, so maxInclusive itself is never returned, unlike Unity's float
        /// Range, which can return it.
        /// </summary>
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;
        public static Vector3 insideUnitSphere
        {
            get { while (true) { var v = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f)); if (v.sqrMagnitude <= 1f) return v; } }
        }
        public static Vector2 insideUnitCircle
        {
            get { while (true) { var v = new Vector2(Range(-1f, 1f), Range(-1f, 1f)); if (v.x * v.x + v.y * v.y <= 1f) return v; } }
        }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
    }
}
