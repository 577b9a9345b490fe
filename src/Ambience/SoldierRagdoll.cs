using System.Collections;
using UnityEngine;

namespace GALMETO.Ambience
{
    /// <summary>
    /// Dead soldiers are rigid bodies, not clips. The limb bodies stay
    /// kinematic until death, are thrown on activation, and are frozen
    /// again once they have had time to settle.
    /// </summary>
    public class SoldierRagdoll : MonoBehaviour
    {
        [SerializeField] private float freezeAfter = 6f;

        public bool IsActive { get; private set; }

        private Rigidbody[] _bodies;

        private void Awake()
        {
            // Includes inactive children so that every limb body is frozen from the start.
            _bodies = GetComponentsInChildren<Rigidbody>(true);
            foreach (var rb in _bodies)
            {
                rb.isKinematic = true;
                // With collisions also off, the kinematic limbs do not block the living figure.
                rb.detectCollisions = false;
            }
        }

        /// <param name="inherited">The velocity the body already carried.</param>
        /// <param name="push">The shove actually delivered.</param>
        /// <param name="smooth">Interpolate the limbs for this one.</param>
        public void Activate(Vector3 inherited, Vector3 push, Vector3 point, bool smooth = false)
        {
            // Only the first activation counts; later hits on a corpse are ignored.
            if (IsActive) return;
            IsActive = true;

            Rigidbody nearest = null;
            float best = float.MaxValue;
            foreach (var rb in _bodies)
            {
                rb.isKinematic = false;
                rb.detectCollisions = true;
                if (smooth) rb.interpolation = RigidbodyInterpolation.Interpolate;

                // Each limb gets 80% to 110% of the push, so the body tumbles rather than flying
                // as one rigid piece.
                rb.linearVelocity = inherited + push * Random.Range(0.8f, 1.1f);
                rb.angularVelocity = Random.insideUnitSphere * 3f;
                float d = (rb.worldCenterOfMass - point).sqrMagnitude;
                if (d < best) { best = d; nearest = rb; }
            }

            // The limb closest to the blast gets an extra 60% of the push on top of that.
            if (nearest != null) nearest.AddForce(push * 0.6f, ForceMode.VelocityChange);
            StartCoroutine(FreezeWhenSettled());
        }

        private IEnumerator FreezeWhenSettled()
        {
            // After freezeAfter seconds the limbs freeze wherever they are, whether or not they
            // have come to rest.
            yield return new WaitForSeconds(freezeAfter);
            foreach (var rb in _bodies)
            {
                rb.isKinematic = true;
                rb.detectCollisions = false;
            }
        }
    }
}
