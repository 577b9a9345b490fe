using Unity.Cinemachine;
using UnityEngine;

using GALMETO.Audio;
using GALMETO.Player;

namespace GALMETO.Game
{
    /// <summary>
    /// Plays a certain kill in slow motion: the camera rides along with the
    /// killer (a tracer, a drone, a mine or grenade about to go off) until it
    /// is gone, holds a short beat, and then gives time, pitch, the camera and
    /// the player's damage lock back. One per run scene.
    /// </summary>
    public class KillCam : MonoBehaviour
    {
        // Enabled only while a shot plays. Nothing follows or aims it: its transform is placed
        // here, and the brain takes it over the shoulder camera because it is the latest one
        // enabled (its priority must be at least the shoulder camera's).
        [SerializeField] private CinemachineCamera shotCamera;

        [Tooltip("Time scale while a shot plays.")]
        [SerializeField, Range(0.05f, 1f)] private float slowScale = 0.2f;
        [Tooltip("Real seconds held on the scene once the killer is gone.")]
        [SerializeField] private float beat = 1.2f;
        [Tooltip("Real seconds after which a shot ends whatever happens.")]
        [SerializeField] private float maxDuration = 6f;
        [Tooltip("How quickly the framing turns with the subject's facing, per real second.")]
        [SerializeField] private float turnRate = 6f;

        public static KillCam Instance { get; private set; }

        /// <summary>True from a successful TryBegin until time is given back.</summary>
        public static bool IsPlaying { get; private set; }

        private KillShot _shot;
        private PlayerHealth _health;
        private Vector3 _facing;
        private float _start;
        private float _goneAt;
        private bool _gone;

        /// <summary>
        /// Starts <paramref name="shot"/> unless one is already playing or the
        /// player is dead. Returns whether it started, so a caller can try
        /// again on a later frame.
        /// </summary>
        public static bool TryBegin(KillShot shot)
        {
            PlayerController player = PlayerController.Current;
            if (Instance == null || IsPlaying || player == null || player.Health.IsDead)
            {
                return false;
            }

            Instance.Begin(shot, player.Health);
            return true;
        }

        private void Awake()
        {
            Instance = this;
        }

        private void OnDestroy()
        {
            if (Instance == this)
            {
                Instance = null;
            }

            // IsPlaying is static and would outlive the scene, so a shot cut short by an unload
            // must clear it, and the next scene must not start in slow motion.
            if (IsPlaying)
            {
                IsPlaying = false;
                SetTimeScale(1f);
            }
        }

        private void Begin(KillShot shot, PlayerHealth health)
        {
            _shot = shot;
            _health = health;
            _start = Time.unscaledTime;
            _gone = false;
            IsPlaying = true;

            // Only the certain killer may land: a stray round or a fall-back shot must not steal
            // the kill the camera is showing.
            _health.LockTo(shot.Source);
            SetTimeScale(slowScale);

            _facing = Facing();
            shotCamera.gameObject.SetActive(true);
            // Placed now, so the first frame already shows the shot rather than a blend from the
            // shoulder.
            Frame();
        }

        /// <summary>Runs after the subjects have moved this frame, so the camera never trails them by one.</summary>
        private void LateUpdate()
        {
            if (!IsPlaying)
            {
                return;
            }

            // Real time throughout: the shot must run at the same pace however slow the world is.
            float now = Time.unscaledTime;
            if (_shot.Subject != null)
            {
                _facing = Vector3.Lerp(_facing, Facing(), 1f - Mathf.Exp(-turnRate * Time.unscaledDeltaTime)).normalized;
                Frame();
            }
            else if (!_gone)
            {
                // The tracer hit or the blast went off; the camera holds where it was for the beat.
                _gone = true;
                _goneAt = now;
            }

            if ((_gone && now - _goneAt >= beat) || now - _start >= maxDuration)
            {
                End();
            }
        }

        /// <summary>The subject's facing, laid on the ground for a Flat shot.</summary>
        private Vector3 Facing()
        {
            Vector3 facing = _shot.Subject.forward;
            if (_shot.Flat)
            {
                facing.y = 0f;
                // A mine or grenade lying nose up has no ground facing; any fixed one frames it.
                facing = facing.sqrMagnitude > 0.0001f ? facing.normalized : Vector3.forward;
            }
            return facing;
        }

        /// <summary>Places the camera Back behind, Height above and Side beside the subject, looking at it.</summary>
        private void Frame()
        {
            Vector3 target = _shot.Subject.position;
            // The facing turned a quarter right about the vertical: "beside" stays level even
            // when the subject dives.
            Vector3 side = new Vector3(_facing.z, 0f, -_facing.x).normalized;
            Vector3 position = target - _facing * _shot.Back + Vector3.up * _shot.Height + side * _shot.Side;
            // Every caller sets Back, so the camera never sits on the subject it looks at.
            shotCamera.transform.SetPositionAndRotation(position, Quaternion.LookRotation(target - position));
        }

        private void End()
        {
            IsPlaying = false;
            SetTimeScale(1f);
            shotCamera.gameObject.SetActive(false);
            _health.LockTo(null);
        }

        private static void SetTimeScale(float scale)
        {
            Time.timeScale = scale;
            // Physics keeps stepping at 50 Hz of real time, so slowed bodies move smoothly instead
            // of in visible steps; 0.02 s is Unity's default step at a time scale of 1.
            Time.fixedDeltaTime = 0.02f * scale;
            if (SfxPlayer.Instance != null)
            {
                SfxPlayer.Instance.SetTimeScale(scale);
            }
        }
    }
}
