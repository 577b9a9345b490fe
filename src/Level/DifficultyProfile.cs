using System.Collections.Generic;
using UnityEngine;

namespace GALMETO.Level
{
    /// <summary>
    /// Level design expressed as data instead of code. One profile configures how threats ramp
    /// along a map, and new threat types or budget curves never require editing the spawner.
    /// </summary>
    [CreateAssetMenu(menuName = "GALMETO/Difficulty Profile")]
    public class DifficultyProfile : ScriptableObject
    {
        [Tooltip("Threat budget (sum of costs) per chunk, by distance from the start in meters.")]
        public AnimationCurve BudgetByDistance = new AnimationCurve(
            new Keyframe(0f, 2f),
            new Keyframe(300f, 7f),
            new Keyframe(1000f, 16f),
            new Keyframe(2500f, 26f));

        [Tooltip("No threats are placed before this distance.")]
        public float SafeStartDistance = 25f;

        public List<ThreatDefinition> Threats = new List<ThreatDefinition>();

        /// <summary>Budget for a chunk starting at the given distance; zero during the safe start.</summary>
        public int GetBudget(float distance)
        {
            // Chunks starting before the safe distance get no threats at all, whatever the curve
            // says.
            if (distance < SafeStartDistance)
            {
                return 0;
            }
            // The curve value is floored and never negative: 4.9 gives 4.
            return Mathf.Max(0, Mathf.FloorToInt(BudgetByDistance.Evaluate(distance)));
        }
    }
}
