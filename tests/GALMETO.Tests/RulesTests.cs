/*
 * Checks the game's rules directly, away from any scene: corridor zones, threat placement inside a
 * chunk, the map roll, speech timing, kill prediction, ambience placement, the difficulty budget,
 * run records and milestones. Each test feeds fixed inputs or seeded System.Random instances so
 * the results repeat, then asserts exact values or bounds worked out from those inputs. The
 * RunStats test alone stores anything, in a PlayerPrefs file of its own that it deletes at the
 * end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GALMETO.Ambience;
using GALMETO.Briefing;
using GALMETO.Core;
using GALMETO.Game;
using GALMETO.Level;
using GALMETO.Threats;
using UnityEngine;
using Xunit;


namespace GALMETO.Tests
{
    public class RulesTests
    {
        /// <summary>
        /// Passes when the values differ by at most the tolerance, 0.001 by default, and puts both
        /// values in the failure message; it is used where float arithmetic makes exact equality
        /// fragile.
        /// </summary>
        private static void Near(float expected, float actual, float tolerance = 1e-3f) =>
            Assert.True(Math.Abs(expected - actual) <= tolerance, $"expected {expected}, got {actual}");

        /// <summary>
        /// Distance in the x-z plane only; height is ignored.
        /// </summary>
        private static float FlatDistance(Vector3 a, Vector3 b) =>
            (float)Math.Sqrt((a.x - b.x) * (a.x - b.x) + (a.z - b.z) * (a.z - b.z));

        /// <summary>
        /// Builds a ThreatDefinition from the given fields. prefab: false leaves Prefab null, a
        /// case the placer must skip.
        /// </summary>
        private static ThreatDefinition Threat(PlacementKind kind, int cost = 1, float radius = 1f,
            int maxPerChunk = 100, float minDistance = 0f, bool prefab = true)
        {
            var def = ScriptableObject.CreateInstance<ThreatDefinition>();
            def.Prefab = prefab ? new GameObject("threat") : null;
            def.Placement = kind; def.Cost = cost; def.Radius = radius;
            def.MaxPerChunk = maxPerChunk; def.MinDistance = minDistance;
            return def;
        }

        /// <summary>
        /// A chunk 30 m long, from z 100 to 130, and 20 m wide, from x -10 to 10, cut into 2.5 m
        /// cells.
        /// </summary>
        private static readonly ChunkArea Area = new ChunkArea { StartZ = 100f, Length = 30f, HalfWidth = 10f, CellSize = 2.5f };

        [Fact]
        public void Corridor_IsSafeInside_WarnsOnWidthOrRetreat_AndIsLethalPastTheEdge()
        {
            var rules = new CorridorRules();
            // Against a best z of 100: x 12 at 15 m behind is safe, x -12.5 warns, and 21 m behind
            // warns. So the width limit lies between 12 and 12.5 m, and the retreat limit between
            // 15 and 21 m.
            Assert.Equal(CorridorZone.Safe, rules.Evaluate(new Vector3(12f, 0f, 85f), 100f));
            Assert.Equal(CorridorZone.Warning, rules.Evaluate(new Vector3(-12.5f, 0f, 100f), 100f));
            Assert.Equal(CorridorZone.Warning, rules.Evaluate(new Vector3(0f, 0f, 79f), 100f));
            // Lethal from exactly 17 m, and it wins over the warnings (here also a retreat).
            Assert.Equal(CorridorZone.Lethal, rules.Evaluate(new Vector3(-17f, 0f, 50f), 100f));
        }

        [Fact]
        public void ThreatPlacer_SpendsWithinBudget_AndHonoursDistanceGateAndCap()
        {
            var mix = new List<ThreatDefinition>
            {
                Threat(PlacementKind.Ground, cost: 1, radius: 0.5f), Threat(PlacementKind.Ground, cost: 2, radius: 0.5f),
                Threat(PlacementKind.GroundCell, cost: 3, radius: 0.5f),
            };
            // Thirty seeds, each of which must spend at least 1 and at most 10 of a budget of 10.
            for (int seed = 0; seed < 30; seed++)
            {
                var placed = ThreatPlacer.Place(new System.Random(seed), 10, 200f, mix, Area);
                Assert.InRange(placed.Sum(p => p.Definition.Cost), 1, 10);
            }
            // A threat dearer than the budget, or without a prefab, is never placed.
            Assert.Empty(ThreatPlacer.Place(new System.Random(1), 4, 200f, new[] { Threat(PlacementKind.Ground, cost: 5) }, Area));
            Assert.Empty(ThreatPlacer.Place(new System.Random(1), 4, 200f, new[] { Threat(PlacementKind.Ground, prefab: false) }, Area));

            // MinDistance gate: locked below it, unlocked from it.
            var gated = new[] { Threat(PlacementKind.Ground, minDistance: 500f) };
            // A distance of 499 is under the gate of 500 and places nothing; exactly 500 places,
            // so the gate includes its bound.
            Assert.Empty(ThreatPlacer.Place(new System.Random(2), 5, 499f, gated, Area));
            Assert.NotEmpty(ThreatPlacer.Place(new System.Random(2), 5, 500f, gated, Area));

            // MaxPerChunk caps one definition even with budget to spare; the cap is per call.
            var capped = new[] { Threat(PlacementKind.Ground, radius: 0.5f, maxPerChunk: 3) };
            // A budget of 20 at cost 1 could buy 20, but the cap of 3 stops it; another call with
            // a new generator gets 3 again.
            Assert.Equal(3, ThreatPlacer.Place(new System.Random(3), 20, 200f, capped, Area).Count);
            Assert.Equal(3, ThreatPlacer.Place(new System.Random(4), 20, 200f, capped, Area).Count);
        }

        [Fact]
        public void ThreatPlacer_KeepsThreatsApart_OnDistinctCells_AndInsideTheChunk()
        {
            var mix = new List<ThreatDefinition>
            {
                Threat(PlacementKind.Ground, radius: 1.5f), Threat(PlacementKind.GroundCell, radius: 1f),
                Threat(PlacementKind.Emplacement, radius: 2f),
            };
            for (int seed = 0; seed < 20; seed++)
            {
                // A budget of 40 over three placement kinds must fit more than five threats on
                // every seed.
                var placed = ThreatPlacer.Place(new System.Random(seed), 40, 200f, mix, Area);
                Assert.True(placed.Count > 5);
                var cells = new HashSet<Vector2Int>();
                for (int i = 0; i < placed.Count; i++)
                {
                    var p = placed[i];
                    // Each threat must be at least the sum of its radius and an earlier one's
                    // apart in x-z, less a small float allowance.
                    for (int j = 0; j < i; j++)
                    {
                        float min = p.Definition.Radius + placed[j].Definition.Radius;
                        Assert.True(FlatDistance(p.Position, placed[j].Position) >= min - 1e-4f);
                    }
                    if (p.Definition.Placement == PlacementKind.GroundCell)
                    {
                        // 20 x 30 m at 2.5 m: 8 columns, 12 rows; Position is the cell centre.
                        Assert.True(cells.Add(p.Cell), $"cell {p.Cell} used twice");
                        Assert.InRange(p.Cell.x, 0, 7);
                        Assert.InRange(p.Cell.y, 0, 11);
                        // Cell centres: column 0 lies at x -10 + 1.25 = -8.75, and row 0 at z 100
                        // + 1.25 = 101.25.
                        Near(-10f + (p.Cell.x + 0.5f) * 2.5f, p.Position.x); Near(100f + (p.Cell.y + 0.5f) * 2.5f, p.Position.z);
                        continue;
                    }
                    // Threats not placed on a cell report the cell (-1, -1).
                    Assert.Equal(new Vector2Int(-1, -1), p.Cell);
                    bool gun = p.Definition.Placement == PlacementKind.Emplacement;
                    // Guns: radius in from the sides, last 40% of the chunk minus the radius, facing back.
                    // Ground: a 1 m edge margin all round.
                    Assert.InRange(p.Position.x, gun ? -8f : -9f, gun ? 8f : 9f);
                    // Guns, with radius 2: x from -8 to 8; the last 40% of 30 m starts at z 118,
                    // and 130 less 2 gives 128. Ground: the chunk less 1 m all round, x from -9 to
                    // 9 and z from 101 to 129.
                    Assert.InRange(p.Position.z, gun ? 118f : 101f, gun ? 128f : 129f);
                    if (gun) Near(180f, p.Yaw);
                }
            }
        }

        [Fact]
        public void MapRoll_NeverRepeatsTheLastMap_CoversTheOthers_AndHandlesEdgeCases()
        {
            var rng = new System.Random(42);
            // With four maps and last index 1, a thousand picks give 0, 2 and 3 and never 1.
            Assert.Equal(new[] { 0, 2, 3 }, Enumerable.Range(0, 1000).Select(_ => MapRoll.Pick(rng, 4, 1)).Distinct().OrderBy(x => x));

            // With one map and that map as the last, it is still picked, since there is nothing
            // else.
            Assert.Equal(0, MapRoll.Pick(rng, 1, 0));
            // A stale lastIndex is ignored: every map is eligible.
            Assert.Equal(new[] { 0, 1, 2 }, Enumerable.Range(0, 1000).Select(_ => MapRoll.Pick(rng, 3, 7)).Distinct().OrderBy(x => x));
        }

        [Fact]
        public void SpeechTimeline_TypesOverTime_HoldsThenMovesOn()
        {
            var lines = new[] { new SpeechLine("Hello world"), new SpeechLine("Go", extraHold: 0.5f) };
            var t = new SpeechTimeline(lines, charsPerSecond: 4f, readHold: 1f);
            Assert.Equal("", t.VisibleText);
            t.Advance(0.5f);
            // At 4 characters a second, 0.5 s shows 2 characters and 1 s shows 4.
            Assert.Equal("He", t.VisibleText);
            t.Advance(0.5f);
            Assert.Equal("Hell", t.VisibleText);
            Assert.True(t.IsTyping);
            t.Advance(2f); // typed after 2.75 s, held until 3.75 s
            // At 3 s, 11 characters have taken 2.75 s to type, so the line is complete and held,
            // still at index 0.
            Assert.Equal((0, "Hello world", false), (t.Index, t.VisibleText, t.IsTyping));
            t.Advance(0.75f);
            // At 3.75 s the one-second hold ends, and the second line starts empty.
            Assert.Equal((1, ""), (t.Index, t.VisibleText));
            t.Advance(1.75f); // 0.5 s typing + 1 s hold + 0.5 s extra hold = 2 s
            Assert.False(t.IsFinished);
            t.Advance(0.25f);
            // The last line ends exactly 2 s after it began.
            Assert.True(t.IsFinished);
        }

        [Fact]
        public void SpeechTimeline_SkipLineFinishesTypingThenAdvances_SkipAllEnds()
        {
            var t = new SpeechTimeline(new[] { new SpeechLine("Hello world"), new SpeechLine("Go") }, 4f, 1f);
            t.Advance(0.5f);
            // The first skip only completes the half-typed line; the second moves on to the next
            // line.
            t.SkipLine();
            Assert.Equal((0, "Hello world", false), (t.Index, t.VisibleText, t.IsTyping));
            t.SkipLine();
            Assert.Equal((1, ""), (t.Index, t.VisibleText));
            // SkipAll ends the timeline at once with no text showing.
            t.SkipAll();
            Assert.Equal((true, ""), (t.IsFinished, t.VisibleText));
        }

        [Fact]
        public void KillPrediction_InescapableOnlyWhenFleeingCannotLeaveTheRadius()
        {
            // The arguments are, in order, the victim's position, the victim's velocity, the blast
            // centre, the radius, the seconds left and the escape speed.
            var c = Vector3.zero;
            // 0.5 m away, 0.3 s left: 0.2 s reaction, then 0.1 s at 6 m/s: 0.5 + 0.6 + 0.2 < 2.
            Assert.True(KillPrediction.IsInescapable(new Vector3(0.5f, 0f, 0f), Vector3.zero, c, 2f, 0.3f, 6f));
            // With 1 s left the same victim gets out.
            Assert.False(KillPrediction.IsInescapable(new Vector3(0.5f, 0f, 0f), Vector3.zero, c, 2f, 1f, 6f));
            // Overdue blast counts as no time at all.
            Assert.True(KillPrediction.IsInescapable(new Vector3(1f, 0f, 0f), Vector3.zero, c, 2f, -1f, 6f));
            // Drift during the reaction time counts: 10 m/s outward for 0.2 s leaves the radius with no escape speed.
            Assert.False(KillPrediction.IsInescapable(Vector3.zero, new Vector3(10f, 0f, 0f), c, 2f, 0.2f, 0f));
            // Within the margin of the edge is not a certain kill.
            Assert.False(KillPrediction.IsInescapable(new Vector3(1.85f, 0f, 0f), Vector3.zero, c, 2f, 0f, 6f));
        }

        [Fact]
        public void KillPrediction_FatalHitOnlyFinishesALivingTarget()
        {
            // Read as remaining health then damage: 10 damage finishes 10 health, 9.9 does not,
            // and a target already at 0 health is never finished.
            Assert.True(KillPrediction.IsFatalHit(10f, 10f));
            Assert.False(KillPrediction.IsFatalHit(10f, 9.9f));
            Assert.False(KillPrediction.IsFatalHit(0f, 5f));
        }

        [Fact]
        public void AmbiencePlacement_KeepsPointsOutsideTheSafeRadius()
        {
            var player = new Vector3(3f, 0f, 50f);
            const float r = 4f;
            // A point 17 m from the player already lies outside radius 4 and comes back unchanged.
            Assert.Equal(new Vector3(20f, 0f, 50f), AmbiencePlacement.OutsideSafeRadius(new Vector3(20f, 0f, 50f), player, r));
            var pushed = AmbiencePlacement.OutsideSafeRadius(new Vector3(4f, 0f, 50f), player, r);
            // x 4 is 1 m from the player at x 3, so it is pushed along +x to 3 + 4 + 0.01.
            Near(3f + r + 0.01f, pushed.x); Near(50f, pushed.z);
            var onPlayer = AmbiencePlacement.OutsideSafeRadius(player, player, r); // no direction: pushed ahead
            Near(3f, onPlayer.x); Near(50f + r + 0.01f, onPlayer.z);

            var rng = new System.Random(7);
            int projected = 0;
            for (int i = 0; i < 500; i++)
            {
                // Over 500 seeded draws no impact lands nearer than r, and some land right on the
                // pushed boundary; every near miss lands at least r + 0.5 m away.
                var p = AmbiencePlacement.Impact(rng, player, 12f, new Vector2(12f, 30f), 0.5f, new Vector2(-6f, 6f), r);
                float d = FlatDistance(p, player);
                Assert.True(d >= r, $"impact {d} m from the player");
                if (d < r + 0.02f) projected++;
                Assert.True(FlatDistance(AmbiencePlacement.NearMiss(rng, player, r, 0.2f), player) >= r + 0.5f - 1e-3f);
            }
            // At least one impact must have been pushed out to the boundary.
            Assert.True(projected > 0);
        }

        [Fact]
        public void DifficultyProfile_Budget_IsZeroDuringSafeStart_FlooredAndNeverNegative()
        {
            var profile = ScriptableObject.CreateInstance<DifficultyProfile>();
            profile.BudgetByDistance = new AnimationCurve(new Keyframe(0f, 4.9f), new Keyframe(1000f, 4.9f));
            // Under 25 m the budget is 0 despite the curve's 4.9; from 25 m the 4.9 is floored to
            // 4.
            Assert.Equal(0, profile.GetBudget(24.9f));
            Assert.Equal(4, profile.GetBudget(25f));
            profile.BudgetByDistance = new AnimationCurve(new Keyframe(0f, -3f));
            // A curve at -3 still yields 0, never a negative budget.
            Assert.Equal(0, profile.GetBudget(100f));
        }

        [Fact]
        public void RunStats_TracksDistanceAndBestZ_AndStoresOnlyABeatenRecord()
        {
            // A fresh prefs file for this test, so the stored best starts at 0 and no other test's
            // record leaks in.
            PlayerPrefs.FilePath = Path.Combine(Path.GetTempPath(), "galmeto-rules-" + Guid.NewGuid() + ".txt");
            PlayerPrefs.DeleteAll();
            var run = new RunStats(10f);
            Assert.Equal(0f, run.BestEver);
            run.Track(new Vector3(0f, 0f, 5f));
            // Distance is the current z less the start z of 10, floored at 0, so z 5 gives 0; best
            // z starts at the start z.
            Assert.Equal((0f, 10f), (run.Distance, run.BestZ));
            run.Track(new Vector3(0f, 0f, 60f));
            run.Track(new Vector3(0f, 0f, 40f));
            // After z 60 and then 40, best z stays 60, while distance is 40 - 10 = 30.
            Assert.Equal((30f, 60f), (run.Distance, run.BestZ));
            Assert.True(run.IsNewRecord);
            run.Commit();
            // IsNewRecord stays true for the same run after Commit, and a new RunStats reads the
            // stored 30.
            Assert.True(run.IsNewRecord);
            Assert.Equal(30f, new RunStats(0f).BestEver);

            var tie = new RunStats(0f);
            tie.Track(new Vector3(0f, 0f, 30f));
            // Tying the stored 30 is no record, and committing the tie leaves the stored value as
            // it was.
            Assert.False(tie.IsNewRecord);
            tie.Commit();
            Assert.Equal(30f, new RunStats(0f).BestEver);
            File.Delete(PlayerPrefs.FilePath);
        }

        [Fact]
        public void Milestones_CountEveryHundredMetresUpToEight_AndNameFromMapTexts()
        {
            Assert.Equal(0, Milestones.CountReached(-50f));
            Assert.Equal(0, Milestones.CountReached(99.9f));
            // One milestone per 100 m: 99.9 counts 0, 100 counts 1, and counts stop at 8 from 800
            // m on; negative distance counts 0.
            Assert.Equal(1, Milestones.CountReached(100f));
            Assert.Equal(8, Milestones.CountReached(800f));
            Assert.Equal(8, Milestones.CountReached(5000f));
            // On every map, each of the eight milestone indices takes its name from MapTexts.
            foreach (MapId map in Enum.GetValues(typeof(MapId)))
                for (int i = 0; i < 8; i++)
                    Assert.Equal(MapTexts.Get(map).MilestoneNames[i], Milestones.Name(map, i));
        }
    }
}
