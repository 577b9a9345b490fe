using System.Linq;
using GALMETO.Ambience;
using GALMETO.Audio;
using GALMETO.Briefing;
using GALMETO.Game;
using GALMETO.Level;
using GALMETO.Player;
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

namespace GALMETO.Tests
{
    /// <summary>The start of the game as the program joins it: the briefing, the truck ride and the arrival.</summary>
    public class BriefingTests
    {
        /// <summary>The General's right hand relative to his shoulder, in his own axes: hanging is y -0.4.</summary>
        private static Vector3 Hand(General general)
        {
            var shoulder = general.GetComponentsInChildren<Transform>().First(t => t.name == "Shoulder_R");
            var hand = shoulder.GetComponentsInChildren<Transform>().First(t => t.name == "Forearm");
            return general.transform.InverseTransformDirection(hand.position - shoulder.position);
        }

        private const float Frame = 1f / 60f;

        /// <summary>Steps frame by frame until the condition holds, for at most the given seconds.</summary>
        private static void Until(System.Func<bool> done, float seconds)
        {
            for (float t = 0f; !done(); t += Frame)
            {
                Assert.True(t < seconds, "timed out");
                Play.Do("wait " + Frame);
            }
        }

        /// <summary>The plain start, the briefing skipped with Enter: the ride's first frame.</summary>
        private static TruckRide StartRide()
        {
            Play.Start(null);
            UnityEngine.Random.InitState(7);
            var ride = Play.Find<TruckRide>();
            Play.Do("tap enter");
            Until(() => ride.IsRunning, 4.5f);
            return ride;
        }

        /// <summary>The ride skipped with Enter as it starts: the first frame of the run scene on its own.</summary>
        private static void Arrive()
        {
            StartRide();
            Play.Do("tap enter");
            Until(() => SceneManager.GetActiveScene().name == "Main" && SceneManager.sceneCount == 1, 6f);
        }

        private static float Alpha(string canvas, string image) => Object.FindObjectsByType<Image>()
            .First(i => i.name == image && i.transform.parent.name == canvas).color.a;

        [Fact]
        public void Briefing_RollsANewMap_GeneralSpeaksWalksAndGestures_RankRunsOff_ViewOrbits()
        {
            // Once a briefing of this launch has rolled, the next never repeats the current map.
            Play.Start(null);
            SceneHandoff.CurrentMap = MapId.Pond;
            Play.Start(null);
            Assert.NotEqual(MapId.Pond, SceneHandoff.CurrentMap);
            var lines = MapTexts.Get(SceneHandoff.CurrentMap).Justification;
            var general = Play.Find<General>();
            var orbit = Play.Find<CinemachineOrbitalFollow>();

            // The first line types in; Space finishes it while he walks off to point.
            Play.Do("wait 0.5");
            Assert.True(Play.Screen.Length > 0 && lines[0].Text.StartsWith(Play.Screen) && Play.Screen != lines[0].Text, Play.Screen);
            Play.Do("tap space");
            Assert.Equal(lines[0].Text, Play.Screen);
            Play.Do("wait 1");
            Assert.True(Hand(general).z > 0.3f, "points: " + Hand(general));
            // Each line sends him to the next waypoint: the first lies to his left, the second back in the middle.
            var first = general.transform.position;
            Assert.True(first.x < -1f, "walks: " + first);

            // The mouse orbits the view; the vertical axis stops at the end of its range.
            Play.Do("mouse 200 0", "mouse 0 -4000");
            Assert.NotEqual(0f, orbit.HorizontalAxis.Value);
            Assert.Equal(orbit.VerticalAxis.Range.y, orbit.VerticalAxis.Value);

            // Space again: the next line, a new spot and the fist.
            Play.Do("tap space", "wait 2");
            Assert.StartsWith(Play.Screen, lines[1].Text);
            Assert.True(Hand(general).y > 0.2f, "fist: " + Hand(general));
            Assert.True(general.transform.position.x > first.x + 1f, "walks on: " + general.transform.position);

            // Enter ends it: no subtitle, he stops and salutes, and the rank leaves one by one.
            Play.Do("tap enter");
            Assert.Equal("", Play.Screen);
            var rank = Object.FindObjectsByType<RankSoldier>();
            var stood = rank.Select(r => r.transform.position).ToArray();
            Play.Do("wait 1");
            int gone = rank.Count(r => Vector3.Distance(r.transform.position, stood[System.Array.IndexOf(rank, r)]) > 0.05f);
            Assert.InRange(gone, 1, rank.Length - 1);
            var stop = general.transform.position;
            Play.Do("wait 2.5");
            Assert.All(rank, r => Assert.True(r.transform.position.z < -2f, "ran off: " + r.transform.position));
            Assert.True(Vector3.Distance(stop, general.transform.position) < 0.3f);
            Assert.True(Hand(general).y > -0.2f && Hand(general).z > 0.1f, "salutes: " + Hand(general));
            Play.NoErrors();
        }

        [Fact]
        public void Ride_FadesIn_ChatsWhileTheConvoyIsShelled_SkipsToTheHit_AndHandsOverToMain()
        {
            var ride = StartRide();
            var convoy = Object.FindObjectsByType<ConvoyVehicle>().OrderByDescending(v => v.transform.position.z).ToArray();
            var followers = convoy.Skip(1).ToArray();
            Assert.True(Alpha("Briefing Canvas", "Black") > 0.95f);
            Play.Do("wait 0.75");
            Assert.InRange(Alpha("Briefing Canvas", "Black"), 0.4f, 0.6f);
            Play.Do("wait 2");
            Assert.Equal(TruckRide.Speaker + "\nFirst time? Don't look out the back. It doesn't help.", Play.Screen);
            Assert.True(Vector3.Distance(Camera.main.transform.position, convoy[0].transform.position) < 4f, "rides in the truck");

            // The second follower is hit and the last swerves round it; tanks, squads and shells behind.
            Play.Do("wait 7");
            var stopped = followers.Select(f => f.transform.position.z).ToArray();
            Assert.Equal((0f, 3.2f), (followers[0].LaneX, followers[2].LaneX));
            float truckZ = convoy[0].transform.position.z;
            Assert.Equal(2, Object.FindObjectsByType<AmbientTank>().Length);
            Assert.NotEmpty(Object.FindObjectsByType<NpcSoldier>());
            Assert.Contains(Object.FindObjectsByType<ParticleSystem>(), p => p.name.StartsWith("Explosion") && p.transform.position.z < truckZ - 15f);
            Assert.Contains(Object.FindObjectsByType<Transform>(), t => t.name == "ShellCrater(Clone)");
            Play.Do("wait 3.5");
            Assert.Single(Object.FindObjectsByType<Flyover>());
            Assert.Equal(stopped[1], followers[1].transform.position.z);
            Assert.True(followers[0].transform.position.z > stopped[0] + 20f);
            // Then the first follower, and tracers cross behind.
            Play.Do("wait 4.5");
            stopped[0] = followers[0].transform.position.z;
            Play.Do("wait 0.1");
            Assert.Equal(stopped[0], followers[0].transform.position.z);
            Assert.Contains(Object.FindObjectsByType<LineRenderer>(), l => l.gameObject.activeInHierarchy);

            // Enter: the shout, the hit with the white flash over black, the ringing.
            Play.Do("tap enter", "wait 0.5");
            Assert.Equal(TruckRide.Speaker + "\nINCOMING! GET DOWN!", Play.Screen);
            Until(() => ride.Flash01 > 0f, 3f);
            Play.Do("wait " + Frame);
            Assert.Equal("", Play.Screen);
            Assert.True(Alpha("Briefing Canvas", "Flash") > 0.9f && Alpha("Briefing Canvas", "Black") > 0.99f);
            var tinnitus = Play.Find<Tinnitus>();
            Assert.True(tinnitus.Holding);
            Assert.Equal(0.12f, AudioListener.volume, 3);

            // Main comes up underneath and takes over; the ride's scene goes, the ringing stays and fades.
            Assert.True(ride.Loaded);
            Until(() => SceneManager.GetActiveScene().name == "Main", 3f);
            Play.Do("wait 1");
            Assert.Equal(1, SceneManager.sceneCount);
            Assert.Equal("Main", tinnitus.gameObject.scene.name);
            Assert.False(tinnitus.Holding);
            Assert.InRange(AudioListener.volume, 0.13f, 0.5f);
            Play.NoErrors();
        }

        [Fact]
        public void Enter_SkipsOnlyInTheBriefingAndTheRide_AndTheFinaleWaitsForTheRunScene()
        {
            // An Enter while the rank is dismissed does not carry over into the ride.
            Play.Start(null);
            var ride = Play.Find<TruckRide>();
            Play.Do("tap enter", "wait 1", "tap enter");
            Until(() => ride.IsRunning, 3.5f);
            Play.Do("wait 0.5");
            Assert.Equal("", ride.Line);

            // Skipped on its first frames, the ride holds the finale until the run scene is ready.
            ride = StartRide();
            Play.Do("tap enter");
            Assert.False(ride.Loaded);
            Assert.Equal("", ride.Line);
            Until(() => ride.Line == "INCOMING! GET DOWN!", 1f);
            Assert.True(ride.Loaded);
            Play.NoErrors();
        }

        [Fact]
        public void Arrival_ComesRoundAmongTheDead_GetsUpBeforeInput_AndOnlyAfterTheRide()
        {
            Arrive();
            var intro = Play.Find<ArrivalIntro>();
            var player = PlayerController.Current;
            var body = player.GetComponentInChildren<PlayerAnimatorBridge>().transform;
            var shoulder = Object.FindObjectsByType<CinemachineCamera>().First(c => c.name == "Shoulder Camera");
            var wreck = Object.FindObjectsByType<Transform>().First(t => t.name == "Truck Wreck").position;
            Assert.True(intro.IsPlaying);
            Assert.Equal(1f, Alpha("Arrival Canvas", "Black"));
            Assert.Equal(4, Object.FindObjectsByType<NpcSoldier>().Count(n => n.IsDead && Vector3.Distance(n.transform.position, wreck) < 6f));

            // On his back, the view canted; the keys do nothing until he stands.
            Play.Do("hold w", "wait 3");
            Assert.True(Quaternion.Angle(body.localRotation, Quaternion.identity) > 60f, "lying");
            Assert.True(shoulder.Lens.Dutch > 5f, "canted: " + shoulder.Lens.Dutch);
            Assert.True(Alpha("Arrival Canvas", "Black") < 0.9f);
            Play.Do("wait 3.3");
            Assert.Equal(0f, player.transform.position.z, 2);
            Play.Do("wait 0.7");
            Assert.True(player.transform.position.z > 1f);
            Assert.Equal(0f, shoulder.Lens.Dutch, 2);
            Assert.Contains("FORWARD, CONSCRIPT!", Play.Screen);
            Play.Do("wait 3");
            Assert.DoesNotContain("FORWARD, CONSCRIPT!", Play.Screen);
            Assert.False(intro.IsPlaying);
            Play.NoErrors();

            // Started directly, the run has no intro: he runs at once.
            Play.Start("Main");
            Assert.False(Play.Find<ArrivalIntro>().IsPlaying);
            Play.Do("hold w", "wait 0.5");
            Assert.True(PlayerController.Current.transform.position.z > 1f);
        }

        [Fact]
        public void WholeGame_BriefingRideArrivalRunDeathAndRestart_OnTheRolledMap()
        {
            Arrive();
            var map = SceneHandoff.CurrentMap;
            Assert.Contains("Objective: " + MapTexts.Get(map).TargetName, Play.Screen);
            Until(() => !Play.Find<ArrivalIntro>().IsPlaying, 12f);

            // Run, then desert sideways past the lethal edge, with no cover in the way.
            Play.ClearCover();
            Play.Do("hold w", "wait 1", "release w", "hold d", "wait 4", "release d");
            Until(() => Play.Screen.Contains("Press R"), 8f);
            Assert.Contains("Shot for desertion", Play.Screen);

            // R sends the next conscript: the same map, no intro, and the keys work at once.
            Play.Do("tap r", "wait 0.1");
            Assert.Equal(map, MapDirector.Instance.Current);
            Assert.Contains("Objective: " + MapTexts.Get(map).TargetName, Play.Screen);
            Assert.False(Play.Find<ArrivalIntro>().IsPlaying);
            Play.Do("hold w", "wait 0.5");
            Assert.True(PlayerController.Current.transform.position.z > 1f);
            Play.NoErrors();
        }
    }
}
