using UnityEngine;

namespace GALMETO.Level
{
    /// <summary>
    /// Keeps a landmark transform on the horizon dead ahead of its target, at a fixed distance along Z,
    /// so it always stays upcoming and never falls behind the player.
    /// </summary>
    public class HorizonLandmark : MonoBehaviour
    {
        [SerializeField] Transform target;
        [SerializeField] float distance = 320f;

        public void Configure(Transform follow, float ahead)
        {
            target = follow;
            distance = ahead;
            // Places the landmark right away, so it does not show at its old spot until the next
            // LateUpdate.
            LateUpdate();
        }

        void LateUpdate()
        {
            // X and Y stay at 0 regardless of the target's X, so the landmark always sits on the
            // centreline.
            if (target == null) return;
            // Directly ahead of the player along the map axis (Z forward), whatever the lane or X.
            transform.position = new Vector3(0f, 0f, target.position.z + distance);
        }
    }
}
