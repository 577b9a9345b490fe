using System.IO;
using System.Linq;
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
