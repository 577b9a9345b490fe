using UnityEngine;
using UnityEngine.InputSystem;

namespace GALMETO.Briefing
{
    /// <summary>
    /// First-person free look for the ride: reads the Player/Look action
    /// (pointer as a per-frame delta, stick scaled by time) into a clamped
    /// yaw and pitch, applied as a local rotation so the eye turns with the
    /// moving carrier. <see cref="Kick"/> adds a flinch on top of the clamped
    /// look that decays back to zero.
    /// </summary>
    public class RideLook : MonoBehaviour
    {
        [SerializeField] private float mouseSensitivity = 0.10f;
        [SerializeField] private float stickSensitivity = 120f;
        [SerializeField] private Vector2 yawLimits = new Vector2(-115f, 115f);
        [SerializeField] private Vector2 pitchLimits = new Vector2(-30f, 40f);
        [SerializeField] private float initialPitch = 4f;

        private InputAction _look;
        private float _yaw, _pitch;
        private Vector3 _kick;

        private void Awake()
        {
            _look = InputSystem.actions.FindAction("Player/Look", throwIfNotFound: true);
            // Yaw starts at zero, facing straight down the carrier's local forward.
            _pitch = initialPitch;
        }

        public void Kick(Vector3 degrees) => _kick += degrees;

        private void Update()
        {
            Vector2 raw = _look.ReadValue<Vector2>();
            bool pointer = _look.activeControl?.device is Pointer;
            Vector2 delta = pointer ? raw * mouseSensitivity : raw * (stickSensitivity * Time.deltaTime);
            _yaw = Mathf.Clamp(_yaw + delta.x, yawLimits.x, yawLimits.y);
            // Up input lowers the pitch, raising the view; both axes are clamped before the kick
            // is added, so a kick can go past the limits.
            _pitch = Mathf.Clamp(_pitch - delta.y, pitchLimits.x, pitchLimits.y);

            // The flinch decays back to zero.
            _kick = Vector3.Lerp(_kick, Vector3.zero, 1f - Mathf.Exp(-2.5f * Time.deltaTime));
            transform.localRotation = Quaternion.Euler(_pitch + _kick.x, _yaw + _kick.y, _kick.z);
        }
    }
}
