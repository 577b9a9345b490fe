using System.Collections;
using GALMETO.Player;
using UnityEngine;

namespace GALMETO.Threats
{
    /// <summary>Falling cover: stepping inside a marked pit makes the cover buckle and drop into the void.</summary>
    public class PitTrap : MonoBehaviour
    {
        [SerializeField] private Collider coverCollider;
        [SerializeField] private Transform coverVisual;
        /// <summary>How long the cover shakes and sinks before it gives way.</summary>
        [SerializeField] private float collapseDelay = 0.3f;
        [SerializeField] private float fallDuration = 0.5f;

        private bool _collapsing;

        private void OnTriggerEnter(Collider other)
        {
            if (_collapsing || other.GetComponentInParent<PlayerController>() == null)
                return;
            StartCoroutine(Collapse());
        }

        private IEnumerator Collapse()
        {
            _collapsing = true;
            // The collapse offsets are all taken from this position, so the cover never drifts as
            // the frames build up.
            var start = coverVisual.localPosition;

            // Buckle: sink slightly while jittering.
            for (float t = 0f; t < collapseDelay; t += Time.deltaTime)
            {
                coverVisual.localPosition = start + Vector3.down * (0.08f * t / collapseDelay) +
                                            Random.insideUnitSphere * 0.015f;
                yield return null;
            }

            // The collider turns off only after the buckle, so the player gets collapseDelay
            // seconds to step clear before falling.
            coverCollider.enabled = false;
            var startRot = coverVisual.localRotation;
            var endRot = Quaternion.Euler(Random.Range(-40f, 40f), 0f, Random.Range(-40f, 40f)) * startRot;

            for (float t = 0f; t < 1f; t += Time.deltaTime / fallDuration)
            {
                // The drop is quadratic, 3 m in all, so it speeds up like a fall. At t=0.5 the
                // cover is 0.75 m down.
                coverVisual.localPosition = start + Vector3.down * (3f * t * t);
                coverVisual.localRotation = Quaternion.Slerp(startRot, endRot, t);
                yield return null;
            }

            // The loop can stop short of t=1, so the cover is hidden instead of being left at a
            // final pose.
            coverVisual.gameObject.SetActive(false);
        }
    }
}
