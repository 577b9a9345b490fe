/*
 * Describes threat types as assets and packs them into one chunk of ground. Place loops while
 * budget remains. Each round it keeps the definitions it can afford, whose distance gate is open,
 * whose weight is positive and whose per-chunk cap is not reached. It picks one of them by weight,
 * then tries up to 24 random spots for it according to its placement kind. A spot is kept only if
 * it clears every earlier placement by the sum of both radii. The loop ends when the budget is
 * spent, when no candidate is left, or after eight failed picks in a row.
 */
using System.Collections.Generic;
using UnityEngine;

namespace GALMETO.Level
{
    [CreateAssetMenu(menuName = "GALMETO/Threat Definition")]
    public class ThreatDefinition : ScriptableObject
    {
        public GameObject Prefab;
        public PlacementKind Placement;
        /// <summary>
        /// Compared with the distance passed to Place: the threat can be picked once MinDistance is
        /// at or below it.
        /// </summary>
        [Tooltip("Distance (m) from the start before this threat can appear.")]
        [Min(0f)] public float MinDistance;
        /// <summary>
        /// Taken from the budget on each placement. A definition that costs more than what remains
        /// is left out of that round.
        /// </summary>
        [Min(1)] public int Cost = 1;
        [Min(0f)] public float Weight = 1f;
        /// <summary>
        /// Emplacements are also kept this far in from each side of the chunk and from its far end.
        /// </summary>
        [Tooltip("Clearance radius used to keep threats apart.")]
        [Min(0f)] public float Radius = 1.5f;
        [Min(1)] public int MaxPerChunk = 4;
    }

    /// <summary>
    /// The rectangle a chunk owns on the ground. Pure value type so the
    /// placement maths can be unit tested without Unity objects.
    /// </summary>
    public struct ChunkArea
    {
        public float StartZ;
        public float Length;
        public float HalfWidth;
        public float CellSize;

        /// <summary>
        /// Counts whole cells only and never fewer than one: HalfWidth 12 and CellSize 5 give
        /// floor(24 / 5) = 4 columns, which cover 20 of the 24 m.
        /// </summary>
        public int Columns => Mathf.Max(1, Mathf.FloorToInt(HalfWidth * 2f / CellSize));
        public int Rows => Mathf.Max(1, Mathf.FloorToInt(Length / CellSize));

        public Vector3 CellCenter(Vector2Int cell)
        {
            // Columns count from the left edge. With StartZ 40, cell (0, 0) centres at (-9.5, 0,
            // 42.5), and the uncovered strip lies on the +x side.
            return new Vector3(
                -HalfWidth + (cell.x + 0.5f) * CellSize,
                0f,
                StartZ + (cell.y + 0.5f) * CellSize);
        }
    }

    /// <summary>
    /// Greedy budget packing. Deliberately simple: the variety a small game
    /// needs comes from the budget and the distance gate, not from clever
    /// search. A failed placement is skipped rather than retried, so density
    /// degrades gracefully instead of one attempt eating a whole chunk.
    /// </summary>
    public static class ThreatPlacer
    {
        private const int MaxAttempts = 24;
        private const float EdgeMargin = 1f;

        public static List<PlacedThreat> Place(
            System.Random rng,
            int budget,
            float distance,
            IReadOnlyList<ThreatDefinition> definitions,
            ChunkArea area)
        {
            var placed = new List<PlacedThreat>();
            var counts = new Dictionary<ThreatDefinition, int>();
            // Only GroundCell placements claim a grid cell. The others keep the (-1, -1) marker
            // and are spaced by radius alone.
            var usedCells = new HashSet<Vector2Int>();

            int remaining = budget;
            // Counts failed positionings in a row, not in total, and any success resets it.
            int stalls = 0;

            // Reused across picks: this runs for every chunk the game spawns.
            var candidates = new List<ThreatDefinition>();

            while (remaining > 0 && stalls < 8)
            {
                candidates.Clear();
                float totalWeight = 0f;
                foreach (var candidate in definitions)
                {
                    if (candidate == null || candidate.Prefab == null)
                    {
                        continue;
                    }

                    if (candidate.Cost > remaining || candidate.MinDistance > distance || candidate.Weight <= 0f)
                    {
                        continue;
                    }

                    counts.TryGetValue(candidate, out var count);
                    if (count >= candidate.MaxPerChunk)
                    {
                        continue;
                    }

                    candidates.Add(candidate);
                    totalWeight += candidate.Weight;
                }

                if (candidates.Count == 0)
                {
                    break;
                }

                var def = PickWeighted(rng, candidates, totalWeight);
                // The definition stays eligible, so a later round may pick it again.
                if (!TryPosition(rng, def, area, placed, usedCells, out var threat))
                {
                    stalls++;
                    continue;
                }

                placed.Add(threat);
                if (threat.Cell.x >= 0)
                {
                    usedCells.Add(threat.Cell);
                }

                counts[def] = counts.TryGetValue(def, out var c) ? c + 1 : 1;
                remaining -= def.Cost;
                stalls = 0;
            }

            return placed;
        }

        private static ThreatDefinition PickWeighted(
            System.Random rng,
            List<ThreatDefinition> candidates,
            float totalWeight)
        {
            // With weights 1 and 3 the total is 4. A roll of 2.5 leaves 1.5 after the first weight
            // and -1.5 after the second, so the second is picked.
            float roll = (float)rng.NextDouble() * totalWeight;
            foreach (var def in candidates)
            {
                roll -= def.Weight;
                if (roll <= 0f)
                {
                    return def;
                }
            }

            // Reached only when float rounding leaves the roll just above zero after the last
            // subtraction.
            return candidates[candidates.Count - 1];
        }

        private static bool TryPosition(
            System.Random rng,
            ThreatDefinition def,
            ChunkArea area,
            List<PlacedThreat> placed,
            HashSet<Vector2Int> usedCells,
            out PlacedThreat result)
        {
            for (int i = 0; i < MaxAttempts; i++)
            {
                result = new PlacedThreat { Definition = def, Cell = new Vector2Int(-1, -1) };

                switch (def.Placement)
                {
                    case PlacementKind.GroundCell:
                    {
                        var cell = new Vector2Int(rng.Next(area.Columns), rng.Next(area.Rows));
                        if (usedCells.Contains(cell))
                        {
                            // This continue moves on to the next attempt of the for loop, not just
                            // past the switch.
                            continue;
                        }

                        result.Cell = cell;
                        result.Position = area.CellCenter(cell);
                        break;
                    }

                    case PlacementKind.Emplacement:
                    {
                        // Guns sit on the chunk's far edge, facing back down
                        // the corridor. Looser than the grid: they are bigger.
                        float x = Range(rng, -area.HalfWidth + def.Radius, area.HalfWidth - def.Radius);
                        // With StartZ 0, Length 40 and radius 1.5, the gun lands between z = 24
                        // and z = 38.5.
                        float z = Range(rng, area.StartZ + area.Length * 0.6f, area.StartZ + area.Length - def.Radius);
                        result.Position = new Vector3(x, 0f, z);
                        result.Yaw = 180f;
                        break;
                    }

                    default: // Ground
                    {
                        float x = Range(rng, -area.HalfWidth + EdgeMargin, area.HalfWidth - EdgeMargin);
                        float z = Range(rng, area.StartZ + EdgeMargin, area.StartZ + area.Length - EdgeMargin);
                        result.Position = new Vector3(x, 0f, z);
                        result.Yaw = Range(rng, 0f, 360f);
                        break;
                    }
                }

                if (IsClear(result.Position, def.Radius, placed))
                {
                    return true;
                }
            }

            result = default;
            return false;
        }

        private static bool IsClear(Vector3 position, float radius, List<PlacedThreat> placed)
        {
            foreach (var other in placed)
            {
                float min = radius + other.Definition.Radius;
                var offset = new Vector2(position.x - other.Position.x, position.z - other.Position.z);
                // Only x and z count. Two radii of 1.5 need 3 m, so an offset of (2, 2), whose
                // squared length is 8, is too close.
                if (offset.sqrMagnitude < min * min)
                {
                    return false;
                }
            }

            return true;
        }

        private static float Range(System.Random rng, float min, float max)
        {
            // NextDouble lies in [0, 1), so the result is at least min and below max.
            return min + (float)rng.NextDouble() * (max - min);
        }
    }
}
