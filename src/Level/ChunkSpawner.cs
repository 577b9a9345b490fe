using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace GALMETO.Level
{
    /// <summary>
    /// Endless level. Walks ahead of the player and streams in chunks: a ground slab with holes where
    /// threats stand, flat side panels either side, threats from a <see cref="DifficultyProfile"/> and
    /// set dressing from a <see cref="ChunkTheme"/>. Deterministic per seed (0 = random seed each run).
    /// </summary>
    public class ChunkSpawner : MonoBehaviour
    {
        [SerializeField] Transform player;
        [SerializeField] DifficultyProfile difficulty;
        [SerializeField] ChunkTheme theme;
        [Tooltip("0 = random seed per run.")]
        [SerializeField] int seed;

        [Header("Layout")]
        [SerializeField] float chunkLength = 40f;
        [SerializeField] float cellSize = 4f;
        [Tooltip("Half width of the floor that threats are placed on (the safe corridor).")]
        [SerializeField] float corridorHalfWidth = 12f;
        [Tooltip("Where edge markers stand; the start of the desertion zone.")]
        [SerializeField] float edgeMarkerX = 12.5f;
        [SerializeField] float outerHalfWidth = 70f;
        [SerializeField] float groundThickness = 2f;
        [SerializeField] float startOffset = 12f;

        [Tooltip("Kept free of cover and clutter around the player's start (the arrival wreck lies there), relative to it.")]
        [SerializeField] Vector3 startClearCenter = new Vector3(-2f, 0f, -6f);
        [SerializeField] float startClearRadius = 9f;

        [Header("Streaming")]
        [SerializeField] int chunksAhead = 5;
        [SerializeField] int chunksBehind = 1;

        readonly Dictionary<int, GameObject> _chunks = new Dictionary<int, GameObject>();
        readonly List<int> _toRemove = new List<int>();
        const float CoverRadius = 3f;
        /// <summary>Extra keepout from a clear lane for backdrop props.</summary>
        const float BackdropLaneClearance = 6f;
        float _originZ;
        int _seed;

        // Lanes that flank props keep clear of (see SetClearLanes).
        float[] _clearLanes = Array.Empty<float>();
        float _laneHalfWidth;

        public float ChunkLength => chunkLength;
        public int ActiveChunkCount => _chunks.Count;
        public int Seed => _seed;
        public float CorridorHalfWidth => corridorHalfWidth;
        public float EdgeMarkerX => edgeMarkerX;
        public float OuterHalfWidth => outerHalfWidth;

        /// <summary>
        /// X offsets of every lane to keep clear, and their half width: flank props are re-rolled
        /// when they would land on one.
        /// </summary>
        public void SetClearLanes(float[] lanes, float halfWidth)
        {
            _clearLanes = lanes ?? Array.Empty<float>();
            _laneHalfWidth = halfWidth;
        }

        /// <summary>Chunk transform at world Z (null when that chunk is not streamed in).</summary>
        public Transform ChunkAt(float z)
        {
            int index = Mathf.FloorToInt((z - _originZ) / chunkLength);
            return _chunks.TryGetValue(index, out GameObject chunk) ? chunk.transform : null;
        }

        /// <summary>Map switch while streaming: replaces the theme; already-built chunks keep their set dressing until respawned.</summary>
        public void SetTheme(ChunkTheme chunkTheme) => theme = chunkTheme;

        /// <summary>Wires a level built at runtime. Call before the first frame streams.</summary>
        public void Configure(Transform target, DifficultyProfile profile, ChunkTheme chunkTheme, int fixedSeed)
        {
            player = target;
            difficulty = profile;
            theme = chunkTheme;
            seed = fixedSeed;
        }

        void Start()
        {
            // A configured seed of 0 means "random": TickCount is taken once, so every chunk this
            // run derives from the same value.
            _seed = seed != 0 ? seed : Environment.TickCount;
            // Origin sits startOffset behind the player, so chunk 0 begins 12 m back and the
            // player starts inside it.
            _originZ = player.position.z - startOffset;
            Refresh();
        }

        void Update() => Refresh();

        void Refresh()
        {
            // FloorToInt, not a cast, so positions behind the origin map to negative indices (z 5
            // m behind the origin with length 40 gives -1, not 0).
            int current = Mathf.FloorToInt((player.position.z - _originZ) / chunkLength);
            int first = current - chunksBehind;
            int last = current + chunksAhead;

            // Keys are collected first and removed after, because removing from a Dictionary while
            // enumerating it throws.
            _toRemove.Clear();
            foreach (int index in _chunks.Keys)
            {
                if (index < first || index > last)
                {
                    _toRemove.Add(index);
                }
            }
            foreach (int index in _toRemove)
            {
                Destroy(_chunks[index]);
                _chunks.Remove(index);
            }

            // Only missing indices are built, so a chunk that stays in the window is never
            // rebuilt; one that leaves and returns is rebuilt identically from its seed.
            for (int index = first; index <= last; index++)
            {
                if (!_chunks.ContainsKey(index))
                {
                    _chunks[index] = BuildChunk(index);
                }
            }
        }

        GameObject BuildChunk(int index)
        {
            float startZ = _originZ + index * chunkLength;
            var go = new GameObject($"Chunk_{index:000}");
            go.transform.SetParent(transform, false);

            // Per-chunk seed mixes run seed and index so any chunk can be rebuilt alone in any
            // order; unchecked lets the product wrap instead of throwing.
            var rng = new System.Random(unchecked(_seed * 486187739 + index * 16777619));
            var area = new ChunkArea
            {
                StartZ = startZ,
                Length = chunkLength,
                HalfWidth = corridorHalfWidth,
                CellSize = cellSize
            };
            var placed = new List<PlacedThreat>();
            // Negative indices (behind the start) never get threats, only floor and dressing.
            if (index >= 0 && difficulty != null)
            {
                // Distance is measured from the player's start, not the origin: chunk 1 with
                // length 40 and offset 12 is at 40 - 12 = 28 m.
                float distance = startZ - (_originZ + startOffset);
                placed = ThreatPlacer.Place(rng, difficulty.GetBudget(distance), distance,
                                            difficulty.Threats, area);
            }

            // Holes are exactly the cells claimed by placed threats; everything else stays solid floor.
            var holes = new HashSet<Vector2Int>();
            foreach (PlacedThreat threat in placed)
            {
                // A negative cell x marks a threat not bound to a grid cell, so it opens no hole.
                if (threat.Cell.x >= 0)
                {
                    holes.Add(threat.Cell);
                }
            }

            BuildGround(go.transform, area, holes);

            var occupied = new List<(Vector3 pos, float radius)>();
            // The start keepout is added only to chunks whose Z span, widened by its radius,
            // overlaps it; other chunks skip the check cost.
            Vector3 startClear = new Vector3(0f, 0f, _originZ + startOffset) + startClearCenter;
            if (Mathf.Abs(startClear.z - (area.StartZ + area.Length * 0.5f)) < area.Length * 0.5f + startClearRadius)
            {
                occupied.Add((startClear, startClearRadius));
            }

            foreach (PlacedThreat threat in placed)
            {
                Instantiate(threat.Definition.Prefab, threat.Position,
                            Quaternion.Euler(0f, threat.Yaw, 0f), go.transform);
                // Threat footprints go into occupied before dressing so cover and clutter keep off
                // them.
                occupied.Add((threat.Position, threat.Definition.Radius));
            }
            if (theme != null)
            {
                // Dress must run after threats, and reuses the same rng, so any change in draw
                // order reshuffles every prop for a given seed.
                Dress(go.transform, rng, area, occupied);
            }

            return go;
        }

        /// <summary>
        /// Floor under the corridor: one slab per row, or single cells around the holes where threats
        /// stand — plus solid side panels for the desertion.
        /// </summary>
        void BuildGround(Transform parent, ChunkArea area, HashSet<Vector2Int> holes)
        {
            Material corridor = theme != null ? theme.CorridorGround : null;
            // Outer ground falls back to the corridor material when the theme has none.
            Material outer = theme != null && theme.OuterGround != null ? theme.OuterGround : corridor;

            float width = area.Columns * area.CellSize;
            float left = -width * 0.5f;
            for (int row = 0; row < area.Rows; row++)
            {
                float z = area.StartZ + (row + 0.5f) * area.CellSize;
                bool anyHole = false;
                // Stops at the first hole; a row without holes becomes one wide slab instead of
                // one per cell.
                for (int col = 0; col < area.Columns && !anyHole; col++)
                {
                    anyHole = holes.Contains(new Vector2Int(col, row));
                }
                if (!anyHole)
                {
                    Slab(parent, new Vector3(0f, 0f, z), new Vector2(width, area.CellSize), corridor);
                    continue;
                }
                for (int col = 0; col < area.Columns; col++)
                {
                    if (!holes.Contains(new Vector2Int(col, row)))
                    {
                        float x = left + (col + 0.5f) * area.CellSize;
                        Slab(parent, new Vector3(x, 0f, z), new Vector2(area.CellSize, area.CellSize), corridor);
                    }
                }
            }

            // Side panels fill from the corridor edge out to outerHalfWidth: width 24 and outer 70
            // give panels 58 wide, centred at ±41.
            float sideWidth = outerHalfWidth - width * 0.5f;
            float centerZ = area.StartZ + area.Length * 0.5f;
            float cx = width * 0.5f + sideWidth * 0.5f;
            float floorY = theme != null ? theme.OuterGroundHeight : 0f;
            Slab(parent, new Vector3(-cx, floorY, centerZ), new Vector2(sideWidth, area.Length), outer);
            Slab(parent, new Vector3(cx, floorY, centerZ), new Vector2(sideWidth, area.Length), outer);

            if (theme != null && theme.PathGround != null)
            {
                BuildPath(parent, area, holes, left);
            }
        }

        /// <summary>
        /// Worn track down the corridor's middle, a hair above the floor: one thin slab per cell where it
        /// overlaps the centre strip, skipping holes; without holes it forms one uninterrupted ribbon.
        /// </summary>
        void BuildPath(Transform parent, ChunkArea area, HashSet<Vector2Int> holes, float left)
        {
            // Each cell contributes only its overlap with [-half, half]; cells fully outside the
            // strip are skipped by maxX <= minX.
            float half = theme.PathHalfWidth;
            for (int row = 0; row < area.Rows; row++)
            {
                float cz = area.StartZ + (row + 0.5f) * area.CellSize;
                for (int col = 0; col < area.Columns; col++)
                {
                    float minX = Mathf.Max(-half, left + col * area.CellSize);
                    float maxX = Mathf.Min(half, left + (col + 1) * area.CellSize);
                    if (maxX <= minX || holes.Contains(new Vector2Int(col, row)))
                    {
                        continue;
                    }

                    var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
                    go.name = "Path";
                    // The path is visual only; its collider is removed so it does not sit on top
                    // of the floor collider.
                    Destroy(go.GetComponent<Collider>());
                    go.transform.SetParent(parent, false);
                    // Lifted 5 mm to avoid z-fighting with the floor slab below.
                    go.transform.localPosition = new Vector3((minX + maxX) * 0.5f, 0.005f, cz);
                    go.transform.localScale = new Vector3(maxX - minX, 0.02f, area.CellSize);
                    go.isStatic = true;
                    var renderer = go.GetComponent<MeshRenderer>();
                    renderer.sharedMaterial = theme.PathGround;
                    renderer.shadowCastingMode = ShadowCastingMode.Off;
                }
            }
        }

        /// <summary>One flat cube, top surface at topCenter's height.</summary>
        void Slab(Transform parent, Vector3 topCenter, Vector2 size, Material material)
        {
            var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
            go.name = "Ground";
            go.transform.SetParent(parent, false);
            // Pushed down by half the thickness so the top face lies exactly at topCenter.
            go.transform.localPosition = topCenter + Vector3.down * (groundThickness * 0.5f);
            go.transform.localScale = new Vector3(size.x, groundThickness, size.y);
            go.isStatic = true;
            if (material != null)
            {
                go.GetComponent<MeshRenderer>().sharedMaterial = material;
            }
        }

        void Dress(Transform parent, System.Random rng, ChunkArea area,
                   List<(Vector3 pos, float radius)> occupied)
        {
            // Guaranteed cover band by band, then extras scattered along the corridor.
            if (theme.CoverProps.Count > 0)
            {
                foreach (Vector3 pos in CoverPlanner.Plan(rng, area, theme.CoverBandLength, CoverRadius, occupied))
                {
                    Spawn(parent, Pick(rng, theme.CoverProps), pos, Range(rng, 0f, 360f));
                }
            }
            // Extra cover also uses occupied, so it never overlaps the guaranteed cover placed
            // just before.
            ScatterInCorridor(parent, rng, area, theme.CoverProps, theme.CoverPerChunk, CoverRadius, occupied);
            ScatterInCorridor(parent, rng, area, theme.ClutterProps, theme.ClutterPerChunk, 0.8f, occupied);

            for (int side = -1; side <= 1; side += 2)
            {
                // Debris field: inner flank, starting where the edge props line the corridor.
                ScatterOnFlank(parent, rng, area, side, theme.FlankProps, theme.FlankPerSide,
                               edgeMarkerX + 3f, outerHalfWidth - 6f);
                // Big structures in the backdrop band, burning wrecks across the flank.
                ScatterOnFlank(parent, rng, area, side, theme.BackdropProps, theme.BackdropPerSide,
                               theme.BackdropBand.x, theme.BackdropBand.y, BackdropLaneClearance,
                               faceCorridor: true, attempts: 4);
                ScatterOnFlank(parent, rng, area, side, theme.BurningProps, theme.BurningPerSide,
                               edgeMarkerX + 5f, outerHalfWidth - 10f);
                if (theme.SmokeColumn != null)
                {
                    // Always far out on the flank.
                    ScatterOnFlank(parent, rng, area, side, new List<GameObject> { theme.SmokeColumn },
                                   theme.SmokeColumnsPerSide, outerHalfWidth - 25f, outerHalfWidth - 4f);
                }
            }

            if (theme.Crater != null)
            {
                int total = rng.Next(theme.CratersPerChunk.x, theme.CratersPerChunk.y + 1);
                var craterProps = new List<GameObject> { theme.Crater };
                // Craters split with half (rounded down) in the corridor and the rest on one
                // random flank: 5 gives 2 inside and 3 outside.
                ScatterInCorridor(parent, rng, area, craterProps,
                                  new Vector2Int(total / 2, total / 2), 2f, occupied);
                ScatterOnFlank(parent, rng, area, rng.Next(2) * 2 - 1, craterProps,
                               new Vector2Int(total - total / 2, total - total / 2),
                               edgeMarkerX + 2f, outerHalfWidth - 4f);
            }

            // Corridor border: props lining each edge, where the desertion begins.
            if (theme.EdgeProps.Count > 0 && theme.EdgeSpacing > 0f)
            {
                for (int side = -1; side <= 1; side += 2)
                {
                    float edgeZ = area.StartZ + Range(rng, 0f, theme.EdgeSpacing);
                    while (edgeZ < area.StartZ + area.Length)
                    {
                        // EdgeJitter.y is the sideways offset, EdgeJitter.x the extra spacing
                        // along Z.
                        float x = side * (edgeMarkerX + Range(rng, -theme.EdgeJitter.y, theme.EdgeJitter.y));
                        Vector3 pos = new Vector3(x, 0f, edgeZ);
                        if (CoverPlanner.IsClear(pos, 0.5f, occupied))
                        {
                            // Aligned edge props run along Z within ±6°, flipped half the time so
                            // repeated prefabs do not all face one way.
                            float yaw = theme.EdgeAligned
                                ? Range(rng, -6f, 6f) + (rng.Next(2) == 0 ? 0f : 180f)
                                : Range(rng, 0f, 360f);
                            Spawn(parent, Pick(rng, theme.EdgeProps), pos, yaw);
                        }
                        edgeZ += theme.EdgeSpacing + Range(rng, 0f, theme.EdgeJitter.x);
                    }
                }
            }

            // Legacy/simple themes: single bare markers evenly spaced along each edge.
            if (theme.EdgeMarker != null && theme.EdgeMarkerSpacing > 0f)
            {
                float markerZ = area.StartZ;
                // The small tolerance avoids a marker landing exactly on the next chunk's start,
                // where that chunk places its own.
                while (markerZ < area.StartZ + area.Length - 0.01f)
                {
                    Spawn(parent, theme.EdgeMarker, new Vector3(-edgeMarkerX, 0f, markerZ), 0f);
                    Spawn(parent, theme.EdgeMarker, new Vector3(edgeMarkerX, 0f, markerZ), 0f);
                    markerZ += theme.EdgeMarkerSpacing;
                }
            }
        }

        /// <summary>A handful of obstacles inside the corridor (threat ground included), clear of earlier placements; a few retries each.</summary>
        void ScatterInCorridor(Transform parent, System.Random rng, ChunkArea area, List<GameObject> props,
                               Vector2Int countRange, float radius, List<(Vector3 pos, float radius)> occupied)
        {
            if (props.Count == 0)
            {
                return;
            }
            int count = rng.Next(countRange.x, countRange.y + 1);
            for (int placed = 0; placed < count; placed++)
            {
                // Up to 8 tries per prop; if none is clear the prop is dropped, so fewer than
                // count may appear.
                for (int attempt = 0; attempt < 8; attempt++)
                {
                    var pos = new Vector3(
                        Range(rng, -area.HalfWidth + 1f, area.HalfWidth - 1f),
                        0f,
                        Range(rng, area.StartZ + 1f, area.StartZ + area.Length - 1f));
                    if (IsClear(pos, radius, occupied))
                    {
                        occupied.Add((pos, radius));
                        Spawn(parent, Pick(rng, props), pos, Range(rng, 0f, 360f));
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Props on one flank (side: -1 or 1), between minX and maxX from the centreline. A spot within a
        /// clear lane (plus laneClearance) is re-rolled, up to the given number of attempts each.
        /// </summary>
        void ScatterOnFlank(Transform parent, System.Random rng, ChunkArea area, int side, List<GameObject> props,
                            Vector2Int countRange, float minX, float maxX,
                            float laneClearance = 0f, bool faceCorridor = false, int attempts = 1)
        {
            if (props.Count == 0)
            {
                return;
            }
            int count = rng.Next(countRange.x, countRange.y + 1);
            for (int placed = 0; placed < count; placed++)
            {
                for (int attempt = 0; attempt < attempts; attempt++)
                {
                    float x = Range(rng, minX, maxX);
                    float z = Range(rng, area.StartZ, area.StartZ + area.Length);
                    // The prefab and yaw are drawn before the lane check, so every attempt uses
                    // the same number of rng draws.
                    GameObject prefab = Pick(rng, props);
                    // Facing the corridor turns its near side to the road, slightly cocked so a full
                    // broadside of warehouses doesn't turn into a wall.
                    float yaw = faceCorridor ? -side * 90f + Range(rng, -8f, 8f) : Range(rng, 0f, 360f);
                    // Flank X is tested as a distance from the centreline, so one lane list covers
                    // both sides.
                    if (InClearLane(x, laneClearance)) continue;  // try again at a new flank spot
                    Spawn(parent, prefab, new Vector3(side * x, 0f, z), yaw);
                    break;
                }
            }
        }

        /// <summary>Within a lane's half width + clearance of a clear lane's centreline, either side — i.e. on it.</summary>
        bool InClearLane(float absX, float clearance = 0f)
        {
            foreach (float laneX in _clearLanes)
            {
                // Distance test is strict: a spot exactly at half width plus clearance counts as
                // clear.
                if (Mathf.Abs(absX - laneX) < _laneHalfWidth + clearance) return true;
            }
            return false;
        }

        static bool IsClear(Vector3 pos, float radius, List<(Vector3 pos, float radius)> occupied)
            => CoverPlanner.IsClear(pos, radius, occupied);

        static void Spawn(Transform parent, GameObject prefab, Vector3 position, float yaw)
        {
            if (prefab != null)
            {
                Instantiate(prefab, position, Quaternion.Euler(0f, yaw, 0f), parent);
            }
        }

        /// <summary>
        /// Throws on an empty list; callers check Count first.
        /// </summary>
        static GameObject Pick(System.Random rng, List<GameObject> list) => list[rng.Next(list.Count)];

        static float Range(System.Random rng, float min, float max)
            => min + (float)rng.NextDouble() * (max - min);
    }
}
