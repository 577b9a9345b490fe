using System.Linq;
using GALMETO.Briefing;
using GALMETO.Game;
using GALMETO.Level;
using Unity.Cinemachine;
using UnityEngine;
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

        [Fact]
        public void Briefing_RollsANewMap_GeneralSpeaksWalksAndGestures_RankRunsOff_ViewOrbits()
        {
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
    }
}
