using UnityEngine;

namespace GALMETO.Game
{
    /// <summary>
    /// A struck shot: the figure that was hit, what hit it, and the camera
    /// offsets (back, height, side) used to frame it.
    /// </summary>
    public struct KillShot
    {
        public Transform Subject;
        public Object Source;

        /// <summary>
        /// Camera offsets from Subject, used to frame the shot.
        /// </summary>
        public float Back, Height, Side;
        public bool Flat;
    }
}
