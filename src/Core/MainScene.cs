/*
 * Builds the run scene entirely in code, under one root: a sun, a main camera driven by a
 * Cinemachine brain, the player with a shoulder camera and a higher-priority kill camera, the game
 * managers and effects, the threat prefabs, four maps, the chunk spawner and map director, and the
 * burning arrival wreck with bodies around it for the intro. Template objects are built under an
 * inactive node and passed by reference to whatever clones them. One DifficultyProfile is shared
 * by the threat prefabs and the spawner. The spawner starts on the theme of
 * SceneHandoff.CurrentMap, indexed into the maps array. The root is activated only after every
 * reference has been wired.
 */
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.SceneManagement;

using GALMETO.Ambience;
using GALMETO.Audio;
using GALMETO.Game;
using GALMETO.Level;
using GALMETO.Player;
using GALMETO.Threats;
using GALMETO.UI;
using static GALMETO.Core.SceneBootstrap;

namespace GALMETO.Core
{
    /// <summary>The run scene: the player, the game's managers, the endless level and its maps.</summary>
    internal static class MainScene
    {
        // The arrival wreck, relative to the start; ChunkSpawner's startClearCenter keeps props off it.
        private static readonly Vector3 WreckSpot = new Vector3(-2f, 0f, -6f);

        public static void Build(Scene scene)
        {
            var root = Root(scene, "Main");
            var templates = Node("Prefabs", root, Vector3.zero).transform;
            // Inactive, so the templates under it stay dormant: their components neither wake nor
            // update, yet they can be wired in as prefabs.
            templates.gameObject.SetActive(false);

            var sun = Node("Sun", root, new Vector3(0f, 40f, 0f)).AddComponent<Light>();
            sun.type = LightType.Directional;
            // Pitched 35° down and yawed -40°; a directional light's position does not matter,
            // only its rotation.
            sun.transform.rotation = Quaternion.Euler(35f, -40f, 0f);

            var view = Node("Main Camera", root, Vector3.zero);
            view.tag = "MainCamera";
            view.AddComponent<Camera>();
            view.AddComponent<AudioListener>();
            // The brain moves this real camera to whichever enabled CinemachineCamera has the
            // highest priority.
            view.AddComponent<CinemachineBrain>();

            var player = BuildPlayer(root, out var cameraTarget);
            // Parented to the camera target, so it rides 0.6 m right, 0.4 m up and 3.2 m behind
            // the player's eye point, at priority 10.
            var shoulder = VirtualCamera("Shoulder Camera", cameraTarget, new Vector3(0.6f, 0.4f, -3.2f), 10);
            // Above the shoulder camera, so the brain takes the shot whenever the kill cam enables it.
            var shot = VirtualCamera("Kill Camera", root, Vector3.zero, 20);
            // Disabled at start, so the shoulder camera holds the shot until the kill cam enables
            // this one.
            shot.gameObject.SetActive(false);

            var game = Node("GameManager", root, Vector3.zero).AddComponent<GameManager>();
            game.Configure(player);
            // Wire returns the component it was given, which is why calls can be chained, as they
            // are for the input reader below.
            Wire(Node("KillCam", root, Vector3.zero).AddComponent<KillCam>(), "shotCamera", shot);
            Wire(Node("Hud", root, Vector3.zero).AddComponent<Hud>(), "game", game);
            Node("SfxPlayer", root, Vector3.zero).AddComponent<SfxPlayer>();
            BuildEffects(root, templates);

            // The same profile instance goes to the threat prefabs and the spawner, so both read
            // the same difficulty values.
            var profile = ScriptableObject.CreateInstance<DifficultyProfile>();
            ThreatPrefabs.Build(templates, profile);
            var maps = Maps(templates);
            var spawner = Node("ChunkSpawner", root, Vector3.zero).AddComponent<ChunkSpawner>();
            // Casting the map id to an index only works because Maps returns its definitions in
            // MapId order.
            spawner.Configure(player.transform, profile, maps[(int)SceneHandoff.CurrentMap].Theme, 0);
            var director = Node("MapDirector", root, Vector3.zero).AddComponent<MapDirector>();
            // The director gets every map, while the spawner starts with a single theme.
            Wire(director, "maps", maps);
            Wire(director, "spawner", spawner);
            Wire(director, "sun", sun);
            Wire(director, "player", player.transform);

            var wreck = Node("Truck Wreck", root, WreckSpot).transform;
            // Yawed 25° and rolled -8°, so it lies tipped over; this is the pose AmbiencePrefabs
            // places its riflemen against.
            wreck.rotation = Quaternion.Euler(0f, 25f, -8f);
            var steel = Mat(new Color(0.2f, 0.21f, 0.18f));
            // Chassis and cab are built solid, like the cover props, so the wreck blocks.
            Prim(PrimitiveType.Cube, "Chassis", wreck, new Vector3(0f, 0.7f, 0f), new Vector3(2.4f, 1.4f, 6f), steel, true);
            Prim(PrimitiveType.Cube, "Cab", wreck, new Vector3(0f, 1.9f, 2.1f), new Vector3(2.3f, 1.2f, 1.6f), steel, true);
            // The fire sits 2 m up and 1 m back along the wreck, over the bed.
            Fire(wreck, new Vector3(0f, 2f, -1f));

            // Built after the spawner, which the battlefield director is configured with.
            AmbiencePrefabs.BuildMain(root, templates, spawner);

            // The other passengers lie around the wreck.
            var spots = new Transform[4];
            for (int i = 0; i < spots.Length; i++)
            {
                // Even spots go to the left, odd ones to the right; the first two lie 2.5 m ahead
                // and the last two 3 m behind. With WreckSpot at (-2, 0, -6), the spots are (-5.5,
                // 0, -3.5), (1.5, 0, -3.5), (-5.5, 0, -9) and (1.5, 0, -9).
                float side = i % 2 == 0 ? -1f : 1f;
                spots[i] = Node("Body Spot", root, WreckSpot + new Vector3(side * 3.5f, 0f, i < 2 ? 2.5f : -3f)).transform;
                // Turned by 97° steps (0, 97, 194 and 291°), so no two bodies lie the same way.
                spots[i].rotation = Quaternion.Euler(0f, i * 97f, 0f);
            }
            var intro = Node("ArrivalIntro", root, Vector3.zero).AddComponent<ArrivalIntro>();
            Wire(intro, "player", player);
            Wire(intro, "shoulderCamera", shoulder);
            // The bodies come from the ambient soldier template, the one built with a ragdoll and
            // colliders.
            Wire(intro, "bodyPrefabs", new[] { AmbiencePrefabs.Soldier(templates) });
            Wire(intro, "bodySpots", spots);

            root.gameObject.SetActive(true);
        }

        /// <summary>The player on the Player layer, feet at the origin, with the placeholder rig as his model.</summary>
        private static PlayerController BuildPlayer(Transform root, out Transform cameraTarget)
        {
            var go = Node("Player", root, Vector3.zero);
            // Set on the root object only; the model's parts, made afterwards, keep their own
            // layer.
            go.layer = Layers.Player;
            var capsule = go.AddComponent<CharacterController>();
            capsule.height = 1.8f;
            capsule.radius = 0.35f;
            // With a height of 1.8 and its centre at 0.9, the capsule runs from the feet at the
            // origin up to 1.8 m.
            capsule.center = new Vector3(0f, 0.9f, 0f);
            var motor = go.AddComponent<PlayerMotor>();
            go.AddComponent<PlayerHealth>();
            var rig = go.AddComponent<ShoulderCameraRig>();
            // At 1.6 m, the eye height also used by the briefing's look targets.
            cameraTarget = Node("CameraTarget", go.transform, new Vector3(0f, 1.6f, 0f)).transform;
            Wire(rig, "cameraTarget", cameraTarget);
            // The input reader gets both the motor it drives and the camera rig it turns.
            Wire(Wire(go.AddComponent<PlayerInputReader>(), "motor", motor), "cameraRig", rig);

            var model = Rig("Model", go.transform, Mat(new Color(0.33f, 0.36f, 0.24f)), Mat(new Color(0.85f, 0.66f, 0.52f)));
            // No controller: PlayerAnimatorBridge topples the model on death instead of playing a clip.
            var animator = model.gameObject.AddComponent<Animator>();
            // The bridge is wired to the animator and to the motor it reads.
            Wire(Wire(model.gameObject.AddComponent<PlayerAnimatorBridge>(), "animator", animator), "motor", motor);

            // Transform.Find with a plain name searches only direct children, so this path depends
            // on the rig's exact nesting: Hips, then Spine_01, then Spine_03.
            var hips = model.Find("Hips");
            var controller = go.AddComponent<PlayerController>();
            // Spine_03 is the chest, the point the guns aim at, which cover has to stand above.
            Wire(controller, "aimPoint", hips.Find("Spine_01").Find("Spine_03"));
            Wire(controller, "hips", hips);
            return controller;
        }

        private static CinemachineCamera VirtualCamera(string name, Transform parent, Vector3 localPosition, int priority)
        {
            var camera = Node(name, parent, localPosition).AddComponent<CinemachineCamera>();
            camera.Priority = priority;
            // Lens is a struct, so it is copied, edited and assigned back; editing the copy alone
            // would change nothing.
            var lens = camera.Lens;
            // The landmark stands 320 m ahead, inside this far clip.
            lens.FarClipPlane = 400f;
            camera.Lens = lens;
            return camera;
        }

        /// <summary>Effects with its particle templates, tracer and telegraph materials and a shake source; the ride's too.</summary>
        internal static void BuildEffects(Transform root, Transform templates)
        {
            var go = Node("Effects", root, Vector3.zero);
            var effects = go.AddComponent<Effects>();
            // Fire and smoke burn until Effects stops them; the rest are single bursts.
            foreach (var (name, loop, lifetime) in new[]
                     {
                         ("Explosion", false, 1.2f), ("Dirt", false, 2f), ("Smoke", true, 4f), ("Fire", true, 1.5f),
                         ("MuzzleFlash", false, 0.1f), ("Blood", false, 0.8f), ("Sparks", false, 0.6f),
                     })
            {
                // Each particle template lives under the inactive templates node.
                var particles = Node(name, templates, Vector3.zero).AddComponent<ParticleSystem>();
                var main = particles.main;
                main.loop = loop;
                main.duration = lifetime;
                // Duration and particle lifetime are set equal, so a burst's particles last about
                // as long as the burst itself.
                main.startLifetime = lifetime;
                // The field name is derived from the template name, so "MuzzleFlash" wires
                // "muzzleFlashPrefab"; renaming either side silently breaks the pairing.
                Wire(effects, char.ToLowerInvariant(name[0]) + name.Substring(1) + "Prefab", particles);
            }
            Wire(effects, "tracerMaterial", Mat(new Color(1f, 0.85f, 0.4f)));
            // Alpha 0.6, so the telegraph is see-through.
            Wire(effects, "telegraphMaterial", Mat(new Color(1f, 0.15f, 0.1f, 0.6f)));
            // The impulse source sits on the Effects object itself, the source of the camera
            // shake.
            Wire(effects, "impulseSource", go.AddComponent<CinemachineImpulseSource>());
        }

        /// <summary>The four maps in MapId order: theme, atmosphere and the landmark on the horizon.</summary>
        private static MapDefinition[] Maps(Transform t)
        {
            // One crater and one smoke-column template serve all four themes.
            var crater = Prop(t, "Crater", PrimitiveType.Cylinder, new Vector3(3.5f, 0.02f, 3.5f), new Color(0.15f, 0.12f, 0.1f));
            var smoke = Prop(t, "Smoke Column", PrimitiveType.Cylinder, new Vector3(5f, 18f, 5f), new Color(0.2f, 0.19f, 0.18f));
            // Order must follow MapId, since Build indexes this array with the current map id.
            return new[]
            {
                Map(MapId.City, new Color(0.45f, 0.42f, 0.4f), 0.012f, new Color(1f, 0.72f, 0.5f), 1.1f,
                    Prop(t, "Krasnoruinsk Tower", PrimitiveType.Cube, new Vector3(16f, 80f, 16f), new Color(0.3f, 0.3f, 0.32f)),
                    Theme(new Color(0.36f, 0.34f, 0.32f), new Color(0.3f, 0.28f, 0.26f), 0f, new Color(0.18f, 0.18f, 0.19f), false, crater, smoke,
                        Prop(t, "Concrete Barrier", PrimitiveType.Cube, new Vector3(2.4f, 1.7f, 0.6f), new Color(0.6f, 0.58f, 0.55f), true),
                        Prop(t, "Bricks", PrimitiveType.Cube, new Vector3(0.8f, 0.3f, 0.6f), new Color(0.55f, 0.3f, 0.22f)),
                        Prop(t, "Rubble", PrimitiveType.Cube, new Vector3(1.6f, 0.5f, 1.2f), new Color(0.45f, 0.43f, 0.4f)),
                        Prop(t, "Lamp Post", PrimitiveType.Cylinder, new Vector3(0.2f, 3f, 0.2f), new Color(0.15f, 0.15f, 0.15f)),
                        Prop(t, "Apartment Block", PrimitiveType.Cube, new Vector3(12f, 22f, 10f), new Color(0.5f, 0.48f, 0.45f)),
                        Burning(t, "Burning Car", new Vector3(1.8f, 1.3f, 4f), new Color(0.12f, 0.1f, 0.09f)))),
                Map(MapId.Pond, new Color(0.52f, 0.56f, 0.58f), 0.016f, new Color(0.9f, 0.88f, 0.8f), 0.9f,
                    Prop(t, "Pond Pavilion", PrimitiveType.Cylinder, new Vector3(24f, 10f, 24f), new Color(0.75f, 0.72f, 0.62f)),
                    Theme(new Color(0.38f, 0.34f, 0.24f), new Color(0.2f, 0.3f, 0.33f), -0.5f, new Color(0.46f, 0.4f, 0.3f), false, crater, smoke,
                        Prop(t, "Rowing Boat", PrimitiveType.Cube, new Vector3(1.4f, 1.6f, 3.6f), new Color(0.4f, 0.26f, 0.14f), true),
                        Prop(t, "Stone", PrimitiveType.Sphere, new Vector3(0.6f, 0.4f, 0.6f), new Color(0.4f, 0.4f, 0.38f)),
                        Prop(t, "Reeds", PrimitiveType.Cylinder, new Vector3(0.8f, 0.8f, 0.8f), new Color(0.4f, 0.45f, 0.2f)),
                        Prop(t, "Jetty Post", PrimitiveType.Cylinder, new Vector3(0.3f, 1f, 0.3f), new Color(0.3f, 0.22f, 0.14f)),
                        Prop(t, "Boathouse", PrimitiveType.Cube, new Vector3(10f, 6f, 8f), new Color(0.42f, 0.3f, 0.2f)),
                        Burning(t, "Burning Pedalo", new Vector3(2f, 1f, 2.5f), new Color(0.25f, 0.2f, 0.15f)))),
                Map(MapId.Factory, new Color(0.34f, 0.31f, 0.29f), 0.02f, new Color(0.9f, 0.5f, 0.35f), 0.8f,
                    Prop(t, "Glorious Bolt Chimney", PrimitiveType.Cylinder, new Vector3(10f, 45f, 10f), new Color(0.45f, 0.25f, 0.2f)),
                    Theme(new Color(0.33f, 0.33f, 0.33f), new Color(0.26f, 0.25f, 0.24f), 0f, new Color(0.4f, 0.4f, 0.4f), true, crater, smoke,
                        Prop(t, "Crate Stack", PrimitiveType.Cube, new Vector3(2f, 1.6f, 1.2f), new Color(0.45f, 0.35f, 0.2f), true),
                        Prop(t, "Oil Drum", PrimitiveType.Cylinder, new Vector3(0.6f, 0.45f, 0.6f), new Color(0.25f, 0.3f, 0.2f)),
                        Prop(t, "Chain Fence", PrimitiveType.Cube, new Vector3(0.1f, 2f, 3f), new Color(0.5f, 0.5f, 0.5f)),
                        Prop(t, "Pipe", PrimitiveType.Cylinder, new Vector3(0.8f, 2f, 0.8f), new Color(0.35f, 0.32f, 0.3f)),
                        Prop(t, "Warehouse", PrimitiveType.Cube, new Vector3(16f, 9f, 14f), new Color(0.4f, 0.4f, 0.42f)),
                        Burning(t, "Burning Forklift", new Vector3(1.4f, 2f, 2.4f), new Color(0.5f, 0.4f, 0.1f)))),
                Map(MapId.Farm, new Color(0.6f, 0.54f, 0.4f), 0.009f, new Color(1f, 0.85f, 0.6f), 1.25f,
                    Prop(t, "Kartoshkino Church", PrimitiveType.Cube, new Vector3(10f, 30f, 14f), new Color(0.82f, 0.8f, 0.72f)),
                    Theme(new Color(0.42f, 0.36f, 0.22f), new Color(0.36f, 0.42f, 0.2f), 0f, new Color(0.48f, 0.38f, 0.25f), true, crater, smoke,
                        Prop(t, "Hay Bale", PrimitiveType.Cylinder, new Vector3(1.6f, 0.8f, 1.6f), new Color(0.8f, 0.7f, 0.35f), true),
                        Prop(t, "Cabbage", PrimitiveType.Sphere, new Vector3(0.4f, 0.4f, 0.4f), new Color(0.45f, 0.6f, 0.3f)),
                        Prop(t, "Fence", PrimitiveType.Cube, new Vector3(0.1f, 1.1f, 3f), new Color(0.45f, 0.33f, 0.2f)),
                        Prop(t, "Scarecrow", PrimitiveType.Cube, new Vector3(1.2f, 1.8f, 0.2f), new Color(0.5f, 0.4f, 0.3f)),
                        Prop(t, "Barn", PrimitiveType.Cube, new Vector3(10f, 7f, 14f), new Color(0.5f, 0.18f, 0.14f)),
                        Burning(t, "Burning Tractor", new Vector3(1.8f, 1.8f, 3f), new Color(0.3f, 0.35f, 0.2f)))),
            };
        }

        private static MapDefinition Map(MapId id, Color fog, float fogDensity, Color sun, float sunIntensity,
            GameObject landmark, ChunkTheme theme)
        {
            var map = ScriptableObject.CreateInstance<MapDefinition>();
            map.name = id.ToString();
            map.Id = id;
            map.Theme = theme;
            map.Landmark = landmark;
            map.FogColor = fog;
            map.FogDensity = fogDensity;
            map.SunColor = sun;
            map.SunIntensity = sunIntensity;
            // The sky takes the fog colour, so the horizon blends into the fog.
            map.SkyTint = fog;
            return map;
        }

        /// <summary>
        /// A map's dressing. Only cover blocks; the rest is passable, so the desertion zone stays
        /// open. Cover stands above the player's chest, the point the guns aim at, so it stops
        /// them. The counts are kept low so a run streams cheaply.
        /// </summary>
        private static ChunkTheme Theme(Color corridor, Color outer, float outerHeight, Color path, bool edgeAligned,
            GameObject crater, GameObject smoke, GameObject cover, GameObject clutter, GameObject edge,
            GameObject flank, GameObject backdrop, GameObject burning)
        {
            // Each call makes a new theme instance with its own ground materials, even where two
            // maps use the same colour.
            var theme = ScriptableObject.CreateInstance<ChunkTheme>();
            theme.CorridorGround = Mat(corridor);
            theme.OuterGround = Mat(outer);
            theme.OuterGroundHeight = outerHeight;
            theme.PathGround = Mat(path);
            theme.EdgeAligned = edgeAligned;
            theme.Crater = crater;
            theme.SmokeColumn = smoke;
            theme.EdgeMarkerSpacing = 0f;
            theme.CoverProps.Add(cover);
            theme.ClutterProps.Add(clutter);
            // The per-chunk and per-side counts are given as two bounds; a BackdropPerSide of (0,
            // 1) lets a side go without any backdrop.
            theme.ClutterPerChunk = new Vector2Int(2, 4);
            theme.EdgeProps.Add(edge);
            theme.EdgeSpacing = 5f;
            theme.FlankProps.Add(flank);
            theme.FlankPerSide = new Vector2Int(3, 5);
            theme.BackdropProps.Add(backdrop);
            theme.BackdropPerSide = new Vector2Int(0, 1);
            theme.BurningProps.Add(burning);
            theme.CratersPerChunk = new Vector2Int(2, 4);
            return theme;
        }

        /// <summary>A one-piece prop template standing on the ground.</summary>
        private static GameObject Prop(Transform templates, string name, PrimitiveType shape, Vector3 scale, Color color,
            bool solid = false)
        {
            var prop = Node(name, templates, Vector3.zero);
            // A cylinder is two units tall at scale one, the others one.
            float lift = shape == PrimitiveType.Cylinder ? scale.y : scale.y * 0.5f;
            // Only cover props pass solid as true; everything else stays passable.
            Prim(shape, "Mesh", prop.transform, Vector3.up * lift, scale, Mat(color), solid);
            return prop;
        }

        private static GameObject Burning(Transform templates, string name, Vector3 scale, Color color)
        {
            var prop = Prop(templates, name, PrimitiveType.Cube, scale, color);
            // The fire goes half a metre above the roof of the cube; the burning car, 1.3 m tall,
            // gets its light at 1.8 m.
            Fire(prop.transform, Vector3.up * (scale.y + 0.5f));
            return prop;
        }

        /// <summary>A flickering firelight.</summary>
        private static void Fire(Transform parent, Vector3 localPosition)
        {
            // The light colour is the same orange-red as the ambient fire glows.
            Node("Fire", parent, localPosition).AddComponent<LightFlicker>().GetComponent<Light>().color = new Color(1f, 0.55f, 0.2f);
        }
    }
}
