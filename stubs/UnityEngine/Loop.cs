// Stand-in for the Unity engine: the frame loop and lifecycle (host API PlayerLoop), Time, Application, Debug, scenes.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace UnityStandIn
{
    public static class PlayerLoop
    {
        public static bool QuitRequested { get; set; }
        public static int ExitCode { get; set; }
        public static System.Action<string> SceneComposer { get; set; }

        public static void RunInitializeHooks(RuntimeInitializeLoadType type, params Assembly[] assemblies)
        {
            var previous = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(Engine.Context);
            try
            {
                foreach (var asm in assemblies)
                {
                    Type[] types;
                    try { types = asm.GetTypes(); } catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                    foreach (var t in types)
                        foreach (var m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                            if (m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>() is { } a && a.loadType == type && m.GetParameters().Length == 0)
                                try { m.Invoke(null, null); } catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
                }
            }
            finally { SynchronizationContext.SetSynchronizationContext(previous); }
        }

        public static void Frame(float deltaTime)
        {
            var previous = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(Engine.Context);
            try { Engine.Frame(deltaTime); }
            finally { SynchronizationContext.SetSynchronizationContext(previous); }
        }

        public static void Reset()
        {
            foreach (var go in Engine.Objects.ToArray()) if (!go.destroyed && go.transform.parent is null) Engine.DestroyNow(go);
            Engine.Clear();
            Time.Clear();
            Scene.Clear();
            Resources.Clear();
            QuitRequested = false; ExitCode = 0;
            InputState.Reset();
            ScreenRecord.Reset();
        }
    }

    sealed class LoopContext : SynchronizationContext
    {
        readonly ConcurrentQueue<(SendOrPostCallback, object)> queue = new();
        public override void Post(SendOrPostCallback d, object state) => queue.Enqueue((d, state));
        public override SynchronizationContext CreateCopy() => this;
        internal void Pump()
        {
            for (int n = queue.Count; n > 0 && queue.TryDequeue(out var w); n--)
                try { w.Item1(w.Item2); } catch (Exception e) { Debug.LogException(e); }
        }
        internal void Clear() => queue.Clear();
    }

    static class Engine
    {
        internal static readonly List<GameObject> Objects = new();
        internal static readonly List<Collider> Colliders = new();
        internal static readonly List<Rigidbody> Bodies = new();
        internal static readonly LoopContext Context = new();
        static readonly List<MonoBehaviour> behaviours = new();
        static readonly List<MonoBehaviour> pendingStart = new();
        static readonly List<Coroutine> coroutines = new();
        static readonly List<(Object obj, double time)> destroyQueue = new();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new();

        internal static void Clear()
        {
            Objects.Clear(); Colliders.Clear(); Bodies.Clear(); behaviours.Clear(); pendingStart.Clear();
            coroutines.Clear(); destroyQueue.Clear(); Context.Clear();
        }

        internal static MethodInfo Message(Type type, string name)
        {
            lock (messages)
            {
                if (messages.TryGetValue((type, name), out var m)) return m;
                for (var t = type; m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                return messages[(type, name)] = m;
            }
        }

        internal static object Send(MonoBehaviour b, string name)
        {
            var m = Message(b.GetType(), name);
            if (m == null) return null;
            try { return m.Invoke(b, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException, b); }
            return null;
        }

        internal static void Added(Component c)
        {
            if (c is Collider col) Colliders.Add(col);
            if (c is Rigidbody rb) Bodies.Add(rb);
            if (c is MonoBehaviour m)
            {
                m.order = m.GetType().GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0;
                if (c.gameObject.IsLive && c.gameObject.activeInHierarchy) Activate(m);
            }
        }

        static void Activate(MonoBehaviour m)
        {
            if (!m.awoken)
            {
                m.awoken = true;
                int i = behaviours.FindIndex(x => x.order > m.order);
                behaviours.Insert(i < 0 ? behaviours.Count : i, m);
                Send(m, "Awake");
                if (m.destroyed || !m.gameObject.activeInHierarchy) return;
            }
            if (m.enabled && !m.enabledCalled)
            {
                m.enabledCalled = true;
                Send(m, "OnEnable");
                if (!m.started && !m.startQueued) { m.startQueued = true; pendingStart.Add(m); }
            }
        }

        static void Deactivate(MonoBehaviour m)
        {
            if (!m.enabledCalled) return;
            m.enabledCalled = false;
            Send(m, "OnDisable");
        }

        internal static void RefreshBehaviour(MonoBehaviour m)
        {
            if (!m.gameObject.IsLive || !m.gameObject.activeInHierarchy) return;
            if (m.enabled) Activate(m); else Deactivate(m);
        }

        internal static void RefreshActive(GameObject go)
        {
            bool now = go.IsLive && go.activeInHierarchy;
            foreach (var c in go.components.ToArray())
                if (c is MonoBehaviour m && !m.destroyed)
                {
                    if (now) Activate(m);
                    else { Deactivate(m); StopCoroutines(m); }
                }
            foreach (var child in go.transform.children.ToArray()) RefreshActive(child.gameObject);
        }

        internal static void QueueDestroy(Object o, float t) => destroyQueue.Add((o, Time.timeAsDouble + Math.Max(0, t)));

        internal static void DestroyNow(Object o)
        {
            if (o.destroyed) return;
            switch (o)
            {
                case GameObject go:
                    var all = new List<GameObject>();
                    void Collect(Transform t) { all.Add(t.gameObject); foreach (var c in t.children) Collect(c); }
                    Collect(go.transform);
                    foreach (var g in all)
                        foreach (var c in g.components.ToArray())
                            if (c is MonoBehaviour m && !m.destroyed) Destroying(m);
                    foreach (var g in all)
                    {
                        foreach (var c in g.components) Remove(c);
                        g.destroyed = true;
                        Objects.Remove(g);
                    }
                    go.transform.parentT?.children.Remove(go.transform);
                    go.transform.parentT = null;
                    break;
                case Transform:
                    Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
                    break;
                case Component comp:
                    if (comp is MonoBehaviour mb) Destroying(mb);
                    Remove(comp);
                    comp.gameObject.components.Remove(comp);
                    break;
                default:
                    o.destroyed = true;
                    break;
            }
        }

        static void Destroying(MonoBehaviour m)
        {
            Deactivate(m);
            if (m.awoken) { m.awoken = false; Send(m, "OnDestroy"); }
        }

        static void Remove(Component c)
        {
            c.destroyed = true;
            if (c is Collider col) Colliders.Remove(col);
            if (c is Rigidbody rb) Bodies.Remove(rb);
            if (c is MonoBehaviour m) { behaviours.Remove(m); StopCoroutines(m); }
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (!owner.gameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the the game object '{owner.name}' is inactive!", owner);
                return null;
            }
            var c = new Coroutine { owner = owner, routine = routine };
            coroutines.Add(c);
            Step(c);
            return c;
        }

        internal static void StopCoroutines(MonoBehaviour m) { foreach (var c in coroutines) if (c.owner == (object)m) c.done = true; }

        static void Step(Coroutine c)
        {
            if (c.owner.destroyed) { c.done = true; return; }
            bool more;
            try { more = c.routine.MoveNext(); }
            catch (Exception e) { Debug.LogException(e, c.owner); c.done = true; return; }
            if (!more) { c.done = true; return; }
            // Only a web request operation counts as a wait. Any other yielded value resumes the
            // coroutine after one frame, including Unity yield instructions such as
            // WaitForSeconds, whereas Unity waits on those.
            c.wait = c.routine.Current;
            c.frame = Time.frameCount;
        }

        // A coroutine waits one frame (`yield return null`) or for a web request's operation.
        static bool Ready(Coroutine c) => c.wait is UnityEngine.Networking.UnityWebRequestAsyncOperation op ? op.isDone : c.frame < Time.frameCount;

        static void ResumeCoroutines()
        {
            foreach (var c in coroutines.ToArray())
                if (!c.done && Ready(c)) Step(c);
            coroutines.RemoveAll(c => c.done);
        }

        static void RunStarts()
        {
            while (pendingStart.Count > 0)
            {
                var list = pendingStart.OrderBy(m => m.order).ToArray();
                pendingStart.Clear();
                foreach (var m in list)
                {
                    m.startQueued = false;
                    if (m.destroyed || m.started || !m.enabledCalled) continue;
                    m.started = true;
                    if (Send(m, "Start") is IEnumerator e) StartCoroutine(m, e);
                }
            }
        }

        static void Phase(string message)
        {
            foreach (var m in behaviours.ToArray())
                if (m.started && m.enabledCalled && !m.destroyed) Send(m, message);
        }

        internal static void Frame(float dt)
        {
            Time.BeginFrame(dt);
            RunStarts();
            while (Time.fixedTimeAsDouble + Time.fixedDeltaTime <= Time.timeAsDouble + 1e-6)
            {
                Time.BeginFixed();
                try { RunStarts(); Phase("FixedUpdate"); Physics.Simulate(Time.fixedDeltaTime); }
                finally { Time.EndFixed(); }
            }
            RunStarts();
            Phase("Update");
            ResumeCoroutines();
            Context.Pump();
            RunStarts();
            Phase("LateUpdate");
            ScreenRecord.BeginFrame();
            try { Phase("OnGUI"); } finally { ScreenRecord.EndFrame(); }
            for (int pass = 0; pass < 8; pass++)
            {
                var due = destroyQueue.Where(d => d.time <= Time.timeAsDouble).ToArray();
                if (due.Length == 0) break;
                destroyQueue.RemoveAll(d => d.time <= Time.timeAsDouble);
                foreach (var d in due) DestroyNow(d.obj);
            }
            SceneManager.ProcessLoad();
            InputState.EndFrame();
        }
    }
}

namespace UnityEngine
{
    public static class Time
    {
        static double t, ft, ut;
        static float dt, udt;
        static bool inFixed;
        public static float time => (float)timeAsDouble;
        public static double timeAsDouble => inFixed ? ft : t;
        public static float deltaTime => inFixed ? fixedDeltaTime : dt;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float fixedTime => (float)ft;
        internal static double fixedTimeAsDouble => ft;
        public static float unscaledTime => (float)ut;
        public static float unscaledDeltaTime => udt;
        public static int frameCount { get; private set; }
        internal static void BeginFrame(float delta)
        {
            frameCount++;
            udt = delta; ut += delta;
            dt = Math.Min(delta, 1f / 3f); t += dt;
            if (t - ft > 0.34) ft = t - 0.34;
        }
        internal static void BeginFixed() { ft += fixedDeltaTime; inFixed = true; }
        internal static void EndFixed() => inFixed = false;
        internal static void Clear() { t = ft = ut = 0; dt = udt = 0; frameCount = 0; inFixed = false; fixedDeltaTime = 0.02f; }
    }

    public static class Application
    {
        /// <summary>
        /// When the environment variable read below is set and not empty, it replaces the default
        /// path, and the directory is created on every read; Unity reads no such variable.
        /// </summary>
        public static string persistentDataPath
        {
            get
            {
                string path = System.Environment.GetEnvironmentVariable("NOMAD_PERSISTENT_DATA");
                if (string.IsNullOrEmpty(path))
                    path = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile), ".config", "unity3d", "Nomad", "Ranger");
                System.IO.Directory.CreateDirectory(path);
                return path;
            }
        }
        public static bool isPlaying => true;
        public static bool isEditor => false;
        public static bool isBatchMode => System.Environment.GetCommandLineArgs().Any(a => a.Equals("-batchmode", StringComparison.OrdinalIgnoreCase));
        public static bool runInBackground { get; set; }
        public static int targetFrameRate { get; set; } = -1;
        /// <summary>
        /// This only sets the flags on PlayerLoop, and nothing here stops the frame loop, whereas
        /// Unity's Quit shuts the player down.
        /// </summary>
        public static void Quit(int exitCode) { UnityStandIn.PlayerLoop.QuitRequested = true; UnityStandIn.PlayerLoop.ExitCode = exitCode; }
    }

    public static class Debug
    {
        /// <summary>
        /// Fixed at true, whereas in Unity it is true only in the editor and in development builds.
        /// </summary>
        public static bool isDebugBuild => true;
        /// <summary>
        /// Each message goes to standard error as one line with a kind prefix and the context
        /// object's name, instead of through Unity's log handler.
        /// </summary>
        static void Write(string kind, object message, Object context)
        {
            lock (Console.Error) Console.Error.WriteLine(kind + (message ?? "Null") + (context is null ? "" : $" (context: {context.name})"));
        }
        public static void LogWarning(object message) => Write("Warning: ", message, null);
        public static void LogError(object message) => Write("Error: ", message, null);
        public static void LogError(object message, Object context) => Write("Error: ", message, context);
        public static void LogException(Exception exception) => Write("Exception: ", exception, null);
        public static void LogException(Exception exception, Object context) => Write("Exception: ", exception, context);
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene : IEquatable<Scene>
    {
        internal const int DontDestroyHandle = 1;
        internal static int ActiveHandle = 2, nextHandle = 3;
        internal static readonly Dictionary<int, string> names = new() { [1] = "DontDestroyOnLoad", [2] = "Game" };
        public int handle { get; }
        internal Scene(int handle) { this.handle = handle; }
        public string name => names.TryGetValue(handle, out var n) ? n : null;
        public GameObject[] GetRootGameObjects()
        {
            int h = handle;
            return UnityStandIn.Engine.Objects.Where(g => !g.destroyed && g.transform.parent is null && g.sceneHandle == h).ToArray();
        }
        public bool Equals(Scene other) => handle == other.handle;
        public override bool Equals(object o) => o is Scene s && Equals(s);
        public override int GetHashCode() => handle;
        internal static void Clear()
        {
            names.Clear(); names[1] = "DontDestroyOnLoad"; names[2] = "Game";
            ActiveHandle = 2; nextHandle = 3; SceneManager.pending = null;
        }
    }

    public static class SceneManager
    {
        internal static string pending;
        public static Scene GetActiveScene() => new(Scene.ActiveHandle);
        /// <summary>
        /// Only records the name. The load happens at the end of the frame in ProcessLoad, which
        /// destroys the active scene's roots, gives the new scene a fresh handle and leaves its
        /// contents to PlayerLoop.SceneComposer. Unity instead loads the scene stored in the build
        /// and logs an error for names not in it.
        /// </summary>
        public static void LoadScene(string sceneName) => pending = sceneName;
        internal static void ProcessLoad()
        {
            if (pending == null) return;
            string sceneName = pending;
            pending = null;
            foreach (var go in new Scene(Scene.ActiveHandle).GetRootGameObjects()) UnityStandIn.Engine.DestroyNow(go);
            Scene.names.Remove(Scene.ActiveHandle);
            Scene.ActiveHandle = Scene.nextHandle++;
            Scene.names[Scene.ActiveHandle] = sceneName;
            UnityStandIn.PlayerLoop.SceneComposer?.Invoke(sceneName);
        }
    }
}
