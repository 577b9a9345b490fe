using UnityEngine;
using UnityEngine.InputSystem;

namespace GALMETO.Player
{
    /// <summary>
    /// Reads the Input System "Player" action map and feeds the motor and camera every
    /// frame. Keeping input here (rather than inside the motor) means AI can drive the
    /// exact same motor by writing its own <see cref="PlayerMotor.MotorInput"/>.
    /// </summary>
    [DefaultExecutionOrder(-100)]
    public class PlayerInputReader : MonoBehaviour
    {
        [SerializeField] private PlayerMotor motor;
        [SerializeField] private ShoulderCameraRig cameraRig;

        private InputAction _move, _look, _sprint, _jump, _dive;

        private void Awake()
        {
            // Any missing action throws here, so a renamed map entry fails at load rather than
            // leaving a silent control.
            var map = InputSystem.actions;
            _move = map.FindAction("Player/Move", throwIfNotFound: true);
            _look = map.FindAction("Player/Look", throwIfNotFound: true);
            _sprint = map.FindAction("Player/Sprint", throwIfNotFound: true);
            _jump = map.FindAction("Player/Jump", throwIfNotFound: true);
            // The dive is bound to the Crouch action.
            _dive = map.FindAction("Player/Crouch", throwIfNotFound: true);
        }

        /// <summary>
        /// Enables the whole project-wide action asset, not just the Player map.
        /// </summary>
        private void OnEnable() => InputSystem.actions.Enable();

        private void Update()
        {
            Vector2 look = _look.ReadValue<Vector2>();
            // Mouse motion is already a delta; gamepad stick is a rate. Distinguish by device so
            // the camera doesn't apply mouse sensitivity (or vice versa) to the wrong source.
            bool isPointerDelta = _look.activeControl?.device is Pointer;
            // Look is applied before the motor input is built, so ViewYaw below already includes
            // this frame's look.
            cameraRig.AddLook(look, isPointerDelta);

            motor.SetInput(new PlayerMotor.MotorInput
            {
                Move = _move.ReadValue<Vector2>(),
                Sprint = _sprint.IsPressed(),
                Jump = _jump.WasPressedThisFrame(),
                Dive = _dive.WasPressedThisFrame(),
                ViewYaw = cameraRig.Yaw,
            });
        }
    }
}
