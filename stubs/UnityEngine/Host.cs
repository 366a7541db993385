// Stands in for the Unity engine: the player loop (messages, coroutines, destruction, scene loads, quit),
// Time, Input and Screen, and EngineHost, the host API through which the player program drives the engine.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>
    /// The stand-in's host API (not part of Unity): the player program (stubs/UnityPlayer) sets the
    /// settings, populates scenes, feeds input and runs frames with Step() until HasQuit.
    /// </summary>
    public static class EngineHost
    {
        /// <summary>Called with the scene's name when a scene loads; creates the scene's root objects.</summary>
        public static Action<string> SceneBuilder;

        public static string PersistentDataPath = Path.Combine(Path.GetTempPath(), "ChessMelee");
        public static string StreamingAssetsPath = Path.Combine("ChessMelee", "StreamingAssets");
        /// <summary>The folder holding the Resources.Load files (&lt;path&gt;.json).</summary>
        public static string ResourcesPath = Path.Combine("ChessMelee", "Resources");
        public static bool IsDebugBuild;
        public static int ScreenWidth = 1920;
        public static int ScreenHeight = 1080;
        /// <summary>Where Debug logs are written (the console's error stream unless set).</summary>
        public static TextWriter LogWriter = Console.Error;

        /// <summary>Set once Application.Quit went through; the player then exits with ExitCode.</summary>
        public static bool HasQuit => Engine.hasQuit;
        public static int ExitCode => Engine.exitCode;

        public static int FrameCount => Engine.frame;

        /// <summary>Runs one frame: scene loads, Start, Update, coroutines, LateUpdate, end of frame, destruction, quit.</summary>
        public static void Step() { Engine.Step(); }

        /// <summary>Loads a scene at once (the first scene), without waiting for a frame.</summary>
        public static void LoadSceneNow(string sceneName) { Engine.LoadNow(sceneName, LoadSceneMode.Single); }

        /// <summary>Mouse position in screen pixels (origin bottom-left).</summary>
        public static void SetMousePosition(float x, float y) { Input.position = new Vector3(x, y, 0f); }

        /// <summary>Presses a mouse button: GetMouseButtonDown is true during the next frame.</summary>
        public static void PressMouse(int button) { Input.down.Add(button); }

        /// <summary>Releases a mouse button: GetMouseButtonUp is true during the next frame.</summary>
        public static void ReleaseMouse(int button) { Input.up.Add(button); }

        /// <summary>
        /// Presses this object's Button or flips its Toggle when interactable (no CanvasGroup above
        /// blocking). Returns false when no such control takes the click.
        /// </summary>
        public static bool Click(GameObject go)
        {
            UI.Button button = go.GetComponent<UI.Button>();
            if (button != null && button.Clickable())
            {
                button.Press();
                return true;
            }
            UI.Toggle toggle = go.GetComponent<UI.Toggle>();
            if (toggle != null && toggle.Clickable())
            {
                toggle.isOn = !toggle.isOn;
                return true;
            }
            return false;
        }

        /// <summary>All root objects of the loaded scenes, in order.</summary>
        public static GameObject[] GetRootObjects() { return Engine.roots.ToArray(); }
    }

    public static class Time
    {
        internal static readonly Stopwatch clock = Stopwatch.StartNew();
        internal static float timeValue;
        internal static float delta = 1f / 60f;
        internal static float unscaledDelta = 1f / 60f;
        internal static double unscaledValue;

        public static float deltaTime => delta;
        public static float time => timeValue;
        public static float unscaledDeltaTime => unscaledDelta;
        public static float unscaledTime => (float)unscaledValue;
        public static double unscaledTimeAsDouble => unscaledValue;
        public static float realtimeSinceStartup => (float)clock.Elapsed.TotalSeconds;
        public static double realtimeSinceStartupAsDouble => clock.Elapsed.TotalSeconds;
    }

    public static class Input
    {
        internal static Vector3 position;
        internal static readonly HashSet<int> down = new HashSet<int>();
        internal static readonly HashSet<int> up = new HashSet<int>();
        internal static readonly HashSet<int> frameDown = new HashSet<int>();
        internal static readonly HashSet<int> frameUp = new HashSet<int>();

        public static Vector3 mousePosition => position;
        public static bool GetMouseButtonDown(int button) { return frameDown.Contains(button); }
        public static bool GetMouseButtonUp(int button) { return frameUp.Contains(button); }
    }

    public static class Screen
    {
        public static int width => EngineHost.ScreenWidth;
        public static int height => EngineHost.ScreenHeight;
    }

    internal static class EngineStats
    {
        internal static long FrameNanoseconds;
        internal static long FrameAllocatedBytes;
    }

    internal static class Engine
    {
        internal static readonly List<GameObject> roots = new List<GameObject>();
        private static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        private static readonly List<Coroutine> coroutines = new List<Coroutine>();
        private static readonly List<Object> endOfFrame = new List<Object>();
        private static readonly List<KeyValuePair<Object, float>> delayed = new List<KeyValuePair<Object, float>>();
        private static readonly List<KeyValuePair<string, AsyncOperation>> pendingLoads = new List<KeyValuePair<string, AsyncOperation>>();
        private static readonly Dictionary<Type, Dictionary<string, MethodInfo>> methods = new Dictionary<Type, Dictionary<string, MethodInfo>>();
        internal static int frame;
        internal static bool quitRequested;
        internal static int quitCode;
        internal static bool hasQuit;
        internal static int exitCode;
        internal static Scene activeScene = new Scene("");
        private static double lastFrameTime = -1;

        // ---- frame ----

        internal static void Step()
        {
            if (hasQuit) return;
            long startTicks = Stopwatch.GetTimestamp();
            long startBytes = GC.GetAllocatedBytesForCurrentThread();
            try
            {
                RunFrame();
            }
            finally
            {
                EngineStats.FrameNanoseconds = (long)((Stopwatch.GetTimestamp() - startTicks) * (1e9 / Stopwatch.Frequency));
                EngineStats.FrameAllocatedBytes = GC.GetAllocatedBytesForCurrentThread() - startBytes;
            }
        }

        /// <summary>
        /// Sends only Start, Update and LateUpdate, where Unity's player loop also runs FixedUpdate
        /// and physics steps, none of which happen here.
        /// </summary>
        private static void RunFrame()
        {
            frame++;
            double now = Time.clock.Elapsed.TotalSeconds;
            if (lastFrameTime >= 0)
            {
                Time.unscaledDelta = (float)(now - lastFrameTime);
                Time.delta = Math.Min(Time.unscaledDelta, 1f / 3f);
                Time.timeValue += Time.delta;
            }
            lastFrameTime = now;
            Time.unscaledValue = now;
            Input.frameDown.Clear();
            Input.frameDown.UnionWith(Input.down);
            Input.down.Clear();
            Input.frameUp.Clear();
            Input.frameUp.UnionWith(Input.up);
            Input.up.Clear();

            while (pendingLoads.Count > 0)
            {
                KeyValuePair<string, AsyncOperation> load = pendingLoads[0];
                pendingLoads.RemoveAt(0);
                LoadNow(load.Key, LoadSceneMode.Single);
                load.Value?.Complete();
            }

            RunStarts();
            foreach (MonoBehaviour mb in behaviours.ToArray())
            {
                if (mb.destroyed || !mb.awoken || !mb.isActiveAndEnabled) continue;
                if (!mb.started)
                {
                    mb.started = true;
                    Send(mb, "Start");
                    if (mb.destroyed || !mb.isActiveAndEnabled) continue;
                }
                Send(mb, "Update");
            }
            ResumeCoroutines(false);
            foreach (MonoBehaviour mb in behaviours.ToArray())
            {
                if (!mb.destroyed && mb.started && mb.isActiveAndEnabled) Send(mb, "LateUpdate");
            }
            ResumeCoroutines(true);
            ProcessDestroys();
            behaviours.RemoveAll(b => b.destroyed);
            ProcessQuit();
        }

        private static void RunStarts()
        {
            // Start calls that wake further behaviours are picked up in repeated passes, at most
            // 100 per frame, where Unity calls Start before each behaviour's first Update.
            for (int pass = 0; pass < 100; pass++)
            {
                bool any = false;
                foreach (MonoBehaviour mb in behaviours.ToArray())
                {
                    if (mb.destroyed || mb.started || !mb.awoken || !mb.isActiveAndEnabled) continue;
                    mb.started = true;
                    any = true;
                    Send(mb, "Start");
                }
                if (!any) return;
            }
        }

        // ---- messages ----

        private static MethodInfo FindMethod(Type type, string message)
        {
            Dictionary<string, MethodInfo> byName;
            if (!methods.TryGetValue(type, out byName))
            {
                byName = new Dictionary<string, MethodInfo>();
                methods[type] = byName;
            }
            MethodInfo found;
            if (byName.TryGetValue(message, out found)) return found;
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                found = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (found != null) break;
            }
            byName[message] = found;
            return found;
        }

        internal static void Send(MonoBehaviour mb, string message)
        {
            MethodInfo m = FindMethod(mb.GetType(), message);
            if (m == null) return;
            object result;
            try
            {
                result = m.Invoke(mb, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
                return;
            }
            if (result is IEnumerator routine && mb.go.activeInHierarchy && !mb.destroyed) StartCoroutine(mb, routine);
        }

        internal static void ComponentAdded(Component c)
        {
            if (!(c is MonoBehaviour mb)) return;
            behaviours.Add(mb);
            if (mb.go.activeInHierarchy) Wake(mb);
        }

        private static void Wake(MonoBehaviour mb)
        {
            if (mb.destroyed) return;
            if (!mb.awoken)
            {
                mb.awoken = true;
                Send(mb, "Awake");
                if (mb.destroyed || !mb.go.activeInHierarchy) return;
            }
            if (mb.enabledFlag && !mb.enableSent)
            {
                mb.enableSent = true;
                Send(mb, "OnEnable");
            }
        }

        private static void Disable(MonoBehaviour mb)
        {
            if (!mb.enableSent) return;
            mb.enableSent = false;
            Send(mb, "OnDisable");
        }

        internal static void EnabledChanged(MonoBehaviour mb)
        {
            if (mb.destroyed || !mb.awoken || !mb.go.activeInHierarchy) return;
            if (mb.enabledFlag) Wake(mb);
            else Disable(mb);
        }

        internal static List<GameObject> Subtree(GameObject go)
        {
            List<GameObject> list = new List<GameObject>();
            Stack<Transform> stack = new Stack<Transform>();
            stack.Push(go.transform);
            while (stack.Count > 0)
            {
                Transform t = stack.Pop();
                list.Add(t.go);
                for (int i = t.children.Count - 1; i >= 0; i--) stack.Push(t.children[i]);
            }
            return list;
        }

        // Sends Awake/OnEnable or OnDisable through a subtree whose active-in-hierarchy state changed.
        internal static void ActiveChanged(GameObject go, bool was)
        {
            bool now = go.activeInHierarchy;
            if (now == was) return;
            foreach (GameObject g in Subtree(go))
            {
                if (now && !g.activeInHierarchy) continue;
                foreach (Component c in g.components.ToArray())
                {
                    if (!(c is MonoBehaviour mb) || mb.destroyed) continue;
                    if (now) Wake(mb);
                    else
                    {
                        Disable(mb);
                        StopCoroutines(mb);
                    }
                }
            }
        }

        // Makes a built (cloned) tree part of the scene, then wakes its behaviours.
        internal static void EnterScene(GameObject root)
        {
            List<GameObject> all = Subtree(root);
            foreach (GameObject g in all)
            {
                g.inScene = true;
                foreach (Component c in g.components)
                {
                    if (c is MonoBehaviour mb) behaviours.Add(mb);
                }
            }
            if (root.transform.parentT == null) roots.Add(root);
            foreach (GameObject g in all)
            {
                if (!g.activeInHierarchy) continue;
                foreach (Component c in g.components.ToArray())
                {
                    if (c is MonoBehaviour mb) Wake(mb);
                }
            }
        }

        internal static IEnumerable<GameObject> AllSceneObjects(bool includeInactive)
        {
            foreach (GameObject root in roots.ToArray())
            {
                foreach (GameObject g in Subtree(root))
                {
                    if (!g.destroyed && (includeInactive || g.activeInHierarchy)) yield return g;
                }
            }
        }

        internal static List<T> FindInScene<T>(bool includeInactive) where T : Object
        {
            List<T> list = new List<T>();
            foreach (GameObject g in AllSceneObjects(includeInactive))
            {
                if (g is T self) list.Add(self);
                foreach (Component c in g.components)
                {
                    if (!c.destroyed && c is T t) list.Add(t);
                }
            }
            return list;
        }

        // ---- destruction ----

        internal static void QueueDestroy(Object obj, float delay)
        {
            if (delay > 0f)
            {
                delayed.Add(new KeyValuePair<Object, float>(obj, Time.timeValue + delay));
                return;
            }
            if (obj.destroyQueued) return;
            obj.destroyQueued = true;
            endOfFrame.Add(obj);
        }

        private static void ProcessDestroys()
        {
            for (int i = 0; i < delayed.Count; i++)
            {
                if (delayed[i].Value > Time.timeValue) continue;
                Object obj = delayed[i].Key;
                delayed.RemoveAt(i--);
                QueueDestroy(obj, 0f);
            }
            while (endOfFrame.Count > 0)
            {
                Object[] batch = endOfFrame.ToArray();
                endOfFrame.Clear();
                foreach (Object obj in batch) DestroyNow(obj);
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj.destroyed) return;
            if (obj is GameObject go) DestroyObject(go);
            else if (obj is Transform t) Debug.LogError("Destroying the transform component of " + t.name + " is not permitted. Destroy the GameObject instead.");
            else if (obj is Component c) DestroyComponent(c);
            else obj.destroyed = true;
        }

        private static void DestroyObject(GameObject go)
        {
            List<GameObject> all = Subtree(go);
            if (go.inScene && go.activeInHierarchy)
            {
                foreach (GameObject g in all)
                {
                    if (!g.activeInHierarchy) continue;
                    foreach (Component c in g.components.ToArray())
                    {
                        if (c is MonoBehaviour mb && !mb.destroyed) Disable(mb);
                    }
                }
            }
            foreach (GameObject g in all)
            {
                foreach (Component c in g.components.ToArray())
                {
                    if (c.destroyed) continue;
                    if (c is MonoBehaviour mb)
                    {
                        StopCoroutines(mb);
                        if (mb.awoken) Send(mb, "OnDestroy");
                    }
                    c.destroyed = true;
                }
                g.destroyed = true;
            }
            Transform t = go.transform;
            if (t.parentT != null) t.parentT.children.Remove(t);
            else roots.Remove(go);
        }

        private static void DestroyComponent(Component c)
        {
            if (c is MonoBehaviour mb)
            {
                Disable(mb);
                StopCoroutines(mb);
                if (mb.awoken) Send(mb, "OnDestroy");
            }
            c.go.components.Remove(c);
            c.destroyed = true;
        }

        // ---- coroutines ----

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            Coroutine c = new Coroutine();
            c.owner = owner;
            c.stack.Push(routine);
            coroutines.Add(c);
            Advance(c);
            return c;
        }

        internal static void StopCoroutine(Coroutine c)
        {
            if (c.done) return;
            c.done = true;
            coroutines.Remove(c);
        }

        private static void StopCoroutines(MonoBehaviour owner)
        {
            foreach (Coroutine c in coroutines.ToArray())
            {
                if (ReferenceEquals(c.owner, owner)) StopCoroutine(c);
            }
        }

        private static void Finish(Coroutine c)
        {
            StopCoroutine(c);
            foreach (Coroutine waiter in c.waiters.ToArray())
            {
                if (waiter.done || !ReferenceEquals(waiter.waitFor, c)) continue;
                waiter.waitFor = null;
                Advance(waiter);
            }
        }

        // Runs the coroutine up to its next yield that waits.
        private static void Advance(Coroutine c)
        {
            while (!c.done)
            {
                if (c.owner.destroyed || !c.owner.go.activeInHierarchy)
                {
                    StopCoroutine(c);
                    return;
                }
                IEnumerator top = c.stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    StopCoroutine(c);
                    return;
                }
                if (c.done) return;
                if (!moved)
                {
                    c.stack.Pop();
                    if (c.stack.Count == 0)
                    {
                        Finish(c);
                        return;
                    }
                    continue;
                }
                object y = top.Current;
                if (y is IEnumerator nested)
                {
                    c.stack.Push(nested);
                    continue;
                }
                if (y is Coroutine child)
                {
                    if (child.done) continue;
                    child.waiters.Add(c);
                    c.waitFor = child;
                    return;
                }
                c.waitFor = y;
                c.waitFrame = frame;
                if (y is WaitForSeconds w) c.resumeAt = Time.timeValue + w.seconds;
                else if (y is WaitForSecondsRealtime r) c.resumeAt = Time.realtimeSinceStartupAsDouble + r.seconds;
                return;
            }
        }

        private static void ResumeCoroutines(bool endOfFramePhase)
        {
            foreach (Coroutine c in coroutines.ToArray())
            {
                if (c.done) continue;
                object w = c.waitFor;
                bool ready;
                if (endOfFramePhase) ready = w is WaitForEndOfFrame;
                else if (w is WaitForEndOfFrame || w is Coroutine || c.waitFrame >= frame) ready = false;
                else if (w is WaitForSeconds) ready = Time.timeValue >= c.resumeAt;
                else if (w is WaitForSecondsRealtime) ready = Time.realtimeSinceStartupAsDouble >= c.resumeAt;
                else if (w is AsyncOperation op) ready = op.isDone;
                else ready = true;
                if (!ready) continue;
                c.waitFor = null;
                Advance(c);
            }
        }

        // ---- scenes ----

        internal static AsyncOperation QueueLoad(string sceneName)
        {
            AsyncOperation op = new AsyncOperation();
            pendingLoads.Add(new KeyValuePair<string, AsyncOperation>(sceneName, op));
            return op;
        }

        internal static void LoadNow(string sceneName, LoadSceneMode mode)
        {
            if (mode == LoadSceneMode.Single)
            {
                foreach (GameObject root in roots.ToArray())
                {
                    if (!root.persistent) DestroyNow(root);
                }
            }
            activeScene = new Scene(sceneName);
            EngineHost.SceneBuilder?.Invoke(sceneName);
            SceneManager.RaiseLoaded(activeScene, mode);
        }

        // ---- quit ----

        private static void ProcessQuit()
        {
            if (!quitRequested) return;
            quitRequested = false;
            foreach (Func<bool> ask in Application.WantsToQuitHandlers())
            {
                bool allow;
                try
                {
                    allow = ask();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    allow = true;
                }
                if (!allow) return;
            }
            foreach (MonoBehaviour mb in behaviours.ToArray())
            {
                if (!mb.destroyed && mb.awoken && mb.go.activeInHierarchy) Send(mb, "OnApplicationQuit");
            }
            foreach (GameObject root in roots.ToArray()) DestroyNow(root);
            PlayerPrefs.SaveIfLoaded();
            exitCode = quitCode;
            hasQuit = true;
        }
    }
}
