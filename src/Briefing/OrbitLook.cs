using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.InputSystem;

namespace GALMETO.Briefing
{
    /// <summary>
    /// Pans a Cinemachine orbit camera with the Player/Look action. Stick and
    /// keyboard look arrive as a steady value, so they are scaled by time;
    /// pointer look is already a delta per frame. The vertical axis is
    /// clamped to its range.
    /// </summary>
    public class OrbitLook : MonoBehaviour
    {
        [SerializeField] private CinemachineOrbitalFollow orbit;

        // Degrees per pointer count.
        [SerializeField] private float mouseSensitivity = 0.15f;

        // Degrees per second at full stick deflection.
        [SerializeField] private float stickSensitivity = 160f;

        private InputAction _look;

        // A requested swing eases both axes to their targets at one angular
        // speed; look input is ignored until it arrives.
        private Vector2 _swingTarget;
        private float _swingSpeed;
        private bool _swinging;

        private void Awake()
        {
            _look = InputSystem.actions.FindAction("Player/Look", throwIfNotFound: true);
        }

        /// <summary>Glides the view to an absolute orbit angle over a duration.</summary>
        public void SwingTo(Vector2 view, float duration)
        {
            _swingTarget = view;
            // The swing speed comes from the larger of the two gaps, so both axes arrive together;
            // a zero duration is treated as 0.01 s.
            float horizontal = Mathf.Abs(Mathf.DeltaAngle(orbit.HorizontalAxis.Value, view.x));
            _swingSpeed = Mathf.Max(horizontal, Mathf.Abs(orbit.VerticalAxis.Value - view.y))
                / Mathf.Max(0.01f, duration);
            _swinging = true;
        }

        private void Update()
        {
            if (_swinging)
            {
                // InputAxis is a struct: it is edited as a copy and written back.
                InputAxis h = orbit.HorizontalAxis;
                InputAxis v = orbit.VerticalAxis;
                float step = _swingSpeed * Time.deltaTime;
                // Horizontal is kept in [-180, 180) after moving by the shorter way round.
                h.Value = Mathf.Repeat(Mathf.MoveTowardsAngle(h.Value, _swingTarget.x, step) + 180f, 360f) - 180f;
                v.Value = Mathf.MoveTowards(v.Value, _swingTarget.y, step);
                orbit.HorizontalAxis = h;
                orbit.VerticalAxis = v;
                // Swinging ends within 0.1 degrees on both axes; until then look input is ignored.
                _swinging = Mathf.Abs(Mathf.DeltaAngle(h.Value, _swingTarget.x)) > 0.1f
                    || Mathf.Abs(v.Value - _swingTarget.y) > 0.1f;
                return;
            }
            Vector2 raw = _look.ReadValue<Vector2>();
            // A mouse delta already covers the frame, so only stick and keyboard input are scaled
            // by deltaTime.
            bool pointer = _look.activeControl?.device is Pointer;
            Vector2 degrees = pointer
                ? raw * mouseSensitivity
                : raw * (stickSensitivity * Time.deltaTime);
            AddLook(degrees);
        }

        /// <summary>Orbits the camera by a yaw/pitch delta in degrees.</summary>
        public void AddLook(Vector2 degrees)
        {
            InputAxis h = orbit.HorizontalAxis;
            h.Value = Mathf.Repeat(h.Value + degrees.x + 180f, 360f) - 180f;
            orbit.HorizontalAxis = h;

            InputAxis v = orbit.VerticalAxis;
            // The vertical sign is inverted, so pushing up lowers the axis value; it is clamped to
            // the axis range.
            v.Value = Mathf.Clamp(v.Value - degrees.y, v.Range.x, v.Range.y);
            orbit.VerticalAxis = v;
        }
    }
}
