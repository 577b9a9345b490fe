using System.Collections.Generic;
using System.Linq;
using GALMETO.Core;
using GALMETO.Game;
using GALMETO.Level;
using GALMETO.Player;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

namespace GALMETO.Tests
{
    /// <summary>The run scene as the bootstrap builds it, played through the host.</summary>
    public class MainSceneTests
    {
        private static PlayerController Player => PlayerController.Current;
        private static GameManager Game => GameManager.Instance;

        /// <summary>
        /// Opens Main on <paramref name="map"/>. The cover of the run's random seed is cleared, so a
        /// straight run or strafe is never stopped short by it.
        /// </summary>
        private static void Start(MapId map = MapId.City, bool keepRecord = false)
        {
            SceneHandoff.CurrentMap = map;
            SceneHandoff.ArrivedByTruck = false;
            Play.Start("Main", keepRecord);
            foreach (var collider in Object.FindObjectsByType<Collider>().Where(c => c.name == "Mesh"))
            {
                Object.DestroyImmediate(collider);
            }
        }

        private static Image Hud(string name, string parent = null) => Object.FindObjectsByType<Image>()
            .First(i => i.name == name && (parent == null || i.transform.parent.name == parent));

        private static List<string> Clips(string command)
        {
            var clips = new List<string>();
            void Heard(AudioSource source) => clips.Add(source.clip.name);
            AudioSource.Started += Heard;
            Play.Do(command);
            AudioSource.Started -= Heard;
            return clips;
        }

        [Fact]
        public void Job02_Start_OpensMainOnItsHud_AndBriefingWithoutAName()
        {
            Start();
            Assert.Equal("Main", SceneManager.GetActiveScene().name);
            Assert.Equal(new[] { "0 m", "Best: 0 m", "Objective: the city of Krasnoruinsk" }, Play.Screen.Split('\n'));
            Play.NoErrors();

            Play.Start(null);
            Assert.Equal("Briefing", SceneManager.GetActiveScene().name);
        }

        [Fact]
        public void Job06_Movement_RunSprintJumpDiveAndLook()
        {
            Start();
            var motor = Player.Motor;
            var stamina = Hud("Fill", "Stamina");
            Play.Do("hold w", "wait 1");
            Assert.InRange(Game.Stats.Distance, 5f, 6f);

            // Sprint drains 20 a second, and the bar with it; it comes back only after the delay.
            Play.Do("hold leftShift", "wait 1", "release leftShift");
            Assert.InRange(stamina.fillAmount, 0.78f, 0.81f);
            Play.Do("wait 0.6");
            Assert.InRange(stamina.fillAmount, 0.78f, 0.81f);
            Play.Do("wait 1");
            Assert.True(stamina.fillAmount > 0.85f);

            Play.Do("tap space", "wait 0.2");
            Assert.True(Player.transform.position.y > 0.8f);
            Play.Do("wait 1");

            // The dive costs 20 stamina; a second one during the cooldown does nothing.
            float before = motor.Stamina01;
            Play.Do("tap c");
            Assert.True(motor.IsDiving);
            Assert.Equal(before - 0.2f, motor.Stamina01, 2);
            Play.Do("wait 0.7", "tap c");
            Assert.False(motor.IsDiving);

            // 900 counts at 0.1 degrees each turn the view right, and forward with it.
            Play.Do("release w", "wait 0.5", "mouse 900 0");
            Assert.Equal(90f, Player.CameraRig.Yaw, 1);
            var from = Player.transform.position;
            Play.Do("hold w", "wait 0.5");
            var moved = Player.transform.position - from;
            Assert.True(moved.x > 2f && Mathf.Abs(moved.z) < 0.3f, $"moved {moved}");
            Play.NoErrors();
        }

        [Fact]
        public void Job07_EndlessLevel_StreamsThemedChunks_GroundUnderAllButCellThreats_SameSeedSameChunk()
        {
            Start();
            var spawner = Play.Find<ChunkSpawner>();
            var theme = MapDirector.Instance.Definition.Theme;
            // One chunk behind the player's and five ahead, 40 m each from 12 m behind the start.
            Assert.Equal(7, spawner.ActiveChunkCount);
            Assert.Null(spawner.ChunkAt(-53f));
            Assert.NotNull(spawner.ChunkAt(227f));
            Assert.Null(spawner.ChunkAt(229f));

            // Whatever is not ground or the theme's dressing is a threat.
            var dressing = new[] { theme.CoverProps, theme.ClutterProps, theme.EdgeProps, theme.FlankProps,
                    theme.BackdropProps, theme.BurningProps, new List<GameObject> { theme.Crater, theme.SmokeColumn } }
                .SelectMany(props => props).Select(p => p.name + "(Clone)").Concat(new[] { "Ground", "Path" }).ToList();
            foreach (Transform chunk in spawner.transform)
            {
                var parts = chunk.Cast<Transform>().ToList();
                var names = parts.Select(t => t.name).ToList();
                Assert.Contains(theme.EdgeProps[0].name + "(Clone)", names);
                Assert.Contains(theme.FlankProps[0].name + "(Clone)", names);
                var threats = parts.Where(t => !dressing.Contains(t.name)).ToList();
                float startZ = -12f + 40f * int.Parse(chunk.name.Substring(6));
                if (startZ < 28f)
                {
                    Assert.Empty(threats);
                }
                for (int row = 0; row < 10; row++)
                {
                    for (int col = 0; col < 6; col++)
                    {
                        var cell = new Vector3(-10f + col * 4f, 0f, startZ + 2f + row * 4f);
                        bool ground = parts.Any(s => s.name == "Ground" && Mathf.Abs(cell.x - s.position.x) < s.localScale.x / 2f
                                                     && Mathf.Abs(cell.z - s.position.z) < s.localScale.z / 2f);
                        Assert.True(ground || threats.Any(t => (t.position - cell).sqrMagnitude < 0.01f), $"hole at {cell}");
                    }
                }
            }

            // Running onto the next chunk drops the one behind and builds one more ahead.
            Play.Do("hold w", "hold leftShift", "wait 3.4");
            Assert.True(Player.transform.position.z > 28f);
            Assert.Null(spawner.ChunkAt(-13f));
            Assert.NotNull(spawner.ChunkAt(229f));

            // Two copies of the scene's spawner on one seed build the same chunk.
            var copies = new[] { Object.Instantiate(spawner), Object.Instantiate(spawner) };
            foreach (var copy in copies)
            {
                SceneBootstrap.Wire(copy, "seed", 7);
            }
            Play.Do("wait 0.02");
            string Layout(ChunkSpawner s) => string.Join(";", s.ChunkAt(100f).Cast<Transform>().Select(t => t.name + t.position));
            Assert.Equal(Layout(copies[0]), Layout(copies[1]));
            Play.NoErrors();
        }
    }
}
