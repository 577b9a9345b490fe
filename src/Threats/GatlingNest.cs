/*
 * A nest turns its yaw and pitch pivots each frame toward a point ahead of the current player's
 * motion. It acts only while that player is alive, in range and ahead of it. A state machine moves
 * from Tracking to WindUp once there is sight and the aim is inside the cone, then to Firing for a
 * fixed burst, then to Cooldown and back to Tracking. Each round is a raycast against solid
 * layers. A lethal hit hands over to the kill cam; any other hit damages an IDamageable. The laser
 * follows the muzzle and thickens during wind-up and firing.
 */
using GALMETO.Audio;
using GALMETO.Game;
using GALMETO.Player;
using UnityEngine;

namespace GALMETO.Threats
{
    /// <summary>
    /// A gun nest that engages the player ahead of it. Aims at the player's predicted position,
    /// telegraphs winding up a burst with its laser, shoots on a spread arc, then cools down.
    /// </summary>
    public class GatlingNest : MonoBehaviour
    {
        private const int ShotBlockerMask = Layers.SolidMask;

        [Header("Targeting")]
        [SerializeField] private float range = 55f;
        [SerializeField] private float turnSpeed = 38f;
        [SerializeField] private float leadTime = 0.12f;
        [SerializeField] private float fireCone = 6f;

        [Header("Firing")]
        [SerializeField] private float windUp = 0.7f;
        [SerializeField] private float burstDuration = 1.8f;
        [SerializeField] private float cooldown = 1.4f;
        [SerializeField] private float fireRate = 14f;
        [SerializeField] private float spread = 1.4f;
        [SerializeField] private float damage = 12f;
        [Tooltip("Speed of the killing round the kill cam follows (m/s).")]
        [SerializeField] private float killShotSpeed = 120f;

        [SerializeField] private Transform yawPivot;
        [SerializeField] private Transform pitchPivot;
        [SerializeField] private Transform muzzle;
        [SerializeField] private LineRenderer laser;

        private enum State { Idle, Tracking, WindUp, Firing, Cooldown }

        private State _state;
        private float _stateTime;
        private float _nextShot;
        private float _nextBurstSound;

        private void Update()
        {
            // No gunfire into the corpse — the kill cam speaks for itself.
            if (KillCam.IsPlaying)
            {
                return;
            }

            PlayerController player = PlayerController.Current;
            bool playerLive = player != null && !player.Health.IsDead && InRange(player);

            if (!playerLive)
            {
                // Idle also resets _stateTime. On the next live frame Idle passes straight to
                // Tracking, so each new engagement needs a full wind-up again.
                SetState(State.Idle);
                UpdateLaser(false);
                return;
            }

            // Predictive aim: aim where the player will be shortly.
            Vector3 aimAt = player.AimPosition + player.Motor.Velocity * leadTime;
            float angleToTarget = AimTowards(aimAt);
            bool hasSight = HasLineOfSight(player);

            // The timer advances before the switch, and SetState zeroes it. Each timeout is
            // therefore measured from entry into the current state.
            _stateTime += Time.deltaTime;

            switch (_state)
            {
                case State.Idle:
                    SetState(State.Tracking);
                    break;
                case State.Tracking:
                    if (hasSight && angleToTarget < fireCone)
                    {
                        SetState(State.WindUp);
                    }
                    break;
                case State.WindUp:
                    if (_stateTime >= windUp)
                    {
                        SetState(State.Firing);
                    }
                    break;
                case State.Firing:
                    // _nextShot is an absolute time that is not reset on entering Firing, so the
                    // first round of a burst fires at once. At fireRate 14 the gap is about 0.071
                    // s, which gives roughly 25 rounds in a 1.8 s burst. At most one round fires
                    // per frame.
                    if (Time.time >= _nextShot)
                    {
                        Fire();
                        _nextShot = Time.time + 1f / fireRate;
                    }
                    if (_stateTime >= burstDuration)
                    {
                        SetState(State.Cooldown);
                    }
                    break;
                case State.Cooldown:
                    if (_stateTime >= cooldown)
                    {
                        SetState(State.Tracking);
                    }
                    break;
            }

            UpdateLaser(true);
        }

        private bool InRange(PlayerController player)
        {
            Vector3 toPlayer = player.transform.position - transform.position;
            // Only engages while the player is ahead of it — behind the nest is beyond its arc.
            return toPlayer.z < -1.5f && toPlayer.sqrMagnitude < range * range;
        }

        private void SetState(State state)
        {
            // Repeating the same state leaves _stateTime running, which matters because Idle is
            // requested every frame while no player is live.
            if (_state == state)
            {
                return;
            }
            _state = state;
            _stateTime = 0f;
        }

        private float AimTowards(Vector3 target)
        {
            Vector3 toTarget = target - pitchPivot.position;

            Vector3 flat = new Vector3(toTarget.x, 0f, toTarget.z);
            Quaternion yawGoal = Quaternion.LookRotation(flat);
            yawPivot.rotation = Quaternion.RotateTowards(yawPivot.rotation, yawGoal, turnSpeed * Time.deltaTime);

            // The sign is negated because a positive X rotation tips forward downward. A target 10
            // up and 10 away gives atan2 = 45°, so the pitch is −45° and tilts up.
            float pitchDeg = -Mathf.Atan2(toTarget.y, flat.magnitude) * Mathf.Rad2Deg;
            Quaternion pitchGoal = Quaternion.Euler(pitchDeg, 0f, 0f);
            pitchPivot.localRotation = Quaternion.RotateTowards(pitchPivot.localRotation, pitchGoal, turnSpeed * Time.deltaTime);

            // The angle is taken from where the muzzle points now, not from the goal. It shrinks
            // only as the pivots actually turn at turnSpeed degrees per second.
            return Vector3.Angle(muzzle.forward, toTarget);
        }

        private bool HasLineOfSight(PlayerController player)
        {
            Vector3 origin = muzzle.position;
            Vector3 target = player.AimPosition;
            if (Physics.Linecast(origin, target, out RaycastHit hit, ShotBlockerMask, QueryTriggerInteraction.Ignore))
            {
                // Only hitting the player counts as sight.
                return hit.collider.GetComponentInParent<PlayerController>() != null;
            }
            // Nothing solid in between counts as clear sight.
            return true;
        }

        private void Fire()
        {
            // Pitch and yaw each get an independent random offset of up to ±spread degrees,
            // applied in muzzle space.
            Vector3 spreadDir =
                Quaternion.Euler(Random.Range(-spread, spread), Random.Range(-spread, spread), 0f) *
                Vector3.forward;
            Vector3 direction = muzzle.rotation * spreadDir;

            Vector3 from = muzzle.position;
            Vector3 to = from + direction * range;

            if (Physics.Raycast(from, direction, out RaycastHit hit, range, ShotBlockerMask, QueryTriggerInteraction.Ignore))
            {
                // A miss leaves `to` at full range so the tracer still draws.
                to = hit.point;
                // A round that would kill the player hands over to the kill cam, which starts
                // at the muzzle.
                var killing = new DamageInfo(damage, DeathCause.Gunfire, hit.point,
                    direction * 3f + Vector3.up, this);
                if (Bullet.TryKillShot(from, in hit, in killing, killShotSpeed))
                {
                    // A kill shot skips the damage and the tracer, but still plays the throttled
                    // report.
                    PlayShotSound(from);
                    return;
                }

                if (hit.collider.GetComponentInParent<IDamageable>() is { } damageable)
                {
                    // A normal hit pushes far less than a killing round, which carries direction ×
                    // 3 plus an upward kick.
                    var info = new DamageInfo(damage, DeathCause.Gunfire, hit.point, direction * 0.6f, this);
                    damageable.TakeDamage(in info);
                }
            }

            if (Effects.Instance != null)
            {
                Effects.Instance.Tracer(from, to);
            }

            // One burst report per sound length, not one per round.
            PlayShotSound(from);
        }

        private void PlayShotSound(Vector3 origin)
        {
            if (SfxPlayer.Instance == null || Time.time < _nextBurstSound)
            {
                return;
            }

            SfxPlayer.Instance.Play(SfxId.MgBurst, origin);
            // The next report is allowed after 90% of the clip's length, so consecutive reports
            // overlap slightly and the burst sounds continuous.
            _nextBurstSound = Time.time + ProceduralSfx.Duration(SfxId.MgBurst) * 0.9f;
        }

        private void UpdateLaser(bool on)
        {
            if (laser == null)
            {
                return;
            }

            // The beam is hidden while Idle, as well as when the caller turns it off.
            laser.enabled = on && _state != State.Idle;
            if (!laser.enabled)
            {
                return;
            }

            Vector3 from = muzzle.position;
            Vector3 to = from + muzzle.forward * range;
            // The beam uses the muzzle's forward without spread, so it marks the nominal aim line
            // rather than where individual rounds go.
            if (Physics.Raycast(from, muzzle.forward, out RaycastHit hit, range, ShotBlockerMask, QueryTriggerInteraction.Ignore))
            {
                to = hit.point;
            }

            laser.SetPosition(0, from);
            laser.SetPosition(1, to);

            // Thicker beam while it's about to fire or firing.
            float width = (_state == State.WindUp || _state == State.Firing) ? 0.05f : 0.02f;
            laser.widthMultiplier = width;
        }
    }
}
