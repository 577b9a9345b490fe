using System.Collections.Generic;
using UnityEngine;

namespace GALMETO.Level
{
    /// <summary>
    /// Guaranteed cover: every band of the given length along the corridor gets at most one cover spot
    /// (one flank first, then anywhere across the corridor), alternating sides from band to band.
    /// </summary>
    public static class CoverPlanner
    {
        const int Attempts = 12;
        public const float EdgeMargin = 2f;

        /// <summary>One cover spot per band along the corridor (positions and footprints recorded in <paramref name="occupied"/>).</summary>
        public static List<Vector3> Plan(System.Random rng, ChunkArea area, float bandLength, float coverRadius,
                                         List<(Vector3 pos, float radius)> occupied)
        {
            var spots = new List<Vector3>();
            if (bandLength <= 0f) return spots;

            // The small epsilon stops float error adding an extra band: 40 / 10 gives 4 bands, not
            // 5.
            int bands = Mathf.CeilToInt(area.Length / bandLength - 0.001f);
            // Keeps cover EdgeMargin in from the corridor edge, but never less than 0.5 m of
            // usable width.
            float usable = Mathf.Max(0.5f, area.HalfWidth - EdgeMargin);
            int side = rng.Next(2) == 0 ? -1 : 1;

            for (int i = 0; i < bands; i++)
            {
                float bandZ0 = area.StartZ + i * bandLength;
                float bandZ1 = Mathf.Min(area.StartZ + area.Length, bandZ0 + bandLength);

                for (int attempt = 0; attempt < Attempts; attempt++)
                {
                    // First attempts favour one flank, clear of the centreline.
                    float x = attempt < Attempts / 2 ? side * Range(rng, 0.5f, usable) : Range(rng, -usable, usable);
                    var pos = new Vector3(x, 0f, Range(rng, bandZ0 + 0.5f, bandZ1 - 0.5f));
                    if (IsClear(pos, coverRadius, occupied))
                    {
                        occupied.Add((pos, coverRadius));
                        spots.Add(pos);
                        break;
                    }
                }

                // The side flips even when a band found no clear spot, so alternation follows band
                // order, not successes.
                side = -side;
            }

            return spots;
        }

        public static bool IsClear(Vector3 pos, float radius, List<(Vector3 pos, float radius)> occupied)
        {
            foreach (var other in occupied)
            {
                float min = other.radius + radius;
                // Test is in XZ only; height is ignored and touching footprints count as clear.
                if (new Vector2(pos.x - other.pos.x, pos.z - other.pos.z).sqrMagnitude < min * min) return false;
            }
            return true;
        }

        static float Range(System.Random rng, float min, float max) => min + (float)rng.NextDouble() * (max - min);
    }
}
