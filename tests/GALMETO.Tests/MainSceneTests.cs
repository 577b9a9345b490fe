/*
 * Exercises the run scene through Play: each test boots Main with Start, which calls Play.Run on a
 * chosen map with a fixed seed and a deleted record file unless keepRecord is set. It then feeds
 * typed commands such as hold, tap, wait and mouse, and reads the visible texts, HUD images and
 * scene objects back. Player and Game look up the current instances on every access, so they
 * follow a restart. Most tests end with Play.NoErrors, which fails if any script threw along the
 * way.
 */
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
        /// <summary>
        /// Both properties read the static current instance on each access rather than caching it,
        /// so after R restarts the run they give the new objects; the restart test keeps the old
        /// GameManager in a local to compare against.
        /// </summary>
        private static PlayerController Player => PlayerController.Current;
        private static GameManager Game => GameManager.Instance;

        /// <summary>
        /// Defaults to the City map and a deleted record file; keepRecord: true boots with the
        /// stored best, which is how the record test checks that it persists across a boot.
        /// </summary>
        private static void Start(MapId map = MapId.City, bool keepRecord = false) => Play.Run(map, keepRecord);

        /// <summary>
        /// Takes the first Image with the given name, and when parent is set, only one whose parent
        /// has that name; Fill exists under both Stamina and Health, so those lookups need the
        /// parent. First throws when nothing matches.
        /// </summary>
        private static Image Hud(string name, string parent = null) => Object.FindObjectsByType<Image>()
            .First(i => i.name == name && (parent == null || i.transform.parent.name == parent));

        /// <summary>
        /// Collects the clip names of every AudioSource that starts while one command runs, by
        /// listening on the static Started event only for that command.
        /// </summary>
        private static List<string> Clips(string command)
        {
            var clips = new List<string>();
            void Heard(AudioSource source) => clips.Add(source.clip.name);
            AudioSource.Started += Heard;
            Play.Do(command);
            // Unsubscribed at once, so later commands in the same test neither add to this list
            // nor leave the local function on the static event.
            AudioSource.Started -= Heard;
            return clips;
        }

        [Fact]
        public void Job02_Start_OpensMainOnItsHud_AndBriefingWithoutAName()
        {
            Start();
            Assert.Equal("Main", SceneManager.GetActiveScene().name);
            // A fresh Main shows exactly three lines; the deleted record file is why the best
            // reads 0 m.
            Assert.Equal(new[] { "0 m", "Best: 0 m", "Objective: the city of Krasnoruinsk" }, Play.Screen.Split('\n'));
            Play.NoErrors();

            // A null scene boots build scene 0, which must be the briefing rather than Main.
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
            // One second of running covers between 5 and 6 m of Distance.
            Assert.InRange(Game.Stats.Distance, 5f, 6f);

            // Sprint drains 20 a second, and the bar with it; it comes back only after the delay.
            Play.Do("hold leftShift", "wait 1", "release leftShift");
            // With 100 stamina as the full bar, one second of sprint at 20 a second leaves about
            // 0.8; the narrow range allows for frame stepping.
            Assert.InRange(stamina.fillAmount, 0.78f, 0.81f);
            Play.Do("wait 0.6");
            // Still about 0.8 after another 0.6 s, so regeneration has not yet begun.
            Assert.InRange(stamina.fillAmount, 0.78f, 0.81f);
            Play.Do("wait 1");
            // After 1.6 s in all the bar has started to refill.
            Assert.True(stamina.fillAmount > 0.85f);

            Play.Do("tap space", "wait 0.2");
            Assert.True(Player.transform.position.y > 0.8f);
            Play.Do("wait 1");

            // The dive costs 20 stamina; a second one during the cooldown does nothing.
            float before = motor.Stamina01;
            Play.Do("tap c");
            Assert.True(motor.IsDiving);
            // 20 of 100 stamina is 0.2 of the bar, checked to two decimals.
            Assert.Equal(before - 0.2f, motor.Stamina01, 2);
            Play.Do("wait 0.7", "tap c");
            // 0.7 s later the first dive is over, and the press made inside the cooldown has not
            // started another.
            Assert.False(motor.IsDiving);

            // 900 counts at 0.1 degrees each turn the view right, and forward with it.
            Play.Do("release w", "wait 0.5", "mouse 900 0");
            // 900 counts at 0.1 degrees each give 90 degrees of yaw, checked to one decimal.
            Assert.Equal(90f, Player.CameraRig.Yaw, 1);
            var from = Player.transform.position;
            Play.Do("hold w", "wait 0.5");
            var moved = Player.transform.position - from;
            // At yaw 90 the forward key moves along +x: more than 2 m in 0.5 s with under 0.3 m of
            // drift in z.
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
            // Chunk -1 spans z -52 to -12, so -53 lies outside it; chunk 5 spans 188 to 228, so
            // 227 is covered and 229 is not.
            Assert.Null(spawner.ChunkAt(-53f));
            Assert.NotNull(spawner.ChunkAt(227f));
            Assert.Null(spawner.ChunkAt(229f));

            // Whatever is not ground or the theme's dressing is a threat.
            var dressing = new[] { theme.CoverProps, theme.ClutterProps, theme.EdgeProps, theme.FlankProps,
                    theme.BackdropProps, theme.BurningProps, new List<GameObject> { theme.Crater, theme.SmokeColumn } }
                .SelectMany(props => props).Select(p => p.name + "(Clone)").Concat(new[] { "Ground", "Path" }).ToList();
            // Each chunk must carry the theme's first edge and flank props; any child whose name
            // is neither dressing nor Ground or Path counts as a threat.
            foreach (Transform chunk in spawner.transform)
            {
                var parts = chunk.Cast<Transform>().ToList();
                var names = parts.Select(t => t.name).ToList();
                Assert.Contains(theme.EdgeProps[0].name + "(Clone)", names);
                Assert.Contains(theme.FlankProps[0].name + "(Clone)", names);
                var threats = parts.Where(t => !dressing.Contains(t.name)).ToList();
                // The chunk's index follows a six-character prefix in its name; index 1 gives -12
                // + 40 = 28.
                float startZ = -12f + 40f * int.Parse(chunk.name.Substring(6));
                // Chunks starting before z 28, which are chunk 0 at -12 and chunk -1 at -52, must
                // hold no threats.
                if (startZ < 28f)
                {
                    Assert.Empty(threats);
                }
                // Samples a 6 by 10 grid, x from -10 to 10 and z from 2 m into the chunk, both in
                // 4 m steps; each point must lie on a Ground piece or have a threat within 0.1 m
                // of it, so any hole in the ground is filled by a threat.
                for (int row = 0; row < 10; row++)
                {
                    for (int col = 0; col < 6; col++)
                    {
                        var cell = new Vector3(-10f + col * 4f, 0f, startZ + 2f + row * 4f);
                        // A Ground piece is taken as an axis-aligned box centred on its position,
                        // with localScale as its size in x and z.
                        bool ground = parts.Any(s => s.name == "Ground" && Mathf.Abs(cell.x - s.position.x) < s.localScale.x / 2f
                                                     && Mathf.Abs(cell.z - s.position.z) < s.localScale.z / 2f);
                        Assert.True(ground || threats.Any(t => (t.position - cell).sqrMagnitude < 0.01f), $"hole at {cell}");
                    }
                }
            }

            // Running onto the next chunk drops the one behind and builds one more ahead.
            Play.Do("hold w", "hold leftShift", "wait 3.4");
            // 3.4 s of sprint carries him past z 28 into chunk 1, so the window shifts by one:
            // chunk -1, which covers -13, is dropped, and chunk 6, from 228 to 268, now covers
            // 229.
            Assert.True(Player.transform.position.z > 28f);
            Assert.Null(spawner.ChunkAt(-13f));
            Assert.NotNull(spawner.ChunkAt(229f));

            // Two copies of the scene's spawner on one seed build the same chunk.
            var copies = new[] { Object.Instantiate(spawner), Object.Instantiate(spawner) };
            foreach (var copy in copies)
            {
                // Wire sets the seed field by name, to 7 on both copies, so their builds can be
                // compared.
                SceneBootstrap.Wire(copy, "seed", 7);
            }
            Play.Do("wait 0.02");
            // Lists the children of the chunk covering z 100 by name and position in order, so any
            // difference in layout or order makes the strings differ.
            string Layout(ChunkSpawner s) => string.Join(";", s.ChunkAt(100f).Cast<Transform>().Select(t => t.name + t.position));
            Assert.Equal(Layout(copies[0]), Layout(copies[1]));
            Play.NoErrors();
        }

        [Fact]
        public void Job08_Maps_EachGetsItsThemeAtmosphereLandmarkAndObjective()
        {
            var covers = new HashSet<string>();
            foreach (MapId map in System.Enum.GetValues(typeof(MapId)))
            {
                Start(map);
                var definition = MapDirector.Instance.Definition;
                Assert.Equal(map, definition.Id);
                // Fog must be on and tinted with the map's own colour, and the first Light found
                // must carry the map's sun colour.
                Assert.Equal((true, definition.FogColor), (RenderSettings.fog, RenderSettings.fogColor));
                Assert.Equal(definition.SunColor, Play.Find<Light>().color);
                Assert.Equal(new Vector3(0f, 0f, 320f), Play.Find<HorizonLandmark>().transform.position);
                Assert.Contains("Objective: " + MapTexts.Get(map).TargetName, Play.Screen);
                // The chunks are dressed with this map's props.
                string cover = definition.Theme.CoverProps[0].name;
                // Instantiated props carry the "(Clone)" suffix, so the theme's first cover prop
                // is matched under that name.
                Assert.Contains(Play.Find<ChunkSpawner>().GetComponentsInChildren<Transform>(), t => t.name == cover + "(Clone)");
                covers.Add(cover);
            }
            // Four distinct first cover props across the maps, so no two of them share one.
            Assert.Equal(4, covers.Count);
            Play.NoErrors();
        }

        [Fact]
        public void Job16_Desertion_WarnsPastTheEdgeOrBehindTheBest_ShootsAfterTheGrace_OrAtOnceFarOut()
        {
            Start();
            var vignette = Hud("Vignette");
            Play.Do("hold d", "wait 2.3");
            // 2.3 s of strafing takes him past the edge; the regex requires the countdown to read
            // 2 and one decimal.
            Assert.Matches(@"RETURN TO THE ASSAULT LINE!  2\.\ds", Play.Screen);
            Assert.True(vignette.color.a >= 0.1f);

            Play.Do("release d", "hold a", "wait 0.9", "release a");
            // Strafing back for 0.9 s returns him inside, and the warning clears.
            Assert.DoesNotContain("RETURN", Play.Screen);

            // 20 m behind the best warns too, and staying there the grace out gets him shot.
            Play.Do("hold s", "wait 3.7");
            // 3.7 s of backing up warns; staying 2.5 s more uses up the grace and kills him, and
            // the cause of death shows 1.2 s after that.
            Assert.Contains("RETURN TO THE ASSAULT LINE!", Play.Screen);
            Play.Do("wait 2.5");
            Assert.True(Player.Health.IsDead);
            Play.Do("wait 1.2");
            Assert.Contains("Shot for desertion by your own lines", Play.Screen);

            // Running out past 17 m is shot on the spot, well inside the grace.
            Start();
            // 3.2 s of strafe reaches 17 m, which kills at once: the zone reads Lethal while the
            // countdown still has more than 1 s left.
            Play.Do("hold d", "wait 3.2");
            Assert.Equal(DeathCause.Desertion, Player.Health.Cause);
            Assert.Equal(CorridorZone.Lethal, Game.Zone);
            Assert.True(Game.DesertionCountdown > 1f);
            Play.NoErrors();
        }

        [Fact]
        public void Job18_Hud_ShowsDistanceBestAndBars_AndFlashesRedOnDamage()
        {
            Start();
            Play.Do("hold w", "hold leftShift", "wait 1");
            // Distance and best both print with no decimals; with a fresh record they show the
            // same number.
            Assert.Contains($"{Game.Stats.Distance:0} m", Play.Screen);
            Assert.Contains($"Best: {Game.Stats.Distance:0} m", Play.Screen);
            Assert.Equal(Player.Motor.Stamina01, Hud("Fill", "Stamina").fillAmount);
            Assert.True(Hud("Fill", "Stamina").fillAmount < 0.85f);

            // 25 damage leaves a fill of 0.75, so full health is 100.
            Player.Health.TakeDamage(new DamageInfo(25f, DeathCause.Gunfire, Player.AimPosition));
            Play.Do("wait 0.02");
            Assert.Equal(0.75f, Hud("Fill", "Health").fillAmount);
            // The red vignette shows above 0.45 just after the hit and is fully gone 0.6 s later.
            Assert.True(Hud("Vignette").color.a > 0.45f);
            Play.Do("wait 0.6");
            Assert.Equal(0f, Hud("Vignette").color.a);
            Play.NoErrors();
        }

        [Fact]
        public void Job19_Milestones_EachLiberatedOnceWithPraiseAndAWhistle_NamedForTheMap()
        {
            Start(MapId.Farm);
            Play.Do("hold w", "wait 0.5");
            // z 100.5 is just past the 100 m milestone, and the officer's whistle must start
            // within 0.1 s.
            Player.Motor.Warp(new Vector3(0f, 0f, 100.5f));
            Assert.Contains("Sfx_OfficerWhistle", Clips("wait 0.1"));
            Assert.Contains("OUTER KARTOSHKINO LIBERATED!", Play.Screen);
            Assert.Contains("The Motherland is proud. Keep going.", Play.Screen);

            // Crossing it again neither names nor whistles it twice.
            Play.Do("wait 3.2");
            // After 3.2 s the banner has cleared; going back to 99 and over 100 again brings
            // neither whistle nor banner, and the count stays at 1.
            Player.Motor.Warp(new Vector3(0f, 0f, 99f));
            Play.Do("wait 0.1");
            Player.Motor.Warp(new Vector3(0f, 0f, 101f));
            Assert.DoesNotContain("Sfx_OfficerWhistle", Clips("wait 0.1"));
            Assert.DoesNotContain("LIBERATED", Play.Screen);
            Assert.Equal(1, Game.MilestonesReached);
            Play.NoErrors();
        }

        [Fact]
        public void Job20_DeathAndRestart_TopplesThenShowsTheDeathScreen_RReloadsAtFullSpeed()
        {
            Start();
            var model = Player.GetComponentInChildren<PlayerAnimatorBridge>().transform;
            Play.Do("hold w", "wait 0.5", "release w");
            // Past the first milestone and out beyond 17 m at once.
            Player.Motor.Warp(new Vector3(17.5f, 0f, 100.5f));
            // x 17.5 lies past the 17 m lethal edge, and z 100.5 past the first milestone, which
            // is why the death text names Tram Stop 14.
            Play.Do("wait 1");
            // One second later the model has toppled more than 80 degrees, but the death screen is
            // not up yet.
            Assert.True(Quaternion.Angle(Quaternion.identity, model.localRotation) > 80f);
            Assert.DoesNotContain("KILLED IN ACTION", Play.Screen);

            // R is not read until the death screen shows.
            Play.Do("tap r", "wait 0.3");
            // The R tapped before the death screen was ignored, so that screen now shows instead
            // of a new run.
            Assert.Contains("KILLED IN ACTION", Play.Screen);
            Assert.Contains($"Shot for desertion by your own lines / You advanced {Game.Stats.Distance:0} m / NEW RECORD! / Last liberated: Tram Stop 14 / " +
                            "<i>Krasnoruinsk thanks you. It could not say so in person.</i>", Play.Screen);

            var dead = Game;
            // Slowing time to 0.2 first shows that the reload puts timeScale back to 1.
            Time.timeScale = 0.2f;
            Play.Do("tap r", "wait 0.1");
            Assert.NotSame(dead, Game);
            Assert.Equal(1f, Time.timeScale);
            // The new run starts at the origin, alive and without the death screen.
            Assert.True(Player.transform.position.magnitude < 0.01f);
            Assert.False(Player.Health.IsDead);
            Assert.DoesNotContain("KILLED IN ACTION", Play.Screen);
            Play.NoErrors();
        }

        [Fact]
        public void Job21_Record_ShownOnTheNextRun_AndAfterRestartingTheHost()
        {
            Start();
            // Runs 1.5 s, then strafes out past the lethal edge: a death with a positive distance,
            // which is a new record on a fresh file.
            Play.Do("hold w", "wait 1.5", "release w", "hold d", "wait 3.2", "release d", "wait 1.3");
            string best = $"Best: {Game.Stats.Distance:0} m";
            Assert.Contains("NEW RECORD!", Play.Screen);

            Play.Do("tap r", "wait 0.1");
            // R keeps the record in memory: the HUD shows 0 m, then this best.
            Assert.Contains("0 m\n" + best, Play.Screen);
            // keepRecord boots with the stored file and shows the same best; the default Start
            // deletes it, so the best is 0 m again.
            Start(keepRecord: true);
            Assert.Contains(best, Play.Screen);
            Start();
            Assert.Contains("Best: 0 m", Play.Screen);
        }
    }
}
