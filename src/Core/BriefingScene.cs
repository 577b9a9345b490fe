using System.Collections.Generic;
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.SceneManagement;

using GALMETO.Ambience;
using GALMETO.Audio;
using GALMETO.Briefing;
using static GALMETO.Core.SceneBootstrap;

namespace GALMETO.Core
{
    /// <summary>The opening scene: the General's briefing, then the truck ride to the front.</summary>
    internal static class BriefingScene
    {
        // The ride places its shells, squads and tanks about the line x = 0, so the convoy drives
        // up that line; it starts far ahead of the stage so the two never meet.
        private static readonly Vector3 ConvoyStart = new Vector3(0f, 0f, 400f);

        // The men on the benches, local to the truck: bench side (+1 right, -1 left) and z. The
        // first faces the player's seat across the bed and does the talking.
        private static readonly Vector2[] Seats =
        {
            new Vector2(1f, -1f), new Vector2(1f, 0.2f), new Vector2(1f, -2.2f),
            new Vector2(-1f, 0.2f), new Vector2(-1f, -2.2f),
        };

        public static void Build(Scene scene)
        {
            var root = Root(scene, "Briefing");
            var templates = Node("Prefabs", root, Vector3.zero).transform;
            templates.gameObject.SetActive(false);
            var cloth = Mat(new Color(0.33f, 0.36f, 0.24f));
            var skin = Mat(new Color(0.85f, 0.68f, 0.55f));
            Prim(PrimitiveType.Cube, "Ground", root, new Vector3(0f, -0.5f, 300f), new Vector3(300f, 1f, 1000f),
                Mat(new Color(0.4f, 0.37f, 0.3f)), true);

            var camera = Node("Main Camera", root, Vector3.zero);
            camera.tag = "MainCamera";
            camera.AddComponent<Camera>();
            camera.AddComponent<AudioListener>();
            camera.AddComponent<CinemachineBrain>();

            var general = Stage(root, cloth, skin, out var rank, out var orbit);
            var ride = Convoy(root, templates, cloth, skin);
            Node("Dialogue Director", root, Vector3.zero).AddComponent<DialogueDirector>()
                .Configure(general, rank, orbit, ride);
            root.gameObject.SetActive(true);
        }

        /// <summary>The General before a rank of two rows, the player's place in the front one, and the orbit view on it.</summary>
        private static General Stage(Transform root, Material cloth, Material skin,
            out RankSoldier[] rank, out OrbitLook orbit)
        {
            var spot = Node("Player Spot", root, Vector3.zero).transform;
            var general = Node("General", root, new Vector3(0f, 0f, 7f)).AddComponent<General>();
            var waypoints = new Transform[3];
            for (int i = 0; i < waypoints.Length; i++)
            {
                waypoints[i] = Node("Waypoint", root, new Vector3((i - 1) * 3f, 0f, 6.5f + i % 2)).transform;
            }
            Wire(general, "model", Rig("Model", general.transform, Mat(new Color(0.22f, 0.25f, 0.2f)), skin));
            Wire(general, "waypoints", waypoints);
            // A line at the player brings him right up to the front of the rank.
            Wire(general, "playerSpot", Node("General At Player", root, new Vector3(0f, 0f, 1.2f)).transform);
            Wire(general, "lookTarget", Node("Player Eyes", spot, new Vector3(0f, 1.6f, 0f)).transform);
            // The rank stands towards -z of him.
            Wire(general, "facing", Vector3.back);
            general.transform.rotation = Quaternion.LookRotation(Vector3.back);

            var soldiers = new List<RankSoldier>();
            for (int row = 0; row < 2; row++)
            {
                for (int col = -3; col <= 3; col++)
                {
                    if (row == 0 && col == 0)
                    {
                        continue;
                    }
                    var soldier = Node("Rank Soldier", root, new Vector3(col * 1.2f, 0f, -row * 1.5f));
                    var model = Rig("Model", soldier.transform, cloth, skin).gameObject;
                    var rs = soldier.AddComponent<RankSoldier>();
                    Wire(rs, "stance", model.AddComponent<ProceduralStance>());
                    Wire(rs, "runCycle", model.AddComponent<ProceduralRunCycle>());
                    // Off to the rear, fanning out so they do not leave in file.
                    Wire(rs, "runDirection", new Vector3(col * 0.15f, 0f, -1f));
                    soldiers.Add(rs);
                }
            }
            rank = soldiers.ToArray();

            var view = Node("Orbit Camera", root, Vector3.zero);
            view.AddComponent<CinemachineCamera>().Follow = spot;
            var follow = view.AddComponent<CinemachineOrbitalFollow>();
            follow.Radius = 3f;
            follow.TargetOffset = new Vector3(0f, 1.6f, 0f);
            orbit = Wire(view.AddComponent<OrbitLook>(), "orbit", follow);
            return general;
        }

        /// <summary>The truck, its passengers and ride camera, the followers, and the ride with the war it stages.</summary>
        private static TruckRide Convoy(Transform root, Transform templates, Material cloth, Material skin)
        {
            var convoy = Node("Convoy", root, ConvoyStart).transform;
            var paint = Mat(new Color(0.28f, 0.32f, 0.22f));
            var truck = Vehicle("Truck", convoy, 0f, paint);
            var tarp = Node("Tarp", truck.transform, Vector3.zero);
            tarp.AddComponent<TarpCover>();
            tarp.AddComponent<MeshRenderer>().sharedMaterial = Mat(new Color(0.36f, 0.34f, 0.24f));

            // Seated on the bench tops, facing across the bed.
            var passengers = new ProceduralSeated[Seats.Length];
            for (int i = 0; i < Seats.Length; i++)
            {
                var model = Rig("Passenger", truck.transform, cloth, skin);
                model.localPosition = new Vector3(Seats[i].x, 0.65f, Seats[i].y);
                model.localRotation = Quaternion.LookRotation(Vector3.left * Seats[i].x);
                passengers[i] = model.gameObject.AddComponent<ProceduralSeated>();
            }
            // RideLook turns the camera within the seat, so the seat carries the way he faces.
            var seat = Node("Player Seat", truck.transform, new Vector3(-1f, 2.45f, -1f)).transform;
            seat.localRotation = Quaternion.LookRotation(Vector3.right);
            var rideCamera = Node("Ride Camera", seat, Vector3.zero);
            rideCamera.AddComponent<CinemachineCamera>().Priority = 10;
            var look = rideCamera.AddComponent<RideLook>();
            rideCamera.SetActive(false);

            var followers = new ConvoyVehicle[3];
            for (int i = 0; i < followers.Length; i++)
            {
                followers[i] = Vehicle("Follower", convoy, -14f * (i + 1), paint);
            }

            MainScene.BuildEffects(root, templates);
            Node("Sfx", root, Vector3.zero).AddComponent<SfxPlayer>();
            // No profile: it only carries the ride's strikes and the craters they leave.
            Wire(Node("Battlefield", root, Vector3.zero).AddComponent<BattlefieldDirector>(), "craterPrefab",
                AmbiencePrefabs.Crater(templates));

            var ride = Node("Truck Ride", root, Vector3.zero).AddComponent<TruckRide>();
            Wire(ride, "truck", truck);
            Wire(ride, "followers", followers);
            Wire(ride, "passengers", passengers);
            Wire(ride, "rideCamera", rideCamera);
            Wire(ride, "look", look);
            Wire(ride, "backgroundFire", AmbiencePrefabs.Fire(root, templates));
            Wire(ride, "soldierPrefabs", new[] { AmbiencePrefabs.Soldier(templates) });
            Wire(ride, "tankPrefabs", new[] { AmbiencePrefabs.Tank(templates) });
            Wire(ride, "bomberPrefab", AmbiencePrefabs.Bomber(templates));
            return ride;
        }

        /// <summary>An army truck: cab ahead, bed behind, as far down the road as z.</summary>
        private static ConvoyVehicle Vehicle(string name, Transform convoy, float z, Material paint)
        {
            var vehicle = Node(name, convoy, new Vector3(0f, 0f, z));
            Prim(PrimitiveType.Cube, "Cab", vehicle.transform, new Vector3(0f, 1.4f, 2.2f), new Vector3(2.4f, 2f, 2.2f), paint);
            Prim(PrimitiveType.Cube, "Bed", vehicle.transform, new Vector3(0f, 0.9f, -1.1f), new Vector3(2.8f, 0.6f, 4.4f), paint);
            return vehicle.AddComponent<ConvoyVehicle>();
        }
    }
}
