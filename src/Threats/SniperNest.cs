using GALMETO.Audio;
using GALMETO.Game;
using GALMETO.Player;
using UnityEngine;

namespace GALMETO.Threats
{
    /// <summary>Turret on a gantry: a flickering red glint on the target, a steady laser, then the shot, with a reload between.</summary>
    public class SniperNest : MonoBehaviour
    {
        private enum State
        {
            Idle,
            Aiming,
            Locked,
            Reload
        }

        [Header("Targeting")]
        [SerializeField] private float range = 90f;
        [SerializeField] private float turnSpeed = 25f;
        [Tooltip("From first sight to the shot, lock included.")]
        [SerializeField] private float aimTime = 1.5f;
        [Tooltip("The aim stops tracking this long before the shot: the dodge window.")]
        [SerializeField] private float lockTime = 0.3f;
        [SerializeField] private float reloadTime = 4f;

        [Header("Shot")]
        [SerializeField] private float damage = 60f;
        [SerializeField] private float impulse = 1.5f;
        [Tooltip("Speed of the killing round the kill cam follows (m/s).")]
        [SerializeField] private float killShotSpeed = 250f;

        [Header("Telegraph")]
        [SerializeField] private Vector2 glintSize = new Vector2(0.15f, 0.5f);
        [SerializeField] private Vector2 laserWidth = new Vector2(0.006f, 0.025f);

        [SerializeField] private Transform yawPivot;
        [SerializeField] private Transform pitchPivot;
        [SerializeField] private Transform muzzle;
        [SerializeField] private LineRenderer laser;
        [SerializeField] private Transform glint;

        private State _state;
        private float _stateTime;

        private void Start()
        {
            UpdateTelegraph();
        }

        private void Update()
        {
            // The nest holds still while a kill cam plays.
            if (KillCam.IsPlaying)
                return;

            var player = PlayerController.Current;
            // Losing sight or range cancels only Aiming. Once Locked, the shot fires anyway.
            bool target = player != null && !player.Health.IsDead && InRange(player) && HasLineOfSight(player);
            _stateTime += Time.deltaTime;

            switch (_state)
            {
                case State.Idle:
                    if (target)
                        SetState(State.Aiming);
                    break;
                case State.Aiming:
                    if (!target)
                        SetState(State.Idle);
                    else
                    {
                        AimTowards(player.AimPosition);
                        // Tracking lasts aimTime - lockTime, 1.2 s by default. Then the aim
                        // freezes for lockTime, and a dodge in that window dodges the shot.
                        if (_stateTime >= aimTime - lockTime)
                            SetState(State.Locked);
                    }
                    break;
                case State.Locked:
                    if (_stateTime >= lockTime)
                    {
                        Fire();
                        SetState(State.Reload);
                    }
                    break;
                case State.Reload:
                    if (_stateTime >= reloadTime)
                        SetState(State.Idle);
                    break;
            }

            UpdateTelegraph();
        }

        private bool InRange(PlayerController player)
        {
            var to = player.transform.position - transform.position;
            // Only targets a player who is past the nest along -z.
            return to.z < -1.5f && to.sqrMagnitude < range * range;
        }

        private bool HasLineOfSight(PlayerController player)
        {
            // A hit counts as line of sight when the first thing hit belongs to the player. Any
            // other collider on layers 0 or 8 blocks the shot.
            return !Physics.Linecast(muzzle.position, player.AimPosition, out var hit, Layers.SolidMask, QueryTriggerInteraction.Ignore) ||
                   hit.collider.GetComponentInParent<PlayerController>() != null;
        }

        private void SetState(State state)
        {
            _state = state;
            _stateTime = 0f;
        }

        private void AimTowards(Vector3 target)
        {
            var toTarget = target - pitchPivot.position;
            var flat = new Vector3(toTarget.x, 0f, toTarget.z);
            if (flat.sqrMagnitude < 0.01f)
                return;

            float step = turnSpeed * Time.deltaTime;
            // Yaw and pitch share one turn rate in degrees per second. A fast-moving target can
            // outpace the aim, and the shot then misses.
            yawPivot.rotation = Quaternion.RotateTowards(yawPivot.rotation, Quaternion.LookRotation(flat), step);

            // The angle is negated because a positive X rotation pitches down. The result is
            // clamped to 20° up and 40° down.
            float downPitch = -Mathf.Atan2(toTarget.y, flat.magnitude) * Mathf.Rad2Deg;
            pitchPivot.localRotation = Quaternion.RotateTowards(pitchPivot.localRotation,
                Quaternion.Euler(Mathf.Clamp(downPitch, -20f, 40f), 0f, 0f), step);
        }

        private void Fire()
        {
            var origin = muzzle.position;
            var dir = muzzle.forward;
            // The shot reaches 1.5× range, so a target that backs off after the lock can still be
            // hit.
            var end = origin + dir * range * 1.5f;
            var fx = Effects.Instance;
            if (fx != null)
                fx.Play(fx.MuzzleFlash, origin, muzzle.rotation, 1.5f, 0.5f);
            if (SfxPlayer.Instance != null)
                SfxPlayer.Instance.Play(SfxId.SniperShot, origin);

            if (Physics.Raycast(origin, dir, out var hit, range * 1.5f, Layers.SolidMask, QueryTriggerInteraction.Ignore))
            {
                end = hit.point;
                // This hit carries a fixed knockback of dir×6 + up×1.5 instead of the impulse
                // field. It only takes effect when the kill cam accepts the shot.
                var info = new DamageInfo(damage, DeathCause.Sniper, hit.point, dir * 6f + Vector3.up * 1.5f, this);
                // A killing hit hands over to the kill cam, which plays the round itself.
                if (Bullet.TryKillShot(origin, hit, info, killShotSpeed))
                    return;
                var target = hit.collider.GetComponentInParent<IDamageable>();
                target?.TakeDamage(new DamageInfo(damage, DeathCause.Sniper, hit.point, dir * impulse, this));
                // Dirt plays only on colliders that cannot take damage.
                if (fx != null && target == null)
                    fx.Play(fx.Dirt, hit.point, Quaternion.LookRotation(hit.normal), 0.3f);
            }

            if (fx != null)
                fx.LongTracer(origin, end, 400f, 12f);
        }

        private void UpdateTelegraph()
        {
            bool telegraph = _state is State.Aiming or State.Locked;
            // t grows with aim progress, holds at 1 while locked and is 0 otherwise. It drives
            // both the glint size and the laser width.
            float t = _state == State.Locked ? 1f :
                      _state == State.Aiming ? Mathf.Clamp01(_stateTime / (aimTime - lockTime)) : 0f;

            if (glint != null)
            {
                glint.gameObject.SetActive(telegraph);
                float flicker = _state == State.Locked
                    ? 0.75f + 0.25f * Mathf.Sin(Time.time * 60f)
                    : 0.85f + 0.15f * Mathf.Sin(Time.time * 9f);
                glint.localScale = Vector3.one * (Mathf.Lerp(glintSize.x, glintSize.y, t) * flicker);
            }

            if (laser == null)
                return;
            laser.enabled = telegraph;
            if (!telegraph)
                return;
            var origin = muzzle.position;
            var end = origin + muzzle.forward * range;
            // The laser follows the muzzle, not the target, so during the lock it shows exactly
            // where the shot will go.
            if (Physics.Raycast(origin, muzzle.forward, out var hit, range, Layers.SolidMask, QueryTriggerInteraction.Ignore))
                end = hit.point;
            laser.SetPosition(0, origin);
            laser.SetPosition(1, end);
            // The width grows with t squared, so the laser stays thin for most of the aim and
            // widens sharply near the lock.
            laser.widthMultiplier = Mathf.Lerp(laserWidth.x, laserWidth.y, t * t);
        }
    }
}
