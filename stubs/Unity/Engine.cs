// Stand-in for Unity's player loop: object lifetime (Awake, OnEnable, Start, Destroy at the end of the frame),
// the frame loop (50 frames a second of game time: Update, coroutines, Invoke, LateUpdate, OnGUI), Instantiate's copy.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Stubs
{
    public static class Engine
    {
        public const float Step = 0.02f;
        internal static readonly List<GameObject> objects = new List<GameObject>();
        static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        static readonly List<KeyValuePair<Object, float>> pendingDestroy = new List<KeyValuePair<Object, float>>();
        static readonly Dictionary<string, MethodInfo> methods = new Dictionary<string, MethodInfo>();
        public static int FrameCount;
        public static float GameTime;
        /// <summary>Runs after each frame (the host reads standard input and network here).</summary>
        public static event Action AfterFrame;
        /// <summary>Called when a message method throws: Unity logs it and goes on.</summary>
        public static Action<Exception> OnError = e => Debug.LogException(e);

        internal sealed class Routine
        {
            internal MonoBehaviour Owner;
            internal Stack<IEnumerator> Stack = new Stack<IEnumerator>();
            internal IEnumerator Body;
            internal object Wait;
            internal float Until;
            internal bool done;
        }
        internal sealed class Invocation { internal string Method; internal float At; internal float Repeat; }

        internal static void Register(GameObject go) { objects.Add(go); }

        internal static MethodInfo FindMethod(Type t, string name)
        {
            string key = t.FullName + ":" + name;
            MethodInfo m;
            if (methods.TryGetValue(key, out m)) return m;
            for (var tt = t; tt != null && tt != typeof(MonoBehaviour) && m == null; tt = tt.BaseType)
                m = tt.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                      .FirstOrDefault(x => x.Name == name && x.GetParameters().Length <= 1 && !x.IsGenericMethodDefinition);
            methods[key] = m;
            return m;
        }

        internal static object Call(MonoBehaviour b, string name, object arg = null)
        {
            var m = FindMethod(b.GetType(), name);
            if (m == null) return null;
            try { return m.Invoke(b, m.GetParameters().Length == 1 ? new[] { arg } : null); }
            catch (TargetInvocationException e) { OnError(e.InnerException); }
            return null;
        }

        internal static void Send(GameObject go, string name, object arg)
        {
            foreach (var b in go.components.OfType<MonoBehaviour>().ToList()) Call(b, name, arg);
        }

        internal static void Added(Component c)
        {
            var mb = c as MonoBehaviour;
            if (mb == null) return;
            behaviours.Add(mb);
            if (c.gameObject.activeInHierarchy) Wake(mb);
        }

        static void Wake(MonoBehaviour mb)
        {
            if (!mb.awoken) { mb.awoken = true; Call(mb, "Awake"); }
            if (mb.enabledValue && !mb.destroyed && mb.gameObject.activeInHierarchy) Call(mb, "OnEnable");
        }

        internal static void ActiveChanged(GameObject go, bool nowActive)
        {
            foreach (var c in go.components.OfType<MonoBehaviour>().ToList())
            {
                if (nowActive) Wake(c);
                else if (c.awoken && c.enabledValue) { Call(c, "OnDisable"); c.routines.Clear(); }
            }
            foreach (var child in go.transform.children.ToList())
                if (child.gameObject.activeSelf) ActiveChanged(child.gameObject, nowActive);
        }

        internal static IEnumerable<Object> Find(Type t, bool inactive)
        {
            foreach (var go in objects.ToList())
            {
                if (go.destroyed || go.isPrefab || (!inactive && !go.activeInHierarchy)) continue;
                if (t == typeof(GameObject)) { yield return go; continue; }
                foreach (var c in go.components) if (!c.destroyed && t.IsInstanceOfType(c)) yield return c;
            }
        }

        // ---------- destroy ----------
        internal static void DestroyLater(Object o, float t)
        {
            if (ReferenceEquals(o, null)) return;
            pendingDestroy.Add(new KeyValuePair<Object, float>(o, Time.time + t));
        }

        internal static void DestroyNow(Object o)
        {
            if (ReferenceEquals(o, null) || o.destroyed) return;
            var go = o as GameObject;
            if (go != null)
            {
                foreach (var child in go.transform.children.ToList()) DestroyNow(child.gameObject);
                foreach (var c in go.components.Skip(1).ToList()) DestroyNow(c);
                go.destroyed = true;
                go.transform.destroyed = true;
                if (go.transform.parentRef != null) go.transform.parentRef.children.Remove(go.transform);
                objects.Remove(go);
                return;
            }
            var mb = o as MonoBehaviour;
            if (mb != null)
            {
                if (mb.awoken && mb.enabledValue && mb.gameObject.activeInHierarchy) Call(mb, "OnDisable");
                if (mb.awoken) Call(mb, "OnDestroy");
                behaviours.Remove(mb);
                mb.routines.Clear();
            }
            var comp = o as Component;
            if (comp is Transform) { DestroyNow(comp.gameObject); return; }
            o.destroyed = true;
            if (comp != null && comp.gameObject != null) comp.gameObject.components.Remove(comp);
        }

        // ---------- Instantiate ----------
        internal static Object Clone(Object original, Transform parent, Vector3? pos, Quaternion? rot)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject src = original as GameObject ?? ((Component)original).gameObject;
            var map = new Dictionary<Object, Object>();
            GameObject copy = CopyTree(src, map);
            copy.name = src.name + "(Clone)";
            copy.transform.SetParent(parent, false);
            // The source's local position and rotation become the copy's own even when no parent
            // is given, so a cloned child lands at its local offsets in world space, while Unity
            // keeps the original's world position and rotation.
            copy.transform.localPosition = src.transform.localPosition;
            copy.transform.localRotation = src.transform.localRotation;
            if (pos.HasValue) copy.transform.position = pos.Value;
            if (rot.HasValue) copy.transform.rotation = rot.Value;
            foreach (var pair in map.ToList()) if (pair.Key is Component) CopyFields(pair.Key, pair.Value, map);
            Activate(copy);
            return original is GameObject ? copy : map[original];
        }

        static GameObject CopyTree(GameObject src, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.name);
            go.SetActiveQuiet(false);
            go.layer = src.layer; go.tag = src.tag;
            map[src] = go;
            if (src.transform is RectTransform) RectTransform.Replace(go);
            map[src.transform] = go.transform;
            go.transform.localScale = src.transform.localScale;
            foreach (var c in src.components.Skip(1))
            {
                var nc = (Component)Activator.CreateInstance(c.GetType(), true);
                nc.gameObjectRef = go;
                if (c is Behaviour b) ((Behaviour)nc).enabledValue = b.enabledValue;
                go.components.Add(nc);
                map[c] = nc;
            }
            foreach (var child in src.transform.children)
            {
                var cc = CopyTree(child.gameObject, map);
                cc.transform.SetParent(go.transform, false);
                cc.transform.localPosition = child.localPosition;
                cc.transform.localRotation = child.localRotation;
                cc.activeSelfValue = child.gameObject.activeSelfValue;
            }
            go.activeSelfValue = src.activeSelfValue;
            return go;
        }

        static void Activate(GameObject go)
        {
            foreach (var c in go.components.OfType<MonoBehaviour>()) behaviours.Add(c);
            foreach (Transform child in go.transform.children) Register2(child.gameObject);
            if (go.activeInHierarchy) ActiveChanged(go, true);
        }
        static void Register2(GameObject go)
        {
            foreach (var c in go.components.OfType<MonoBehaviour>()) behaviours.Add(c);
            foreach (Transform child in go.transform.children) Register2(child.gameObject);
        }

        // Unity copies the serialised fields: public ones and [SerializeField] ones, of serialisable types.
        static void CopyFields(object from, object to, Dictionary<Object, Object> map)
        {
            for (var t = from.GetType(); t != null && t != typeof(MonoBehaviour) && t != typeof(Component) && t != typeof(object); t = t.BaseType)
            {
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly || f.IsNotSerialized) continue;
                    if (!f.IsPublic && f.GetCustomAttribute<SerializeField>() == null) continue;
                    object v = f.GetValue(from);
                    object nv;
                    if (CopyValue(v, f.FieldType, map, out nv)) f.SetValue(to, nv);
                }
            }
        }

        static bool CopyValue(object v, Type type, Dictionary<Object, Object> map, out object result)
        {
            result = v;
            // A null field stays null in the copy, while Unity's serializer fills a null field of
            // a plain serializable class with a new instance.
            if (v == null) return !type.IsValueType;
            if (type.IsPrimitive || type.IsEnum || type == typeof(string) || type.IsValueType) return true;
            if (v is Object o) { Object m; if (map.TryGetValue(o, out m)) result = m; return true; }
            if (type.IsArray)
            {
                var a = (Array)v; var et = type.GetElementType();
                var na = Array.CreateInstance(et, a.Length);
                for (int i = 0; i < a.Length; i++) { object e; CopyValue(a.GetValue(i), et, map, out e); na.SetValue(e, i); }
                result = na; return true;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var et = type.GetGenericArguments()[0];
                var nl = (IList)Activator.CreateInstance(type);
                foreach (var e in (IList)v) { object ne; CopyValue(e, et, map, out ne); nl.Add(ne); }
                result = nl; return true;
            }
            if (type.IsClass && type.IsSerializable && !typeof(Delegate).IsAssignableFrom(type))
            {
                var copy = Activator.CreateInstance(v.GetType(), true);
                CopyFields(v, copy, map);
                result = copy; return true;
            }
            return false;
        }

        // ---------- coroutines ----------
        internal static Coroutine Start(MonoBehaviour owner, IEnumerator body)
        {
            var r = new Routine { Owner = owner, Body = body };
            r.Stack.Push(body);
            var co = new Coroutine { routine = r };
            Advance(r);
            if (!r.done) owner.routines.Add(r);
            return co;
        }

        static bool Ready(Routine r, bool endOfFrame)
        {
            object w = r.Wait;
            if (w == null) return !endOfFrame;
            if (w is WaitForEndOfFrame) return endOfFrame;
            if (endOfFrame) return false;
            if (w is WaitForSeconds || w is WaitForSecondsRealtime) return Time.time >= r.Until;
            if (w is WaitUntil wu) return wu.cond();
            if (w is WaitWhile ww) return !ww.cond();
            if (w is Coroutine c) return c.routine.done;
            // Any other yield, WaitForFixedUpdate included, resumes in the next frame's pass after
            // Update, while Unity resumes WaitForFixedUpdate after the FixedUpdate calls.
            return true;
        }

        static void Advance(Routine r)
        {
            while (r.Stack.Count > 0)
            {
                var top = r.Stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { OnError(e); r.done = true; return; }
                if (!more) { r.Stack.Pop(); continue; }
                object y = top.Current;
                if (y is IEnumerator nested) { r.Stack.Push(nested); continue; }
                r.Wait = y;
                if (y is WaitForSeconds ws) r.Until = Time.time + ws.seconds;
                // WaitForSecondsRealtime counts game time here, just like WaitForSeconds, while
                // Unity waits in unscaled real time.
                if (y is WaitForSecondsRealtime wr) r.Until = Time.time + wr.seconds;
                return;
            }
            r.done = true;
        }

        static void RunRoutines(bool endOfFrame)
        {
            foreach (var b in behaviours.ToList())
            {
                if (b.destroyed || b.routines.Count == 0) continue;
                foreach (var r in b.routines.ToList())
                {
                    if (r.done || b.destroyed) continue;
                    if (!b.gameObject.activeInHierarchy) continue;
                    if (Ready(r, endOfFrame)) Advance(r);
                }
                b.routines.RemoveAll(r => r.done);
            }
        }

        // ---------- the frame ----------
        /// <summary>One frame: Start, Update, coroutines, Invoke, LateUpdate, OnGUI, end of frame, destroys.</summary>
        public static void Frame()
        {
            FrameCount++;
            GameTime += Step;
            Input.BeginFrame();
            var live = behaviours.ToList();
            foreach (var b in live) if (Runs(b) && !b.started) { b.started = true; Call(b, "Start"); }
            // FixedUpdate runs exactly once per frame, right after the Start pass, while Unity
            // calls it zero or more times per frame at its own fixed timestep.
            foreach (var b in live) if (Runs(b) && b.started) Call(b, "FixedUpdate");
            foreach (var b in live) if (Runs(b) && b.started) Call(b, "Update");
            RunRoutines(false);
            foreach (var b in live)
            {
                if (!Runs(b) || b.invokes.Count == 0) continue;
                foreach (var i in b.invokes.ToList())
                {
                    if (Time.time < i.At) continue;
                    if (i.Repeat < 0f) b.invokes.Remove(i); else i.At += Math.Max(i.Repeat, Step);
                    Call(b, i.Method);
                }
            }
            foreach (var b in live) if (Runs(b) && b.started) Call(b, "LateUpdate");
            // OnGUI gets one call per frame here, while Unity calls it once or more per frame,
            // once for each GUI event such as layout and repaint.
            Gui.Frame(() => { foreach (var b in behaviours.ToList()) if (Runs(b) && b.started) Call(b, "OnGUI"); });
            RunRoutines(true);
            foreach (var d in pendingDestroy.ToList())
                if (d.Value <= Time.time) { pendingDestroy.Remove(d); DestroyNow(d.Key); }
            Input.EndFrame();
            AfterFrame?.Invoke();
        }

        static bool Runs(MonoBehaviour b) { return !b.destroyed && b.enabledValue && b.awoken && b.gameObject.activeInHierarchy; }

        /// <summary>Runs frames for this many seconds of game time.</summary>
        public static void Run(float seconds)
        {
            int n = Math.Max(1, (int)Math.Round(seconds / Step));
            for (int i = 0; i < n; i++) Frame();
        }

        /// <summary>Runs frames until cond holds or maxSeconds of game time have passed; true if it held.
        /// Frames are paced in real time when realtime is set (to wait for another process).</summary>
        public static bool RunUntil(Func<bool> cond, float maxSeconds, bool realtime = false)
        {
            float end = GameTime + maxSeconds;
            while (GameTime < end)
            {
                if (cond()) return true;
                Frame();
                if (realtime) System.Threading.Thread.Sleep(20);
            }
            return cond();
        }

        /// <summary>Unloads the scene: destroys every object not kept by DontDestroyOnLoad.</summary>
        public static void Reset()
        {
            foreach (var go in objects.ToList())
                if (!go.destroyed && go.transform.parentRef == null && !go.keep && !go.isPrefab) DestroyNow(go);
            pendingDestroy.Clear();
            Input.Clear();
            Gui.Reset();
        }

        /// <summary>A prefab: an object outside the scene that gets no messages; Instantiate makes live copies.</summary>
        public static GameObject Prefab(string name, params Type[] components)
        {
            var go = new GameObject(name);
            go.isPrefab = true;
            foreach (var c in components) go.AddComponent(c);
            return go;
        }

        internal static void SetActiveQuiet(this GameObject go, bool v) { go.activeSelfValue = v; }

        /// <summary>Unity's OnApplicationQuit on every behaviour, then OnDestroy of all.</summary>
        public static void Quit()
        {
            foreach (var b in behaviours.ToList()) if (b.awoken && !b.destroyed) Call(b, "OnApplicationQuit");
            foreach (var go in objects.ToList()) if (!go.destroyed && go.transform.parentRef == null) DestroyNow(go);
        }
    }
}
