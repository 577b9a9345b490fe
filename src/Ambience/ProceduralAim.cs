/*
 * Holds a fixed aiming pose on a rigged figure and adds a faint breathing rock. Awake finds the
 * bones by name once. LateUpdate then writes root-space angles through RootSpaceBone.Set each
 * frame, after animation has run, so this pose replaces what animation set.
 */
using UnityEngine;

namespace GALMETO.Ambience
{
    /// <summary>
    /// A standing aim pose. Root-space poses throughout: the bone's
    /// transform-local axes rotate with every parent, so these angles mean
    /// "down", "forward", "across the chest" however the figure is oriented.
    /// </summary>
    public class ProceduralAim : MonoBehaviour
    {
        /// <summary>
        /// Each Vector2 here is passed to Set as (roll, yaw), and the shared breathing value is the
        /// pitch.
        /// </summary>
        [Tooltip("Upper arm: (roll down, turn forward) in degrees.")]
        [SerializeField] private Vector2 upperArmR = new Vector2(-40f, -60f);
        [SerializeField] private Vector2 foreArmR = new Vector2(-15f, -140f);
        [SerializeField] private Vector2 upperArmL = new Vector2(25f, 72f);
        [SerializeField] private Vector2 foreArmL = new Vector2(10f, 100f);
        [SerializeField] private float headDown = 12f;
        [SerializeField] private float headTurn = 10f;
        [SerializeField] private float breathAngle = 0.6f;

        private RootSpaceBone _chest, _head;
        private RootSpaceBone _armL, _armR, _foreL, _foreR;
        private bool _valid;
        private float _phase;

        private void Awake()
        {
            _chest = RootSpaceBone.Capture(transform, "Spine_03");
            _head = RootSpaceBone.Capture(transform, "Head");
            _armL = RootSpaceBone.Capture(transform, "Shoulder_L");
            _armR = RootSpaceBone.Capture(transform, "Shoulder_R");
            _foreL = RootSpaceBone.Capture(transform, "Elbow_L");
            _foreR = RootSpaceBone.Capture(transform, "Elbow_R");
            // Only the four arm bones gate the pose. A missing chest or head is skipped, because
            // Set does nothing for an unfound bone.
            _valid = _armL.Valid && _armR.Valid && _foreL.Valid && _foreR.Valid;
            // A random time offset of up to 10 s keeps several figures from breathing in step.
            _phase = Random.value * 10f;
        }

        private void LateUpdate()
        {
            if (!_valid) return;
            // This is a 0.3 Hz sine, about one breath every 3.3 s. For example, at an offset time
            // of 0.833 s the angle is π/2, so b equals breathAngle (0.6 by default): the chest
            // pitches -0.6° and the arms +0.6°.
            float b = Mathf.Sin((Time.time + _phase) * 0.3f * 2f * Mathf.PI) * breathAngle;

            _chest.Set(transform, -b, 0f, 0f);
            _head.Set(transform, headDown, 0f, headTurn);

            _armR.Set(transform, b, upperArmR.x, upperArmR.y);
            _foreR.Set(transform, b, foreArmR.x, foreArmR.y);
            _armL.Set(transform, b, upperArmL.x, upperArmL.y);
            _foreL.Set(transform, b, foreArmL.x, foreArmL.y);
        }
    }
}
