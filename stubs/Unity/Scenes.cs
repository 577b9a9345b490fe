// Stand-in for the Unity engine: scenes. The build list comes from the host; a scene's content is
// whatever the game's sceneLoaded handlers build, since no scene files are read.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
}

namespace UnityEngine
{
    internal sealed class SceneData
    {
        public string name;
        public int buildIndex;
        public bool loaded;
    }

    public class AsyncOperation
    {
        internal bool ready;
        internal Action complete;

        public bool allowSceneActivation { get; set; } = true;
        public float progress { get; internal set; }
        public bool isDone { get; internal set; }
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        internal readonly SceneData data;

        internal Scene(SceneData data)
        {
            this.data = data;
        }

        public string name => data?.name;
        public int buildIndex => data?.buildIndex ?? -1;

        public GameObject[] GetRootGameObjects()
        {
            var self = data;
            return Engine.Objects.Where(o => !o.destroyed && o.tf.parentTf == null && o.sceneData == self).ToArray();
        }

        public static bool operator ==(Scene a, Scene b) => a.data == b.data;
        public static bool operator !=(Scene a, Scene b) => a.data != b.data;
        public override bool Equals(object obj) => obj is Scene s && s.data == data;
        public override int GetHashCode() => data?.GetHashCode() ?? 0;
    }

    public static class SceneManager
    {
        private static string[] _build = new string[0];
        private static readonly List<SceneData> Loaded = new List<SceneData>();
        private static readonly List<AsyncOperation> Pending = new List<AsyncOperation>();
        private static int? _singleLoad;
        internal static SceneData activeData;

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityAction<Scene, Scene> activeSceneChanged;

        public static int sceneCount => Loaded.Count;

        internal static void Reset(string[] build)
        {
            _build = build;
            Loaded.Clear();
            Pending.Clear();
            _singleLoad = null;
            activeData = null;
        }

        internal static int IndexOf(string name)
        {
            int i = Array.IndexOf(_build, name);
            if (i < 0) throw new ArgumentException("Scene '" + name + "' is not in the build list");
            return i;
        }

        public static Scene GetActiveScene() => new Scene(activeData);


        public static Scene GetSceneByName(string name) => new Scene(Loaded.FirstOrDefault(s => s.name == name));

        public static bool SetActiveScene(Scene scene)
        {
            if (scene.data == null || !scene.data.loaded) return false;
            if (scene.data == activeData) return true;
            var previous = new Scene(activeData);
            activeData = scene.data;
            activeSceneChanged?.Invoke(previous, scene);
            return true;
        }

        /// <summary>Single loads finish at the end of the frame, as Unity's do.</summary>
        public static void LoadScene(int sceneBuildIndex) => _singleLoad = sceneBuildIndex;

        /// <summary>
        /// A name missing from the build list throws ArgumentException right at the call, whereas
        /// Unity logs an error and loads nothing.
        /// </summary>
        public static void LoadScene(string sceneName) => _singleLoad = IndexOf(sceneName);

        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode)
        {
            int index = IndexOf(sceneName);
            var op = new AsyncOperation();
            op.complete = () =>
            {
                if (mode == LoadSceneMode.Single) LoadNow(index);
                else AddScene(index, LoadSceneMode.Additive);
            };
            Pending.Add(op);
            return op;
        }

        /// <summary>
        /// Unity refuses to unload the last loaded scene, but this stub tears it down like any
        /// other.
        /// </summary>
        public static AsyncOperation UnloadSceneAsync(Scene scene)
        {
            var op = new AsyncOperation();
            op.ready = true;
            op.progress = 0.9f;
            op.complete = () => Unload(scene.data);
            Pending.Add(op);
            return op;
        }

        /// <summary>
        /// A non-root object is silently left where it is, whereas Unity accepts only root objects
        /// and reports an error for others.
        /// </summary>
        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
            if (go.tf.parentTf == null) go.sceneData = scene.data;
        }

        /// <summary>Tears down every loaded scene and loads the build scene at once.</summary>
        internal static void LoadNow(int index)
        {
            foreach (var s in Loaded.ToList()) Unload(s);
            AddScene(index, LoadSceneMode.Single);
        }

        private static void AddScene(int index, LoadSceneMode mode)
        {
            var data = new SceneData { name = _build[index], buildIndex = index, loaded = true };
            Loaded.Add(data);
            if (mode == LoadSceneMode.Single || activeData == null)
            {
                var previous = new Scene(activeData);
                activeData = data;
                activeSceneChanged?.Invoke(previous, new Scene(data));
            }
            sceneLoaded?.Invoke(new Scene(data), mode);
        }

        private static void Unload(SceneData data)
        {
            if (data == null || !data.loaded) return;
            foreach (var root in new Scene(data).GetRootGameObjects()) Lifecycle.DestroyNow(root);
            Engine.Objects.RemoveAll(o => o.destroyed);
            data.loaded = false;
            Loaded.Remove(data);
            if (activeData == data) activeData = Loaded.FirstOrDefault();
        }

        /// <summary>Moves async loads along a step a frame: progress holds at 0.9 until activation is allowed.</summary>
        internal static void EndOfFrame()
        {
            if (_singleLoad.HasValue)
            {
                int index = _singleLoad.Value;
                _singleLoad = null;
                LoadNow(index);
            }

            foreach (var op in Pending.ToList())
            {
                if (!op.ready)
                {
                    // Progress climbs a fixed 0.3 per frame: it reads 0.3, 0.6, then 0.9 and turns
                    // ready on the third end of frame, completing on the fourth at the earliest.
                    // Unity's pace follows real loading work.
                    op.progress = Mathf.Min(0.9f, op.progress + 0.3f);
                    op.ready = op.progress >= 0.9f;
                    continue;
                }
                if (!op.allowSceneActivation) continue;
                Pending.Remove(op);
                op.complete();
                op.progress = 1f;
                op.isDone = true;
            }
        }
    }
}
