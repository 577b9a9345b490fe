using System.IO;
using System.Linq;
using GALMETO.Ambience;
using GALMETO.Core;
using GALMETO.Game;
using GALMETO.Level;
using UnityEngine;
using UnityPlayer;
using Xunit;

// The engine stand-in is one static world, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GALMETO.Tests
{
    /// <summary>Drives the game as the host does: boot a build scene, then typed commands.</summary>
    internal static class Play
    {
        public static readonly string Prefs = Path.Combine(Path.GetTempPath(), "galmeto-tests-prefs.txt");

        /// <summary>Boots the named scene (null: build scene 0) with a fresh record file unless keepRecord.</summary>
        public static void Start(string scene, bool keepRecord = false)
        {
            PlayerPrefs.FilePath = Prefs;
            if (!keepRecord) File.Delete(Prefs);
            Program.Boot(scene);
        }

        /// <summary>
        /// Opens Main on <paramref name="map"/> as the host does, but with the level's seed and the
        /// random draws fixed, so a run replays the same; the cover is cleared, so a straight run or
        /// strafe is never stopped short by it.
        /// </summary>
        public static void Run(MapId map = MapId.City, bool keepRecord = false, int seed = 7)
        {
            SceneHandoff.CurrentMap = map;
            SceneHandoff.ArrivedByTruck = false;
            PlayerPrefs.FilePath = Prefs;
            if (!keepRecord) File.Delete(Prefs);
            UnityEngine.Random.InitState(seed);
            Engine.Boot(typeof(Layers).Assembly, Program.BuildScenes, "Main");
            SceneBootstrap.Wire(Find<ChunkSpawner>(), "seed", seed);
            SceneBootstrap.Wire(Find<BattlefieldDirector>(), "_rng", new System.Random(seed));
            Engine.Frame();
            ClearCover();
        }

        /// <summary>Removes the solid props' colliders from the streamed level.</summary>
        public static void ClearCover()
        {
            foreach (var collider in Object.FindObjectsByType<Collider>().Where(c => c.name == "Mesh"))
            {
                Object.DestroyImmediate(collider);
            }
        }

        public static void Do(params string[] commands)
        {
            foreach (var command in commands) Program.Execute(command);
        }

        public static string Screen => string.Join("\n", Program.VisibleTexts());

        public static T Find<T>() where T : Object => Object.FindAnyObjectByType<T>();

        /// <summary>No script threw along the way.</summary>
        public static void NoErrors() => Assert.Empty(Engine.Errors.Select(e => e.ToString()));
    }
}
