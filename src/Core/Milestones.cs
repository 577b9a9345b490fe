using UnityEngine;

using GALMETO.Level;

namespace GALMETO.Core
{
    /// <summary>
    /// The story points of a run: eight per map, one every
    /// <see cref="Spacing"/> metres, named by the map's texts.
    /// </summary>
    public static class Milestones
    {
        // Every map lists eight names in MapTexts.
        private const int Count = 8;

        // Metres between milestones: the first is liberated at 100 m and the last at 800 m,
        // which a good run reaches as the threat budget ramps up.
        private const float Spacing = 100f;

        /// <summary>How many milestones lie within <paramref name="distance"/>, 0 to 8.</summary>
        public static int CountReached(float distance)
        {
            return Mathf.Clamp(Mathf.FloorToInt(distance / Spacing), 0, Count);
        }

        /// <summary>The story name of milestone <paramref name="index"/> on <paramref name="map"/>.</summary>
        public static string Name(MapId map, int index)
        {
            return MapTexts.Get(map).MilestoneNames[index];
        }
    }
}
