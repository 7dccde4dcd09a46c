// Stand-in for the engine's player (UnityEngine): scene loading, the RuntimeInitializeOnLoadMethod
// hooks, the script messages (Awake, OnEnable, Start, Update, LateUpdate, OnGUI, OnDisable, OnDestroy),
// coroutines and the frame loop. Engine itself is the host's handle on it; no script calls it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class Engine
    {
        static readonly List<GameObject> objects = new List<GameObject>();
        static readonly List<Object> destroyQueue = new List<Object>();
        static readonly Dictionary<string, Action> scenes = new Dictionary<string, Action>(StringComparer.OrdinalIgnoreCase);
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        static readonly Stopwatch clock = new Stopwatch();
        internal static Stopwatch Clock => clock;
        static Assembly scripts;
        static readonly MainThread mainThread = new MainThread();
        static string pendingScene;
        static bool loading, quitting;
        internal static Scene activeScene;

        /// <summary>Registers the objects of a scene, as the scene file would hold them.</summary>
        public static void RegisterScene(string name, Action build) => scenes[name] = build;

        /// <summary>Runs the BeforeSceneLoad hooks, loads the first scene, then the AfterSceneLoad hooks.</summary>
        public static void Boot(Assembly scriptAssembly, string firstScene)
        {
            scripts = scriptAssembly;
            SynchronizationContext.SetSynchronizationContext(mainThread);
            clock.Start();
            RunHooks(RuntimeInitializeLoadType.BeforeSceneLoad);
            LoadNow(firstScene);
            RunHooks(RuntimeInitializeLoadType.AfterSceneLoad);
        }

        static void RunHooks(RuntimeInitializeLoadType when)
        {
            foreach (Type t in scripts.GetTypes())
                foreach (MethodInfo m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>() is { } a && a.loadType == when)
                        Call(() => m.Invoke(null, null));
        }

        internal static void RequestScene(string name)
        {
            if (scenes.ContainsKey(name)) pendingScene = name;
            else Debug.LogError($"Scene '{name}' couldn't be loaded because it has not been added to the build settings or the AssetBundle has not been loaded.");
        }

        static void LoadNow(string name)
        {
            foreach (GameObject go in Roots) if (!go.keptAcrossScenes) DestroyNow(go);
            string key = scenes.Keys.First(k => k.Equals(name, StringComparison.OrdinalIgnoreCase));
            activeScene = new Scene(key);
            // Objects of a scene wake together once all of them and their fields are in place.
            loading = true;
            int first = objects.Count;
            try { scenes[key](); }
            finally { loading = false; }
            foreach (GameObject go in objects.Skip(first).ToArray())
                if (go.activeInHierarchy) Wake(go);
            SceneManager.RaiseLoaded(activeScene);
        }

        /// <summary>One frame: the UI panels' input events, Start, Update, the coroutines and awaits that
        /// resume, the animations, LateUpdate, the cameras, the UI panels' scheduler and repaint, OnGUI,
        /// then the destroy queue.</summary>
        static void Frame()
        {
            if (pendingScene != null) { string s = pendingScene; pendingScene = null; LoadNow(s); }
            Time.Advance((float)clock.Elapsed.TotalSeconds);
            Input.BeginFrame();
            UIElements.RuntimePanels.DispatchInput();
            foreach (MonoBehaviour b in Behaviours())
                if (!b.started) { b.started = true; Send(b, "Start"); }
            foreach (MonoBehaviour b in Behaviours()) if (b.started) Send(b, "Update");
            ResumeCoroutines();
            mainThread.Run();
            foreach (Animation a in Live<Animation>()) if (a.enabled) Call(() => a.Step(Time.deltaTime));
            foreach (MonoBehaviour b in Behaviours()) if (b.started) Send(b, "LateUpdate");
            UnityEngine.Rendering.RenderPipelineManager.RenderCameras();
            UIElements.RuntimePanels.Update();
            GUI.BeginFrame();
            // OnGUI runs once a frame with a Repaint event only, unlike Unity, which also calls it
            // for Layout and for each input event.
            Event.current = new Event { type = EventType.Repaint };
            foreach (MonoBehaviour b in Behaviours()) if (b.started) Send(b, "OnGUI");
            // The queue empties only at the end of the frame, so objects destroyed this frame are
            // still seen by the cameras and still get OnGUI. Unity finishes such destruction
            // before rendering.
            foreach (Object o in destroyQueue.ToArray()) DestroyNow(o);
            destroyQueue.Clear();
        }

        /// <summary>Each coroutine that did not run this frame goes on to its next yield, unless it waits
        /// for an AsyncOperation that is not done.</summary>
        static void ResumeCoroutines()
        {
            foreach (MonoBehaviour b in Behaviours())
                foreach ((IEnumerator c, int frame) in b.coroutines.ToArray())
                {
                    // Only an unfinished AsyncOperation holds a coroutine back in this stub. Any
                    // other yielded value, such as WaitForSeconds, WaitForEndOfFrame or a nested
                    // IEnumerator, resumes it the next frame, whereas Unity waits out the delay or
                    // runs the nested routine first.
                    if (frame == Time.frameCount || c.Current is AsyncOperation op && !op.isDone) continue;
                    bool more = false;
                    Call(() => more = c.MoveNext());
                    if (more) b.coroutines[c] = Time.frameCount; else b.coroutines.Remove(c);
                }
        }

        /// <summary>Runs frames at Application.targetFrameRate (60 when unset) for the given time.</summary>
        public static void RunFor(double seconds, Func<bool> stop = null)
        {
            var wait = Stopwatch.StartNew();
            do
            {
                long start = wait.ElapsedTicks;
                Frame();
                double left = 1.0 / (Application.targetFrameRate > 0 ? Application.targetFrameRate : 60) - (wait.ElapsedTicks - start) / (double)Stopwatch.Frequency;
                if (left > 0) Thread.Sleep(TimeSpan.FromSeconds(left));
            } while (wait.Elapsed.TotalSeconds < seconds && !(stop?.Invoke() ?? false));
        }

        /// <summary>OnApplicationQuit, Application.quitting and OnDisable/OnDestroy of every object, then PlayerPrefs saved.</summary>
        public static void Quit()
        {
            if (quitting) return;
            quitting = true;
            foreach (MonoBehaviour b in Behaviours()) Send(b, "OnApplicationQuit");
            Call(() => Application.RaiseQuitting());
            foreach (GameObject go in objects.ToArray()) DestroyNow(go);
            PlayerPrefs.Save();
        }

        public static IEnumerable<GameObject> Roots => objects.Where(o => o.transform.parent == null).ToArray();

        internal static IEnumerable<T> Live<T>() where T : Object =>
            objects.Where(g => g.activeInHierarchy).SelectMany(g => g.components.Prepend<Object>(g))
                .OfType<T>().ToArray();

        /// <summary>By DefaultExecutionOrder, then in scene order.</summary>
        static MonoBehaviour[] Behaviours() =>
            objects.Where(g => g.activeInHierarchy).SelectMany(g => g.components).OfType<MonoBehaviour>()
                .Where(b => b.enabled && !b.destroyed)
                .OrderBy(b => b.GetType().GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0).ToArray();

        internal static void Register(GameObject go) => objects.Add(go);

        internal static void Added(Component c)
        {
            if (!loading && c.gameObject.activeInHierarchy) Wake(c);
        }

        static void Wake(GameObject go)
        {
            foreach (Component c in go.components.ToArray()) Wake(c);
            foreach (Transform child in go.transform.children.ToArray())
                if (child.gameObject.activeInHierarchy) Wake(child.gameObject);
        }

        static void Wake(Component c)
        {
            if (!(c is MonoBehaviour b) || b.destroyed) return;
            if (!b.awoken) { b.awoken = true; Send(b, "Awake"); }
            if (b.enabled && !b.onEnableCalled && !b.destroyed) { b.onEnableCalled = true; Send(b, "OnEnable"); }
        }

        static void Disable(MonoBehaviour b)
        {
            if (!b.onEnableCalled) return;
            b.onEnableCalled = false;
            Send(b, "OnDisable");
        }

        /// <summary>While a scene is built, its objects wake once it is whole.</summary>
        internal static void ActiveChanged(GameObject go, bool active)
        {
            if (active) { if (!loading) Wake(go); }
            else foreach (MonoBehaviour b in Descendants(go).SelectMany(g => g.components).OfType<MonoBehaviour>()) Disable(b);
        }

        internal static void EnabledChanged(Behaviour c, bool on)
        {
            if (!(c is MonoBehaviour b)) return;
            if (on) { if (!loading) Wake(b); }
            else Disable(b);
        }

        static IEnumerable<GameObject> Descendants(GameObject go) =>
            go.transform.children.SelectMany(t => Descendants(t.gameObject)).Prepend(go).ToArray();

        internal static void QueueDestroy(Object o) { if (!destroyQueue.Contains(o)) destroyQueue.Add(o); }

        internal static void DestroyNow(Object o)
        {
            if (o.destroyed) return;
            if (o is GameObject go)
            {
                foreach (GameObject child in go.transform.children.Select(t => t.gameObject).ToArray()) DestroyNow(child);
                go.transform.SetParent(null, false);
                // Every script hears OnDisable and OnDestroy while its siblings are still there.
                Component[] parts = go.components.Skip(1).Reverse().ToArray();
                foreach (MonoBehaviour b in parts.OfType<MonoBehaviour>()) if (!b.destroyed) Retire(b);
                foreach (Component c in parts) { c.destroyed = true; go.components.Remove(c); }
                objects.Remove(go);
                go.destroyed = true;
            }
            else if (!(o is Component c)) o.destroyed = true;
            else
            {
                if (c is MonoBehaviour b) Retire(b);
                c.destroyed = true;
                c.gameObject.components.Remove(c);
            }
        }

        static void Retire(MonoBehaviour b)
        {
            Disable(b);
            if (b.awoken) Send(b, "OnDestroy");
        }

        static void Send(MonoBehaviour b, string message)
        {
            Type t = b.GetType();
            if (!messages.TryGetValue((t, message), out MethodInfo m))
            {
                for (Type s = t; s != null && m == null; s = s.BaseType)
                    m = s.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[(t, message)] = m;
            }
            // The method's return value is dropped, so a Start or other message declared as
            // IEnumerator does not run as a coroutine in this stub, unlike Unity, which starts it
            // as one.
            if (m != null) Call(() => m.Invoke(b, null));
        }

        /// <summary>A script's exception is logged and the loop goes on, as in the engine.</summary>
        internal static void Call(Action a)
        {
            try { a(); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
            catch (Exception e) { Debug.LogException(e); }
        }
    }

    /// <summary>Awaits in scripts resume on the main thread, in the frame after Update, as in the engine.</summary>
    sealed class MainThread : SynchronizationContext
    {
        readonly System.Collections.Concurrent.ConcurrentQueue<(SendOrPostCallback, object)> queue = new System.Collections.Concurrent.ConcurrentQueue<(SendOrPostCallback, object)>();
        public override void Post(SendOrPostCallback d, object state) => queue.Enqueue((d, state));
        public void Run()
        {
            for (int n = queue.Count; n > 0 && queue.TryDequeue(out var item); n--)
                Engine.Call(() => item.Item1(item.Item2));
        }
    }

    /// <summary>A coroutine that yields one waits until it is done.</summary>
    public class AsyncOperation
    {
        public bool isDone { get; internal set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public int order;
        public DefaultExecutionOrder(int order) { this.order = order; }
    }

    public enum RuntimeInitializeLoadType { AfterSceneLoad, BeforeSceneLoad }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public RuntimeInitializeLoadType loadType;
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType) { this.loadType = loadType; }
    }
}

namespace UnityEngine.SceneManagement
{
    /// <summary>
    /// Only Single is defined in this stub; Unity also has Additive, which loads a scene beside
    /// those already open.
    /// </summary>
    public enum LoadSceneMode { Single }

    public struct Scene
    {
        public Scene(string name) { this.name = name; }
        public string name { get; }
    }

    public static class SceneManager
    {
        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        /// <summary>Loads at the start of the next frame; an unregistered name logs an error and loads nothing.</summary>
        public static void LoadScene(string sceneName) => Engine.RequestScene(sceneName);
        public static Scene GetActiveScene() => Engine.activeScene;
        internal static void RaiseLoaded(Scene s) => sceneLoaded?.Invoke(s, LoadSceneMode.Single);
    }
}

namespace AOT
{
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class MonoPInvokeCallbackAttribute : Attribute { public MonoPInvokeCallbackAttribute(Type type) { } }
}
