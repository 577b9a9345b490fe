using UnityEngine;

namespace GALMETO.Ambience
{
    /// <summary>
    /// Pure placement geometry for the ambient combat layer — no Unity lifecycle, so
    /// distributions, near-miss bands, and the safety invariant can be checked in isolation.
    /// </summary>
    public static class AmbiencePlacement
    {
        public static float Range(System.Random rng, float min, float max) => min + (float)rng.NextDouble() * (max - min);
        public static float Range(System.Random rng, Vector2 range) => Range(rng, range.x, range.y);

        /// <summary>Single side off the line: -1 or 1 for x-flank placements.</summary>
        public static int Side(System.Random rng) => rng.Next(2) * 2 - 1;

        /// <summary>
        /// X is relative to the world line x = 0, not to the player; only z follows the player.
        /// </summary>
        public static Vector3 Flank(System.Random rng, Vector3 player, Vector2 xBand, Vector2 zOffset)
            => new Vector3(Side(rng) * Range(rng, xBand), 0f, player.z + Range(rng, zOffset));

        /// <summary>
        /// Explosion placement: a fraction land in the corridor around the line, the rest
        /// off either side of it. Anything inside the safe radius is projected back to its ring.
        /// </summary>
        public static Vector3 Impact(System.Random rng, Vector3 player, float corridorHalfWidth,
            Vector2 flankBand, float corridorChance, Vector2 zOffset, float safeRadius)
        {
            // Corridor x is also measured from 0, while z is offset from the player's z.
            var point = rng.NextDouble() < corridorChance
                ? new Vector3(Range(rng, -corridorHalfWidth, corridorHalfWidth), 0f, player.z + Range(rng, zOffset))
                : Flank(rng, player, flankBand, zOffset);
            return OutsideSafeRadius(point, player, safeRadius);
        }

        /// <summary>Just outside the safe radius, within 110° either side of ahead — feels like a near miss, never a hit.</summary>
        public static Vector3 NearMiss(System.Random rng, Vector3 player, float safeRadius, float band)
        {
            float angle = Range(rng, -110f, 110f) * Mathf.Deg2Rad;
            // Distance is at least 0.5 beyond the safe radius; a band under 0.5 is raised to 0.5
            // so the range never inverts.
            float dist = Range(rng, safeRadius + 0.5f, safeRadius + Mathf.Max(0.5f, band));
            return new Vector3(player.x + Mathf.Sin(angle) * dist, 0f, player.z + Mathf.Cos(angle) * dist);
        }

        public static Vector3 OutsideSafeRadius(Vector3 point, Vector3 player, float safeRadius)
        {
            Vector2 delta = new Vector2(point.x - player.x, point.z - player.z);
            if (delta.sqrMagnitude >= safeRadius * safeRadius) return point;

            // A point on the player has no direction, so it is pushed straight ahead (+z).
            Vector2 dir = delta.sqrMagnitude > 1e-4f ? delta.normalized : Vector2.up;
            // The 0.01 margin keeps the result strictly outside, so IsSafe always passes it
            // despite rounding.
            var safe = new Vector2(player.x, player.z) + dir * (safeRadius + 0.01f);
            return new Vector3(safe.x, point.y, safe.y);
        }

        public static bool IsSafe(Vector3 point, Vector3 player, float safeRadius)
        {
            Vector2 delta = new Vector2(point.x - player.x, point.z - player.z);
            return delta.sqrMagnitude >= safeRadius * safeRadius;
        }
    }
}
