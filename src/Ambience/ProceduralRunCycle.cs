/*
 * Drives a looping run pose from Speed, which other code sets. LateUpdate advances a phase by the
 * distance covered and takes its sine and cosine. Those two values set the thighs, shins, arms and
 * a vertical bob, while the spine and chest hold a fixed forward lean.
 */
using UnityEngine;

namespace GALMETO.Ambience
{
    /// <summary>
    /// Base layer: cyclic locomotion, driven from <see cref="Speed"/>.
    /// Everything addresses bones in the root's own space (<see cref="RootSpaceBone"/>),
    /// so the pose is correct whatever rotation the rig happens to carry.
    /// </summary>
    public class ProceduralRunCycle : MonoBehaviour
    {
        [SerializeField] private float strideLength = 1.9f;
        [SerializeField] private float legSwing = 38f;
        [SerializeField] private float kneeBend = 65f;
        [SerializeField] private float armSwing = 40f;
        [SerializeField] private float armDrop = 72f;
        [SerializeField] private float elbowBend = 70f;
        [SerializeField] private float lean = 14f;
        [SerializeField] private float bob = 0.05f;

        public float Speed { get; set; }

        private RootSpaceBone _spine, _chest;
        private RootSpaceBone _thighL, _thighR, _shinL, _shinR;
        private RootSpaceBone _armL, _armR, _foreL, _foreR;
        private Vector3 _restLocalPos;
        private float _phase;
        private bool _valid;

        private void Awake()
        {
            // The rest position is stored once, so the bob is an offset from it and never adds up
            // over frames.
            _restLocalPos = transform.localPosition;

            _spine = Find("Spine_01"); _chest = Find("Spine_03");
            _thighL = Find("UpperLeg_L"); _thighR = Find("UpperLeg_R");
            _shinL = Find("LowerLeg_L"); _shinR = Find("LowerLeg_R");
            _armL = Find("Shoulder_L"); _armR = Find("Shoulder_R");
            _foreL = Find("Elbow_L"); _foreR = Find("Elbow_R");

            // Forearms, spine and chest are optional: the forearms are checked before use, and Set
            // ignores unfound bones.
            _valid = _thighL.Valid && _thighR.Valid && _shinL.Valid && _shinR.Valid
                     && _armL.Valid && _armR.Valid;
            _phase = Random.value * Mathf.PI * 2f;
        }

        private RootSpaceBone Find(string name)
        {
            return RootSpaceBone.Capture(transform, name);
        }

        private void LateUpdate()
        {
            if (!_valid) return;

            // The phase grows by π for each strideLength travelled, so a full cycle covers two
            // strides. At Speed 1.9 it advances π per second. At Speed 0 the pose freezes
            // mid-stride.
            _phase += Time.deltaTime * Speed / strideLength * Mathf.PI;

            float s = Mathf.Sin(_phase);
            float c = Mathf.Cos(_phase);

            _spine.Set(transform, lean * 0.6f, 0f, 0f);
            _chest.Set(transform, lean, 0f, 0f);

            float hipL = -legSwing * s;
            float hipR = legSwing * s;
            _thighL.Set(transform, hipL, 0f, 0f);
            _thighR.Set(transform, hipR, 0f, 0f);
            // A knee bends only in its half of the cycle (cos > 0 for the left, cos < 0 for the
            // right), plus a fixed 10°. At phase 0 the left shin gets 75° over its hip angle and
            // the right shin gets 10°.
            _shinL.Set(transform, hipL + kneeBend * Mathf.Max(0f, c) + 10f, 0f, 0f);
            _shinR.Set(transform, hipR + kneeBend * Mathf.Max(0f, -c) + 10f, 0f, 0f);

            // armL has the right thigh's sign, so each arm swings with the opposite leg.
            float armL = -armSwing * -s;
            float armR = -armSwing * s;
            _armL.Set(transform, armL, armDrop, 0f);
            _armR.Set(transform, armR, -armDrop, 0f);

            if (_foreL.Valid) _foreL.Set(transform, armL - elbowBend, armDrop, 0f);
            if (_foreR.Valid) _foreR.Set(transform, armR - elbowBend, -armDrop, 0f);

            // |cos| peaks twice per cycle, so the body rises by bob at phase 0 and at π.
            transform.localPosition = _restLocalPos + Vector3.up * (Mathf.Abs(c) * bob);
        }
    }
}
