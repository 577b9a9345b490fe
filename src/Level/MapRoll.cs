using System;

namespace GALMETO.Level
{
    /// <summary>
    /// Truck-only roll of the next map, pure so it can be unit tested. It
    /// draws from the eligible maps (count) and never repeats the last one
    /// (lastIndex). Each eligible map has a probability of 1/(count - 1).
    /// </summary>
    public static class MapRoll
    {
        /// <summary>
        /// Index into the eligible list, drawn uniformly from "[0, count-1] with
        /// lastIndex removed".
        /// </summary>
        public static int Pick(Random rng, int count, int lastIndex)
        {
            // Zero or one map both return 0; callers with an empty list must not index with the
            // result.
            if (count <= 1)
            {
                return 0; // a single map is always the whole list
            }

            // A lastIndex outside the list (a stale or corrupt value) is just
            // ignored: every map is then eligible, instead of crashing the call.
            if (lastIndex < 0 || lastIndex >= count)
            {
                return rng.Next(count);
            }

            // Draw uniformly from the (count - 1) non-last maps, then shift past
            // the last map so the eligible indices are still "everything except
            // lastIndex" without a rejection loop.
            int pick = rng.Next(count - 1);
            // Example with count 4 and lastIndex 1: Next(3) gives 0, 1 or 2, which map to 0, 2 or
            // 3, each with probability 1/3.
            return pick >= lastIndex ? pick + 1 : pick;
        }
    }
}
