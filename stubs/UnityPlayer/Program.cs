// Stand-in for the Unity player: boots the engine stand-in with the game's assembly and the build
// scenes, runs frames of simulated time and plays typed commands from stdin (see README).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace UnityPlayer
{
    public static class Program
    {
        public static readonly string[] BuildScenes = { "Briefing", "Main" };

        public static int Main(string[] args)
        {
            Boot(args.Length > 0 ? args[0] : null);
            Console.WriteLine("Loaded " + SceneManager.GetActiveScene().name + ". Commands: hold/release/tap KEY, mouse DX DY, wait S, screen, objects, sounds on|off, quit");

            string line;
            // Time moves on only when a command runs frames (tap, mouse and wait do, and Boot runs
            // one), unlike the Unity player, which keeps running frames by itself. Between
            // commands the scene stands still, so held keys take effect at the next frame-running
            // command. The loop ends on quit or when stdin closes.
            while ((line = Console.ReadLine()) != null && Execute(line))
            {
            }
            return 0;
        }

        /// <summary>Boots the engine with the game and opens the named build scene (or scene 0).</summary>
        public static void Boot(string scene)
        {
            Engine.Boot(typeof(GALMETO.Layers).Assembly, BuildScenes, scene);
            Engine.Frame();
        }

        /// <summary>Plays one typed command; false once it is quit.</summary>
        public static bool Execute(string line)
        {
            var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return true;
            if (words[0] == "quit") return false;
            try
            {
                Run(words);
            }
            catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException)
            {
                Console.WriteLine("bad arguments: " + line);
            }
            return true;
        }

        private static void Run(string[] words)
        {
            switch (words[0])
            {
                case "hold":
                case "release":
                    if (!InputState.SetKey(words[1], words[0] == "hold")) Console.WriteLine("unknown key: " + words[1]);
                    break;
                case "tap":
                    if (!InputState.SetKey(words[1], true))
                    {
                        Console.WriteLine("unknown key: " + words[1]);
                        break;
                    }
                    Engine.Frame();
                    InputState.SetKey(words[1], false);
                    break;
                case "mouse":
                    InputState.AddPointerDelta(new Vector2(Number(words[1]), Number(words[2])));
                    Engine.Frame();
                    break;
                case "wait":
                    Engine.Run(Number(words[1]));
                    break;
                case "screen":
                    Screen();
                    break;
                case "objects":
                    Objects();
                    break;
                case "sounds":
                    AudioSource.Started -= Report;
                    if (words[1] == "on") AudioSource.Started += Report;
                    break;
                default:
                    Console.WriteLine("unknown command: " + words[0]);
                    break;
            }
        }

        private static float Number(string word) => float.Parse(word, CultureInfo.InvariantCulture);

        private static string Pos(Vector3 p) =>
            string.Format(CultureInfo.InvariantCulture, "({0:F1}, {1:F1}, {2:F1})", p.x, p.y, p.z);

        private static void Report(AudioSource source) =>
            Console.WriteLine("sound " + (source.clip != null ? source.clip.name : "?") + " at " + Pos(source.transform.position));

        private static void Screen()
        {
            Console.WriteLine("[scene " + SceneManager.GetActiveScene().name + "]");
            foreach (var text in VisibleTexts()) Console.WriteLine(text);
        }

        /// <summary>Visible texts by canvas order: active, on an enabled canvas, not empty, not faded out.</summary>
        public static List<string> VisibleTexts()
        {
            var shown = new List<(int order, string text)>();
            foreach (var text in UnityEngine.Object.FindObjectsByType<Text>())
            {
                var canvas = text.canvas;
                if (!text.enabled || canvas == null || !canvas.enabled || string.IsNullOrEmpty(text.text)) continue;
                float alpha = text.color.a;
                for (var t = text.transform; t != null; t = t.parent)
                {
                    var group = t.GetComponent<CanvasGroup>();
                    if (group != null) alpha *= group.alpha;
                }
                if (alpha > 0.01f) shown.Add((canvas.sortingOrder, text.text.Replace("\n", " / ")));
            }
            return shown.OrderBy(s => s.order).Select(s => s.text).ToList();
        }

        /// <summary>What only the 3D view would show: objects that carry a game script.</summary>
        private static void Objects()
        {
            var game = typeof(GALMETO.Layers).Assembly;
            var seen = new HashSet<GameObject>();
            foreach (var mb in UnityEngine.Object.FindObjectsByType<MonoBehaviour>())
            {
                if (mb.GetType().Assembly != game || !seen.Add(mb.gameObject)) continue;
                var names = string.Join(",", mb.gameObject.GetComponents<MonoBehaviour>()
                    .Where(c => c.GetType().Assembly == game).Select(c => c.GetType().Name).Distinct());
                Console.WriteLine(mb.gameObject.name + " [" + names + "] " + Pos(mb.transform.position));
            }
        }
    }
}
