using UnityEngine;

namespace GALMETO.Ambience
{
    public static class VectorExtensions
    {
        /// <summary>Drop the vertical component — ambient props live on the ground plane.</summary>
        public static Vector3 Flat(this Vector3 v) => new Vector3(v.x, 0f, v.z);
    }
}
