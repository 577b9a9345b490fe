using GALMETO.Ambience;
using UnityEngine;

namespace GALMETO.Player
{
    /// <summary>Aggregates a player's components and stands them down on death.</summary>
    public class PlayerController : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only if it still points here, so with two players
        /// the last one awakened wins.
        /// </summary>
        public static PlayerController Current { get; private set; }

        [SerializeField] private Transform aimPoint;
        [Tooltip("Share of the killing blow's knockback the ragdoll takes (full blasts would fling it 20 m).")]
        [SerializeField, Range(0f, 1f)] private float ragdollPush = 0.45f;
        [Tooltip("Goes limp on death. Without one the body falls back to PlayerAnimatorBridge.PlayDeath.")]
        [SerializeField] private SoldierRagdoll ragdoll;
        [SerializeField] private Transform hips;

        public PlayerMotor Motor { get; private set; }
        public PlayerHealth Health { get; private set; }
        public ShoulderCameraRig CameraRig { get; private set; }
        public PlayerInputReader InputReader { get; private set; }

        /// <summary>Where the player is looking — what AI aims at.</summary>
        public Vector3 AimPosition => aimPoint != null
            ? aimPoint.position
            : transform.position + Vector3.up * (Motor.IsDiving ? 0.4f : 1.2f);

        /// <summary>The body — what AI shoots while allowed to lead.</summary>
        public Vector3 BodyPosition => hips != null ? hips.position : AimPosition;

        /// <summary>
        /// Subscribes to Died here, so PlayerHealth must sit on the same GameObject or Awake throws
        /// on the null Health.
        /// </summary>
        private void Awake()
        {
            Current = this;
            Motor = GetComponent<PlayerMotor>();
            Health = GetComponent<PlayerHealth>();
            CameraRig = GetComponent<ShoulderCameraRig>();
            InputReader = GetComponent<PlayerInputReader>();
            Health.Died += OnDied;
        }

        private void OnDestroy()
        {
            if (Current == this) Current = null;
        }

        /// <summary>Stops movement and input — used while the intro cutscene plays.</summary>
        public void Freeze()
        {
            if (InputReader != null) InputReader.enabled = false;
            // Submits a neutral input that keeps the current camera yaw, so movement stops without
            // the motor snapping its view direction to zero.
            Motor.SetInput(new PlayerMotor.MotorInput { ViewYaw = CameraRig != null ? CameraRig.Yaw : 0f });
        }

        private void OnDied(DeathCause cause)
        {
            Freeze();
            var hit = Health.LastHit;

            var anim = GetComponentInChildren<PlayerAnimatorBridge>();

            // With a ragdoll the body goes limp carrying the killing blow as a
            // reduced push (ragdollPush), rather than the player walk path yanking
            // it 20 m off the battlefield.
            if (ragdoll == null)
            {
                // Without a ragdoll the full killing impulse goes through the motor, because
                // PlayerHealth skips knockback on the fatal hit.
                if (hit.Impulse != Vector3.zero) Motor.AddImpulse(hit.Impulse);
                if (anim != null) anim.PlayDeath(cause);
                return;
            }

            // Read before the motor is disabled so the ragdoll starts from the body's live
            // velocity rather than from rest.
            Vector3 liveVelocity = Motor.Velocity;
            Motor.enabled = false;
            // The CharacterController is turned off so its capsule does not collide with or hold
            // up the ragdoll bones.
            GetComponent<CharacterController>().enabled = false;

            if (anim != null)
            {
                // Both the bridge and the Animator stop, otherwise the animation would keep posing
                // the bones and fight the physics.
                anim.enabled = false;
                var animator = anim.GetComponent<Animator>();
                if (animator != null) animator.enabled = false;
            }

            // Example: a 40 m/s blast with ragdollPush 0.45 reaches the ragdoll as 18 m/s.
            ragdoll.Activate(liveVelocity, hit.Impulse * ragdollPush, hit.Point, true);
        }
    }
}
