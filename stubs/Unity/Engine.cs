// Stand-in for the Unity engine's player loop (UnityEngine): the host calls Engine.Frame() to run
// one frame - Start, FixedUpdate, collisions, Update, coroutines, Invoke timers, LateUpdate, OnGUI, then the objects
// destroyed this frame go. Also Time, Debug, Resources, Application and Screen.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Engine
    {
        internal const string DontDestroyScene = "DontDestroyOnLoad";
        internal static string ActiveScene = "Init";
        /// <summary>While a scene's content is being built, new objects belong to that scene.</summary>
        internal static string Building;
        /// <summary>While above 0, new objects are assets (prefabs): in no scene, never awake.</summary>
        public static int MakingAssets;

        private static readonly List<GameObject> objects = new List<GameObject>();
        private static readonly List<Object> destroyQueue = new List<Object>();
        private static readonly List<Timer> timers = new List<Timer>();
        private static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>Every exception a behaviour threw during a frame, as Unity would log it.</summary>
        public static readonly List<Exception> Errors = new List<Exception>();
        public static event Action<Exception> ErrorLogged;

        internal sealed class Timer { public string Method; public float At; public float Every; public Action Action; }

        internal static void Register(GameObject go) => objects.Add(go);
        internal static IEnumerable<GameObject> AllObjects() => objects.Where(g => !g.destroyed && !g.isAsset);

        internal static IEnumerable<T> Find<T>(bool includeInactive) where T : Object
        {
            foreach (var go in objects.ToArray())
            {
                if (go.destroyed || go.isAsset || (!includeInactive && !go.activeInHierarchy)) continue;
                if (go is T g) { yield return g; continue; }
                foreach (var c in go.components.ToArray())
                    if (!c.destroyed && c is T t) yield return t;
            }
        }

        internal static IEnumerable<T> FindAll<T>() where T : Object
        {
            foreach (var go in objects.ToArray())
            {
                if (go.destroyed) continue;
                if (go is T g) { yield return g; continue; }
                foreach (var c in go.components.ToArray()) if (!c.destroyed && c is T t) yield return t;
            }
            foreach (var a in Resources.assets.ToArray()) if (a is T t && !a.destroyed && !(a is GameObject)) yield return t;
        }

        internal static MethodInfo Method(Type type, string name)
        {
            if (methods.TryGetValue((type, name), out var m)) return m;
            for (var t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
                if (m != null) break;
            }
            methods[(type, name)] = m;
            return m;
        }

        /// <summary>Sends a message such as "Update" to one behaviour; an exception is logged, not thrown.</summary>
        internal static void Call(MonoBehaviour mb, string name)
        {
            var m = Method(mb.GetType(), name);
            if (m == null) return;
            try
            {
                var r = m.Invoke(mb, null);
                if (r is IEnumerator e && (name == "Start")) mb.StartCoroutine(e);
            }
            catch (TargetInvocationException e) { Log(e.InnerException ?? e); }
        }

        /// <summary>Logs an exception the way Unity's player loop does, without stopping the frame.</summary>
        public static void Report(Exception e) => Log(e);

        internal static void Log(Exception e)
        {
            Errors.Add(e);
            Debug.LogException(e);
            ErrorLogged?.Invoke(e);
        }

        internal static void Added(Component c)
        {
            if (c is MonoBehaviour mb && c.gameObject.activeInHierarchy && !c.gameObject.isAsset)
            {
                mb.awoken = true;
                Call(mb, "Awake");
                if (mb.enabled && !mb.destroyed && mb.gameObject.activeInHierarchy) Call(mb, "OnEnable");
            }
        }

        internal static void ActivationChanged(GameObject root, bool active)
        {
            if (root.isAsset) return;
            var all = new List<GameObject>();
            Walk(root, all);
            foreach (var go in all)
            {
                if (!go.activeSelfFlag) continue;
                foreach (var c in go.components.ToArray())
                {
                    if (!(c is MonoBehaviour mb) || mb.destroyed) continue;
                    if (active)
                    {
                        if (!mb.awoken) { mb.awoken = true; Call(mb, "Awake"); }
                        if (mb.enabled && !mb.destroyed) Call(mb, "OnEnable");
                    }
                    else
                    {
                        if (mb.enabled && mb.awoken) Call(mb, "OnDisable");
                        mb.StopAllCoroutines();
                    }
                }
            }
        }

        private static void Walk(GameObject go, List<GameObject> into)
        {
            into.Add(go);
            foreach (var t in go.transform.children.ToArray())
                if (t.gameObject.activeSelfFlag) Walk(t.gameObject, into);
        }

        internal static void DestroyLater(Object obj) { if (!destroyQueue.Contains(obj)) destroyQueue.Add(obj); }
        internal static void After(float seconds, Action action) => timers.Add(new Timer { At = Time.time + seconds, Action = action });

        internal static void DestroyNow(Object obj)
        {
            if (obj.destroyed) return;
            if (obj is GameObject go)
            {
                foreach (var child in go.transform.children.ToArray()) DestroyNow(child.gameObject);
                bool active = go.activeInHierarchy;
                foreach (var c in go.components.ToArray())
                {
                    if (c is MonoBehaviour mb)
                    {
                        if (active && mb.enabled && mb.awoken) Call(mb, "OnDisable");
                        if (mb.awoken) Call(mb, "OnDestroy");
                        mb.StopAllCoroutines();
                        mb.CancelInvoke();
                    }
                    c.destroyed = true;
                }
                go.transform.parentT?.children.Remove(go.transform);
                go.destroyed = true;
                objects.Remove(go);
            }
            else if (obj is Transform t)
            {
                // Destroying a Transform here destroys its whole GameObject, unlike Unity, which
                // refuses to destroy a Transform and logs an error instead.
                DestroyNow(t.gameObject);
            }
            else if (obj is Component c)
            {
                if (c is MonoBehaviour mb && c.gameObject != null)
                {
                    if (c.gameObject.activeInHierarchy && mb.enabled && mb.awoken) Call(mb, "OnDisable");
                    if (mb.awoken) Call(mb, "OnDestroy");
                    mb.StopAllCoroutines();
                    mb.CancelInvoke();
                }
                c.destroyed = true;
                c.gameObject?.components.Remove(c);
            }
            else
            {
                obj.destroyed = true;
                Resources.assets.Remove(obj);
            }
        }

        /// <summary>Runs one frame of dt seconds.</summary>
        public static void Frame(float dt = 0.02f)
        {
            Time.Advance(dt);
            var behaviours = Behaviours();
            foreach (var mb in behaviours)
                if (!mb.started && Live(mb)) { mb.started = true; Call(mb, "Start"); }
            // FixedUpdate runs exactly once per Frame whatever dt and Time.fixedDeltaTime are,
            // unlike Unity, which runs it zero or more times a frame to keep pace with fixed time.
            foreach (var mb in behaviours) if (mb.started && Live(mb)) Call(mb, "FixedUpdate");
            Physics.Collide();
            foreach (var mb in behaviours) if (mb.started && Live(mb)) Call(mb, "Update");
            foreach (var timer in timers.Where(t => t.At <= Time.time).ToList())
            {
                timers.Remove(timer);
                try { timer.Action(); } catch (Exception e) { Log(e); }
            }
            foreach (var mb in Behaviours())
            {
                if (mb.destroyed || !mb.gameObject.activeInHierarchy) continue;
                foreach (var inv in mb.invokes.Where(i => i.At <= Time.time).ToList())
                {
                    if (inv.Every >= 0f) inv.At += Math.Max(inv.Every, 0.0001f); else mb.invokes.Remove(inv);
                    Call(mb, inv.Method);
                }
                foreach (var co in mb.coroutines.ToList())
                    if (!co.done && co.lastFrame != Time.frameCount && Ready(co)) Step(co);
            }
            foreach (var mb in behaviours) if (mb.started && Live(mb)) Call(mb, "LateUpdate");
            // Immediate-mode GUI: Enter or Escape pressed this frame comes as a key event, then a repaint.
            var kb = InputSystem.Keyboard.current;
            // Unlike Unity, OnGUI here never gets a Layout event, mouse events or keys other than
            // Enter and Escape; Unity sends a Layout event ahead of the others.
            foreach (var e in new[] { (InputSystem.Key.Enter, KeyCode.Return), (InputSystem.Key.Escape, KeyCode.Escape) }
                .Where(k => kb != null && kb[k.Item1].wasPressedThisFrame)
                .Select(k => new Event { type = EventType.KeyDown, keyCode = k.Item2 }).Append(new Event { type = EventType.Repaint }))
            {
                Event.current = e;
                foreach (var mb in behaviours) if (mb.started && Live(mb)) Call(mb, "OnGUI");
            }
            foreach (var obj in destroyQueue.ToList()) { destroyQueue.Remove(obj); DestroyNow(obj); }
        }

        /// <summary>Runs frames for the given seconds of game time.</summary>
        public static void Run(float seconds, float dt = 0.02f)
        {
            int n = Math.Max(1, (int)Math.Round(seconds / dt));
            for (int i = 0; i < n; i++) Frame(dt);
        }

        private static bool Live(MonoBehaviour mb) => !mb.destroyed && mb.enabled && mb.gameObject.activeInHierarchy;

        private static List<MonoBehaviour> Behaviours()
        {
            var list = new List<MonoBehaviour>();
            foreach (var go in objects.ToArray())
                if (!go.destroyed && !go.isAsset && go.activeInHierarchy)
                    foreach (var c in go.components) if (c is MonoBehaviour mb && !mb.destroyed) list.Add(mb);
            return list;
        }

        private static bool Ready(Coroutine co)
        {
            switch (co.waiting)
            {
                case null: return true;
                case WaitForSeconds _: return Time.time >= co.waitUntil;
                case WaitForSecondsRealtime _: return Time.unscaledTime >= co.waitUntilReal;
                case WaitUntil w: return w.predicate();
                case WaitWhile w: return !w.predicate();
                case Coroutine inner: return inner.done;
                case CustomYieldInstruction c: return !c.keepWaiting;
                // WaitForEndOfFrame and WaitForFixedUpdate land here, so they resume in the next
                // frame's coroutine pass after Update, unlike Unity, which resumes them at the end
                // of the same frame or after the next physics step.
                default: return true;
            }
        }

        internal static void Step(Coroutine co)
        {
            co.lastFrame = Time.frameCount;
            co.waiting = null;
            while (!co.done && co.stack.Count > 0)
            {
                var top = co.stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e) { Log(e); co.done = true; break; }
                if (!moved)
                {
                    co.stack.Pop();
                    if (co.stack.Count == 0) co.done = true;
                    continue;
                }
                var cur = top.Current;
                if (cur is IEnumerator nested) { co.stack.Push(nested); continue; }
                if (cur is WaitForSeconds w) co.waitUntil = Time.time + w.seconds;
                if (cur is WaitForSecondsRealtime r) co.waitUntilReal = Time.unscaledTime + r.waitTime;
                co.waiting = cur;
                return;
            }
            co.done = true;
            co.owner?.coroutines.Remove(co);
        }

        internal static Object Clone(Object original, Transform parent, bool worldStays, Vector3? pos, Quaternion? rot)
        {
            if (original is GameObject go) return CloneTree(go, parent, worldStays, pos, rot);
            if (original is Component c)
            {
                var copy = CloneTree(c.gameObject, parent, worldStays, pos, rot);
                int index = c.gameObject.components.IndexOf(c);
                return copy.components[index];
            }
            var o = (Object)Activator.CreateInstance(original.GetType(), true);
            CopyFields(original, o, new Dictionary<object, object>(), typeof(Object));
            o.name = original.name + "(Clone)";
            return o;
        }

        private static GameObject CloneTree(GameObject source, Transform parent, bool worldStays, Vector3? pos, Quaternion? rot)
        {
            var map = new Dictionary<object, object>();
            var copy = CopyNode(source, map);
            copy.name = source.name + "(Clone)";
            foreach (var pair in map.ToList())
                if (pair.Key is Component from && !(from is Transform)) CopyFields(from, (Component)pair.Value, map, typeof(Component));
            var t = copy.transform;
            if (parent != null)
            {
                t.parentT = parent; parent.children.Add(t); copy.sceneName = null;
                if (worldStays) { t.position = source.transform.position; t.rotation = source.transform.rotation; }
            }
            else copy.sceneName = Building ?? ActiveScene;
            if (pos.HasValue) t.position = pos.Value;
            if (rot.HasValue) t.rotation = rot.Value;
            if (copy.activeInHierarchy)
            {
                var all = new List<GameObject>();
                Walk(copy, all);
                foreach (var g in all)
                    foreach (var comp in g.components.ToArray())
                        if (comp is MonoBehaviour mb && !mb.awoken && !mb.destroyed)
                        {
                            mb.awoken = true; Call(mb, "Awake");
                            if (mb.enabled && !mb.destroyed) Call(mb, "OnEnable");
                        }
            }
            return copy;
        }

        private static GameObject CopyNode(GameObject source, Dictionary<object, object> map)
        {
            var st = source.transform;
            var go = new GameObject(source.name, st is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes);
            go.activeSelfFlag = source.activeSelfFlag;
            go.layer = source.layer; go.tag = source.tag; go.hideFlags = source.hideFlags;
            map[source] = go;
            var t = go.transform;
            t.localPos = st.localPos; t.localRot = st.localRot; t.localScl = st.localScl;
            if (st is RectTransform sr && t is RectTransform tr) sr.CopyTo(tr);
            map[st] = t;
            foreach (var c in source.components)
            {
                if (c is Transform || c.destroyed) continue;
                var nc = (Component)Activator.CreateInstance(c.GetType(), true);
                nc.gameObject = go;
                if (c is Behaviour b) ((Behaviour)nc).SetEnabledSilently(b.enabled);
                go.components.Add(nc);
                map[c] = nc;
            }
            foreach (var child in st.children)
            {
                var cc = CopyNode(child.gameObject, map);
                cc.transform.parentT = t; t.children.Add(cc.transform); cc.sceneName = null;
            }
            return go;
        }

        // Unity copies serialized fields: public ones and [SerializeField] ones; references into
        // the copied tree point at the copies.
        private static void CopyFields(object from, object to, Dictionary<object, object> map, Type stop)
        {
            for (var type = from.GetType(); type != null && type != stop && type != typeof(MonoBehaviour) && type != typeof(Behaviour); type = type.BaseType)
            {
                foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly || f.IsNotSerialized) continue;
                    // The host's own types keep all their state; a plug-in script keeps what Unity
                    // serializes of it.
                    if (!f.IsPublic && f.GetCustomAttribute<SerializeField>() == null && type.Assembly != typeof(Engine).Assembly) continue;
                    f.SetValue(to, Remap(f.GetValue(from), map));
                }
            }
        }

        private static object Remap(object v, Dictionary<object, object> map)
        {
            if (v == null) return null;
            if (v is Object o) return map.TryGetValue(o, out var n) ? n : o;
            if (v is Array arr && !(v is string))
            {
                var copy = (Array)arr.Clone();
                for (int i = 0; i < copy.Length; i++) copy.SetValue(Remap(arr.GetValue(i), map), i);
                return copy;
            }
            var type = v.GetType();
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(type);
                foreach (var item in (IList)v) list.Add(Remap(item, map));
                return list;
            }
            // A [Serializable] class is copied with its fields, as Unity serializes it.
            if (type.IsClass && type.IsSerializable && !(v is string) && !(v is Delegate))
            {
                if (map.TryGetValue(v, out var done)) return done;
                var copy = System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(type);
                map[v] = copy;
                for (var t = type; t != null && t != typeof(object); t = t.BaseType)
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        f.SetValue(copy, Remap(f.GetValue(v), map));
                return copy;
            }
            return v;
        }

        /// <summary>Unloads the active scene's objects, keeping what DontDestroyOnLoad kept.</summary>
        internal static void UnloadScene()
        {
            foreach (var go in objects.ToArray())
                if (!go.destroyed && !go.isAsset && go.transform.parentT == null && go.sceneName != DontDestroyScene)
                    DestroyNow(go);
            foreach (var obj in destroyQueue.ToList()) { destroyQueue.Remove(obj); DestroyNow(obj); }
        }
    }

    public class YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction { internal readonly float seconds; public WaitForSeconds(float seconds) { this.seconds = seconds; } }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset() { }
    }
    public sealed class WaitForSecondsRealtime : CustomYieldInstruction
    {
        public float waitTime;
        private readonly float until;
        public WaitForSecondsRealtime(float time) { waitTime = time; until = Time.unscaledTime + time; }
        public override bool keepWaiting => Time.unscaledTime < until;
    }
    public sealed class WaitUntil : CustomYieldInstruction
    {
        internal readonly Func<bool> predicate;
        public WaitUntil(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting => !predicate();
    }
    public sealed class WaitWhile : CustomYieldInstruction
    {
        internal readonly Func<bool> predicate;
        public WaitWhile(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting => predicate();
    }

    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class HideInInspector : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class RangeAttribute : Attribute { public RangeAttribute(float min, float max) { } }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)] public sealed class RequireComponent : Attribute { public RequireComponent(Type t) { } }
    [AttributeUsage(AttributeTargets.Class)] public sealed class DisallowMultipleComponent : Attribute { }

    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; } = 0.02f;
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; } = 0.02f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        /// <summary>
        /// fixedTime is simply time here, unlike Unity, where it moves in steps of fixedDeltaTime.
        /// </summary>
        public static float fixedTime => time;
        /// <summary>
        /// This grows only by the dt given to each Frame, unlike Unity, where it follows the wall
        /// clock.
        /// </summary>
        public static float realtimeSinceStartup => unscaledTime;
        public static float timeSinceLevelLoad => time - levelLoaded;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; private set; }
        internal static float levelLoaded;

        internal static void Advance(float dt)
        {
            frameCount++;
            unscaledDeltaTime = dt;
            unscaledTime += dt;
            deltaTime = dt * timeScale;
            time += deltaTime;
        }
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Debug
    {
        public static void Log(object message) => Write(LogType.Log, message?.ToString());
        public static void LogWarning(object message) => Write(LogType.Warning, message?.ToString());
        public static void LogError(object message) => Write(LogType.Error, message?.ToString());
        public static void LogException(Exception e) => Write(LogType.Exception, e.ToString());
        private static void Write(LogType type, string text)
        {
            // Plain Log messages are never printed here, only raised to logMessageReceived, unlike
            // Unity, which writes every message to its log; for an exception the stack argument is
            // the whole exception text, and it is empty otherwise.
            if (type != LogType.Log) Console.Error.WriteLine($"[Unity {type}] {text}");
            Application.Raise(text ?? "", type == LogType.Exception ? text : "", type);
        }
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        public static bool isPlaying => true;
        /// <summary>
        /// A fixed value here, whereas Unity returns the version set for the project.
        /// </summary>
        public static string version => "1.0.stand-in";
        /// <summary>
        /// Defaults to the system temp folder and can be set, unlike Unity, where it is a read-only
        /// folder for the application.
        /// </summary>
        public static string persistentDataPath { get; set; } = System.IO.Path.GetTempPath();
        public static int targetFrameRate { get; set; } = -1;
        /// <summary>
        /// Does nothing here; in a Unity player it quits the application.
        /// </summary>
        public static void Quit() { }
        internal static void Raise(string text, string stack, LogType type) => logMessageReceived?.Invoke(text, stack, type);
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed defaults that the host may set, unlike Unity, where these are read-only and report
        /// the real screen size.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class Resources
    {
        internal static readonly List<Object> assets = new List<Object>();

        /// <summary>Stand-in's own call: makes an asset (a prefab, a texture, data) loadable by name.</summary>
        public static void Register(Object asset)
        {
            if (asset is GameObject go) go.isAsset = true;
            if (!assets.Contains(asset)) assets.Add(asset);
        }

        /// <summary>
        /// Matches an asset's name against the whole path, unlike Unity, which loads by path under
        /// a Resources folder.
        /// </summary>
        public static T Load<T>(string path) where T : Object =>
            assets.OfType<T>().FirstOrDefault(a => !a.destroyed && a.name == path);
        public static Object Load(string path) => assets.FirstOrDefault(a => !a.destroyed && a.name == path);
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Engine.FindAll<T>().Distinct().ToArray();
    }
}
