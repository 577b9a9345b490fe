/*
 * Sorts a position into a corridor zone from its sideways offset and from how far it has dropped
 * behind the best forward z, which the caller supplies.
 */
using System;
using UnityEngine;

namespace GALMETO.Game
{
    [Serializable]
    public class CorridorRules
    {
        [Tooltip("Beyond this |x| the desertion warning starts.")]
        public float SafeHalfWidth = 12f;
        [Tooltip("Beyond this |x| you are shot immediately.")]
        public float LethalHalfWidth = 17f;
        [Tooltip("How far behind your best progress you may fall back.")]
        public float MaxRetreat = 20f;
        [Tooltip("Seconds allowed in the warning zone before being shot.")]
        public float GraceTime = 2.5f;

        public CorridorZone Evaluate(Vector3 position, float bestZ)
        {
            float offset = Mathf.Abs(position.x);

            // Lethal is tested first, so with the defaults x = 17 or -17 is lethal, while x = 13
            // or z = bestZ - 21 only warns.
            if (offset >= LethalHalfWidth)
            {
                return CorridorZone.Lethal;
            }

            if (offset > SafeHalfWidth || position.z < bestZ - MaxRetreat)
            {
                return CorridorZone.Warning;
            }

            return CorridorZone.Safe;
        }
    }
}
