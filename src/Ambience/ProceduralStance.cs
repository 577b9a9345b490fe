/*
 * Keeps a standing idle pose. A breathing sine pitches the chest, head and arms, and a slower sine
 * rolls the spine and chest and turns the head. All of it is written in LateUpdate as root-space
 * bone angles.
 */
using UnityEngine;

namespace GALMETO.Ambience
{
    /// <summary>
    /// A standing soldier: short breathing in the chest, a slow sway of the
    /// spine and head, arms hanging at the sides.
    /// </summary>
    public class ProceduralStance : MonoBehaviour
    {
        [SerializeField] private float armDrop = 80f;
        [SerializeField] private float elbowBend = 8f;
        [SerializeField] private float breathRate = 0.25f;
        [SerializeField] private float breathAngle = 1.5f;
        [SerializeField] private float swayAngle = 1.2f;

        private RootSpaceBone _spine, _chest, _head;
        private RootSpaceBone _armL, _armR, _foreL, _foreR;
        private float _phase;
        private bool _valid;

        private void Awake()
        {
            _spine = RootSpaceBone.Capture(transform, "Spine_01");
            _chest = RootSpaceBone.Capture(transform, "Spine_03");
            _head = RootSpaceBone.Capture(transform, "Head");
            _armL = RootSpaceBone.Capture(transform, "Shoulder_L");
            _armR = RootSpaceBone.Capture(transform, "Shoulder_R");
            _foreL = RootSpaceBone.Capture(transform, "Elbow_L");
            _foreR = RootSpaceBone.Capture(transform, "Elbow_R");
            // Only the shoulders gate the pose; other missing bones are skipped, because Set does
            // nothing for them.
            _valid = _armL.Valid && _armR.Valid;
            // A random time offset of up to 100 s keeps figures out of step.
            _phase = Random.value * 100f;
        }

        private void LateUpdate()
        {
            if (!_valid) return;

            float t = Time.time + _phase;
            // breathRate is in cycles per second, so 0.25 gives a 4 s breath. The sway below runs
            // at 0.13 Hz, about 7.7 s per cycle.
            float breath = Mathf.Sin(t * breathRate * 2f * Mathf.PI);
            float sway = Mathf.Sin(t * 0.13f * 2f * Mathf.PI);

            _spine.Set(transform, 0f, sway * swayAngle, 0f);
            _chest.Set(transform, -breath * breathAngle, sway * swayAngle * 0.5f, 0f);
            // The head pitches opposite to the chest at half the amplitude.
            _head.Set(transform, breath * breathAngle * 0.5f, 0f, sway * 2f);

            float arm = breath * 0.8f;
            _armL.Set(transform, arm, armDrop, 0f);
            _armR.Set(transform, arm, -armDrop, 0f);
            // Forearms take the upper arm's pitch minus elbowBend, an 8° bend by default.
            _foreL.Set(transform, arm - elbowBend, armDrop, 0f);
            _foreR.Set(transform, arm - elbowBend, -armDrop, 0f);
        }
    }
}
