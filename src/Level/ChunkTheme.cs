/*
 * Plain data that ChunkSpawner reads while it builds each chunk: materials for the floor slabs and
 * path strip, prop lists with per-chunk or per-side count ranges, and spacings for edge props and
 * markers. A theme can be swapped mid-run; only chunks built afterwards use it.
 */
using System.Collections.Generic;
using UnityEngine;

namespace GALMETO.Level
{
    /// <summary>
    /// What a map's set dressing is made of: ground materials, the worn path, and the props
    /// <see cref="ChunkSpawner"/> scatters inside the corridor, along its edges and on the flanks.
    /// </summary>
    [CreateAssetMenu(menuName = "GALMETO/Chunk Theme")]
    public class ChunkTheme : ScriptableObject
    {
        public Material CorridorGround;
        /// <summary>
        /// When null, the side panels reuse CorridorGround.
        /// </summary>
        public Material OuterGround;
        [Tooltip("Outer ground top height (negative sinks it, e.g. water below a causeway).")]
        public float OuterGroundHeight;

        /// <summary>
        /// A PathGround material turns on the path strip, clipped to within PathHalfWidth of the
        /// centreline and left out over threat holes.
        /// </summary>
        [Header("Path")]
        [Tooltip("Worn track down the middle of the corridor (road, causeway, dirt track). Optional.")]
        public Material PathGround;
        [Tooltip("Rotate edge props to run along the corridor (fences, walls) instead of randomly.")]
        public bool EdgeAligned;
        [Tooltip("Non-blocking shell crater, scattered in the corridor and on the flanks.")]
        public GameObject Crater;
        [Tooltip("Huge smoke plume on the far flanks, readable above the fog.")]
        public GameObject SmokeColumn;

        [Header("Legacy corridor edge markers")]
        public GameObject EdgeMarker;
        public float PathHalfWidth = 3f;

        [Header("Inside the corridor")]
        [Tooltip("Blocking props that also stop bullets.")]
        public List<GameObject> CoverProps = new List<GameObject>();
        /// <summary>
        /// Count ranges include both ends: (1, 3) yields 1, 2 or 3.
        /// </summary>
        public Vector2Int CoverPerChunk = new Vector2Int(1, 3);
        /// <summary>
        /// Bands are rounded up: a 40 m chunk with 10 m bands gets four cover attempts, each of
        /// which may fail if no spot is clear.
        /// </summary>
        [Tooltip("Guaranteed cover: one per band of this many metres (0 = none).")]
        public float CoverBandLength = 10f;
        [Tooltip("Small non-blocking clutter.")]
        public List<GameObject> ClutterProps = new List<GameObject>();
        public Vector2Int ClutterPerChunk = new Vector2Int(3, 7);

        [Header("Corridor border")]
        [Tooltip("Props lining the corridor edge, where the desertion zone starts (rubble, reeds, fences…).")]
        public List<GameObject> EdgeProps = new List<GameObject>();
        public float EdgeSpacing = 3f;
        [Tooltip("Random extra spacing and sideways offset of edge props.")]
        public Vector2 EdgeJitter = new Vector2(1.5f, 0.6f);

        [Header("Outside the corridor")]
        public List<GameObject> FlankProps = new List<GameObject>();
        public Vector2Int FlankPerSide = new Vector2Int(8, 14);
        [Tooltip("Big structures (buildings, warehouses) far out on the flanks.")]
        public List<GameObject> BackdropProps = new List<GameObject>();
        public Vector2Int BackdropPerSide = new Vector2Int(0, 0);
        public Vector2 BackdropBand = new Vector2(22f, 60f);

        [Header("War damage")]
        [Tooltip("Burning wrecks on the flanks.")]
        public List<GameObject> BurningProps = new List<GameObject>();
        public Vector2Int BurningPerSide = new Vector2Int(1, 2);
        /// <summary>
        /// Half of the rolled total, rounded down, goes in the corridor and the rest on one random
        /// flank: 5 gives 2 and 3.
        /// </summary>
        public Vector2Int CratersPerChunk = new Vector2Int(3, 6);
        public Vector2Int SmokeColumnsPerSide = new Vector2Int(0, 1);

        /// <summary>
        /// Must be above zero or no markers are placed; 8 m on a 40 m chunk gives five pairs.
        /// </summary>
        public float EdgeMarkerSpacing = 8f;
    }
}
