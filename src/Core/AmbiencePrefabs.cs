using UnityEngine;

using GALMETO.Ambience;
using GALMETO.Level;
using static GALMETO.Core.SceneBootstrap;

namespace GALMETO.Core
{
    /// <summary>The ambient war's figures, vehicles and fire, shared by the run and the truck ride.</summary>
    internal static class AmbiencePrefabs
    {
        /// <summary>Riflemen in the cover of the start wreck's tail (it stands about (-2, 0, -6), yawed 25°).</summary>
        private static readonly Vector3[] Riflemen = { new Vector3(-2.6f, 0f, -10.3f), new Vector3(-3.9f, 0f, -10f) };

        public static NpcSoldier Soldier(Transform templates)
        {
            var root = Node("NpcSoldier", templates, Vector3.zero);
            var rig = Figure(root.transform);
            var soldier = root.AddComponent<NpcSoldier>();
            var ragdoll = root.AddComponent<SoldierRagdoll>();
            // One body at the hips, which the whole rig moves with, so a thrown body lands in one piece.
            RootSpaceBone.FindDeep(rig, "Hips").gameObject.AddComponent<Rigidbody>();
            // A box on each limb primitive, so the thrown body lands on the ground instead of in it.
            foreach (var part in rig.GetComponentsInChildren<MeshRenderer>(true))
            {
                part.gameObject.AddComponent<BoxCollider>();
            }
            Wire(soldier, "runCycle", rig.gameObject.AddComponent<ProceduralRunCycle>());
            Wire(soldier, "ragdoll", ragdoll);
            Wire(soldier, "chest", RootSpaceBone.FindDeep(rig, "Spine_03"));
            return Ambient(soldier);
        }

        public static AmbientTank Tank(Transform templates)
        {
            var tank = Node("AmbientTank", templates, Vector3.zero).AddComponent<AmbientTank>();
            var steel = Mat(new Color(0.3f, 0.33f, 0.26f));
            var turret = Hull(tank.transform, steel);
            var barrel = turret.Find("Barrel");
            var wheels = new Transform[8];
            for (int i = 0; i < wheels.Length; i++)
            {
                var wheel = Node("Wheel", tank.transform, new Vector3(i < 4 ? -1.8f : 1.8f, 0.42f, (i % 4 - 1.5f) * 1.4f)).transform;
                // Lying on its side, so its axle runs along the hull's right, the axis it turns about.
                Prim(PrimitiveType.Cylinder, "Tyre", wheel, Vector3.zero, new Vector3(0.84f, 0.15f, 0.84f), steel)
                    .transform.localRotation = Quaternion.Euler(0f, 0f, 90f);
                wheels[i] = wheel;
            }
            Wire(tank, "turret", turret);
            Wire(tank, "barrel", barrel);
            Wire(tank, "muzzle", Node("Muzzle", barrel, new Vector3(0f, 0f, 3f)).transform);
            Wire(tank, "wheels", wheels);

            var wreck = Node("TankWreck", templates, Vector3.zero).transform;
            // The turret knocked askew, and the hull still burning.
            Hull(wreck, Mat(new Color(0.08f, 0.08f, 0.07f))).localRotation = Quaternion.Euler(8f, 35f, 4f);
            Glow(Node("Fire", wreck, new Vector3(0f, 2.2f, 0f)), 12f);
            Wire(tank, "wreckPrefab", Ambient(wreck).gameObject);
            return Ambient(tank);
        }

        public static Flyover Bomber(Transform templates)
        {
            var bomber = Node("Flyover", templates, Vector3.zero).AddComponent<Flyover>();
            var paint = Mat(new Color(0.35f, 0.38f, 0.4f));
            Prim(PrimitiveType.Cube, "Fuselage", bomber.transform, Vector3.zero, new Vector3(1.8f, 1.8f, 14f), paint);
            Prim(PrimitiveType.Cube, "Wing", bomber.transform, new Vector3(0f, 0f, 1f), new Vector3(24f, 0.3f, 2.8f), paint);
            Prim(PrimitiveType.Cube, "Tail", bomber.transform, new Vector3(0f, 1.2f, -6.5f), new Vector3(7f, 0.2f, 1.6f), paint);
            var propellers = new Transform[4];
            for (int i = 0; i < propellers.Length; i++)
            {
                propellers[i] = Node("Propeller", bomber.transform, new Vector3((i - 1.5f) * 4.4f, 0f, 2.6f)).transform;
                Prim(PrimitiveType.Cube, "Blade", propellers[i], Vector3.zero, new Vector3(0.2f, 3.2f, 0.1f), paint);
            }
            Wire(bomber, "propellers", propellers);
            return Ambient(bomber);
        }

        /// <summary>BackgroundFire under parent, with its flare template.</summary>
        public static BackgroundFire Fire(Transform parent, Transform templates)
        {
            var flare = Node("Flare", templates, Vector3.zero);
            Prim(PrimitiveType.Sphere, "Glare", flare.transform, Vector3.zero, Vector3.one * 0.4f, Mat(new Color(1f, 0.85f, 0.6f)));
            // A plain light: BackgroundFire fades it in and out itself.
            Glow(flare, 70f, false);
            var fire = Node("BackgroundFire", parent, Vector3.zero).AddComponent<BackgroundFire>();
            Wire(fire, "flarePrefab", Ambient(flare.transform).gameObject);
            return Ambient(fire);
        }

        /// <summary>The run's ambient layer under root: the BattlefieldDirector and its prefabs.</summary>
        public static BattlefieldDirector BuildMain(Transform root, Transform templates, ChunkSpawner spawner)
        {
            var profile = ScriptableObject.CreateInstance<AmbienceProfile>();
            profile.name = "AmbienceProfile";
            var director = Node("BattlefieldDirector", root, Vector3.zero).AddComponent<BattlefieldDirector>();
            director.Configure(profile, spawner);
            Wire(director, "soldierPrefabs", new[] { Soldier(templates) });
            Wire(director, "tankPrefabs", new[] { Tank(templates) });
            Wire(director, "dronePrefab", Drone(templates));
            Wire(director, "flyoverPrefab", Bomber(templates));
            Wire(director, "craterPrefab", Crater(templates));
            Fire(root, templates);

            // Standing figures, aiming up the road over the wreck.
            foreach (var spot in Riflemen)
            {
                var man = Node("Rifleman", root, spot).transform;
                var rig = Figure(man);
                rig.gameObject.AddComponent<ProceduralStance>();
                // Added after the stance, so the aim's arms and chest are the pose that shows.
                rig.gameObject.AddComponent<ProceduralAim>();
                Prim(PrimitiveType.Cube, "Rifle", RootSpaceBone.FindDeep(rig, "Elbow_R"), new Vector3(0.3f, 0f, 0f),
                    new Vector3(1f, 0.07f, 0.07f), Mat(new Color(0.2f, 0.15f, 0.1f)));
                Ambient(man);
            }
            return Ambient(director);
        }

        private static CrashingDrone Drone(Transform templates)
        {
            var drone = Node("CrashingDrone", templates, Vector3.zero).AddComponent<CrashingDrone>();
            var shell = Mat(new Color(0.2f, 0.2f, 0.22f));
            Prim(PrimitiveType.Cube, "Body", drone.transform, Vector3.zero, new Vector3(0.5f, 0.18f, 0.5f), shell);
            var rotors = new Transform[4];
            for (int i = 0; i < rotors.Length; i++)
            {
                rotors[i] = Node("Rotor", drone.transform, new Vector3(i < 2 ? -0.45f : 0.45f, 0.12f, i % 2 == 0 ? -0.45f : 0.45f)).transform;
                Prim(PrimitiveType.Cube, "Blade", rotors[i], Vector3.zero, new Vector3(0.6f, 0.02f, 0.07f), shell);
            }
            Wire(drone, "rotors", rotors);
            Wire(drone, "smokeTrail", Node("SmokeTrail", drone.transform, Vector3.zero).AddComponent<ParticleSystem>());
            return Ambient(drone);
        }

        public static GameObject Crater(Transform templates)
        {
            var crater = Node("ShellCrater", templates, Vector3.zero);
            Prim(PrimitiveType.Cylinder, "Scorch", crater.transform, new Vector3(0f, 0.02f, 0f), new Vector3(3.4f, 0.02f, 3.4f),
                Mat(new Color(0.1f, 0.09f, 0.08f)));
            return Ambient(crater.transform).gameObject;
        }

        /// <summary>The shared rig under parent, in drab cloth.</summary>
        private static Transform Figure(Transform parent) =>
            Rig("Model", parent, Mat(new Color(0.3f, 0.32f, 0.2f)), Mat(new Color(0.78f, 0.62f, 0.5f)));

        /// <summary>Hull and turret (with its barrel) under parent; returns the turret.</summary>
        private static Transform Hull(Transform parent, Material steel)
        {
            Prim(PrimitiveType.Cube, "Hull", parent, new Vector3(0f, 0.95f, 0f), new Vector3(3.4f, 1.1f, 6f), steel);
            var turret = Node("Turret", parent, new Vector3(0f, 1.5f, -0.3f)).transform;
            Prim(PrimitiveType.Cube, "Cupola", turret, new Vector3(0f, 0.4f, 0f), new Vector3(2.2f, 0.8f, 2.6f), steel);
            var barrel = Node("Barrel", turret, new Vector3(0f, 0.45f, 1.3f)).transform;
            Prim(PrimitiveType.Cube, "Gun", barrel, new Vector3(0f, 0f, 1.5f), new Vector3(0.22f, 0.22f, 3f), steel);
            return turret;
        }

        /// <summary>A fire's glow on go: a point light, flickering unless flicker is false.</summary>
        private static void Glow(GameObject go, float range, bool flicker = true)
        {
            var glow = go.AddComponent<Light>();
            glow.type = LightType.Point;
            glow.color = new Color(1f, 0.55f, 0.25f);
            glow.range = range;
            glow.shadows = LightShadows.None;
            if (flicker)
            {
                go.AddComponent<LightFlicker>();
            }
        }

        /// <summary>Puts a prefab and everything under it on the Ambient layer, as its prefab file would.</summary>
        private static T Ambient<T>(T part) where T : Component
        {
            foreach (var t in part.GetComponentsInChildren<Transform>(true))
            {
                t.gameObject.layer = Layers.Ambient;
            }
            return part;
        }
    }
}
