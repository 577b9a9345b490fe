/*
 * Drives ambient combat around the player's current position. Each frame, Update measures frame
 * rate and intensity, culls far-off actors, then asks Due whether each event kind's timer has
 * elapsed. If so, it launches a barrage, a tank column, a squad, a crashing drone or a flyover
 * near the player. Shells go through Strike and StrikeRoutine, which re-check the player's
 * position at impact time. Tanks, soldiers and drones are tracked in lists that Cull trims, while
 * craters and registered bodies sit in capped FIFO queues. Other code reaches the director through
 * the static Instance.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using GALMETO.Audio;
using GALMETO.Level;
using GALMETO.Player;
using UnityEngine;

namespace GALMETO.Ambience
{
    /// <summary>
    /// The war around the player. Generates combat in their face as they move,
    /// around their position rather than at scripted chunks, so it follows
    /// wherever the game drives them rather than a track. Tanks and soldiers
    /// are transient and culled once they are far from the player.
    /// </summary>
    public class BattlefieldDirector : MonoBehaviour
    {
        /// <summary>
        /// The enum values double as indexes into _next, so their order and count must match that
        /// array.
        /// </summary>
        enum Kind { Barrage, Tanks, Squad, Drone, Flyover }

        /// <summary>
        /// Set in Awake; a later instance replaces an earlier one, and OnDestroy clears it only if
        /// it still points here.
        /// </summary>
        public static BattlefieldDirector Instance { get; private set; }
        /// <summary>
        /// Recomputed every frame from distance travelled; Due divides scaled intervals by it, so a
        /// higher value means more frequent events.
        /// </summary>
        public float Intensity { get; private set; } = 1f;
        public AmbienceProfile Profile => profile;

        [SerializeField] AmbienceProfile profile;
        [SerializeField] ChunkSpawner spawner;
        [SerializeField] NpcSoldier[] soldierPrefabs;
        [SerializeField] AmbientTank[] tankPrefabs;
        [SerializeField] CrashingDrone dronePrefab;
        [SerializeField] Flyover flyoverPrefab;

        [SerializeField] GameObject craterPrefab;
        [SerializeField] int maxCraters = 40;

        /// <summary>
        /// Next due time per Kind, indexed by casting the enum; its length of five equals the
        /// number of Kind values.
        /// </summary>
        readonly float[] _next = new float[5];
        readonly List<AmbientTank> _tanks = new List<AmbientTank>();
        readonly List<NpcSoldier> _soldiers = new List<NpcSoldier>();
        readonly List<CrashingDrone> _drones = new List<CrashingDrone>();
        /// <summary>
        /// FIFO queues: when a cap is exceeded the oldest entry is destroyed first.
        /// </summary>
        readonly Queue<GameObject> _bodies = new Queue<GameObject>();
        readonly Queue<GameObject> _craters = new Queue<GameObject>();
        /// <summary>
        /// Seeded from the tick count, so placements differ between runs.
        /// </summary>
        readonly System.Random _rng = new System.Random(Environment.TickCount);
        /// <summary>
        /// Smoothed frame rate, seeded at 60 so the first frames do not trip the MinFps gate.
        /// </summary>
        float _fps = 60f;
        /// <summary>
        /// Player z at Start; intensity is looked up from distance beyond this point.
        /// </summary>
        float _startZ;

        /// <summary>Assigns the profile and chunk spawner at runtime.</summary>
        public void Configure(AmbienceProfile ambience, ChunkSpawner chunkSpawner)
        {
            profile = ambience;
            spawner = chunkSpawner;
            // Awake has already run without them when the director was added while active.
            if (spawner != null && profile != null)
            {
                // Same lane setup as Awake, repeated here for the case where the fields arrive
                // only after Awake.
                spawner.SetClearLanes(profile.TankLanes, profile.TankLaneHalfWidth);
            }
        }

        void Awake()
        {
            Instance = this;
            // Ambient-layer objects never physically collide with the player or with threats.
            Physics.IgnoreLayerCollision(Layers.Ambient, Layers.Player, true);
            Physics.IgnoreLayerCollision(Layers.Ambient, Layers.Threat, true);
            if (spawner != null && profile != null)
            {
                spawner.SetClearLanes(profile.TankLanes, profile.TankLaneHalfWidth);
            }
        }

        void OnDestroy()
        {
            if (Instance == this)
            {
                Instance = null;
            }
        }

        void Start()
        {
            var player = PlayerController.Current;
            // With no player yet, distance is measured from z = 0.
            _startZ = player != null ? player.transform.position.z : 0f;
            float now = Time.time;
            // Staggers the first events: squad after 0.5 s, barrage 1.5 s, tanks 2 s, drone 5 s.
            // The flyover waits for the profile delay, or 30 s without a profile.
            _next[(int)Kind.Barrage] = now + 1.5f;
            _next[(int)Kind.Tanks] = now + 2f;
            _next[(int)Kind.Squad] = now + 0.5f;
            _next[(int)Kind.Drone] = now + 5f;
            _next[(int)Kind.Flyover] = now + (profile != null ? profile.FirstFlyoverDelay : 30f);
        }

        void Update()
        {
            var player = PlayerController.Current;
            if (profile == null || player == null)
            {
                return;
            }

            // Exponential moving average with weight 0.05: at 60 fps, one 30 fps frame moves it to
            // 60 + 0.05 × (30 − 60) = 58.5. The 0.001 floor avoids dividing by zero.
            _fps = Mathf.Lerp(_fps, 1f / Mathf.Max(0.001f, Time.unscaledDeltaTime), 0.05f);
            Vector3 at = player.transform.position;
            // Intensity depends only on forward distance along z, not on elapsed time.
            Intensity = profile.GetIntensity(at.z - _startZ);
            if (SfxPlayer.Instance != null)
            {
                SfxPlayer.Instance.SetIntensity(Intensity);
            }

            // Culling runs before the frame-rate gate, so far-off actors are still removed while
            // spawning is paused.
            Cull(at);

            // Under load, spawn nothing new until the frame rate recovers.
            if (_fps < profile.MinFps)
            {
                return;
            }

            // Scaled by intensity so calm stretches give the player room.
            if (Due(Kind.Barrage, profile.BarrageInterval)) StartCoroutine(Barrage(at));
            if (Due(Kind.Tanks, profile.TankInterval)) SpawnTankColumn(at);
            if (Due(Kind.Squad, profile.SquadInterval)) SpawnSquad(at);
            if (Due(Kind.Drone, profile.DroneInterval)) SpawnDrone(at);
            // Flyovers keep their raw interval regardless of intensity.
            if (Due(Kind.Flyover, profile.FlyoverInterval, scaled: false)) SpawnFlyover(at);
        }

        /// <summary>
        /// Returns true at most once per elapsed deadline and immediately reschedules. Example: a
        /// drawn interval of 8 s with Intensity 2 sets the next deadline 4 s ahead.
        /// </summary>
        bool Due(Kind kind, Vector2 interval, bool scaled = true)
        {
            if (Time.time < _next[(int)kind])
            {
                return false;
            }

            _next[(int)kind] = Time.time + AmbiencePlacement.Range(_rng, interval) / (scaled ? Intensity : 1f);
            return true;
        }

        float Range(Vector2 r) { return AmbiencePlacement.Range(_rng, r); }
        float Range(float min, float max) { return AmbiencePlacement.Range(_rng, min, max); }

        /// <summary>
        /// Falls back to 12 when no spawner is assigned.
        /// </summary>
        float CorridorHalfWidth => spawner != null ? spawner.CorridorHalfWidth : 12f;

        // ------------------------------------------------------------- targeting

        /// <summary>The chunk covering depth z, for parenting something we spawned.</summary>
        public Transform ChunkAt(float z)
        {
            return spawner != null ? spawner.ChunkAt(z) : null;
        }

        public bool IsOutsideSafeRadius(Vector3 point)
        {
            var player = PlayerController.Current;
            // Counts every point as outside the radius when there is no player or profile.
            return player == null || profile == null
                || AmbiencePlacement.IsSafe(point, player.transform.position, profile.SafeRadius);
        }

        // ---------------------------------------------------------------- events

        /// <summary>Schedule a shell. It whistles down first so the player has
        /// something to judge, then bursts.</summary>
        public void Strike(Vector3 point, float delay, float power = 1f, bool whistle = true)
        {
            StartCoroutine(StrikeRoutine(point, delay, power, whistle));
        }

        /// <summary>
        /// Runs as a coroutine on this component, so disabling or destroying the director stops
        /// pending strikes.
        /// </summary>
        IEnumerator StrikeRoutine(Vector3 point, float delay, float power, bool whistle)
        {
            // The whistle leads the impact by at most WhistleLead, and the total wait always
            // equals delay. With delay 0.5 the whistle plays at once and the burst follows 0.5 s
            // later.
            float lead = whistle ? Mathf.Min(delay, ShellStrike.WhistleLead) : 0f;
            if (delay - lead > 0f)
            {
                yield return new WaitForSeconds(delay - lead);
            }

            if (whistle)
            {
                ShellStrike.Whistle(point);
            }
            if (lead > 0f)
            {
                yield return new WaitForSeconds(lead);
            }

            // Re-read the player: "players should not be hit intentionally"
            // even when they were running toward the blast when it fired.
            float crack = 0.35f;
            var player = PlayerController.Current;
            if (player != null && profile != null)
            {
                Vector3 pp = player.transform.position;
                point = AmbiencePlacement.OutsideSafeRadius(point, pp, profile.SafeRadius);
                if (!AmbiencePlacement.IsSafe(point, pp, profile.SafeRadius + profile.NearMissBand))
                {
                    crack = 1.1f;
                }
            }

            ShellStrike.Impact(point, power, crack);
        }

        /// <summary>
        /// The barrage centre is fixed once from the player position at launch, while each
        /// near-miss shell aims at the player's position when that shell fires.
        /// </summary>
        IEnumerator Barrage(Vector3 player)
        {
            // Random.Next excludes its upper bound, so the +1 makes ShellsPerBarrage.y inclusive.
            int shells = _rng.Next(profile.ShellsPerBarrage.x, profile.ShellsPerBarrage.y + 1);
            Vector3 center = AmbiencePlacement.Impact(_rng, player, CorridorHalfWidth,
                profile.ShellFlankBand, profile.CorridorShellChance,
                profile.ShellZOffset, profile.SafeRadius);

            for (int i = 0; i < shells; i++)
            {
                bool nearMiss = _rng.NextDouble() < profile.NearMissChance;
                Vector3 origin = PlayerController.Current != null
                    ? PlayerController.Current.transform.position : player;
                Vector3 target = nearMiss
                    ? AmbiencePlacement.NearMiss(_rng, origin,
                        profile.SafeRadius, profile.NearMissBand)
                    : center + new Vector3(Range(-1f, 1f), 0f, Range(-1f, 1f)) * (profile.BarrageSpread * 4f);

                Strike(target, delay: 0.75f, power: Range(0.8f, 1.3f));
                // The gap shrinks as shell count grows: spread 1.5 and 5 shells give 0.15 to 0.6 s
                // between shells.
                yield return new WaitForSeconds(Range(0.15f, (profile.BarrageSpread / shells) * 2f));
            }
        }

        public void SpawnCrater(Vector3 point, float power)
        {
            if (craterPrefab == null)
            {
                return;
            }

            // Craters are flattened to the ground, given a random yaw and parented to the chunk at
            // their depth.
            GameObject crater = Instantiate(craterPrefab, point.Flat(),
                Quaternion.Euler(0f, Range(0f, 360f), 0f), ChunkAt(point.z));
            // Power is clamped so scale stays between 0.6 and 1.6.
            crater.transform.localScale = Vector3.one * Mathf.Clamp(power, 0.6f, 1.6f);
            _craters.Enqueue(crater);

            while (_craters.Count > maxCraters)
            {
                GameObject old = _craters.Dequeue();
                // Objects already destroyed elsewhere compare equal to null and are simply dropped
                // from the queue.
                if (old != null) Destroy(old);
            }
        }

        // ------------------------------------------------------------- passers-by

        void SpawnTankColumn(Vector3 player)
        {
            if (tankPrefabs == null || tankPrefabs.Length == 0 || profile.TankLanes.Length == 0)
            {
                return;
            }

            int count = _rng.Next(profile.TanksPerColumn.x, profile.TanksPerColumn.y + 1);
            // Caps the column so the live count never exceeds MaxTanks; a full roster spawns
            // nothing.
            count = Mathf.Min(count, profile.MaxTanks - _tanks.Count);
            if (count <= 0) return;

            // A randomly chosen lane offset, placed on the side picked by Side.
            float side = AmbiencePlacement.Side(_rng) * profile.TankLanes[_rng.Next(profile.TankLanes.Length)];
            // 60% of columns start 35 to 50 units below the player's z facing yaw 0; the rest
            // start 110 to 140 above, facing yaw 180.
            bool travelsAway = _rng.NextDouble() < 0.6;
            float speed = Range(profile.TankSpeed);
            float z = travelsAway
                ? player.z - Range(35f, 50f)
                : player.z + Range(110f, 140f);

            // All tanks in one column share the same prefab, speed and lane.
            AmbientTank prefab = tankPrefabs[_rng.Next(tankPrefabs.Length)];
            for (int i = 0; i < count; i++)
            {
                // Columns are strung out toward +z, so one that starts behind him stays inside
                // Cull's window.
                Vector3 at = new Vector3(side + Range(-1f, 1f), 0f,
                    z + i * Range(12f, 16f));
                AmbientTank tank = Instantiate(prefab, at,
                    Quaternion.Euler(0f, travelsAway ? 0f : 180f, 0f));
                bool knockedOut = _rng.NextDouble() < profile.TankHitChance;
                // A knocked-out tank receives a second Init argument of 6 to 20; other tanks
                // receive 0.
                tank.Init(speed, knockedOut ? Range(6f, 20f) : 0f);
                _tanks.Add(tank);
            }
        }

        // ------------------------------------------------------------ the war

        void SpawnSquad(Vector3 player)
        {
            if (soldierPrefabs == null || soldierPrefabs.Length == 0)
            {
                return;
            }

            int count = _rng.Next(profile.SquadSize.x, profile.SquadSize.y + 1);
            // Like tanks, a squad is trimmed to the room left under MaxSoldiers.
            count = Mathf.Min(count, profile.MaxSoldiers - _soldiers.Count);
            if (count <= 0) return;

            // Mostly on the flanks, but a share of squads holds the corridor
            // itself, pushed toward one side of it.
            bool corridor = _rng.NextDouble() < profile.CorridorSquadChance;
            int side = AmbiencePlacement.Side(_rng);
            // Corridor squads sit 6 to CorridorHalfWidth − 1 from centre; flank squads sit 16 to
            // 36 out.
            float x = corridor
                ? side * Range(6f, CorridorHalfWidth - 1f)
                : side * Range(16f, 36f);
            bool ahead = _rng.NextDouble() < 0.6;
            // With probability 0.6 the squad starts 8 to 16 below the player's z, otherwise 45 to
            // 65 above. Both ranges plus ±4 jitter stay inside Cull's −35 to 120 window.
            float baseZ = ahead ? player.z - Range(8f, 16f) : player.z + Range(45f, 65f);

            for (int i = 0; i < count; i++)
            {
                Vector3 at = new Vector3(x + Range(-3f, 3f), 0f, baseZ + Range(-4f, 4f));
                if (corridor)
                {
                    // Jitter can push a corridor soldier past the edge: with half-width 12, x = 11
                    // + 3 = 14 is clamped to 11.5.
                    at.x = Mathf.Clamp(at.x, -CorridorHalfWidth + 0.5f, CorridorHalfWidth - 0.5f);
                }
                NpcSoldier prefab = soldierPrefabs[_rng.Next(soldierPrefabs.Length)];
                // Soldiers are parented to the director, not to a chunk.
                var s = Instantiate(prefab, at, Quaternion.identity, transform);
                // Picks one of the first three Fate values uniformly.
                var fate = (NpcSoldier.Fate)_rng.Next(3);
                s.Init(Range(profile.SoldierSpeed), Range(profile.SoldierLife), fate);
                _soldiers.Add(s);
            }
        }

        public void RegisterBody(GameObject body)
        {
            // Keeps the body's world position while moving it under the chunk at its depth.
            body.transform.SetParent(ChunkAt(body.transform.position.z), true);
            _bodies.Enqueue(body);
            // Without a profile the cap defaults to 30.
            while (_bodies.Count > (profile != null ? profile.MaxBodies : 30))
            {
                GameObject old = _bodies.Dequeue();
                if (old != null) Destroy(old);
            }
        }

        // ------------------------------------------------------------- overhead

        void SpawnDrone(Vector3 player)
        {
            if (dronePrefab == null || _drones.Count >= profile.MaxCrashingDrones)
            {
                return;
            }

            // Near-miss drones use a radius 2 larger than SafeRadius; the others land on a flank
            // beyond the corridor.
            Vector3 impact = _rng.NextDouble() < profile.DroneNearMissChance
                ? AmbiencePlacement.NearMiss(_rng, player,
                    profile.SafeRadius + 2f, profile.NearMissBand)
                : AmbiencePlacement.Flank(_rng, player,
                    new Vector2(CorridorHalfWidth + 4f, 50f), new Vector2(10f, 70f));

            float start = Range(18f, 30f);
            // Example: start height 18 gives sqrt(36 / 9) = 2.
            float fall = Mathf.Sqrt(2f * start / 9f);
            Vector3 drift = new Vector3(Range(-4f, 4f), 0f, -Range(9f, 14f));
            float warning = Range(0.8f, 2f);
            // The spawn point is shifted back along drift by warning + 0.9 × fall; with warning 1,
            // fall 2 and drift z = −10, it starts 28 units above the impact z, then is lifted to
            // the start height.
            Vector3 from = impact - drift * (warning + fall * 0.9f);
            from.y = start;

            var drone = Instantiate(dronePrefab, from, Quaternion.identity);
            drone.Init(drift, warning);
            _drones.Add(drone);
        }

        void SpawnFlyover(Vector3 player)
        {
            if (flyoverPrefab == null) return;
            float side = AmbiencePlacement.Side(_rng) * Range(35f, 55f);
            // Starts 180 units below the player's z, at a side offset of 35 to 55 and a height of
            // 40 to 55.
            Vector3 start = new Vector3(side, Range(40f, 55f), player.z - 180f);
            Instantiate(flyoverPrefab, start, Quaternion.identity)
                .Init(player.z - 10f, _rng.Next(8, 13));
        }

        // -------------------------------------------------------------- culling

        void Cull(Vector3 player)
        {
            // Iterating backwards keeps indexes valid while RemoveAt shifts later entries.
            for (int i = _tanks.Count - 1; i >= 0; i--)
            {
                AmbientTank t = _tanks[i];
                // Tanks destroyed elsewhere leave null entries that are dropped here.
                if (t == null)
                {
                    _tanks.RemoveAt(i);
                    continue;
                }
                float dz = t.transform.position.z - player.z;
                // Columns start 35 to 50 below or 110 to 140 above the player's z and string out
                // toward +z, inside this -70 to 220 window. A spawn range outside the window would
                // be destroyed on the next frame.
                if (dz < -70f || dz > 220f)
                {
                    Destroy(t.gameObject);
                    _tanks.RemoveAt(i);
                }
            }

            for (int i = _soldiers.Count - 1; i >= 0; i--)
            {
                NpcSoldier s = _soldiers[i];
                // Dead soldiers are only forgotten, not destroyed here, so their objects remain.
                if (s == null || s.IsDead)
                {
                    _soldiers.RemoveAt(i);
                    continue;
                }
                float dz = s.transform.position.z - player.z;
                if (dz < -35f || dz > 120f)
                {
                    Destroy(s.gameObject);
                    _soldiers.RemoveAt(i);
                }
            }

            // Drones are never culled by distance; they leave the list only once destroyed
            // elsewhere, which frees a slot under MaxCrashingDrones.
            _drones.RemoveAll(d => d == null);
        }
    }
}
