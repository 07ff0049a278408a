// Stand-in for UnityEngine (core module): the host that plays Unity's part — scenes, the frame loop and messages.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace UnityStandIn
{
    public static class Host
    {
        /// Start of each frame, before any Update.
        public static event Action EarlyFrame;
        /// After each FixedUpdate pass (Time.deltaTime is the fixed step while it runs).
        public static event Action FixedStep;
        /// After all Update calls and coroutines, before LateUpdate.
        public static event Action AfterUpdate;
        /// After LateUpdate.
        public static event Action AfterLateUpdate;
        /// When the world is reset (static registries clear themselves).
        public static event Action Resetting;

        /// Simulated length of a frame in unscaled seconds.
        public static float FrameTime { get; set; } = 1f / 60f;

        static readonly List<(string name, Action build)> s_scenes = new List<(string, Action)>();
        internal static int s_assetDepth, s_deferDepth;
        internal static bool s_inEndOfFrame;
        static readonly List<Component> s_deferred = new List<Component>();
        static readonly List<Behaviour> s_behaviours = new List<Behaviour>();
        static bool s_behavioursDirty;
        static readonly List<Behaviour> s_startQueue = new List<Behaviour>();

        // ---------------- scenes ----------------
        /// Registers the builder of a scene; its build index is the registration order.
        public static void RegisterScene(string name, Action build)
        {
            int i = s_scenes.FindIndex(s => s.name == name);
            if (i >= 0) s_scenes[i] = (name, build); else s_scenes.Add((name, build));
        }
        public static bool HasScene(string name) => s_scenes.Any(s => s.name == name);
        internal static int SceneIndex(string name) => s_scenes.FindIndex(s => s.name == name);
        internal static void BuildScene(string name) => Build(s_scenes[SceneIndex(name)].build);

        /// Runs a builder as a scene load does: Awake/OnEnable of what it creates run after it returns
        /// (in DefaultExecutionOrder order), so the builder can set fields first.
        public static void Build(Action build)
        {
            s_deferDepth++;
            try { build?.Invoke(); }
            catch (Exception e) { Debug.LogException(e); }
            finally { s_deferDepth--; }
            if (s_deferDepth > 0) return;
            var list = s_deferred.ToList(); s_deferred.Clear();
            foreach (var c in list.OrderBy(c => ExecOrder(c.GetType())))
                if (!c.m_dead && c.m_gameObject is not null && c.m_gameObject.Live) Wake(c);
        }

        /// Makes a prefab/asset GameObject: it and what `build` creates belong to no scene, get no messages
        /// and are not found by Find*; Instantiate makes live copies.
        public static GameObject Prefab(string name, Action<GameObject> build = null)
        {
            s_assetDepth++;
            try { var go = new GameObject(name); build?.Invoke(go); return go; }
            finally { s_assetDepth--; }
        }

        /// Runs [RuntimeInitializeOnLoadMethod] methods in Unity's order around loading the first scene.
        public static void Boot(string firstScene)
        {
            var inits = InitMethods();
            int untitled = SceneManager.GetActiveScene().buildIndex < 0 ? SceneManager.ActiveHandle : 0;
            foreach (var when in new[] { RuntimeInitializeLoadType.SubsystemRegistration, RuntimeInitializeLoadType.AfterAssembliesLoaded, RuntimeInitializeLoadType.BeforeSplashScreen, RuntimeInitializeLoadType.BeforeSceneLoad })
                RunInits(inits, when);
            SceneManager.LoadNow(firstScene, LoadSceneMode.Single, untitled);
            RunInits(inits, RuntimeInitializeLoadType.AfterSceneLoad);
        }
        static void RunInits(List<(MethodInfo m, RuntimeInitializeLoadType t)> inits, RuntimeInitializeLoadType when)
        {
            foreach (var (m, t) in inits)
                if (t == when)
                    try { m.Invoke(null, null); }
                    catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }
        static readonly Dictionary<Assembly, List<(MethodInfo, RuntimeInitializeLoadType)>> s_initCache = new Dictionary<Assembly, List<(MethodInfo, RuntimeInitializeLoadType)>>();
        static List<(MethodInfo m, RuntimeInitializeLoadType t)> InitMethods()
        {
            try { Assembly.Load("Game"); } catch { }
            var result = new List<(MethodInfo, RuntimeInitializeLoadType)>();
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                string n = asm.GetName().Name;
                if (asm.IsDynamic || n.StartsWith("System") || n.StartsWith("Microsoft") || n.StartsWith("xunit") || n == "mscorlib" || n == "netstandard") continue;
                if (!s_initCache.TryGetValue(asm, out var list))
                {
                    list = new List<(MethodInfo, RuntimeInitializeLoadType)>();
                    Type[] types;
                    try { types = asm.GetTypes(); } catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                    foreach (var t in types)
                        foreach (var m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                            if (m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>() is { } a && m.GetParameters().Length == 0 && !m.ContainsGenericParameters)
                                list.Add((m, a.loadType));
                    s_initCache[asm] = list;
                }
                result.AddRange(list);
            }
            return result;
        }

        // ---------------- frame loop ----------------
        public static void Run(int frames) { for (int i = 0; i < frames; i++) Frame(); }

        public static void Frame()
        {
            Time.frameCount++;
            // Time.deltaTime here is always FrameTime times Time.timeScale, a fixed simulated
            // length rather than measured time. Unlike Unity, it is never clamped by
            // Time.maximumDeltaTime.
            Time.s_deltaTime = FrameTime * Time.timeScale;
            Time.s_unscaledDeltaTime = FrameTime;
            Fire(EarlyFrame, a => a());
            SceneManager.ProcessPending();
            RunStarts();
            // Every fixed step this frame owes runs, however many that is. Unity stops after
            // Time.maximumDeltaTime worth of fixed steps in one frame.
            if (Time.s_deltaTime > 0f && Time.fixedDeltaTime > 0f)
            {
                double target = Time.s_time + Time.s_deltaTime;
                while (Time.s_fixedTime + Time.fixedDeltaTime <= target + 1e-7)
                {
                    Time.s_fixedTime += Time.fixedDeltaTime;
                    Time.s_inFixedStep = true;
                    try { Each("FixedUpdate"); Fire(FixedStep, a => a()); }
                    finally { Time.s_inFixedStep = false; }
                }
            }
            Each("Update");
            Coroutine.Tick();
            Fire(AfterUpdate, a => a());
            Each("LateUpdate");
            Fire(AfterLateUpdate, a => a());
            s_inEndOfFrame = true;
            try { Coroutine.TickEndOfFrame(); } finally { s_inEndOfFrame = false; }
            Object.FlushDestroys(true);
            Time.s_time += Time.s_deltaTime;
            Time.s_unscaledTime += FrameTime;
        }

        static void RunStarts()
        {
            while (s_startQueue.Count > 0)
            {
                var batch = s_startQueue.ToArray(); s_startQueue.Clear();
                foreach (var b in batch)
                    if (!b.m_started && b.isActiveAndEnabled) { b.m_started = true; Send(b, "Start"); }
            }
        }
        internal static void QueueStart(Behaviour b) { if (!b.m_started) s_startQueue.Add(b); }

        static void Each(string message)
        {
            if (s_behavioursDirty)
            {
                s_behaviours.RemoveAll(b => b.m_dead);
                var sorted = s_behaviours.OrderBy(b => ExecOrder(b.GetType())).ThenBy(b => b.m_id).ToList();
                s_behaviours.Clear(); s_behaviours.AddRange(sorted);
                s_behavioursDirty = false;
            }
            foreach (var b in s_behaviours.ToArray())
                if (b.m_started && b.isActiveAndEnabled && Method(b.GetType(), message) is { } m) Call(b, m, null);
        }

        // ---------------- lifecycle ----------------
        internal static void Added(Component c, bool activate = true)
        {
            if (!c.m_gameObject.IsInScene) return;
            Register(c);
            if (activate && c.m_gameObject.Live) { if (s_deferDepth > 0) s_deferred.Add(c); else Wake(c); }
        }
        // Components of assets join when they first reach a scene.
        static void Register(Component c)
        {
            if (c.m_standInAdded) return;
            c.m_standInAdded = true;
            try { c.OnStandInAdded(); } catch (Exception e) { Debug.LogException(e); }
            if (c is Behaviour b) { s_behaviours.Add(b); s_behavioursDirty = true; }
        }
        static void Wake(Component c)
        {
            Register(c);
            if (!c.m_awoken)
            {
                c.m_awoken = true;
                Send(c, "Awake");
                if (c.m_dead || !c.m_gameObject.Live) return;
            }
            if (c is Behaviour b && b.m_enabled && !b.m_enableCalled)
            {
                b.m_enableCalled = true;
                Send(b, "OnEnable");
                QueueStart(b);
            }
        }
        /// The object just became active in the hierarchy: Awake/OnEnable down its active children.
        internal static void Activate(GameObject go)
        {
            if (!go.m_activeSelf || go.m_dead) return;
            foreach (var c in go.m_components.ToArray())
            {
                if (c.m_dead || !go.Live) continue;
                if (s_deferDepth > 0) { if (!s_deferred.Contains(c)) s_deferred.Add(c); } else Wake(c);
            }
            foreach (var ch in go.transform.m_children.ToArray()) if (go.Live) Activate(ch.m_gameObject);
        }
        /// The object is about to become inactive in the hierarchy: OnDisable down its active children.
        internal static void Deactivate(GameObject go)
        {
            if (!go.m_activeSelf) return;
            foreach (var c in go.m_components.ToArray())
            {
                if (c is MonoBehaviour mb) mb.StopAllCoroutines();
                if (c.m_enableCalled) { c.m_enableCalled = false; Send(c, "OnDisable"); }
            }
            foreach (var ch in go.transform.m_children.ToArray()) Deactivate(ch.m_gameObject);
        }

        // ---------------- messages ----------------
        static readonly Dictionary<(Type, string), MethodInfo> s_methods = new Dictionary<(Type, string), MethodInfo>();
        static readonly Dictionary<Type, int> s_order = new Dictionary<Type, int>();

        static MethodInfo Method(Type type, string name)
        {
            if (s_methods.TryGetValue((type, name), out var m)) return m;
            for (var t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component) && t != typeof(ScriptableObject) && t != typeof(Object); t = t.BaseType)
            {
                m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                     .Where(x => x.Name == name && !x.ContainsGenericParameters && x.GetParameters().Length <= 1)
                     .OrderBy(x => x.GetParameters().Length).FirstOrDefault();
                if (m != null) break;
            }
            return s_methods[(type, name)] = m;
        }
        static bool Call(Object target, MethodInfo m, object arg)
        {
            var ps = m.GetParameters();
            if (ps.Length == 1 && arg != null && !ps[0].ParameterType.IsInstanceOfType(arg)) return false;
            try
            {
                var r = m.Invoke(target, ps.Length == 0 ? null : new[] { arg });
                if (r is IEnumerator e && m.Name == "Start" && target is MonoBehaviour mb) mb.StartCoroutine(e);
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
            catch (Exception e) { Debug.LogException(e); }
            return true;
        }
        /// Calls the message (public or private, own or inherited) on the object if it defines it.
        internal static bool Send(Object target, string message, object arg = null) =>
            Method(target.GetType(), message) is { } m && Call(target, m, arg);
        /// Sends a message to every live Behaviour (e.g. OnApplicationQuit, OnApplicationPause(bool)).
        public static void Broadcast(string message, object arg = null)
        {
            foreach (var b in s_behaviours.ToArray()) if (!b.m_dead && b.m_awoken && b.m_gameObject.Live) Send(b, message, arg);
        }

        internal static int ExecOrder(Type type)
        {
            if (s_order.TryGetValue(type, out int o)) return o;
            foreach (var a in type.GetCustomAttributes(true))
            {
                var at = a.GetType();
                if (at.Name != "DefaultExecutionOrder" && at.Name != "DefaultExecutionOrderAttribute") continue;
                var p = at.GetProperty("order"); var f = at.GetField("order");
                o = p != null ? (int)p.GetValue(a) : f != null ? (int)f.GetValue(a) : 0;
            }
            return s_order[type] = o;
        }

        /// Invokes every handler of an event on its own, logging an exception and going on.
        internal static void Fire<T>(T handlers, Action<T> call) where T : Delegate
        {
            if (handlers == null) return;
            foreach (var d in handlers.GetInvocationList())
                try { call((T)d); } catch (Exception e) { Debug.LogException(e); }
        }

        // ---------------- reset ----------------
        /// Destroys every object (DontDestroyOnLoad and assets too), clears the scenes and the clock.
        public static void Reset()
        {
            foreach (var go in Object.Live().OfType<GameObject>().Where(g => g.transform.parent is null).ToList())
                try { Object.DestroyImmediate(go); } catch (Exception e) { Debug.LogException(e); }
            foreach (var o in Object.Live().ToList()) o.MarkDead();
            Object.ClearRegistry();
            Object.s_pendingDestroy.Clear(); Object.s_delayedDestroy.Clear();
            Coroutine.s_all.Clear();
            s_behaviours.Clear(); s_startQueue.Clear(); s_deferred.Clear();
            s_deferDepth = s_assetDepth = 0; s_inEndOfFrame = false;
            SceneManager.ResetAll();
            Time.ResetClock();
            Fire(Resetting, a => a());
        }
    }
}
