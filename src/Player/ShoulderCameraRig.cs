using UnityEngine;

namespace GALMETO.Player
{
    /// <summary>
    /// Third-person shoulder camera. This rig owns only the *rotation* of the camera target,
    /// so camera and movement yaw independently.
    /// Kept free of the Input System so it can also be driven by code (cutscenes, the AI).
    /// </summary>
    public class ShoulderCameraRig : MonoBehaviour
    {
        [SerializeField] private float mouseSensitivity = 0.1f;
        [SerializeField] private float stickSensitivity = 160f;   // deg/s
        [SerializeField] private float minPitch = -35f;
        [SerializeField] private float maxPitch = 60f;
        [SerializeField] private float initialPitch = 8f;
        [SerializeField] private bool lockCursor = true;

        /// <summary>Transform with the over-the-shoulder local offset; children (the collider) attach here.</summary>
        [SerializeField] private Transform cameraTarget;

        public float Yaw { get; private set; }
        public Transform CameraTarget => cameraTarget;

        /// <summary>
        /// Pitch is kept here rather than read back from the transform, so the clamp range is not
        /// broken by Euler angle wrap.
        /// </summary>
        private float _pitch;

        private void Awake()
        {
            Yaw = transform.eulerAngles.y;
            _pitch = initialPitch;
        }

        private void OnEnable()
        {
            if (lockCursor)
            {
                // Locking hides the cursor only when enabled; disabling always frees it, so a
                // disabled rig never leaves the mouse captured.
                Cursor.lockState = CursorLockMode.Locked;
                Cursor.visible = false;
            }
        }

        private void OnDisable()
        {
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }

        /// <summary>Lets gameplay point the camera (e.g. face the dive direction).</summary>
        public void SetView(float yaw, float pitch)
        {
            // Wrapped to 0..360 so Yaw stays in one range for the motor's view rotation.
            Yaw = Mathf.Repeat(yaw, 360f);
            _pitch = Mathf.Clamp(pitch, minPitch, maxPitch);
        }

        /// <param name="isPointerDelta">True for mouse motion (counts), false for a gamepad stick (a rate).</param>
        public void AddLook(Vector2 look, bool isPointerDelta)
        {
            // Mouse deltas are already per frame, so only the stick is scaled by deltaTime: full
            // stick turns 160 degrees per second at any frame rate.
            Vector2 d = isPointerDelta ? look * mouseSensitivity : look * (stickSensitivity * Time.deltaTime);

            Yaw = Mathf.Repeat(Yaw + d.x, 360f);
            // Subtracted so pushing up lowers the pitch angle, which tilts the camera upward.
            _pitch = Mathf.Clamp(_pitch - d.y, minPitch, maxPitch);
        }

        private void LateUpdate()
        {
            // Only rotation here; CinemachineCamera (child) handles framing and collision.
            cameraTarget.rotation = Quaternion.Euler(_pitch, Yaw, 0f);
        }
    }
}
