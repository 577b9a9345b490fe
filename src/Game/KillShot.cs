using UnityEngine;

namespace GALMETO.Game
{
    /// <summary>
    /// A certain kill to film: the killer the camera follows, the source
    /// allowed to land the kill, and the camera offsets (back, height, side)
    /// used to frame it.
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
