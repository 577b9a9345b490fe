using UnityEngine;
using UnityEngine.Rendering;

using GALMETO.Level;
using GALMETO.Threats;
using static GALMETO.Core.SceneBootstrap;

namespace GALMETO.Core
{
    /// <summary>The seven threats: prefab templates from primitives and their definitions.</summary>
    internal static class ThreatPrefabs
    {
        private static Material _metal, _sand, _red;

        /// <summary>Adds each threat's definition, with its template under templates, to the profile.</summary>
        public static void Build(Transform templates, DifficultyProfile profile)
        {
            _metal = Mat(new Color(0.25f, 0.27f, 0.22f));
            _sand = Mat(new Color(0.55f, 0.48f, 0.33f));
            _red = Mat(new Color(1f, 0.1f, 0.05f));

            // Cheap ground threats open the run; the guns, then the drone, join as the budget grows.
            Add(profile, BuildMine(templates), PlacementKind.Ground, 25f, 1, 3f, 1.5f, 4);
            Add(profile, BuildWire(templates), PlacementKind.Ground, 25f, 1, 2f, 3.5f, 2);
            Add(profile, BuildPit(templates), PlacementKind.GroundCell, 60f, 2, 2f, 2.5f, 2);
            Add(profile, BuildGun(templates), PlacementKind.Emplacement, 120f, 4, 1.5f, 2.5f, 1);
            Add(profile, BuildThrower(templates), PlacementKind.Emplacement, 180f, 3, 1.5f, 2f, 1);
            Add(profile, BuildSniper(templates), PlacementKind.Emplacement, 250f, 4, 1f, 2.5f, 1);
            Add(profile, BuildDrone(templates), PlacementKind.Ground, 350f, 5, 1f, 2f, 1);
        }

        private static void Add(DifficultyProfile profile, Component threat, PlacementKind placement,
            float minDistance, int cost, float weight, float radius, int maxPerChunk)
        {
            // Threat bodies stay off the guns' ray mask, so no gun ever hits itself or a neighbour.
            foreach (var t in threat.GetComponentsInChildren<Transform>(true))
            {
                t.gameObject.layer = Layers.Threat;
            }
            var def = ScriptableObject.CreateInstance<ThreatDefinition>();
            def.name = threat.name;
            def.Prefab = threat.gameObject;
            def.Placement = placement;
            def.MinDistance = minDistance;
            def.Cost = cost;
            def.Weight = weight;
            def.Radius = radius;
            def.MaxPerChunk = maxPerChunk;
            profile.Threats.Add(def);
        }

        private static T Threat<T>(string name, Transform templates) where T : MonoBehaviour =>
            Node(name, templates, Vector3.zero).AddComponent<T>();

        private static void BoxTrigger(GameObject go, Vector3 center, Vector3 size)
        {
            var box = go.AddComponent<BoxCollider>();
            box.isTrigger = true;
            box.center = center;
            box.size = size;
        }

        private static LineRenderer Line(string name, Transform parent, float width)
        {
            var line = Node(name, parent, Vector3.zero).AddComponent<LineRenderer>();
            line.sharedMaterial = _red;
            line.positionCount = 2;
            line.widthMultiplier = width;
            line.shadowCastingMode = ShadowCastingMode.Off;
            line.receiveShadows = false;
            // Off until the threat's script shows it.
            line.enabled = false;
            return line;
        }

        private static Mine BuildMine(Transform templates)
        {
            var mine = Threat<Mine>("Mine", templates);
            var trigger = mine.gameObject.AddComponent<SphereCollider>();
            trigger.isTrigger = true;
            trigger.center = new Vector3(0f, 0.3f, 0f);
            trigger.radius = 0.6f;
            var indicator = Prim(PrimitiveType.Cylinder, "Indicator", mine.transform, new Vector3(0f, 0.03f, 0f),
                new Vector3(0.45f, 0.03f, 0.45f), _metal);
            Wire(mine, "indicator", indicator.GetComponent<Renderer>());
            return mine;
        }

        /// <summary>A fence of posts and strands across the zone its trigger covers.</summary>
        private static SlowZone BuildWire(Transform templates)
        {
            var zone = Threat<SlowZone>("BarbedWire", templates);
            BoxTrigger(zone.gameObject, new Vector3(0f, 0.75f, 0f), new Vector3(6f, 1.5f, 1.6f));
            for (int i = -1; i <= 1; i++)
            {
                Prim(PrimitiveType.Cube, "Post", zone.transform, new Vector3(2.8f * i, 0.5f, 0f),
                    new Vector3(0.08f, 1f, 0.08f), _metal);
                Prim(PrimitiveType.Cube, "Strand", zone.transform, new Vector3(0f, 0.3f * (i + 2), 0.1f * i),
                    new Vector3(6f, 0.02f, 0.02f), _metal);
            }
            return zone;
        }

        /// <summary>
        /// Stands in a ground cell the spawner left open (4 m): a cover over the hole, the trigger
        /// that springs it, and a kill zone where the fall ends.
        /// </summary>
        private static PitTrap BuildPit(Transform templates)
        {
            var pit = Threat<PitTrap>("PitTrap", templates);
            BoxTrigger(pit.gameObject, new Vector3(0f, 0.5f, 0f), new Vector3(3f, 1f, 3f));
            var cover = Node("Cover", pit.transform, new Vector3(0f, -0.1f, 0f)).AddComponent<BoxCollider>();
            cover.size = new Vector3(4f, 0.2f, 4f);
            var visual = Prim(PrimitiveType.Cube, "CoverVisual", pit.transform, new Vector3(0f, -0.05f, 0f),
                new Vector3(4f, 0.1f, 4f), _sand);
            var bottom = Node("KillZone", pit.transform, new Vector3(0f, -3.5f, 0f));
            bottom.AddComponent<KillZone>();
            BoxTrigger(bottom, Vector3.zero, new Vector3(4f, 1f, 4f));
            Wire(pit, "coverCollider", cover);
            Wire(pit, "coverVisual", visual.transform);
            return pit;
        }

        /// <summary>Yaw and pitch pivots, barrel, muzzle and laser at height, wired into the nest.</summary>
        private static Transform Turret(MonoBehaviour nest, float height, float barrel, float laserWidth)
        {
            var yaw = Node("YawPivot", nest.transform, new Vector3(0f, height, 0f)).transform;
            Prim(PrimitiveType.Cube, "Receiver", yaw, Vector3.zero, new Vector3(0.3f, 0.3f, 0.5f), _metal);
            var pitch = Node("PitchPivot", yaw, Vector3.zero).transform;
            Prim(PrimitiveType.Cube, "Barrel", pitch, new Vector3(0f, 0f, barrel * 0.5f),
                new Vector3(0.1f, 0.1f, barrel), _metal);
            var muzzle = Node("Muzzle", pitch, new Vector3(0f, 0f, barrel)).transform;
            Wire(nest, "yawPivot", yaw);
            Wire(nest, "pitchPivot", pitch);
            Wire(nest, "muzzle", muzzle);
            Wire(nest, "laser", Line("Laser", nest.transform, laserWidth));
            return muzzle;
        }

        /// <summary>A sandbag wall in front (local +z, toward the player once placed), solid as cover.</summary>
        private static void Sandbags(Transform parent, float z) =>
            Prim(PrimitiveType.Cube, "Sandbags", parent, new Vector3(0f, 0.45f, z), new Vector3(2.4f, 0.9f, 0.6f),
                _sand, solid: true);

        private static GatlingNest BuildGun(Transform templates)
        {
            var nest = Threat<GatlingNest>("GatlingNest", templates);
            Sandbags(nest.transform, 1.5f);
            Turret(nest, 1.1f, 1f, 0.02f);
            return nest;
        }

        private static SniperNest BuildSniper(Transform templates)
        {
            var nest = Threat<SniperNest>("SniperNest", templates);
            for (int i = 0; i < 4; i++)
            {
                Prim(PrimitiveType.Cube, "Leg", nest.transform, new Vector3(i < 2 ? -0.8f : 0.8f, 2f, i % 2 == 0 ? -0.8f : 0.8f),
                    new Vector3(0.15f, 4f, 0.15f), _metal, solid: true);
            }
            Prim(PrimitiveType.Cube, "Platform", nest.transform, new Vector3(0f, 4.1f, 0f), new Vector3(2f, 0.2f, 2f),
                _metal, solid: true);
            var muzzle = Turret(nest, 4.6f, 1.6f, 0.006f);
            var glint = Prim(PrimitiveType.Sphere, "Glint", muzzle, Vector3.zero, Vector3.one * 0.15f, _red);
            // Shown only while it aims.
            glint.SetActive(false);
            Wire(nest, "glint", glint.transform);
            return nest;
        }

        /// <summary>Marks the ground below: the body starts high above it and the beam draws in world space.</summary>
        private static KamikazeDrone BuildDrone(Transform templates)
        {
            var drone = Threat<KamikazeDrone>("KamikazeDrone", templates);
            var body = Node("Body", drone.transform, new Vector3(0f, 14f, 0f)).transform;
            Prim(PrimitiveType.Cube, "Hull", body, Vector3.zero, new Vector3(0.5f, 0.18f, 0.6f), _metal);
            var rotors = new Transform[4];
            for (int i = 0; i < 4; i++)
            {
                rotors[i] = Prim(PrimitiveType.Cube, "Rotor", body,
                    new Vector3(i < 2 ? -0.4f : 0.4f, 0.12f, i % 2 == 0 ? -0.4f : 0.4f),
                    new Vector3(0.5f, 0.02f, 0.06f), _metal).transform;
            }
            var light = Prim(PrimitiveType.Sphere, "StatusLight", body, new Vector3(0f, 0f, 0.32f),
                Vector3.one * 0.1f, _red);
            Wire(drone, "body", body);
            Wire(drone, "rotors", rotors);
            Wire(drone, "statusLight", light.GetComponent<Renderer>());
            Wire(drone, "lockBeam", Line("LockBeam", drone.transform, 0.03f));
            return drone;
        }

        /// <summary>A soldier behind sandbags; his grenade is a template of its own beside the threats.</summary>
        private static GrenadeThrower BuildThrower(Transform templates)
        {
            var thrower = Threat<GrenadeThrower>("GrenadeThrower", templates);
            Sandbags(thrower.transform, 0.8f);
            Rig("Soldier", thrower.transform, _sand, Mat(new Color(0.8f, 0.65f, 0.5f)));
            var grenade = Prim(PrimitiveType.Sphere, "Grenade", templates, Vector3.zero, Vector3.one * 0.2f, _metal,
                solid: true);
            Wire(thrower, "grenadePrefab", grenade.AddComponent<Grenade>());
            Wire(thrower, "throwPoint", Node("ThrowPoint", thrower.transform, new Vector3(0.3f, 1.9f, 0.4f)).transform);
            grenade.layer = Layers.Threat;
            return thrower;
        }
    }
}
