using UnityEngine;

namespace GALMETO.Ambience
{
    /// <summary>
    /// A seated resting pose: upright, legs folded under the seat, elbows
    /// bent forward with hands in the lap. The torso breathes and the head
    /// looks slowly around; bracing leans the figure forward.
    /// </summary>
    public class ProceduralSeated : MonoBehaviour
    {
        /// <summary>Negative axis angle so the shins come forward, not back.</summary>
        [SerializeField] private float thighPitch = -84f;
        [SerializeField] private float shinPitch = -6f;
        [SerializeField] private float legSpread = 7f;
        [SerializeField] private float armDrop = 76f;
        [SerializeField] private float armPitch = -28f;
        [SerializeField] private float forePitch = -78f;
        [SerializeField] private float lean = 10f;
        [SerializeField] private float headDown = 14f;

        /// <summary>How far he leans forward while bracing.</summary>
        [SerializeField] private float braceLean = 30f;
        [SerializeField] private float lookAround = 35f;

        public float Jolt { get; set; }
        public bool Brace { get; set; }

        /// <summary>Extra head turn added to the idle look-around.</summary>
        public float HeadYaw { get; set; }

        private RootSpaceBone _spine, _chest, _head;
        private RootSpaceBone _thighL, _thighR, _shinL, _shinR;
        private RootSpaceBone _armL, _armR, _foreL, _foreR;
        private Vector3 _restLocalPos;
        private float _phase;
        private float _brace;
        private bool _valid;

        private void Awake()
        {
            // A playing Animator would overwrite every pose set here.
            var anim = GetComponent<Animator>();
            // Disabled before any pose is applied, so this component alone drives the bones.
            if (anim != null) anim.enabled = false;

            _restLocalPos = transform.localPosition;

            _spine = Find("Spine_01"); _chest = Find("Spine_03"); _head = Find("Head");
            _thighL = Find("UpperLeg_L"); _thighR = Find("UpperLeg_R");
            _shinL = Find("LowerLeg_L"); _shinR = Find("LowerLeg_R");
            _armL = Find("Shoulder_L"); _armR = Find("Shoulder_R");
            _foreL = Find("Elbow_L"); _foreR = Find("Elbow_R");

            _valid = _thighL.Valid && _thighR.Valid && _shinL.Valid && _shinR.Valid
                     && _armL.Valid && _armR.Valid;
            // Random phase desynchronises breathing and look-around among seated figures.
            _phase = Random.value * 100f;
        }

        private RootSpaceBone Find(string name)
        {
            return RootSpaceBone.Capture(transform, name);
        }

        private void LateUpdate()
        {
            if (!_valid) return;

            float t = Time.time + _phase;
            // Bracing eases in and out at 3 per second, reaching full strength in about a third of
            // a second.
            _brace = Mathf.MoveTowards(_brace, Brace ? 1f : 0f, Time.deltaTime * 3f);

            // Breathing, the roll of the machine, and the knock of the terrain.
            float breathe = Mathf.Sin(t * 0.9f) * 1.5f + Jolt * 60f;
            // Perlin noise maps from 0..1 to -1..1, giving a slow wander either side of centre.
            float sway = Mathf.PerlinNoise(t * 0.15f, 3f) * 2f - 1f;
            float pitch = lean + braceLean * _brace;

            // The spine takes half of the pitch and roll and the chest the full amount, so the
            // bend is spread along the back.
            _spine.Set(transform, pitch * 0.5f, breathe * 0.5f, 0f);
            _chest.Set(transform, pitch, breathe, 0f);
            // Bracing tucks the head 20 degrees and cancels the look-around, so at full brace the
            // yaw is zero. A jolt snaps the head back.
            _head.Set(transform, headDown + pitch * 0.3f + 20f * _brace - Jolt * 80f,
                0f, Mathf.Lerp(sway * lookAround + HeadYaw, 0f, _brace));

            _thighL.Set(transform, thighPitch, 0f, legSpread);
            _thighR.Set(transform, thighPitch, 0f, -legSpread);
            _shinL.Set(transform, shinPitch, 0f, legSpread * 0.5f);
            _shinR.Set(transform, shinPitch, 0f, -legSpread * 0.5f);

            // At full brace the arms move to fixed targets of -75, -140 and 60 degrees, overriding
            // the tuned rest values.
            float arm = Mathf.Lerp(armPitch, -75f, _brace);
            float elbow = Mathf.Lerp(forePitch, -140f, _brace);
            float drop = Mathf.Lerp(armDrop, 60f, _brace);

            _armL.Set(transform, arm, drop, 0f);
            _armR.Set(transform, arm, -drop, 0f);
            if (_foreL.Valid) _foreL.Set(transform, elbow, drop, 0f);
            if (_foreR.Valid) _foreR.Set(transform, elbow, -drop, 0f);

            // Jolt also lifts the body by the same number of metres.
            transform.localPosition = _restLocalPos + Vector3.up * Jolt;
        }
    }
}
