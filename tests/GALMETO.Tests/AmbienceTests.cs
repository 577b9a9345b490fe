using System.Collections.Generic;
using System.Linq;
using GALMETO.Ambience;
using GALMETO.Audio;
using GALMETO.Game;
using GALMETO.Player;
using UnityEngine;
using Xunit;
using static GALMETO.Core.SceneBootstrap;

namespace GALMETO.Tests
{
    /// <summary>The ambient war, its fire, figures and sound, in the run scene the bootstrap builds.</summary>
    public class AmbienceTests
    {
        private struct Heard
        {
            public string Clip;
            public Vector3 At, Player;
            public float Time;
        }

        private static Vector3 PlayerAt => PlayerController.Current.transform.position;

        private static float Flat(Vector3 a, Vector3 b) => new Vector2(a.x - b.x, a.z - b.z).magnitude;

        /// <summary>
        /// Opens Main with the director's and the engine's randomness seeded, and the cover of the
        /// run's random seed cleared, so his run is always the same.
        /// </summary>
        private static BattlefieldDirector Start()
        {
            SceneHandoff.ArrivedByTruck = false;
            Play.Start("Main");
            foreach (var collider in Object.FindObjectsByType<Collider>().Where(c => c.name == "Mesh"))
            {
                Object.DestroyImmediate(collider);
            }
            var director = BattlefieldDirector.Instance;
            Wire(director, "_rng", new System.Random(3));
            UnityEngine.Random.InitState(3);
            return director;
        }

        /// <summary>Every sound started while the commands play, with where he stood then.</summary>
        private static List<Heard> Listen(params string[] commands)
        {
            var heard = new List<Heard>();
            void Started(AudioSource s) => heard.Add(new Heard
            {
                Clip = s.clip.name.Substring(4), At = s.transform.position, Player = PlayerAt, Time = Time.time,
            });
            AudioSource.Started += Started;
            Play.Do(commands);
            AudioSource.Started -= Started;
            return heard;
        }

        /// <summary>A private field of a game object, as its prefab or its state holds it.</summary>
        private static T Field<T>(object target, string name) => (T)target.GetType()
            .GetField(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(target);

        private static List<Transform> Named(string name) =>
            Object.FindObjectsByType<Transform>().Where(t => t.name == name).ToList();

        [Fact]
        public void Job22_AmbientWar_BarragesColumnsSquadsDronesAndABomber_WithinTheirCaps()
        {
            var director = Start();
            // Caps small enough to be reached, columns of two or more, and near misses common.
            var profile = director.Profile;
            profile.MaxBodies = 2;
            profile.TanksPerColumn = new Vector2Int(2, 3);
            profile.NearMissChance = 0.5f;
            Wire(director, "maxCraters", 3);
            // The first bomber pass is brought forward from its 25 s.
            Field<float[]>(director, "_next")[4] = 0f;
            float calm = director.Intensity;

            var heard = Listen("hold w", "wait 3", "release w", "wait 3");
            Assert.True(director.Intensity > calm);
            var bomber = Play.Find<Flyover>();
            var drones = Object.FindObjectsByType<CrashingDrone>();
            heard.AddRange(Listen("wait 6"));

            // Barrages whistle before they land, and no blast is inside his safe radius; near
            // misses land just outside it.
            Assert.True(heard.First(h => h.Clip == "Whistle").Time < heard.First(h => h.Clip == "Explosion").Time);
            var blasts = heard.Where(h => h.Clip == "Explosion").Select(h => Flat(h.At, h.Player)).ToList();
            Assert.True(blasts.Min() >= profile.SafeRadius);
            Assert.Contains(blasts, d => d < profile.SafeRadius + profile.NearMissBand);

            // Columns drive in their lanes, turn their turrets and fire.
            var tanks = Object.FindObjectsByType<AmbientTank>();
            Assert.True(tanks.Length >= 2);
            Assert.All(tanks, t => Assert.Contains(profile.TankLanes, lane => Mathf.Abs(Mathf.Abs(t.transform.position.x) - lane) <= 1f));
            Assert.Contains(tanks, t => t.transform.Find("Turret").localRotation != Quaternion.identity);
            Assert.Contains(heard, h => h.Clip == "Cannon");

            // Squads meet their fates, leaving no more bodies than the cap; drones that were
            // flying have crashed; the bomber passed and bombed; craters stay within their cap.
            var soldiers = Object.FindObjectsByType<NpcSoldier>();
            Assert.Equal(profile.MaxBodies, soldiers.Count(s => s.IsDead));
            Assert.NotEmpty(drones);
            Assert.All(drones, d => Assert.True(d == null));
            Assert.NotNull(bomber);
            Assert.Contains(heard, h => h.Clip == "Whistle" && Mathf.Abs(h.At.x - bomber.transform.position.x) < 8f);
            Assert.Equal(3, Named("ShellCrater(Clone)").Count);

            // A tank knocked out leaves a wreck; a tank and a soldier far behind him are culled.
            var walker = soldiers.First(s => !s.IsDead);
            tanks[0].Init(0f, 0.01f);
            tanks[1].transform.position = PlayerAt + Vector3.back * 75f;
            walker.transform.position = PlayerAt + Vector3.back * 40f;
            Play.Do("wait 0.1");
            Assert.True(tanks[0] == null && tanks[1] == null && walker == null);
            Assert.NotEmpty(Named("TankWreck(Clone)"));
            Play.NoErrors();
        }

        [Fact]
        public void Job22_Safety_NoBlastLandsInsideTheSafeRadius_EvenWhenHeRunsAtAShellOrStandsByAMine()
        {
            var director = Start();
            float safe = director.Profile.SafeRadius;
            // A shell just beyond the radius ahead of him, another on him, and a soldier whose
            // fate is a mine at his side.
            director.Strike(PlayerAt + Vector3.forward * (safe + 2f), 0.75f);
            director.Strike(PlayerAt, 0.75f);
            var soldier = Object.Instantiate(Field<NpcSoldier[]>(director, "soldierPrefabs")[0], PlayerAt + Vector3.right * 2f,
                Quaternion.identity);
            soldier.Init(0f, 0.2f, NpcSoldier.Fate.Mine);

            var heard = Listen("hold w", "wait 1");
            var blasts = heard.Where(h => h.Clip == "Explosion").Select(h => Flat(h.At, h.Player)).ToList();
            Assert.True(blasts.Count >= 2);
            Assert.True(blasts.Min() >= safe);
            // He ran at the shell ahead, so it was pushed out to the edge of the radius.
            Assert.True(blasts.Min() < safe + 0.1f);
            // The mine gave way to gunfire.
            Assert.True(soldier.IsDead);
            Assert.Contains(heard, h => h.Clip == "MgBurst" && h.Time < 0.5f + heard[0].Time);
            Play.NoErrors();
        }
    }
}
