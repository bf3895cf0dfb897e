// Stand-in for Unity's player loop and Time (UnityEngine.CoreModule), driven from the host side: Engine runs frames
// with a fixed step, calls the messages by name, runs coroutines and end-of-frame destroys, and holds the key state.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static partial class Time
    {
        public static float time => (float)Engine._time;
        public static float unscaledTime => (float)Engine._unscaled;
        /// <summary>
        /// Both deltaTime and unscaledDeltaTime are always 1/60 here, whereas Unity reports the
        /// measured time of each frame.
        /// </summary>
        public static float deltaTime => Engine.DeltaTime;
        public static float unscaledDeltaTime => Engine.DeltaTime;
        public static int frameCount => Engine._frame;
    }

    public static class Engine
    {
        public const float DeltaTime = 1f / 60f;
        public static bool LegacyInputDisabled;
        internal static double _time, _unscaled, _fixedAcc;
        internal static int _frame;
        internal static readonly List<Object> PendingDestroy = new List<Object>();
        static readonly List<MonoBehaviour> _behaviours = new List<MonoBehaviour>();
        static readonly List<Coroutine> _routines = new List<Coroutine>();
        static readonly HashSet<KeyCode> _held = new HashSet<KeyCode>(), _down = new HashSet<KeyCode>(), _releaseAfter = new HashSet<KeyCode>();
        static readonly List<(KeyCode key, int op)> _keyOps = new List<(KeyCode, int)>();   // op: 0 press, 1 hold, 2 release
        static readonly Dictionary<(Type, string), MethodInfo> _messages = new Dictionary<(Type, string), MethodInfo>();
        static bool _dirty;

        public static void Frames(int n) { for (int i = 0; i < n; i++) Frame(); }

        public static void Frame()
        {
            _frame++; _time += DeltaTime; _unscaled += DeltaTime;
            foreach (var (k, op) in _keyOps)
            {
                if (op == 2) { _held.Remove(k); continue; }
                if (_held.Add(k)) _down.Add(k);
                if (op == 0) _releaseAfter.Add(k); else _releaseAfter.Remove(k);
            }
            _keyOps.Clear();

            foreach (var b in _behaviours.ToArray())
                if (!b._started && b._awoken && b._addedFrame < _frame && Alive(b))
                {
                    b._started = true;
                    if (Message(b, "Start") is IEnumerator e) StartCoroutine(b, e);
                }
            // Fixed steps of Time.fixedDeltaTime (one a frame by default); a sleeping body stays put.
            _fixedAcc = Math.Min(_fixedAcc + DeltaTime, Time.maximumDeltaTime);
            for (float step = Time.fixedDeltaTime; _fixedAcc >= step - 1e-6; _fixedAcc -= step)
            {
                Call("FixedUpdate");
                // Physics here only moves each non-kinematic, awake body by linearVelocity times
                // the step; unlike Unity, no gravity, forces, drag or collisions act on it.
                foreach (var rb in Object.FindObjectsByType<Rigidbody>(FindObjectsSortMode.None))
                    if (!rb.isKinematic && !rb.IsSleeping()) rb.transform.position += rb.linearVelocity * step;
            }
            Call("Update");
            RunCoroutines();
            Call("LateUpdate");
            GUIHost.RunOnGUI(CallOnGUI);
            while (PendingDestroy.Count > 0)
            {
                var list = PendingDestroy.ToArray(); PendingDestroy.Clear();
                foreach (var o in list) DestroyNow(o);
            }
            Compact();
            _down.Clear();
            foreach (var k in _releaseAfter) _held.Remove(k);
            _releaseAfter.Clear();
        }

        public static void PressKey(KeyCode k) => _keyOps.Add((k, 0));
        public static void HoldKey(KeyCode k) => _keyOps.Add((k, 1));
        public static void ReleaseKey(KeyCode k) => _keyOps.Add((k, 2));
        public static bool IsHeld(KeyCode k) => _held.Contains(k);
        public static bool WasPressedThisFrame(KeyCode k) => _down.Contains(k);

        // A scene load: every scene object not marked DontDestroyOnLoad is destroyed now.
        public static void LoadScene()
        {
            foreach (var go in AllObjects().Where(g => g.transform._parent == null && !g._keep).ToList()) DestroyNow(go);
            Compact();
        }

        // Live scene objects (prefabs made by NewPrefab are assets, not listed).
        public static IEnumerable<GameObject> AllObjects() => Object.Live.OfType<GameObject>().Where(g => !g._destroyed && !g._prefab).ToList();

        // A prefab asset: never active in the scene (no Awake, no messages, not found by FindObjectsByType), survives
        // scene loads; Object.Instantiate makes live copies of it.
        public static GameObject NewPrefab(string name) => new GameObject(name) { _prefab = true };

        public static void CallOnGUI()
        {
            foreach (var b in _behaviours.ToArray())
                if (b._awoken && Alive(b) && Find(b.GetType(), "OnGUI") != null) Message(b, "OnGUI");
        }

        static bool Alive(MonoBehaviour b) => !b._destroyed && b.enabled && b.gameObject.activeInHierarchy;

        static void Call(string name)
        {
            foreach (var b in _behaviours.ToArray()) if (b._started && Alive(b)) Message(b, name);
        }

        internal static void Register(MonoBehaviour b) => _behaviours.Add(b);
        internal static void Awake(Component c) { c._awoken = true; if (c is MonoBehaviour) Message(c, "Awake"); }

        static MethodInfo Find(Type t, string name)
        {
            if (_messages.TryGetValue((t, name), out var m)) return m;
            for (var x = t; m == null && x != null && x != typeof(MonoBehaviour) && x != typeof(ScriptableObject); x = x.BaseType)
                m = x.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return _messages[(t, name)] = m;
        }

        // Calls a message by name; an exception is printed and the frame carries on, as Unity logs it.
        internal static object Message(Object o, string name)
        {
            var m = Find(o.GetType(), name);
            if (m == null) return null;
            try { return m.Invoke(o, null); }
            catch (TargetInvocationException e) { Console.WriteLine("Exception in " + o.GetType().Name + "." + name + ": " + e.InnerException); return null; }
        }

        /// <summary>
        /// Destroying a Transform is quietly ignored here, whereas Unity refuses it and logs an
        /// error.
        /// </summary>
        internal static void DestroyNow(Object o)
        {
            if (!o) return;
            _dirty = true;
            if (o is GameObject go)
            {
                foreach (var ch in go.transform._children.ToArray()) DestroyNow(ch.gameObject);
                foreach (var c in go._components.ToArray()) Kill(c);
                go.transform._parent?._children.Remove(go.transform);
                go._destroyed = true;
            }
            else if (o is Transform) return;
            else if (o is Component c) { Kill(c); c.gameObject._components.Remove(c); }
            else o._destroyed = true;
        }

        static void Kill(Component c)
        {
            if (c._awoken && c is MonoBehaviour mb) { Message(c, "OnDestroy"); StopCoroutines(mb); }
            c._destroyed = true;
        }

        static void Compact()
        {
            if (!_dirty) return;
            _dirty = false;
            Object.Live.RemoveAll(o => o._destroyed);
            _behaviours.RemoveAll(b => b._destroyed);
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine { Owner = owner };
            c.Stack.Push(routine);
            _routines.Add(c);
            Step(c);
            return c;
        }

        internal static void StopCoroutines(MonoBehaviour owner) { foreach (var c in _routines) if (c.Owner == (object)owner) c.Done = true; }

        static void RunCoroutines()
        {
            foreach (var c in _routines.ToArray())
            {
                if (c.Done) continue;
                if (!c.Owner || !c.Owner.gameObject.activeInHierarchy) { c.Done = true; continue; }
                if (c.WaitFor != null ? !c.WaitFor.Done : c.ReadyFrame > _frame || c.ResumeAt > (c.Realtime ? _unscaled : _time) + 1e-6) continue;
                Step(c);
            }
            _routines.RemoveAll(c => c.Done);
        }

        // Runs a coroutine to its next yield; a yielded IEnumerator runs in place, a yielded Coroutine is waited for.
        static void Step(Coroutine c)
        {
            c.WaitFor = null; c.ResumeAt = 0;
            while (!c.Done)
            {
                var e = c.Stack.Peek();
                try
                {
                    if (!e.MoveNext()) { c.Stack.Pop(); if (c.Stack.Count == 0) c.Done = true; continue; }
                }
                catch (Exception ex) { Console.WriteLine("Exception in coroutine of " + c.Owner?.GetType().Name + ": " + ex); c.Done = true; break; }
                c.ReadyFrame = _frame + 1;
                switch (e.Current)
                {
                    case IEnumerator inner: c.Stack.Push(inner); continue;
                    case Coroutine child: if (child.Done) continue; c.WaitFor = child; return;
                    case WaitForSeconds w: c.ResumeAt = _time + w.Seconds; c.Realtime = false; return;
                    case WaitForSecondsRealtime w: c.ResumeAt = _unscaled + w.Seconds; c.Realtime = true; return;
                    default: return;
                }
            }
            foreach (var p in _routines.ToArray()) if (p.WaitFor == c && !p.Done) Step(p);
        }
    }
}
