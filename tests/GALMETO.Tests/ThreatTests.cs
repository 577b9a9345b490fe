using System;
using System.Linq;
using System.Reflection;
using GALMETO.Audio;
using GALMETO.Game;
using GALMETO.Level;
using GALMETO.Player;
using GALMETO.Threats;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace GALMETO.Tests
{
    /// <summary>The seven threats and the kill cam in the bootstrap-built run, each put in front of the player.</summary>
    public class ThreatTests
    {
        private static PlayerController Player => PlayerController.Current;
        private static GameManager Game => GameManager.Instance;

        /// <summary>The threat's template from the level's difficulty profile, placed relative to the player.</summary>
        private static GameObject Place(string name, Vector3 offset, float yaw = 0f)
        {
            var spawner = Play.Find<ChunkSpawner>();
            var profile = (DifficultyProfile)typeof(ChunkSpawner)
                .GetField("difficulty", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(spawner);
            var prefab = profile.Threats.Single(t => t.Prefab.name == name).Prefab;
            return UnityEngine.Object.Instantiate(prefab, Player.transform.position + offset, Quaternion.Euler(0f, yaw, 0f));
        }

        /// <summary>Runs frames until done, at most for the given seconds.</summary>
        private static void Until(Func<bool> done, float seconds)
        {
            for (float t = 0f; t < seconds && !done(); t += 1f / 60f)
            {
                Play.Do("wait 0.01");
            }
            Assert.True(done(), "timed out");
        }

        private static float PlanarSpeed => Vector3.ProjectOnPlane(Player.Motor.Velocity, Vector3.up).magnitude;

        private static GameObject Wall(Vector3 position) =>
            Core.SceneBootstrap.Prim(PrimitiveType.Cube, "Wall", null, position, new Vector3(3f, 3f, 0.5f), null, true);

        [Fact]
        public void Job09_Mine_ArmsUnderfoot_BlastsAfterTheDelay_HurtsLessFurtherOff_AndKnocksBack()
        {
            Play.Run();
            var mine = Place("Mine", new Vector3(0f, 0f, 2f));
            var indicator = mine.GetComponentInChildren<Renderer>();

            // Sprinting over it arms it; he is nearly 3 m on when it goes off: hurt, thrown on, alive.
            Play.Do("hold w", "hold leftShift", "wait 0.4");
            Assert.NotNull(mine);
            Assert.Equal(Color.red, indicator.sharedMaterial.GetColor("_BaseColor"));
            Assert.Equal(100f, Player.Health.Health);
            Until(() => mine == null, 0.3f);
            Play.Do("wait 0.02");
            Assert.InRange(Player.Health.Health, 20f, 60f);
            Assert.True(Player.Motor.Velocity.z > 11f && Player.transform.position.y > 0.02f);
            Assert.False(KillCam.IsPlaying);

            // One under his feet while he stands still is certain death.
            Play.Do("release w", "release leftShift", "wait 1");
            Place("Mine", Vector3.zero);
            Play.Do("wait 3.5");
            Assert.Equal(DeathCause.Mine, Player.Health.Cause);
            Assert.Contains("Stepped on a mine", Play.Screen);
            Play.NoErrors();
        }

        [Fact]
        public void Job10_PitTrap_CoverBucklesThenDrops_AndHeFalls()
        {
            Play.Run();
            var pit = Place("PitTrap", new Vector3(0f, 0f, 6f));
            // The level leaves the ground open under a cell threat; this row's slab goes to match.
            Physics.Raycast(pit.transform.position + Vector3.up, Vector3.down, out var ground, 3f, 1, QueryTriggerInteraction.Ignore);
            UnityEngine.Object.DestroyImmediate(ground.collider);
            var visual = pit.transform.Find("CoverVisual");
            var cover = pit.transform.Find("Cover").GetComponent<Collider>();

            // Stepping in, the cover sinks and shakes under him but holds for a moment...
            Play.Do("hold w", "wait 1.05");
            Assert.True(visual.localPosition.y < -0.07f);
            Assert.True(cover.enabled);
            Assert.True(Player.transform.position.y > -0.05f);

            // ...then gives way, and he drops to the kill zone at the bottom.
            Play.Do("wait 0.25");
            Assert.False(cover.enabled);
            Assert.True(Player.transform.position.y < -0.2f);
            Until(() => Player.Health.IsDead, 1f);
            Assert.True(Player.transform.position.y > -5f);
            Assert.False(KillCam.IsPlaying);
            Play.Do("wait 1.3");
            Assert.Contains("Fell into a trap", Play.Screen);
            Play.NoErrors();
        }

        [Fact]
        public void Job11_BarbedWire_SlowsAndDrainsInside_LeavingEndsBoth()
        {
            Play.Run();
            Place("BarbedWire", new Vector3(0f, 0f, 4f));
            Play.Do("hold w", "wait 0.4");
            Assert.Equal(6f, PlanarSpeed, 1);

            Play.Do("wait 0.6");
            Assert.Equal(6f * 0.35f, PlanarSpeed, 1);
            Assert.True(Player.Health.Health < 99f);

            Play.Do("wait 1.5");
            float health = Player.Health.Health;
            Play.Do("wait 0.5");
            Assert.Equal(6f, PlanarSpeed, 1);
            Assert.Equal(health, Player.Health.Health);

            // Stopped in a second stretch, already wounded, he bleeds out: no kill cam for that.
            Play.Do("release w", "wait 0.3");
            Place("BarbedWire", Vector3.zero);
            Player.Health.TakeDamage(new DamageInfo(85f, DeathCause.Gunfire, Player.AimPosition));
            Until(() => Player.Health.IsDead, 2.5f);
            Assert.False(KillCam.IsPlaying);
            Play.Do("wait 1.3");
            Assert.Contains("Bled out in the barbed wire", Play.Screen);
            Play.NoErrors();
        }

        [Fact]
        public void Job12_GunNest_EngagesOnlyAheadInRangeAndInSight_WindsUpFiresBurstsCoolsDown()
        {
            Play.Run();
            var nest = Place("GatlingNest", new Vector3(0f, 0f, 20f), 180f).GetComponentInChildren<LineRenderer>();
            var behind = Place("GatlingNest", new Vector3(5f, 0f, -5f), 180f).GetComponentInChildren<LineRenderer>();
            var far = Place("GatlingNest", new Vector3(0f, 0f, 60f), 180f).GetComponentInChildren<LineRenderer>();
            var wall = Wall(new Vector3(0f, 1.5f, 10f));

            // Behind its arc or out of range nothing shows; in front it tracks him, but cover keeps it from winding up.
            Play.Do("wait 1");
            Assert.False(behind.enabled || far.enabled);
            Assert.True(nest.enabled);
            Assert.Equal(0.02f, nest.widthMultiplier);

            // In sight it winds up (thick laser), then fires.
            UnityEngine.Object.Destroy(wall);
            Play.Do("wait 0.5");
            Assert.Equal(0.05f, nest.widthMultiplier);
            Assert.Equal(100f, Player.Health.Health);
            Until(() => Player.Health.Health < 100f, 0.5f);
            Assert.Contains(Effects.Instance.transform.Cast<Transform>(), t => t.name == "Tracer");

            // Cover again: the rest of the burst is spent on it, then it cools down, and even in plain
            // sight no round comes until it has wound up again.
            wall = Wall(new Vector3(0f, 1.5f, 10f));
            float health = Player.Health.Health;
            Until(() => nest.widthMultiplier < 0.05f, 2f);
            UnityEngine.Object.Destroy(wall);
            Play.Do("wait 1.9");
            Assert.Equal(health, Player.Health.Health);

            // The next burst cuts him down; the fatal round flies as a tracer the kill cam rides.
            Until(() => KillCam.IsPlaying, 1.5f);
            var round = UnityEngine.Object.FindAnyObjectByType<Bullet>().transform;
            Play.Do("wait 0.05");
            Assert.True(Vector3.Distance(Camera.main.transform.position, round.position) < 1.5f);
            Until(() => Player.Health.IsDead, 2f);
            Assert.False(behind.enabled || far.enabled);

            // The death screen waits for the shot to end.
            Play.Do("wait 2");
            Assert.True(KillCam.IsPlaying);
            Assert.DoesNotContain("KILLED IN ACTION", Play.Screen);
            Until(() => !KillCam.IsPlaying, 3f);
            Play.Do("wait 0.1");
            Assert.Contains("Cut down by machine-gun fire", Play.Screen);
            Play.NoErrors();
        }

        [Fact]
        public void Job13_Sniper_GlintAndLaserGrowWhileAiming_LocksAndFires_ADiveInTheLockDodges()
        {
            Play.Run();
            var nest = Place("SniperNest", new Vector3(0f, 0f, 30f), 180f);
            var laser = nest.GetComponentInChildren<LineRenderer>();
            var glint = nest.GetComponentsInChildren<Transform>(true).Single(t => t.name == "Glint").gameObject;
            bool locked() => laser.enabled && laser.widthMultiplier >= 0.025f;

            Play.Do("wait 0.3");
            float width = laser.widthMultiplier;
            Assert.True(glint.activeSelf && laser.enabled);
            Play.Do("wait 0.6");
            Assert.True(laser.widthMultiplier > width * 1.5f);

            // Standing through the lock, the shot lands.
            Until(locked, 0.5f);
            Until(() => !laser.enabled, 0.5f);
            Assert.Equal(40f, Player.Health.Health);
            Assert.False(glint.activeSelf);

            // After the reload it aims again; a dive aside in the lock window and the round misses.
            Until(locked, 6f);
            Play.Do("hold d", "tap c");
            Until(() => !laser.enabled, 0.5f);
            Play.Do("release d", "wait 0.5");
            Assert.Equal(40f, Player.Health.Health);

            // Standing still the next time, he is picked off.
            Until(() => Player.Health.IsDead, 7f);
            Play.Do("wait 4");
            Assert.Contains("Picked off by a sniper", Play.Screen);
            Play.NoErrors();
        }

        [Fact]
        public void Job14_KamikazeDrone_LoitersApproachesLocksOnDivesAndExplodes()
        {
            Play.Run();
            var drone = Place("KamikazeDrone", new Vector3(0f, 0f, 60f));
            var body = drone.transform.Find("Body");
            var beam = drone.GetComponentInChildren<LineRenderer>();
            var light = body.Find("StatusLight").GetComponent<Renderer>();

            // Out of its range it hangs high over its spot.
            Play.Do("wait 0.5");
            Assert.Equal(60f, body.position.z, 1);
            Assert.InRange(body.position.y, 13.5f, 14.5f);

            // Closer, it comes over him and locks on: blinking, its beam on him.
            Play.Do("hold w", "wait 1.5", "release w");
            Until(() => beam.enabled, 6f);
            Assert.True(body.position.y > 5f && Mathf.Abs(body.position.z - Player.transform.position.z) < 3f);
            var colours = Enumerable.Range(0, 12).Select(_ =>
            {
                Play.Do("wait 0.05");
                return light.sharedMaterial.GetColor("_BaseColor").r;
            }).Distinct().Count();
            Assert.Equal(2, colours);

            // Then it dives with the kill cam behind it, and blows up on him.
            Until(() => KillCam.IsPlaying, 1.5f);
            Assert.False(beam.enabled);
            Play.Do("wait 0.05");
            Assert.True(Vector3.Distance(Camera.main.transform.position, body.position) < 3f);
            Until(() => drone == null, 3f);
            Assert.True(Player.Health.IsDead);
            Play.Do("wait 2");
            Assert.Contains("Hunted down by a drone", Play.Screen);
            Play.NoErrors();
        }

        [Fact]
        public void Job15_GrenadeThrower_LeadsHim_RingOnLanding_BlastWhenTheFuseRunsOut()
        {
            Play.Run();
            Place("GrenadeThrower", new Vector3(0f, 0f, 15f), 180f);

            // Thrown while he strafes, it aims where he is going.
            Play.Do("hold d");
            Until(() => Play.Find<Grenade>() != null, 2.5f);
            var grenade = Play.Find<Grenade>();
            float thrownAt = Time.time, strafedTo = Player.transform.position.x;
            Play.Do("release d");
            Assert.Null(grenade.GetComponentInChildren<TelegraphRing>());

            Until(() => grenade.GetComponentInChildren<TelegraphRing>() != null, 2f);
            Assert.True(grenade.transform.position.y < 0.5f);
            Assert.True(grenade.transform.position.x > strafedTo + 2f, $"landed at {grenade.transform.position}");

            // The fuse counts from the throw, landing or not.
            Play.Do("wait 0.5");
            Assert.NotNull(grenade);
            Until(() => grenade == null, 2.4f);
            Assert.Equal(2.4f, Time.time - thrownAt, 1);

            // Standing still, he is worn down by the next ones, which skid on past him, and finished.
            Until(() => Player.Health.IsDead, 20f);
            Play.Do("wait 3");
            Assert.Contains("Killed by a grenade", Play.Screen);
            Play.NoErrors();
        }

        [Fact]
        public void Job17_KillCam_SlowsTimeAndSound_FramesTheKiller_OnlyItsSourceHurts_ThenGivesAllBack()
        {
            Play.Run();
            // Caught in the wire out in the desertion warning band.
            Player.Motor.Warp(new Vector3(13f, 0f, 3f));
            Place("BarbedWire", Vector3.zero);
            Play.Do("wait 0.3");
            var mine = Place("Mine", Vector3.zero);
            Until(() => KillCam.IsPlaying, 0.3f);

            Assert.True(KillCam.IsPlaying);
            Assert.Equal(0.2f, Time.timeScale);
            Assert.Equal(0.004f, Time.fixedDeltaTime, 5);
            Assert.True(SfxPlayer.Instance.TimePitch < 0.5f);
            var view = Camera.main.transform;
            Assert.True(Vector3.Distance(view.position, mine.transform.position) < 2f);
            Assert.True(Vector3.Angle(view.forward, mine.transform.position - view.position) < 1f);

            // The wire's damage and the desertion countdown are both held while it plays.
            float health = Player.Health.Health, countdown = Game.DesertionCountdown;
            Play.Do("wait 0.6");
            Assert.True(UnityEngine.Object.FindObjectsByType<Image>().Single(i => i.name == "LetterboxBottom").rectTransform.anchorMax.y > 0.1f);
            Assert.DoesNotContain("Objective", Play.Screen);
            Assert.Equal(health, Player.Health.Health);
            Assert.Equal(countdown, Game.DesertionCountdown);

            // Only the mine lands; afterwards time, pitch and the shoulder view are back.
            Until(() => !KillCam.IsPlaying, 3f);
            Assert.Equal(DeathCause.Mine, Player.Health.Cause);
            Assert.Equal(1f, Time.timeScale);
            Assert.Equal(0.02f, Time.fixedDeltaTime, 5);
            Assert.Equal(1f, SfxPlayer.Instance.TimePitch);
            Assert.True(Vector3.Distance(view.position, Player.transform.position) > 2.5f);
            Play.NoErrors();
        }
    }
}
