using GALMETO.Audio;
using GALMETO.Game;
using GALMETO.Player;
using UnityEngine;

namespace GALMETO.Threats
{
    /// <summary>Hovering drone that locks onto the player, flashes, and dives to explode.</summary>
    public class KamikazeDrone : MonoBehaviour
    {
        /// <summary>
        /// Order matters: the drone only moves forward through these states, except Approach
        /// falling back to Loiter when the player is lost.
        /// </summary>
        private enum State
        {
            Loiter,
            Approach,
            LockOn,
            Dive
        }

        [SerializeField] private Transform body;
        [SerializeField] private Transform[] rotors;
        [SerializeField] private Renderer statusLight;
        [SerializeField] private LineRenderer lockBeam;

        [SerializeField] private float loiterHeight = 14f;
        [SerializeField] private float detectRange = 55f;
        [SerializeField] private float approachSpeed = 13f;
        [SerializeField] private float hoverHeight = 7f;
        [SerializeField] private float hoverAhead = 6f;
        [SerializeField] private float lockTime = 1.1f;
        [SerializeField] private float diveSpeed = 24f;
        [SerializeField] private float radius = 4f;
        [SerializeField] private float lethalRadius = 1.8f;
        [SerializeField] private float maxDamage = 70f;

        private State _state;
        private float _stateTime;
        private Vector3 _lockPoint;
        private Vector3 _velocity;
        private Material _lightMat;
        private AudioSource _buzz;
        private bool _killCam;

        private void Start()
        {
            // The body starts loiterHeight above the spawn transform, so the spawn point marks the
            // ground below the drone, not the drone itself.
            body.position = transform.position + Vector3.up * loiterHeight;
            if (statusLight != null)
                _lightMat = statusLight.material;
            if (lockBeam != null)
                lockBeam.enabled = false;
            if (SfxPlayer.Instance != null)
                _buzz = SfxPlayer.Instance.AttachLoop(SfxId.DroneBuzz, body, 0.8f, 4f, 80f);
        }

        private void Update()
        {
            foreach (var rotor in rotors)
                rotor.Rotate(0f, 2400f * Time.deltaTime, 0f, Space.Self);

            // The player may be null or dead in any state, so each state checks it before use.
            var player = PlayerController.Current;
            _stateTime += Time.deltaTime;
            float dt = Time.deltaTime;

            switch (_state)
            {
                case State.Loiter:
                    body.position += Vector3.up * (Mathf.Sin(Time.time * 2f) * 0.3f * dt);
                    if (player != null && !player.Health.IsDead &&
                        Vector3.Distance(player.transform.position, body.position) < detectRange)
                        SetState(State.Approach);
                    break;

                case State.Approach:
                {
                    if (player == null || player.Health.IsDead)
                    {
                        SetState(State.Loiter);
                        break;
                    }
                    var pv = player.Motor.Velocity;
                    var pv2 = new Vector3(pv.x, 0f, pv.z);
                    // With no horizontal motion, pv2.normalized is zero and the hover point sits
                    // straight above the player. Example: hoverHeight 7 and hoverAhead 6 put it 7
                    // m up and 6 m ahead along the run direction.
                    var target = player.transform.position + Vector3.up * hoverHeight + pv2.normalized * hoverAhead;
                    MoveTowards(target, approachSpeed, dt);
                    FaceTowards(player.transform.position, dt);
                    // The 6 s cap forces a lock even when the hover point is never reached, for
                    // example while the player keeps outrunning the drone.
                    if (Vector3.Distance(body.position, target) < 2f || _stateTime > 6f)
                        SetState(State.LockOn);
                    break;
                }

                case State.LockOn:
                    // Once the player dies or goes missing, the lock point freezes at the last
                    // seen position and the dive still happens.
                    if (player != null && !player.Health.IsDead)
                        _lockPoint = player.transform.position + Vector3.up * 0.5f;
                    // The drone brakes at 20 m/s² during the lock, so from the 13 m/s approach
                    // speed it settles in about 0.65 s, inside the default 1.1 s lock.
                    _velocity = Vector3.MoveTowards(_velocity, Vector3.zero, 20f * dt);
                    body.position += _velocity * dt;
                    FaceTowards(_lockPoint, dt);
                    // The blink rate climbs from 10 to 30 over the lock, which warns of the coming
                    // dive.
                    Blink(10f + 20f * (_stateTime / lockTime));
                    UpdateBeam(true);
                    if (_stateTime >= lockTime)
                        SetState(State.Dive);
                    break;

                case State.Dive:
                {
                    Blink(40f);
                    if (_buzz != null)
                        _buzz.pitch = 1.5f * SfxPlayer.Instance.TimePitch;
                    UpdateBeam(false);
                    // _killCam stays false whenever TryBegin refuses, so the check runs again each
                    // frame of the dive.
                    if (!_killCam)
                        CheckCertainKill(player);

                    var dir = (_lockPoint - body.position).normalized;
                    float step = diveSpeed * dt;
                    // Hitting anything solid within one frame's step detonates early, so the drone
                    // never passes through geometry.
                    if (Physics.SphereCast(body.position, 0.3f, dir, out _, step, Layers.SolidMask, QueryTriggerInteraction.Ignore) ||
                        Vector3.Distance(body.position, _lockPoint) <= step)
                    {
                        Explode();
                        break;
                    }
                    body.position += dir * step;
                    body.rotation = Quaternion.LookRotation(dir);
                    // After 4 s the drone detonates anyway, in case it never reaches the lock
                    // point.
                    if (_stateTime > 4f)
                        Explode();
                    break;
                }
            }
        }

        /// <summary>Arms the kill cam once the blast can no longer be escaped and nothing blocks the rest of the dive.</summary>
        private void CheckCertainKill(PlayerController player)
        {
            var gap = _lockPoint - body.position;
            // The time left is the straight-line gap divided by diveSpeed. Example: 12 m at 24 m/s
            // gives 0.5 s.
            if (!KillPrediction.IsInescapable(player, _lockPoint, lethalRadius, gap.magnitude / diveSpeed))
                return;
            // This cast tests the Default layer only, while the dive itself casts against the
            // solid mask. Any Default obstacle in the way keeps the kill cam off, because the
            // blast would then happen early.
            if (Physics.SphereCast(body.position, 0.3f, gap.normalized, out _, gap.magnitude,
                    1 << Layers.Default, QueryTriggerInteraction.Ignore))
                return;
            _killCam = KillCam.TryBegin(new KillShot
            {
                Subject = body,
                Source = this,
                Back = 2.5f,
                Height = 0.8f
            });
        }

        private void SetState(State state)
        {
            // Leaving the spawn parent before the first move keeps the drone from following a
            // moving parent. The world position is kept.
            if (state == State.Approach && transform.parent != null)
                transform.SetParent(null, true);
            _state = state;
            _stateTime = 0f;
        }

        private void MoveTowards(Vector3 target, float speed, float dt)
        {
            // The desired speed is twice the remaining distance, capped at speed, so the drone
            // slows as it nears the target. Example: 3 m away gives 6 m/s.
            var desired = Vector3.ClampMagnitude((target - body.position) * 2f, speed);
            _velocity = Vector3.MoveTowards(_velocity, desired, 25f * dt);
            body.position += _velocity * dt;
        }

        private void FaceTowards(Vector3 target, float dt)
        {
            var to = target - body.position;
            to.y = 0f;
            if (to.sqrMagnitude < 0.01f)
                return;
            // The forward tilt grows 1.5° per m/s of speed and tops out at 20° from about 13.3
            // m/s.
            var tilt = Quaternion.Euler(Mathf.Clamp(_velocity.magnitude * 1.5f, 0f, 20f), 0f, 0f);
            body.rotation = Quaternion.Slerp(body.rotation, Quaternion.LookRotation(to) * tilt, 6f * dt);
        }

        private void Blink(float rate)
        {
            if (_lightMat == null)
                return;
            bool on = Mathf.Sin(Time.time * rate) > 0f;
            _lightMat.SetColor("_BaseColor", on ? Color.red : new Color(0.2f, 0f, 0f));
            _lightMat.SetColor("_EmissionColor", on ? new Color(6f, 0.3f, 0.2f) : Color.black);
        }

        private void UpdateBeam(bool on)
        {
            if (lockBeam == null)
                return;
            lockBeam.enabled = on;
            if (!on)
                return;
            lockBeam.SetPosition(0, body.position);
            lockBeam.SetPosition(1, _lockPoint);
        }

        private void Explode()
        {
            // The drone is destroyed in the same frame it detonates, so it can never explode
            // twice.
            Explosion.Detonate(body.position, radius, lethalRadius, maxDamage, DeathCause.Drone, this);
            Destroy(gameObject);
        }
    }
}
