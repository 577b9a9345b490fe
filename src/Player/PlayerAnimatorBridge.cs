using System.Collections;
using UnityEngine;

namespace GALMETO.Player
{
    /// <summary>
    /// Bridges PlayerMotor state into an Animator and gives the player
    /// visuals a deathblow: clip when the model has one, humanoid topple
    /// when it does not.
    /// </summary>
    public class PlayerAnimatorBridge : MonoBehaviour
    {
        /// <summary>
        /// These hash names must match the parameter names in the Animator controller. A mismatch
        /// does nothing with no error.
        /// </summary>
        private static readonly int SpeedId = Animator.StringToHash("Speed");
        private static readonly int StrafeId = Animator.StringToHash("Strafe");
        private static readonly int GroundedId = Animator.StringToHash("Grounded");
        private static readonly int JumpId = Animator.StringToHash("Jump");
        private static readonly int DiveId = Animator.StringToHash("Dive");
        private static readonly int DeathId = Animator.StringToHash("Death");
        private static readonly int DeathTypeId = Animator.StringToHash("DeathType");

        [SerializeField] private Animator animator;
        [SerializeField] private PlayerMotor motor;
        [SerializeField] private float toppleDuration = 0.6f;

        private bool HasController =>
            animator != null && animator.runtimeAnimatorController != null;

        /// <summary>
        /// The motor must be assigned before OnEnable runs, or subscribing throws.
        /// </summary>
        private void OnEnable()
        {
            motor.Jumped += OnJumped;
            motor.Dived += OnDived;
        }

        private void OnDisable()
        {
            motor.Jumped -= OnJumped;
            motor.Dived -= OnDived;
        }

        private void Update()
        {
            if (!HasController)
                return;

            // The velocity is turned into motor-local space so Strafe is sideways speed and Speed
            // is planar speed, both free of facing.
            var local = motor.transform.InverseTransformDirection(motor.Velocity);
            var planar = new Vector2(local.x, local.z);

            // The 0.1 s damping smooths the blend-tree inputs over frames.
            animator.SetFloat(SpeedId, planar.magnitude, 0.1f, Time.deltaTime);
            animator.SetFloat(StrafeId, local.x, 0.1f, Time.deltaTime);
            animator.SetBool(GroundedId, motor.IsGrounded);
        }

        private void OnJumped()
        {
            if (HasController)
                animator.SetTrigger(JumpId);
        }

        private void OnDived()
        {
            if (HasController)
                animator.SetTrigger(DiveId);
        }

        /// <summary>
        /// Plays the death clip chosen by cause, or topples the model
        /// procedurally when no animator controller is assigned.
        /// </summary>
        public void PlayDeath(DeathCause cause)
        {
            if (HasController)
            {
                // DeathType 1 is the controller's blast clip and 0 its other clip. Fall and barbed
                // wire use the blast clip too.
                var blastDeath = cause == DeathCause.Fall ||
                                 cause == DeathCause.Mine ||
                                 cause == DeathCause.BarbedWire ||
                                 cause == DeathCause.Drone;
                animator.SetInteger(DeathTypeId, blastDeath ? 1 : 0);
                animator.SetTrigger(DeathId);
                return;
            }

            // No Animator: shots topple the model forward, everything else
            // goes over backward.
            var shot = cause == DeathCause.Gunfire ||
                       cause == DeathCause.Sniper;
            StartCoroutine(Topple(shot ? 1f : -1f));
        }

        private IEnumerator Topple(float direction)
        {
            var start = transform.localRotation;
            var end = Quaternion.Euler(85f * direction, 0f, 0f) * start;

            for (float t = 0f; t < 1f; t += Time.deltaTime / toppleDuration)
            {
                // Easing with t squared makes the fall start slow and speed up.
                transform.localRotation = Quaternion.Slerp(start, end, t * t);
                yield return null;
            }

            // The loop can stop short of t=1, so the end pose is set here exactly.
            transform.localRotation = end;
        }
    }
}
