using GALMETO.Ambience;
using UnityEngine;

namespace GALMETO.Briefing
{
    /// <summary>
    /// A soldier of the rank at the opening briefing: stands easy, then - on
    /// cue - turns toward his run direction and runs off, speeding up as he
    /// goes. The director tells him when; the soldier moves himself. Without
    /// an animator controller his body is driven by the
    /// <see cref="ProceduralRunCycle"/> while he runs.
    /// </summary>
    public class RankSoldier : MonoBehaviour
    {
        [SerializeField] private Animator animator;
        [SerializeField] private ProceduralStance stance;
        [SerializeField] private ProceduralRunCycle runCycle;
        [SerializeField] private Vector3 runDirection = Vector3.forward;
        [SerializeField] private float runSpeed = 4.5f; // flat out; he speeds up into it
        [SerializeField] private float turnSpeed = 300f;

        [Tooltip("Hide the body when the orbit camera ends up inside it (the ranks are tight).")]
        [SerializeField] private bool hideNearCamera = true;
        [SerializeField] private float hideDistance = 0.9f;

        private static readonly int SpeedId = Animator.StringToHash("Speed");

        private Renderer[] _renderers;
        private bool _hidden;
        private bool _animated; // a character whose Animator owns the legs
        private bool _dismissed;
        private float _runAt;
        private float _speed;

        private void Awake()
        {
            // An Animator counts only with a controller assigned; otherwise the procedural
            // components drive the body.
            _animated = animator != null && animator.runtimeAnimatorController != null;
            if (stance != null)
            {
                stance.enabled = !_animated; // a clip owns the body then
            }
            if (runCycle != null) runCycle.enabled = false; // switched on when he runs
            _renderers = GetComponentsInChildren<Renderer>();
        }

        /// <summary>The director's cue: wait this many seconds, then head off.</summary>
        public void Dismiss(float delay)
        {
            _dismissed = true;
            _runAt = Time.time + delay;
        }

        private void Update()
        {
            // Before the cue, and during its delay, he stays put.
            if (!_dismissed || Time.time < _runAt)
            {
                return;
            }
            // The run cycle is switched on once, the first frame he runs, taking the body over
            // from the stance.
            if (!_animated && runCycle != null && !runCycle.enabled)
            {
                if (stance != null)
                {
                    stance.enabled = false; // the run layer owns the body now
                }
                runCycle.enabled = true;
            }

            // He turns toward the run direction first, then drives off in a
            // straight line, speeding up as he goes.
            Quaternion target = Quaternion.LookRotation(runDirection);
            transform.rotation = Quaternion.RotateTowards(transform.rotation, target, turnSpeed * Time.deltaTime);
            // Until within 60 degrees of his run direction he only shuffles at 0.8 m/s; then he
            // speeds up by 6 m/s each second toward runSpeed.
            bool headingOut = Quaternion.Angle(transform.rotation, target) < 60f;
            _speed = Mathf.MoveTowards(_speed, headingOut ? runSpeed : 0.8f, 6f * Time.deltaTime);
            // He moves along his current facing, so he curves round while still turning.
            transform.position += transform.forward * (_speed * Time.deltaTime);

            if (runCycle != null && runCycle.enabled)
            {
                runCycle.Speed = _speed;
            }
            if (_animated)
            {
                animator.SetFloat(SpeedId, _speed);
            }
        }

        private void LateUpdate()
        {
            if (!hideNearCamera)
            {
                return;
            }
            Camera cam = Camera.main;
            if (cam == null)
            {
                return;
            }
            // Distance is taken from about head height, 1.5 m above his root.
            bool near = Vector3.Distance(cam.transform.position, transform.position + Vector3.up * 1.5f) < hideDistance;
            // Renderers are only touched when the hidden state changes.
            if (near == _hidden)
            {
                return;
            }
            _hidden = near;
            foreach (Renderer r in _renderers)
            {
                r.enabled = !near;
            }
        }
    }
}
