// Stand-in for the Unity engine: the player loop. It wakes, starts, updates and destroys objects in
// Unity's order, runs coroutines, steps physics at the fixed step, and boots the game assembly's
// [RuntimeInitializeOnLoadMethod] methods. The host (stubs/UnityPlayer) and the tests drive it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class Engine
    {
        /// <summary>Simulated length of one frame.</summary>
        public const float FrameTime = 1f / 60f;

        internal static readonly List<GameObject> Objects = new List<GameObject>();
        private static readonly List<MonoBehaviour> Scripts = new List<MonoBehaviour>();
        private static readonly List<(Object obj, float at)> PendingDestroy = new List<(Object, float)>();
        private static long _created;
        private static float _fixedAccumulator;
        private static Assembly _game;

        /// <summary>Exceptions thrown by the game's scripts; they are logged and the loop goes on, as in Unity.</summary>
        public static readonly List<Exception> Errors = new List<Exception>();

        /// <summary>
        /// Clears every object and scene, sets the build list, runs the game's BeforeSceneLoad
        /// methods, loads <paramref name="firstScene"/> (or build scene 0) and runs the
        /// AfterSceneLoad methods.
        /// </summary>
        public static void Boot(Assembly game, string[] buildScenes, string firstScene = null)
        {
            foreach (var go in Objects.ToList()) Lifecycle.DestroyNow(go);
            Objects.Clear();
            Scripts.Clear();
            PendingDestroy.Clear();
            Errors.Clear();
            _fixedAccumulator = 0f;
            _game = game;
            Time.Reset();
            SceneManager.Reset(buildScenes);
            Physics.ResetState();
            InputState.Reset();
            AudioSource.ResetAll();
            PlayerPrefs.Load();

            RunInitializers(RuntimeInitializeLoadType.BeforeSceneLoad);
            if (firstScene == null) SceneManager.LoadNow(0);
            else SceneManager.LoadNow(SceneManager.IndexOf(firstScene));
            RunInitializers(RuntimeInitializeLoadType.AfterSceneLoad);
        }

        private static void RunInitializers(RuntimeInitializeLoadType when)
        {
            var methods = _game.GetTypes()
                .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                .Where(m => m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>()?.loadType == when);
            foreach (var m in methods) m.Invoke(null, null);
        }

        /// <summary>Runs frames until <paramref name="seconds"/> of unscaled time have passed.</summary>
        public static void Run(float seconds)
        {
            int frames = Mathf.Max(1, Mathf.RoundToInt(seconds / FrameTime));
            for (int i = 0; i < frames; i++) Frame();
        }

        /// <summary>One frame: starts, physics steps, Update, coroutines, LateUpdate, camera, destroys.</summary>
        public static void Frame()
        {
            Time.BeginFrame(FrameTime);
            InputState.BeginFrame();

            RunStarts();

            // Physics runs at the fixed step as scaled time accrues, at most a few steps a frame.
            _fixedAccumulator += Time.deltaTime;
            int steps = 0;
            // At most eight fixed steps run per frame. Reaching that cap throws away the time that
            // is left over, so physics falls behind scaled time. Unity instead clamps each frame's
            // Time.deltaTime to Time.maximumDeltaTime.
            while (_fixedAccumulator >= Time.fixedDeltaTime && steps < 8)
            {
                _fixedAccumulator -= Time.fixedDeltaTime;
                steps++;
                // Time.deltaTime and Time.time keep their frame values inside FixedUpdate in this
                // stub, whereas Unity returns fixedDeltaTime and fixedTime while FixedUpdate runs.
                foreach (var mb in Snapshot()) Call(mb, Messages.FixedUpdate);
                Physics.Simulate(Time.fixedDeltaTime);
            }
            // For example, at timeScale 10 a frame adds about 0.167 s. Eight 0.02 s steps use 0.16
            // s, and the remaining 0.0067 s is dropped rather than carried into the next frame.
            if (steps == 8) _fixedAccumulator = 0f;

            foreach (var mb in Snapshot()) Call(mb, Messages.Update);
            RunCoroutines();
            foreach (var mb in Snapshot()) Call(mb, Messages.LateUpdate);
            Unity.Cinemachine.CinemachineBrain.UpdateAll();
            AudioSource.Tick(Time.unscaledDeltaTime);

            RunDestroys();
            SceneManager.EndOfFrame();
        }

        private static List<MonoBehaviour> Snapshot() => new List<MonoBehaviour>(Scripts);

        private static void Call(MonoBehaviour mb, string message)
        {
            if (mb.destroyed || !mb.started || !mb.enabled || !mb.gameObject.activeInHierarchy) return;
            Messages.Send(mb, message);
        }

        private static void RunStarts()
        {
            // Scripts woken by another Start run theirs in the same pass.
            for (int guard = 0; guard < 8; guard++)
            {
                var pending = Scripts.Where(mb => !mb.started && mb.awoken && !mb.destroyed).ToList();
                if (pending.Count == 0) return;
                bool any = false;
                foreach (var mb in pending)
                {
                    if (mb.destroyed || mb.started || !mb.enabled || !mb.gameObject.activeInHierarchy) continue;
                    mb.started = true;
                    any = true;
                    Messages.Send(mb, Messages.Start);
                }
                if (!any) return;
            }
        }

        private static void RunCoroutines()
        {
            foreach (var mb in Snapshot())
            {
                if (mb.destroyed || mb.coroutines.Count == 0) continue;
                foreach (var co in mb.coroutines.ToList())
                {
                    if (co.done || co.readyFrame > Time.frameCount) continue;
                    if (co.wait is WaitForSeconds w && Time.time < w.until) continue;
                    StepCoroutine(co);
                }
                mb.coroutines.RemoveAll(c => c.done);
            }
        }

        /// <summary>Runs a coroutine to its next yield.</summary>
        internal static void StepCoroutine(Coroutine co)
        {
            while (!co.done)
            {
                if (co.owner.destroyed || !co.owner.gameObject.activeInHierarchy)
                {
                    co.done = true;
                    return;
                }
                var top = co.stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    co.done = true;
                    return;
                }
                if (!more)
                {
                    co.stack.Pop();
                    if (co.stack.Count == 0) co.done = true;
                    continue;
                }
                object y = top.Current;
                if (y is IEnumerator nested)
                {
                    co.stack.Push(nested);
                    continue;
                }
                if (y is WaitForSeconds w) w.until = Time.time + w.seconds;
                // Every yielded value other than a nested IEnumerator resumes on the next frame
                // after Update, as yield null does; a WaitForSeconds also waits until its time is
                // reached. A yielded Coroutine therefore waits only one frame here, unlike Unity,
                // where it waits until that coroutine finishes.
                co.wait = y;
                co.readyFrame = Time.frameCount + 1;
                return;
            }
        }

        internal static void Register(GameObject go) => Objects.Add(go);

        /// <summary>Puts a woken script into the update order: execution order, then creation.</summary>
        internal static void AddScript(MonoBehaviour mb)
        {
            var attr = mb.GetType().GetCustomAttribute<DefaultExecutionOrder>();
            mb.order = ((long)(attr?.order ?? 0) << 32) + ++_created;
            int i = Scripts.Count;
            while (i > 0 && Scripts[i - 1].order > mb.order) i--;
            Scripts.Insert(i, mb);
        }

        internal static long OrderOf(MonoBehaviour mb) => mb.GetType().GetCustomAttribute<DefaultExecutionOrder>()?.order ?? 0;

        internal static void RemoveScript(MonoBehaviour mb) => Scripts.Remove(mb);

        internal static void ScheduleDestroy(Object obj, float delay)
        {
            PendingDestroy.Add((obj, Time.time + delay));
        }

        private static void RunDestroys()
        {
            var due = PendingDestroy.Where(p => p.at <= Time.time).ToList();
            PendingDestroy.RemoveAll(p => p.at <= Time.time);
            foreach (var (obj, _) in due) Lifecycle.DestroyNow(obj);
            Objects.RemoveAll(o => o.destroyed);
        }

        internal static IEnumerable<T> FindObjects<T>() where T : Object
        {
            foreach (var go in Objects.ToList())
            {
                if (go.destroyed || !go.activeInHierarchy) continue;
                if (go is T self)
                {
                    yield return self;
                    continue;
                }
                foreach (var c in go.components.ToList())
                {
                    if (!c.destroyed && c is T t) yield return t;
                }
            }
        }
    }

    /// <summary>Awake/OnEnable/OnDisable/OnDestroy as objects are activated, deactivated and destroyed.</summary>
    internal static class Lifecycle
    {
        private static void Gather(GameObject go, List<MonoBehaviour> list)
        {
            if (!go.activeInHierarchy) return;
            foreach (var c in go.components)
            {
                if (c is MonoBehaviour mb && !mb.destroyed) list.Add(mb);
            }
            foreach (var child in go.tf.children.ToList()) Gather(child.gameObject, list);
        }

        public static void Activate(GameObject go)
        {
            var list = new List<MonoBehaviour>();
            Gather(go, list);
            Wake(list);
        }

        /// <summary>Awake then OnEnable for each script, in execution order.</summary>
        public static void Wake(List<MonoBehaviour> list)
        {
            foreach (var mb in list.OrderBy(Engine.OrderOf))
            {
                if (mb.destroyed || !mb.gameObject.activeInHierarchy) continue;
                if (!mb.awoken)
                {
                    mb.awoken = true;
                    Engine.AddScript(mb);
                    Messages.Send(mb, Messages.Awake);
                }
                if (!mb.destroyed && mb.gameObject.activeInHierarchy) mb.CallEnable();
            }
        }

        public static void Deactivate(GameObject go)
        {
            var list = new List<MonoBehaviour>();
            GatherAll(go, list);
            foreach (var mb in list)
            {
                if (mb.enableCalled)
                {
                    mb.CallDisable();
                }
                // Coroutines stop when their object goes inactive.
                mb.StopAllCoroutines();
            }
        }

        private static void GatherAll(GameObject go, List<MonoBehaviour> list)
        {
            foreach (var c in go.components)
            {
                if (c is MonoBehaviour mb && !mb.destroyed) list.Add(mb);
            }
            foreach (var child in go.tf.children) GatherAll(child.gameObject, list);
        }

        public static void DestroyNow(Object obj)
        {
            if (obj.destroyed) return;
            switch (obj)
            {
                case GameObject go:
                    DestroyTree(go);
                    go.tf.parentTf?.children.Remove(go.tf);
                    go.tf.parentTf = null;
                    break;
                // Destroying a Transform does nothing in this stub; Unity also keeps the Transform
                // but logs an error.
                case Transform _:
                    break;
                case Component c:
                    DestroyComponent(c);
                    c.go.components.Remove(c);
                    break;
                default:
                    obj.destroyed = true;
                    break;
            }
        }

        private static void DestroyTree(GameObject go)
        {
            foreach (var child in go.tf.children.ToList()) DestroyTree(child.gameObject);
            foreach (var c in go.components.ToList()) DestroyComponent(c);
            go.destroyed = true;
        }

        private static void DestroyComponent(Component c)
        {
            if (c.destroyed) return;
            if (c is MonoBehaviour mb)
            {
                mb.CallDisable();
                if (mb.awoken) Messages.Send(mb, Messages.OnDestroy);
                mb.StopAllCoroutines();
                Engine.RemoveScript(mb);
            }
            c.OnDetached();
            c.destroyed = true;
        }
    }

    public sealed class WaitForSeconds
    {
        internal readonly float seconds;
        internal float until;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }

    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float timeScale { get; set; } = 1f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static int frameCount { get; private set; }

        internal static void Reset()
        {
            time = deltaTime = unscaledTime = unscaledDeltaTime = 0f;
            timeScale = 1f;
            fixedDeltaTime = 0.02f;
            frameCount = 0;
        }

        internal static void BeginFrame(float dt)
        {
            frameCount++;
            unscaledDeltaTime = dt;
            unscaledTime += dt;
            deltaTime = dt * timeScale;
            time += deltaTime;
        }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.Error.WriteLine(message);
        public static void LogWarning(object message) => Console.Error.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.Error.WriteLine("Error: " + message);

        public static void LogException(Exception exception)
        {
            Engine.Errors.Add(exception);
            Console.Error.WriteLine(exception);
        }
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        /// <summary>
        /// The lock state and visibility are only stored here, and nothing locks, confines or hides
        /// a cursor, unlike Unity.
        /// </summary>
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public static class Resources
    {
        private static readonly Dictionary<string, Object> Builtins = new Dictionary<string, Object>();

        /// <summary>Built-in resources are plain named objects: nothing here draws them.</summary>
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            if (!Builtins.TryGetValue(path, out var res))
            {
                // Any path gives a new blank instance of T named after the path, kept for later
                // calls, where Unity hands back its real built-in asset.
                res = (Object)Activator.CreateInstance(typeof(T), true);
                res.name = path;
                Builtins[path] = res;
            }
            return (T)res;
        }
    }

    /// <summary>Held in memory; Save writes them to a file beside the program, read back at boot.</summary>
    public static class PlayerPrefs
    {
        private static readonly Dictionary<string, float> Values = new Dictionary<string, float>();

        /// <summary>Where Save writes; the tests point it at a file of their own.</summary>
        public static string FilePath { get; set; } = System.IO.Path.Combine(AppContext.BaseDirectory, "PlayerPrefs.txt");

        public static float GetFloat(string key, float defaultValue = 0f) =>
            Values.TryGetValue(key, out var v) ? v : defaultValue;

        public static void SetFloat(string key, float value) => Values[key] = value;


        public static void DeleteAll() => Values.Clear();

        /// <summary>
        /// The file changes only when Save is called, whereas Unity also writes PlayerPrefs to
        /// storage when the application quits.
        /// </summary>
        public static void Save()
        {
            System.IO.File.WriteAllLines(FilePath, Values.Select(kv =>
                kv.Key + "=" + kv.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)));
        }

        internal static void Load()
        {
            Values.Clear();
            if (!System.IO.File.Exists(FilePath)) return;
            foreach (var line in System.IO.File.ReadAllLines(FilePath))
            {
                int eq = line.LastIndexOf('=');
                if (eq > 0 && float.TryParse(line.Substring(eq + 1), System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out var v))
                {
                    Values[line.Substring(0, eq)] = v;
                }
            }
        }
    }
}
