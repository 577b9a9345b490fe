using GALMETO.Ambience;
using GALMETO.Audio;
using UnityEngine;

namespace GALMETO.Briefing
{
    /// <summary>
    /// The General of the opening briefing. The dialogue director hands him
    /// each line; he walks to the line's spot (the next waypoint, or the spot
    /// by the player) and holds the line's <see cref="Gesture"/> with his right
    /// arm. The dismissal ends on a salute, which he then holds. His whole body
    /// is posed here, bone by bone, with no animation clip.
    /// </summary>
    public class General : MonoBehaviour
    {
        // The rig root whose bones are posed.
        [SerializeField] private Transform model;

        // Spots he walks between, one per line, in turn.
        [SerializeField] private Transform[] waypoints;

        // A line spoken at the player: he walks to this spot and faces the look
        // target.
        [SerializeField] private Transform playerSpot;

        // Where he looks when they talk close.
        [SerializeField] private Transform lookTarget;

        // Walking pace, in metres a second.
        [SerializeField] private float walkSpeed = 1.5f;
        /// <summary>
        /// Degrees a second he turns toward his facing; at 220, a half turn takes about 0.8 s.
        /// </summary>
        [SerializeField] private float turnSpeed = 220f;
        /// <summary>
        /// Metres per half gait cycle: the phase advances by pi for every strideLength walked.
        /// </summary>
        [SerializeField] private float strideLength = 0.8f;
        [SerializeField] private float legSwing = 24f;
        /// <summary>
        /// A gesture is held at least this long after its line starts, even once he stops talking.
        /// </summary>
        [SerializeField] private float gestureMinTime = 1.8f;
        /// <summary>
        /// Seconds between barks, picked at random between x and y.
        /// </summary>
        [SerializeField] private Vector2 barkInterval = new Vector2(0.13f, 0.27f);

        private const float SpineBow = -2f;
        private const float ChestBow = -5f;
        private const float ShinFlex = 30f;
        private const float ArmSwing = 14f;
        /// <summary>
        /// Rate of the exponential ease toward each target pose; at 60 fps about 12.5% of the gap
        /// closes per frame.
        /// </summary>
        private const float UnfoldRate = 8f;
        private const float HeadYawLimit = 70f;
        private const float HeadBow = 3f;

        // Arms hanging at rest; every pose eases back to this once its gesture
        // ends.
        private static readonly ArmPose Rest = new ArmPose(0f, 80f, -10f);

        private struct ArmPose
        {
            /// <summary>
            /// Shoulder pitch, roll about the body, and elbow bend, all in degrees; the right arm's
            /// roll is mirrored when applied.
            /// </summary>
            public float Pitch, Roll, Fore;

            public ArmPose(float pitch, float roll, float fore)
            {
                Pitch = pitch;
                Roll = roll;
                Fore = fore;
            }

            public static ArmPose Lerp(ArmPose a, ArmPose b, float t) => new ArmPose(
                Mathf.Lerp(a.Pitch, b.Pitch, t),
                Mathf.Lerp(a.Roll, b.Roll, t),
                Mathf.Lerp(a.Fore, b.Fore, t));
        }

        // Which way he faces when standing still and not talking close.
        [SerializeField] private Vector3 facing = Vector3.forward;

        // Set by the dialogue director while his line is spoken: he barks and
        // keeps gesturing.
        public bool Talking { get; set; }

        // Rig bones, posed every frame in the model's space.
        private RootSpaceBone _spine, _chest;
        private RootSpaceBone _head, _thighL, _thighR, _shinL, _shinR;
        private RootSpaceBone _armL, _armR, _foreL, _foreR;
        private ArmPose _left = Rest, _right = Rest;

        private Vector3 _target;
        /// <summary>
        /// Starts at -1 so the first line goes to waypoint 0.
        /// </summary>
        private int _waypoint = -1;
        private bool _atPlayer;
        private Gesture _gesture = Gesture.None;
        private float _gestureStart;
        private float _speed, _phase, _headYaw, _nextBark;

        private void Awake()
        {
            _spine = RootSpaceBone.Capture(model, "Spine_01");
            _chest = RootSpaceBone.Capture(model, "Spine_03");
            _head = RootSpaceBone.Capture(model, "Head");
            _thighL = RootSpaceBone.Capture(model, "UpperLeg_L");
            _thighR = RootSpaceBone.Capture(model, "UpperLeg_R");
            _shinL = RootSpaceBone.Capture(model, "LowerLeg_L");
            _shinR = RootSpaceBone.Capture(model, "LowerLeg_R");
            // The arm swings at the shoulder and bends at the elbow.
            _armL = RootSpaceBone.Capture(model, "Shoulder_L");
            _armR = RootSpaceBone.Capture(model, "Shoulder_R");
            _foreL = RootSpaceBone.Capture(model, "Elbow_L");
            _foreR = RootSpaceBone.Capture(model, "Elbow_R");
            _target = transform.position;
        }

        /// <summary>A line starts: head for its waypoint and hold its gesture.</summary>
        public void SayLine(SpeechLine line)
        {
            // With no player spot, a line at the player falls back to the next waypoint.
            _atPlayer = line.AtPlayer && playerSpot != null;
            if (_atPlayer)
            {
                _target = playerSpot.position;
            }
            else if (waypoints.Length > 0)
            {
                // Waypoints wrap round, so more lines than spots cycle back to the first one.
                _waypoint = (_waypoint + 1) % waypoints.Length;
                _target = waypoints[_waypoint].position;
            }
            _gesture = line.Gesture;
            // The gesture's age counts from here, for the minimum hold and the sweep's phase.
            _gestureStart = Time.time;
        }

        /// <summary>The briefing ends: he stops where he is and salutes.</summary>
        public void Dismiss()
        {
            Talking = false;
            _target = transform.position; // stop where he stands
            _atPlayer = false;
            // The salute stays held once he stops talking; GesturePose keeps it on with no time
            // limit.
            _gesture = Gesture.Salute;
            _gestureStart = Time.time;
        }

        private void Update()
        {
            float dt = Time.deltaTime;
            Vector3 pos = transform.position;

            // Walks toward the target, slowing over the last metres.
            Vector3 to = _target - pos;
            // Height differences are ignored, so he walks on the level toward the target's ground
            // spot.
            to.y = 0f;
            float d = to.magnitude;
            // Target speed falls off linearly inside 0.6 m and is zero inside 0.15 m; at 0.3 m it
            // is half walkSpeed. Speed changes by at most 3 m/s each second.
            _speed = Mathf.MoveTowards(_speed,
                d > 0.15f ? walkSpeed * Mathf.Clamp01(d / 0.6f) : 0f, 3f * dt);
            if (d > 0.001f)
            {
                // The step is capped at the remaining distance so he never overshoots the target.
                transform.position = pos + (to / d) * Mathf.Min(_speed * dt, d);
            }

            // Faces the direction he is going, else the player when they talk
            // close, else the way he always stands.
            Vector3 face = facing;
            // Beyond 0.3 m he faces where he is going; closer, he settles into his standing
            // facing.
            if (d > 0.3f)
            {
                face = to;
            }
            else if (_atPlayer && lookTarget != null)
            {
                face = Vector3.ProjectOnPlane(lookTarget.position - pos, Vector3.up);
            }
            // A zero vector would make LookRotation log an error, so tiny directions are skipped.
            if (face.sqrMagnitude > 0.001f)
            {
                transform.rotation = Quaternion.RotateTowards(transform.rotation,
                    Quaternion.LookRotation(face), turnSpeed * dt);
            }

            // Voice barks at random intervals while he is talking.
            if (Talking && Time.time >= _nextBark && SfxPlayer.Instance != null)
            {
                // Barks come from the head when it was found in the rig, else from an assumed
                // mouth height of 1.7 m.
                Vector3 mouth = _head.Valid ? _head.T.position : transform.position + Vector3.up * 1.7f;
                SfxPlayer.Instance.Play(SfxId.VoiceBark, mouth, 0.9f, 0.18f, false);
                _nextBark = Time.time + Random.Range(barkInterval.x, barkInterval.y);
            }
        }

        // The body is posed after the animator has written this frame's pose,
        // so it is done here rather than beside the facing turn.
        private void LateUpdate()
        {
            // Without both shoulders there is nothing to pose, and the rest of the body is skipped
            // too.
            if (!_armL.Valid || !_armR.Valid)
            {
                return;
            }
            float dt = Time.deltaTime;
            // 0 when standing and 1 at full walkSpeed, scaling every gait motion so he stands
            // straight when still.
            float moving = Mathf.Clamp01(_speed / walkSpeed);
            _phase += dt * _speed / strideLength * Mathf.PI;
            float stride = Mathf.Sin(_phase);
            float bounce = Mathf.Cos(_phase);

            _spine.Set(model, SpineBow, 0f, 0f);
            _chest.Set(model, ChestBow, 0f, 0f);

            float gaitL = -legSwing * stride * moving, gaitR = legSwing * stride * moving;
            _thighL.Set(model, gaitL, 0f, 0f);
            _thighR.Set(model, gaitR, 0f, 0f);
            // Each shin bends only on its half of the cycle, the left when cos is positive and the
            // right when it is negative.
            _shinL.Set(model, gaitL + ShinFlex * Mathf.Max(0f, bounce) * moving, 0f, 0f);
            _shinR.Set(model, gaitR + ShinFlex * Mathf.Max(0f, -bounce) * moving, 0f, 0f);

            // Arm swing: zero at rest, growing with his walking speed; the two
            // arms swing opposite each other.
            float swing = ArmSwing * stride * moving;

            bool gesturing;
            ArmPose right = GesturePose(out gesturing);
            // The swing is subtracted from the gesturing arm but added to the other, so the two
            // swing in opposite directions; a gesture holds the arm still.
            if (!gesturing) right.Pitch -= swing;
            ArmPose left = Rest;
            left.Pitch += swing;
            if (_gesture == Gesture.Fist && gesturing) left = new ArmPose(-20f, 75f, -95f); // the left arm comes up for the fist too

            // Both arms ease toward their poses at the same rate.
            float t = 1f - Mathf.Exp(-UnfoldRate * dt);
            _left = ArmPose.Lerp(_left, left, t);
            _right = ArmPose.Lerp(_right, right, t);

            _armL.Set(model, _left.Pitch, _left.Roll, 0f);
            _foreL.Set(model, _left.Fore, _left.Roll, 0f);
            _armR.Set(model, _right.Pitch, -_right.Roll, 0f);
            _foreR.Set(model, _right.Fore, -_right.Roll, 0f);

            // The head sways slowly, or turns toward the look target when he is
            // at the player or within five metres of it.
            float headYaw = Mathf.Sin(Time.time * 0.6f) * 25f;
            // Distance is measured from him to the look target, not from the player spot.
            if (lookTarget != null && (_atPlayer || Vector3.Distance(transform.position, lookTarget.position) < 5f))
            {
                Vector3 local = model.InverseTransformPoint(lookTarget.position);
                headYaw = Mathf.Clamp(Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg,
                    -HeadYawLimit, HeadYawLimit);
            }
            // Shares the arms' easing factor, so a target jump makes the head turn smoothly.
            _headYaw = Mathf.Lerp(_headYaw, headYaw, t);
            _head.Set(model, HeadBow, 0f, _headYaw);
        }

        private ArmPose GesturePose(out bool gesturing)
        {
            float age = Time.time - _gestureStart;
            // A gesture stays on while he talks, for gestureMinTime after it starts, or forever if
            // it is a salute.
            gesturing = _gesture != Gesture.None && (Talking || age < gestureMinTime || _gesture == Gesture.Salute);
            if (!gesturing)
            {
                return Rest;
            }
            // The tremors run on absolute time, but the sweep uses the gesture's age so that it
            // starts from the same place each time.
            float t = Time.time;
            switch (_gesture)
            {
                // Arm out, pointing, with a slight tremor.
                case Gesture.Point: return new ArmPose(
                    -85f + Mathf.Sin(t * 7f) * 5f, 80f, -88f);
                // Arm raised high, shaking.
                case Gesture.Fist: return new ArmPose(
                    -150f + Mathf.Sin(t * 6f) * 14f, 70f, -175f);
                // The salute, held.
                case Gesture.Salute: return new ArmPose(-60f, 40f, -155f);
                // A slow sweep of the arm while explaining.
                case Gesture.Sweep: return new ArmPose(-78f, 50f + Mathf.Sin(age * 1.3f) * 30f, -85f);
                default: return Rest;
            }
        }
    }
}
