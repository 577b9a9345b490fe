using System;
using System.Collections.Generic;
using UnityEngine;

namespace GALMETO.Player
{
    /// <summary>
    /// The player's locomotion. Deliberately arcade rather than simulation: the dive has to
    /// feel like a heroic escape, and a slide ("safety") has to read clearly at a glance.
    ///
    /// Movement is driven by a <see cref="MotorInput"/> struct rather than reading Input
    /// directly, so the same motor can later be driven by an AI controller for cutscenes.
    /// </summary>
    [RequireComponent(typeof(CharacterController))]
    public class PlayerMotor : MonoBehaviour
    {
        // ---------------------------------------------------------------- config

        [Header("Speed")]
        [SerializeField] private float runSpeed = 6.0f;
        [SerializeField] private float sprintSpeed = 9.0f;
        [SerializeField] private float acceleration = 35f;
        [SerializeField] private float airControl = 0.3f;
        [SerializeField] private float turnSpeed = 720f;     // deg/s, body facing

        [Header("Stamina")]
        [SerializeField] private float maxStamina = 100f;
        [SerializeField] private float sprintDrain = 20f;     // per second
        [SerializeField] private float staminaRegen = 15f;    // per second
        [SerializeField] private float regenDelay = 0.8f;     // after use

        [Header("Jump / Dive")]
        [SerializeField] private float jumpHeight = 1.1f;
        [SerializeField] private float gravity = -22f;
        [SerializeField] private float diveSpeed = 10.5f;
        [SerializeField] private float diveDuration = 0.6f;
        [SerializeField] private float diveCooldown = 1.2f;
        [SerializeField] private float diveStaminaCost = 20f;
        [SerializeField] private float diveHeight = 0.8f;

        [Header("Knockback")]
        [SerializeField] private float impulseDamping = 4f;

        // ----------------------------------------------------------- public API

        public Vector3 Velocity => _planarVelocity + _impulse + Vector3.up * _verticalVelocity;
        /// <summary>
        /// Reflects the last Move call, so it lags one frame behind the current position.
        /// </summary>
        public bool IsGrounded => _controller.isGrounded;
        public bool IsDiving => Time.time < _diveEndTime;
        public bool IsSprinting { get; private set; }
        public float Stamina01 => _stamina / maxStamina;
        public float RunSpeed => runSpeed;

        /// <summary>
        /// Top speed available to the player when running away — sprint, dive, or a
        /// knockback impulse, whichever is highest. The arena probes this to bound where
        /// fleeing players can go.
        /// </summary>
        public float MaxEscapeSpeed => Mathf.Max(sprintSpeed, diveSpeed) + _impulse.magnitude;

        public event Action Jumped;
        public event Action Dived;

        // ---------------------------------------------------------------- state

        private CharacterController _controller;
        private MotorInput _input;
        private Vector3 _planarVelocity;     // y unused
        private Vector3 _impulse;
        private float _verticalVelocity;
        private float _stamina;
        /// <summary>
        /// Starts in the past so regeneration and diving are not delayed on the first frames.
        /// </summary>
        private float _lastStaminaUse = -10f;
        private float _diveEndTime = -10f;
        private float _nextDiveTime;
        private Vector3 _diveDirection;
        private float _standHeight;
        private Vector3 _standCenter;

        private readonly Dictionary<UnityEngine.Object, float> _slows = new();

        // -------------------------------------------------------------- methods

        private void Awake()
        {
            _controller = GetComponent<CharacterController>();
            _stamina = maxStamina;
            _standHeight = _controller.height;
            _standCenter = _controller.center;
        }

        public void SetInput(in MotorInput input)
        {
            // Carry edge-triggered presses until Update() consumes them, so a second
            // submission in the same frame doesn't erase an earlier jump/dive.
            bool jump = _input.Jump || input.Jump;
            bool dive = _input.Dive || input.Dive;
            // The struct is replaced wholesale, so held values like Move and Sprint always come
            // from the latest call.
            _input = input;
            _input.Jump = jump;
            _input.Dive = dive;
        }

        /// <summary>Shells punch the player. The horizontal part becomes knockback; the vertical part only ever raises the vertical velocity.</summary>
        public void AddImpulse(Vector3 velocityChange)
        {
            _impulse += new Vector3(velocityChange.x, 0f, velocityChange.z);
            // Takes the larger value rather than adding, so stacked blasts never lift higher than
            // the strongest one, and a downward push never cancels a jump.
            _verticalVelocity = Mathf.Max(_verticalVelocity, velocityChange.y);
        }

        /// <summary>Mud and burning ground both slow rather than block, so the battlefield claims ground without caging the player.</summary>
        public void SetSlow(UnityEngine.Object source, float multiplier) => _slows[source] = multiplier;
        public void ClearSlow(UnityEngine.Object source) => _slows.Remove(source);

        private float SlowMultiplier()
        {
            float m = 1f;
            // Only the strongest slow applies; multipliers above 1 are ignored because m starts at
            // 1.
            foreach (var v in _slows.Values) m = Mathf.Min(m, v);
            return m;
        }

        private void Update()
        {
            float dt = Time.deltaTime;
            bool grounded = _controller.isGrounded;

            Quaternion viewRotation = Quaternion.Euler(0f, _input.ViewYaw, 0f);
            Vector2 move = Vector2.ClampMagnitude(_input.Move, 1f);
            Vector3 wishDir = viewRotation * new Vector3(move.x, 0f, move.y);

            // --- dive: the signature move. Restricting it to the ground keeps the cost
            // clear: you commit to an escape vector and pay stamina + a cooldown.
            if (_input.Dive && grounded && !IsDiving
                && Time.time >= _nextDiveTime && _stamina >= diveStaminaCost)
            {
                // With no stick input the dive goes where the body faces; 0.01 is a dead zone on
                // the squared length.
                _diveDirection = wishDir.sqrMagnitude > 0.01f ? wishDir.normalized : transform.forward;
                _diveEndTime = Time.time + diveDuration;
                // The cooldown counts from the end of the dive: 0.6 s dive plus 1.2 s cooldown
                // means 1.8 s between starts.
                _nextDiveTime = _diveEndTime + diveCooldown;
                UseStamina(diveStaminaCost);
                SetCrouched(true);
                Dived?.Invoke();
            }
            // Stands back up the first frame after the dive ends, whether or not it was cut short.
            if (!IsDiving && _controller.height < _standHeight) SetCrouched(false);

            // --- stamina
            IsSprinting = _input.Sprint && move.y > 0.1f && _stamina > 0f && !IsDiving;
            if (IsSprinting)
            {
                UseStamina(sprintDrain * dt);
            }
            else if (Time.time - _lastStaminaUse > regenDelay)
            {
                _stamina = Mathf.Min(maxStamina, _stamina + staminaRegen * dt);
            }

            // --- horizontal velocity
            if (IsDiving)
            {
                // The dive ignores slows, air control and acceleration; it moves at a fixed speed
                // for its whole duration.
                _planarVelocity = _diveDirection * diveSpeed;
            }
            else
            {
                float speed = (IsSprinting ? sprintSpeed : runSpeed) * SlowMultiplier();
                Vector3 target = wishDir * speed;
                float accel = acceleration * (grounded ? 1f : airControl);
                _planarVelocity = Vector3.MoveTowards(_planarVelocity, target, accel * dt);
            }

            // --- vertical
            if (grounded && _verticalVelocity < 0f) _verticalVelocity = -2f; // stick to slopes
            if (_input.Jump && grounded && !IsDiving)
            {
                // Solves v² = 2gh; with jumpHeight 1.1 and gravity -22 that is about 6.96 m/s.
                _verticalVelocity = Mathf.Sqrt(2f * jumpHeight * -gravity);
                Jumped?.Invoke();
            }
            _verticalVelocity += gravity * dt;

            // --- impulse decay (knockback)
            _impulse = Vector3.MoveTowards(_impulse, Vector3.zero, impulseDamping * _impulse.magnitude * dt + 2f * dt);

            _controller.Move((_planarVelocity + _impulse + Vector3.up * _verticalVelocity) * dt);

            // --- body facing
            Vector3 face = IsDiving ? _diveDirection : _planarVelocity;
            // Squared 0.25 means the body only turns once moving faster than 0.5 m/s, so it does
            // not spin on drift.
            if (face.sqrMagnitude > 0.25f)
            {
                var target = Quaternion.LookRotation(new Vector3(face.x, 0f, face.z));
                transform.rotation = Quaternion.RotateTowards(transform.rotation, target, turnSpeed * dt);
            }

            // Presses are cleared only after this frame used them, which lets SetInput OR them in
            // until then.
            _input.Jump = false;
            _input.Dive = false;
        }

        private void UseStamina(float amount)
        {
            _stamina = Mathf.Max(0f, _stamina - amount);
            _lastStaminaUse = Time.time;
        }

        private void SetCrouched(bool crouched)
        {
            _controller.height = crouched ? diveHeight : _standHeight;
            // Keeps the capsule's bottom on the feet by centring it at half the dive height.
            _controller.center = crouched
                ? new Vector3(_standCenter.x, diveHeight * 0.5f, _standCenter.z)
                : _standCenter;
        }

        /// <summary>Hard-move the character (checkpoint respawn). CharacterController must be disabled while warping.</summary>
        public void Warp(Vector3 position)
        {
            // A CharacterController overrides direct position writes while enabled, hence the
            // toggle.
            _controller.enabled = false;
            transform.position = position;
            _controller.enabled = true;
            // Clears carried motion so the player does not arrive still falling, knocked back or
            // diving.
            _planarVelocity = _impulse = Vector3.zero;
            _verticalVelocity = 0f;
            _diveEndTime = -10f;
        }

        /// <summary>Player-controlled state fed in each frame by <see cref="PlayerInputReader"/>.</summary>
        public struct MotorInput
        {
            public Vector2 Move;   // x strafe, y forward
            public bool Sprint;
            public bool Jump;
            public bool Dive;
            public float ViewYaw;  // camera yaw, so "forward" is relative to view
        }
    }
}
