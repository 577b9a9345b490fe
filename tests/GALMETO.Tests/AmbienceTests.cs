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
            Play.Run(seed: 3);
            var director = BattlefieldDirector.Instance;
            Wire(director, "_rng", new System.Random(3));
            UnityEngine.Random.InitState(3);
            return director;
        }

        /// <summary>Every sound started while the commands play, with where he stood then.</summary>
        private static List<Heard> Listen(params string[] commands) => Listen(() => Play.Do(commands));

        private static List<Heard> Listen(System.Action play)
        {
            var heard = new List<Heard>();
            void Started(AudioSource s) => heard.Add(new Heard
            {
                Clip = s.clip.name.Substring(4), At = s.transform.position, Player = PlayerAt, Time = Time.time,
            });
            AudioSource.Started += Started;
            play();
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

            // A director added while awake and set up afterwards still keeps the tank lanes clear.
            var spawner = Play.Find<GALMETO.Level.ChunkSpawner>();
            spawner.SetClearLanes(null, 0f);
            new GameObject("Late").AddComponent<BattlefieldDirector>().Configure(profile, spawner);
            Assert.Equal(profile.TankLanes, Field<float[]>(spawner, "_clearLanes"));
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

        [Fact]
        public void Job23_BackgroundFire_TracersCrossFarOff_HorizonFlashesBoom_FlaresDriftDownToTheirCap()
        {
            Start();
            var fire = Play.Find<BackgroundFire>();
            Wire(fire, "flareInterval", new Vector2(0.4f, 0.4f));
            var flashes = fire.GetComponentsInChildren<Light>();
            bool flashed = false, tracer = false;
            var heard = Listen(() =>
            {
                for (int frame = 0; frame < 270; frame++)
                {
                    Play.Do("wait 0.016");
                    flashed |= flashes.Any(l => l.enabled);
                    // A round in flight well off the road.
                    tracer |= Object.FindObjectsByType<LineRenderer>().Any(l => l.name == "Tracer" && Mathf.Abs(l.GetPosition(1).x) > 20f);
                }
            });
            Assert.True(flashed && tracer);
            Assert.Contains(heard, h => h.Clip == "MgBurst" && Mathf.Abs(h.At.x) >= 55f);
            Assert.Contains(heard, h => h.Clip == "DistantBoom" && h.At.y == 8f);

            var flares = Named("Flare(Clone)");
            Assert.Equal(Field<int>(fire, "maxFlares"), flares.Count);
            float high = flares[0].position.y;
            Play.Do("wait 0.5");
            Assert.True(flares[0].position.y < high);
            Play.NoErrors();
        }

        /// <summary>The angle between where a bone's axis points and where it points at rest, in the figure's space.</summary>
        private static float Bent(Transform root, string bone, Vector3 axis) =>
            Vector3.Angle(RootSpaceBone.FindDeep(root, bone).rotation * axis, root.rotation * axis);

        [Fact]
        public void Job24_ProceduralFigures_PoseTheRigEachFrame_AndTheRagdollFliesLandsAndFreezes()
        {
            var director = Start();
            var walker = Object.Instantiate(Field<NpcSoldier[]>(director, "soldierPrefabs")[0], PlayerAt + Vector3.right * 4f,
                Quaternion.identity);
            walker.Init(5f, 100f, NpcSoldier.Fate.Gunfire);
            var legs = walker.transform.Find("Model");
            var rifleman = Play.Find<ProceduralAim>().transform;
            var swing = new List<float>();
            var breath = new List<float>();
            var sway = new List<float>();
            for (int frame = 0; frame < 60; frame++)
            {
                Play.Do("wait 0.016");
                swing.Add(Bent(legs, "UpperLeg_L", Vector3.forward));
                breath.Add(Bent(rifleman, "Spine_03", Vector3.forward));
                sway.Add(Bent(rifleman, "Spine_01", Vector3.right));
            }
            // The run cycle swings the legs; the rifleman's stance sways his spine while the aim
            // layer breathes in his chest and holds his right arm forward.
            Assert.True(swing.Max() - swing.Min() > 30f);
            Assert.True(breath.Max() - breath.Min() > 0.1f && sway.Max() - sway.Min() > 0.1f);
            Assert.True(Vector3.Dot(RootSpaceBone.FindDeep(rifleman, "Shoulder_R").right, rifleman.forward) > 0.3f);

            // Killed, his body flies up, lands in one piece, and is frozen where it lies after freezeAfter.
            var limbs = walker.GetComponentsInChildren<Rigidbody>();
            walker.Kill(Vector3.up * 8f, walker.transform.position);
            Play.Do("wait 0.3");
            Assert.All(limbs, l => Assert.True(l.worldCenterOfMass.y > 1.5f && !l.isKinematic));
            Play.Do("wait 3");
            Assert.All(limbs, l => Assert.True(l.worldCenterOfMass.y < 1f && l.linearVelocity.sqrMagnitude < 9f && !l.isKinematic));
            Assert.All(walker.GetComponentsInChildren<MeshRenderer>(), r => Assert.True(Vector3.Distance(r.transform.position, limbs[0].transform.position) < 1.5f));
            Play.Do("wait 3");
            Assert.All(limbs, l => Assert.True(l.isKinematic));
            Play.NoErrors();

            // The truck's passengers in the briefing sit with their thighs forward.
            Play.Start(null);
            var passenger = Play.Find<ProceduralSeated>().transform;
            Play.Do("wait 0.1");
            Assert.InRange(Bent(passenger, "UpperLeg_L", Vector3.down), 75f, 95f);
            Play.NoErrors();
        }

        [Fact]
        public void Job25_Sound_CachedClipsFromThePool_DelayedByDistance_LoopsRumblePitchAndTinnitus()
        {
            var director = Start();
            var sfx = SfxPlayer.Instance;
            var ear = Play.Find<AudioListener>().transform.position;
            Assert.Same(ProceduralSfx.Clip(SfxId.Cannon), ProceduralSfx.Clip(SfxId.Cannon));

            // Near sounds start at once from the pool; one 343 m off starts a second later, and a
            // blast beyond distantThreshold is the distant boom.
            float now = Time.time;
            var heard = Listen(() =>
            {
                sfx.Play(SfxId.Cannon, ear + Vector3.right * 5f);
                sfx.Play(SfxId.MgBurst, ear + Vector3.right * 343f, delayByDistance: true);
                sfx.PlayExplosion(ear + Vector3.left * 20f, 1f);
                sfx.PlayExplosion(ear + Vector3.left * 100f, 1f);
                Play.Do("wait 1.2");
            });
            Heard At(Vector3 offset) => heard.Single(h => h.At == ear + offset);
            Assert.Equal(now, At(Vector3.right * 5f).Time);
            Assert.InRange(At(Vector3.right * 343f).Time - now, 0.98f, 1.03f);
            Assert.Equal("Explosion", At(Vector3.left * 20f).Clip);
            Assert.Equal("DistantBoom", At(Vector3.left * 100f).Clip);
            var pooled = sfx.GetComponentsInChildren<AudioSource>().Where(a => a.name == "Sfx").ToList();
            Assert.Contains(pooled, a => a.clip == ProceduralSfx.Clip(SfxId.Cannon) && a.spatialBlend == 1f);

            // Tanks and drones carry their loops; the rumble follows intensity, every pitch the time scale.
            Play.Do("wait 5");
            var tank = Play.Find<AmbientTank>().GetComponent<AudioSource>();
            var drone = Play.Find<CrashingDrone>().GetComponent<AudioSource>();
            Assert.True(tank.loop && tank.isPlaying && tank.clip.name == "Sfx_TankEngine");
            Assert.True(drone.loop && drone.isPlaying && drone.clip.name == "Sfx_DroneBuzz");
            var rumble = sfx.GetComponent<AudioSource>();
            Assert.Equal(0.35f * 0.8f * Mathf.Lerp(0.5f, 1.2f, director.Intensity), rumble.volume, 4);
            float engine = tank.pitch;
            sfx.SetTimeScale(0.5f);
            Assert.Equal(0.5f, rumble.pitch, 4);
            Assert.Equal(engine * 0.5f, tank.pitch, 4);
            sfx.SetTimeScale(1f);
            Assert.Equal(engine, tank.pitch, 4);

            // Tinnitus muffles the world and rings, then fades back and gives the volume back.
            Tinnitus.Play(1f);
            Play.Do("wait 0.1");
            Assert.InRange(AudioListener.volume, 0.12f, 0.2f);
            var ring = Play.Find<Tinnitus>().GetComponent<AudioSource>();
            Assert.True(ring.isPlaying && ring.ignoreListenerVolume && ring.clip.name == "Sfx_Tinnitus");
            Play.Do("wait 1");
            Assert.Equal(1f, AudioListener.volume);
            Assert.Null(Play.Find<Tinnitus>());
            Play.NoErrors();
        }

        [Fact]
        public void Strike_WhistlesAtMostItsLeadEarly_LandsOnTheDelay_AndKillsOnlyWithinItsRadius()
        {
            var director = Start();
            var soldier = Field<NpcSoldier[]>(director, "soldierPrefabs")[0];
            var near = Object.Instantiate(soldier, PlayerAt + new Vector3(22f, 0f, 30f), Quaternion.identity);
            var clear = Object.Instantiate(soldier, PlayerAt + new Vector3(26f, 0f, 30f), Quaternion.identity);
            near.Init(0f, 100f, NpcSoldier.Fate.Gunfire);
            clear.Init(0f, 100f, NpcSoldier.Fate.Gunfire);
            float now = Time.time;
            var heard = Listen(() =>
            {
                director.Strike(PlayerAt + new Vector3(20f, 0f, 30f), 2f);
                director.Strike(PlayerAt + new Vector3(-20f, 0f, 30f), 0.5f);
                director.Strike(PlayerAt + new Vector3(0f, 0f, 30f), 0.5f, whistle: false);
                Play.Do("wait 2.1");
            });
            float When(string clip, float x) => heard.Single(h => h.Clip == clip && h.At.x == PlayerAt.x + x && h.At.z == PlayerAt.z + 30f).Time - now;
            // Each wait ends on the first frame past it, so a landing may come a frame or two late.
            Assert.InRange(When("Whistle", 20f), 1.24f, 1.29f);
            Assert.InRange(When("Explosion", 20f), 1.99f, 2.04f);
            Assert.Equal(0f, When("Whistle", -20f));
            Assert.InRange(When("Explosion", -20f), 0.49f, 0.54f);
            Assert.DoesNotContain(heard, h => h.Clip == "Whistle" && h.At.x == PlayerAt.x);
            Assert.InRange(When("Explosion", 0f), 0.49f, 0.54f);
            // A shell's power 1 reaches 4.5 m: the soldier 2 m off is thrown, the one 6 m off lives.
            Assert.True(near.IsDead && !clear.IsDead);
            Play.NoErrors();
        }
    }
}
