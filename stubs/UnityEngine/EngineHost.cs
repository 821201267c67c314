// Stand-in for the Unity engine: the player loop (Awake, OnEnable, Start, Update, LateUpdate, coroutines,
// Invoke, destruction, scene loads), run one frame at a time by the start program or by tests.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public static class EngineHost
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        private static readonly HashSet<GameObject> pending = new HashSet<GameObject>();
        private static bool building;
        private static readonly List<Coroutine> coroutines = new List<Coroutine>();
        private static readonly List<InvokeEntry> invokes = new List<InvokeEntry>();
        private static readonly List<(Object obj, float time)> destroyQueue = new List<(Object, float)>();
        private static readonly Dictionary<(Type, string), MethodInfo> methodCache = new Dictionary<(Type, string), MethodInfo>();
        internal static readonly Stopwatch clock = Stopwatch.StartNew();
        private static double lastFrameTime;
        internal static Action endOfFrame;

        /// <summary>Every line the engine printed (logs and screen), for the start and tests to read.</summary>
        public static readonly List<string> Output = new List<string>();
        public static bool Echo = true;
        public static bool QuitRequested { get; internal set; }
        public static int ExitCode { get; internal set; }

        private class InvokeEntry
        {
            public MonoBehaviour target;
            public string method;
            public float time;
            public float repeat;
        }

        /// <summary>Forgets every object and scene, as a fresh player start.</summary>
        public static void Reset()
        {
            foreach (var go in objects.Where(o => !o.destroyed && o.transform.parent == null).ToList()) DestroyNow(go);
            foreach (var go in objects.ToList()) go.destroyed = true;
            objects.Clear();
            pending.Clear();
            coroutines.Clear();
            invokes.Clear();
            destroyQueue.Clear();
            lock (Output) Output.Clear();
            QuitRequested = false;
            ExitCode = 0;
            Time.Reset();
            Input.Reset();
            SceneManagement.SceneManager.Reset();
            PlayerPrefs.Reload();
            Application.targetFrameRate = -1;
            Application.isBatchMode = Environment.GetCommandLineArgs().Contains("-batchmode");
            lastFrameTime = clock.Elapsed.TotalSeconds;
        }

        internal static void Print(string line)
        {
            lock (Output) Output.Add(line);
            if (Echo) Console.WriteLine(line);
        }

        public static bool OutputContains(string text)
        {
            lock (Output) return Output.Any(l => l.Contains(text));
        }

        // ---------------- object registry ----------------

        internal static void RegisterNew(GameObject go)
        {
            objects.Add(go);
            if (building) pending.Add(go);
        }

        internal static bool IsAwakeAllowed(GameObject go) => !pending.Contains(go);

        /// <summary>Builds objects without waking them, then wakes them all, as a scene load does.</summary>
        public static void Build(Action build)
        {
            bool outer = building;
            building = true;
            try { build(); }
            finally { building = outer; }
            if (outer) return;
            var created = objects.Where(pending.Contains).ToList();
            pending.Clear();
            foreach (var go in created)
            {
                if (go.destroyed || go.transform.root.gameObject.isPrefab || !go.activeInHierarchy) continue;
                WakeObject(go);
            }
        }

        /// <summary>Keeps a GameObject out of every scene, as a prefab asset.</summary>
        public static GameObject MakePrefab(GameObject go)
        {
            go.isPrefab = true;
            return go;
        }

        /// <summary>Sets a field by name, private [SerializeField] ones too, as scene loading does.</summary>
        public static void SetField(object target, string field, object value)
        {
            for (Type t = target.GetType(); t != null; t = t.BaseType)
            {
                var f = t.GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (f != null) { f.SetValue(target, value); return; }
            }
            throw new MissingFieldException(target.GetType().Name, field);
        }

        internal static IEnumerable<T> FindAll<T>() where T : Object
        {
            foreach (var go in objects.ToList())
            {
                if (go.destroyed || !go.IsLive || !go.activeInHierarchy) continue;
                if (go is T asT) { yield return asT; continue; }
                foreach (var c in go.components.ToList())
                {
                    if (c is T t && !c.destroyed) yield return t;
                }
            }
        }

        private static void WakeObject(GameObject go)
        {
            foreach (var c in go.components.ToList()) AwakeComponent(c);
        }

        internal static void AwakeComponent(Component c)
        {
            if (c is not Behaviour b || b.destroyed || b.gameObjectRef.destroyed) return;
            if (!b.awoken)
            {
                b.awoken = true;
                Send(b, "Awake");
            }
            if (b.enabledFlag && !b.onEnableCalled && !b.destroyed && b.gameObjectRef.activeInHierarchy)
            {
                b.onEnableCalled = true;
                Send(b, "OnEnable");
            }
        }

        internal static void Activate(GameObject go)
        {
            WakeObject(go);
            foreach (var child in go.transform.children.ToList())
            {
                if (child.gameObject.activeInHierarchy) Activate(child.gameObject);
            }
        }

        internal static void Deactivate(GameObject go)
        {
            foreach (var c in go.components.ToList())
            {
                if (c is Behaviour b && b.onEnableCalled)
                {
                    b.onEnableCalled = false;
                    Send(b, "OnDisable");
                }
            }
            foreach (var child in go.transform.children.ToList())
            {
                if (child.gameObject.activeSelf) Deactivate(child.gameObject);
            }
        }

        internal static void ScreenPanel(GameObject go, bool shown)
        {
            if (go.GetComponentsInChildren<UI.UIBehaviour>(true).Length == 0 && go.GetComponent<CanvasGroup>() == null) return;
            Print($"[screen] {go.name} {(shown ? "shown" : "hidden")}");
        }

        // ---------------- messages ----------------

        internal static MethodInfo FindMethod(Type type, string name)
        {
            var key = (type, name);
            if (methodCache.TryGetValue(key, out var m)) return m;
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(mi => mi.Name == name);
                if (m != null) break;
            }
            methodCache[key] = m;
            return m;
        }

        internal static object Send(Component target, string message, params object[] args)
        {
            var m = FindMethod(target.GetType(), message);
            if (m == null) return null;
            try
            {
                object result = m.Invoke(target, m.GetParameters().Length == 0 ? null : args);
                if (result is IEnumerator routine && target is MonoBehaviour mb) mb.StartCoroutine(routine);
                return result;
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
                return null;
            }
        }

        /// <summary>Sends a message such as OnApplicationPause to every live behaviour.</summary>
        public static void Broadcast(string message, params object[] args)
        {
            foreach (var b in LiveBehaviours()) Send(b, message, args);
        }

        private static List<MonoBehaviour> LiveBehaviours()
        {
            var result = new List<MonoBehaviour>();
            foreach (var go in objects.ToList())
            {
                if (go.destroyed || !go.IsLive || !go.activeInHierarchy) continue;
                foreach (var c in go.components)
                {
                    if (c is MonoBehaviour mb && !mb.destroyed && mb.awoken) result.Add(mb);
                }
            }
            return result;
        }

        // ---------------- frames ----------------

        /// <summary>Runs one frame: input, Start, Update, coroutines, Invoke, LateUpdate, then end of frame.</summary>
        public static void Step()
        {
            double now = clock.Elapsed.TotalSeconds;
            float dt = (float)Math.Min(now - lastFrameTime, 0.3333);
            lastFrameTime = now;
            Time.Advance(dt);
            Input.BeginFrame();

            var behaviours = LiveBehaviours();
            foreach (var b in behaviours)
            {
                if (!b.started && b.enabledFlag && !b.destroyed && b.gameObjectRef.activeInHierarchy)
                {
                    b.started = true;
                    Send(b, "Start");
                }
            }
            foreach (var b in behaviours)
            {
                if (b.started && b.enabledFlag && !b.destroyed && b.gameObjectRef.activeInHierarchy) Send(b, "Update");
            }
            RunInvokes();
            RunCoroutines();
            foreach (var b in LiveBehaviours())
            {
                if (b.started && b.enabledFlag && !b.destroyed && b.gameObjectRef.activeInHierarchy) Send(b, "LateUpdate");
            }
            EndOfFrame();
        }

        private static void EndOfFrame()
        {
            float t = Time.time;
            var due = destroyQueue.Where(d => d.time <= t).ToList();
            destroyQueue.RemoveAll(d => d.time <= t);
            foreach (var d in due) DestroyNow(d.obj);
            var action = endOfFrame;
            endOfFrame = null;
            action?.Invoke();
        }

        /// <summary>Sleeps so that frames come at Application.targetFrameRate (60 when unset).</summary>
        public static void Pace()
        {
            // An unset rate of -1 paces frames at 60 here, unlike a Unity desktop player, where -1
            // renders as fast as it can unless vsync limits it.
            int fps = Application.targetFrameRate > 0 ? Application.targetFrameRate : 60;
            double next = lastFrameTime + 1.0 / fps;
            double wait = next - clock.Elapsed.TotalSeconds;
            if (wait > 0) Thread.Sleep(TimeSpan.FromSeconds(wait));
        }

        /// <summary>Runs paced frames until the condition holds or the time (real seconds) runs out.</summary>
        public static bool RunUntil(Func<bool> condition, float seconds = 10f)
        {
            double end = clock.Elapsed.TotalSeconds + seconds;
            while (clock.Elapsed.TotalSeconds < end)
            {
                if (condition()) return true;
                Pace();
                Step();
            }
            return condition();
        }

        public static void RunFor(float seconds) => RunUntil(() => false, seconds);

        public static void RunFrames(int count)
        {
            for (int i = 0; i < count; i++) { Pace(); Step(); }
        }

        /// <summary>The end of the player: OnApplicationQuit, every object destroyed, and open web requests let finish.</summary>
        public static void Shutdown()
        {
            Broadcast("OnApplicationQuit");
            foreach (var go in objects.Where(o => !o.destroyed && o.transform.parent == null && !o.isPrefab).ToList()) DestroyNow(go);
            Networking.UnityWebRequest.WaitForOpenRequests(3000);
        }

        // ---------------- destruction ----------------

        internal static void ScheduleDestroy(Object obj, float delay)
        {
            destroyQueue.Add((obj, Time.time + delay));
        }

        internal static void DestroyNow(Object obj)
        {
            if (Object.IsDead(obj)) return;
            if (obj is GameObject go)
            {
                foreach (var child in go.transform.children.ToList()) DestroyNow(child.gameObject);
                bool live = go.IsLive;
                foreach (var c in go.components.ToList())
                {
                    if (c is Behaviour b && live) DisableAndDestroy(b);
                    c.destroyed = true;
                }
                go.destroyed = true;
                go.transform.parentRef?.children.Remove(go.transform);
                objects.Remove(go);
                coroutines.RemoveAll(co => co.owner.gameObjectRef == go);
                invokes.RemoveAll(i => i.target.gameObjectRef == go);
            }
            else if (obj is Component c && c is not Transform)
            {
                if (c is Behaviour b && c.gameObjectRef.IsLive) DisableAndDestroy(b);
                c.destroyed = true;
                c.gameObjectRef.components.Remove(c);
                coroutines.RemoveAll(co => co.owner == c);
                invokes.RemoveAll(i => i.target == c);
            }
            else
            {
                obj.destroyed = true;
            }
        }

        private static void DisableAndDestroy(Behaviour b)
        {
            if (b.onEnableCalled)
            {
                b.onEnableCalled = false;
                Send(b, "OnDisable");
            }
            if (b.awoken) Send(b, "OnDestroy");
        }

        /// <summary>Destroys every object of the current scene (not DontDestroyOnLoad ones, not prefabs).</summary>
        internal static void UnloadSceneObjects()
        {
            foreach (var go in objects.Where(o => !o.destroyed && o.transform.parent == null && !o.isPrefab && !o.dontDestroyOnLoad).ToList())
            {
                DestroyNow(go);
            }
        }

        // ---------------- instantiate ----------------

        internal static T Clone<T>(T original, (Vector3 pos, Quaternion rot)? placement) where T : Object
        {
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null) throw new ArgumentException("Instantiate needs a GameObject or a Component");
            var map = new Dictionary<Object, Object>();
            bool outer = building;
            building = true;
            GameObject copy;
            try { copy = CloneTree(source, null, map); }
            finally { building = outer; }
            foreach (var pair in map) CopyFields(pair.Key, pair.Value, map);
            copy.name = source.name + "(Clone)";
            if (placement.HasValue)
            {
                copy.transform.position = placement.Value.pos;
                copy.transform.rotation = placement.Value.rot;
            }
            if (!outer)
            {
                foreach (var go in map.Values.OfType<GameObject>()) pending.Remove(go);
                if (copy.activeInHierarchy) Activate(copy);
            }
            return (T)map[original];
        }

        private static GameObject CloneTree(GameObject source, Transform parent, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name) { tag = source.tag, layer = source.layer };
            copy.activeSelfFlag = source.activeSelfFlag;
            map[source] = copy;
            map[source.transform] = copy.transform;
            copy.transform.localPosition = source.transform.localPosition;
            copy.transform.localRotation = source.transform.localRotation;
            copy.transform.localScale = source.transform.localScale;
            if (parent != null) copy.transform.SetParent(parent, false);
            foreach (var c in source.components.Skip(1))
            {
                var cc = (Component)Activator.CreateInstance(c.GetType());
                cc.gameObjectRef = copy;
                copy.components.Add(cc);
                map[c] = cc;
            }
            foreach (var child in source.transform.children.ToList()) CloneTree(child.gameObject, copy.transform, map);
            return copy;
        }

        private static void CopyFields(Object from, Object to, Dictionary<Object, Object> map)
        {
            if (from is GameObject || from is Transform) return;
            if (from is Behaviour fb) ((Behaviour)to).enabledFlag = fb.enabledFlag;
            for (Type t = from.GetType(); t != null && t != typeof(Component) && t != typeof(Object); t = t.BaseType)
            {
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // Unlike Unity, which skips field types it cannot serialize (such as
                    // Dictionary) so that they keep their fresh values in the copy, here any
                    // public or [SerializeField] field is copied, by reference for such types.
                    bool serialized = (f.IsPublic || f.IsDefined(typeof(SerializeField))) && !f.IsDefined(typeof(NonSerializedAttribute)) && !f.IsInitOnly;
                    if (!serialized || typeof(Delegate).IsAssignableFrom(f.FieldType)) continue;
                    f.SetValue(to, Remap(f.GetValue(from), map));
                }
            }
        }

        private static object Remap(object value, Dictionary<Object, Object> map)
        {
            if (value is Object o && map.TryGetValue(o, out var mapped)) return mapped;
            if (value is Array arr && !arr.GetType().GetElementType().IsValueType)
            {
                var copy = (Array)arr.Clone();
                for (int i = 0; i < copy.Length; i++) copy.SetValue(Remap(copy.GetValue(i), map), i);
                return copy;
            }
            if (value is Array varr) return varr.Clone();
            // Lists and serializable class instances are returned as they are, so the clone shares
            // them with the original. Unity's Instantiate deep-copies such serialized fields, and
            // remaps any Object references inside them.
            return value;
        }

        // ---------------- coroutines and invoke ----------------

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine(owner, routine);
            coroutines.Add(co);
            co.Advance();
            return co;
        }

        internal static void StopCoroutines(MonoBehaviour owner, IEnumerator routine)
        {
            foreach (var co in coroutines.Where(c => c.owner == owner && (routine == null || c.IsRunning(routine))).ToList()) co.Stop();
        }

        private static void RunCoroutines()
        {
            foreach (var co in coroutines.ToList())
            {
                if (co.done) continue;
                if (Object.IsDead(co.owner) || !co.owner.gameObjectRef.activeInHierarchy) { co.Stop(); continue; }
                if (co.Ready()) co.Advance();
            }
            coroutines.RemoveAll(c => c.done);
        }

        internal static void AddInvoke(MonoBehaviour target, string method, float time, float repeat)
        {
            invokes.Add(new InvokeEntry { target = target, method = method, time = Time.time + time, repeat = repeat });
        }

        internal static void CancelInvoke(MonoBehaviour target, string method)
        {
            invokes.RemoveAll(i => i.target == target && (method == null || i.method == method));
        }

        internal static bool IsInvoking(MonoBehaviour target, string method) => invokes.Any(i => i.target == target && i.method == method);

        private static void RunInvokes()
        {
            foreach (var entry in invokes.ToList())
            {
                if (Object.IsDead(entry.target)) { invokes.Remove(entry); continue; }
                if (Time.time < entry.time || !entry.target.gameObjectRef.activeInHierarchy) continue;
                if (entry.repeat > 0) entry.time = Math.Max(entry.time + entry.repeat, Time.time);
                else invokes.Remove(entry);
                Send(entry.target, entry.method);
            }
        }
    }

    public class YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset() { }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed class WaitForSecondsRealtime : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSecondsRealtime(float seconds) { this.seconds = seconds; }
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        private readonly Func<bool> predicate;
        public WaitUntil(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting => !predicate();
    }

    public sealed class WaitWhile : CustomYieldInstruction
    {
        private readonly Func<bool> predicate;
        public WaitWhile(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting => predicate();
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        private readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        private object waiting;
        private float waitUntilTime;
        internal bool done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            stack.Push(routine);
        }

        internal bool IsRunning(IEnumerator routine) => stack.Contains(routine);
        internal void Stop() { done = true; stack.Clear(); }

        internal bool Ready()
        {
            switch (waiting)
            {
                case null: return true;
                case WaitForSeconds _: return Time.time >= waitUntilTime;
                case WaitForSecondsRealtime _: return Time.realtimeSinceStartup >= waitUntilTime;
                case CustomYieldInstruction cyi: return !cyi.keepWaiting;
                case Coroutine co: return co.done;
                case AsyncOperation op: return op.isDone;
                default: return true;
            }
        }

        internal void Advance()
        {
            waiting = null;
            while (stack.Count > 0 && !done)
            {
                IEnumerator top = stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    Stop();
                    return;
                }
                if (done) return;
                if (!moved) { stack.Pop(); continue; }
                object y = top.Current;
                if (y is IEnumerator nested && y is not CustomYieldInstruction) { stack.Push(nested); continue; }
                waiting = y;
                if (y is WaitForSeconds ws) waitUntilTime = Time.time + ws.seconds;
                if (y is WaitForSecondsRealtime wr) waitUntilTime = Time.realtimeSinceStartup + wr.seconds;
                return; // any other value waits one frame, as yield null
            }
            done = true;
        }
    }

    public class AsyncOperation : YieldInstruction
    {
        internal volatile bool doneFlag;
        internal float progressValue;
        public bool isDone => doneFlag;
        public float progress => doneFlag ? 1f : progressValue;
        public virtual bool allowSceneActivation { get; set; } = true;
    }
}
