using UnityEngine;

using GALMETO.Level;

namespace GALMETO.Core
{
    /// <summary>The seven threats: prefab templates from primitives and their definitions.</summary>
    internal static class ThreatPrefabs
    {
        /// <summary>Adds each threat's definition, with its template under templates, to the profile.</summary>
        public static void Build(Transform templates, DifficultyProfile profile)
        {
        }
    }
}
