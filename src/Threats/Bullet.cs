using GALMETO.Game;
using GALMETO.Player;
using UnityEngine;

namespace GALMETO.Threats
{
    /// <summary>
    /// Visual tracer that steers to a moving target, so gunfire reads against a
    /// sprinting player. Its damage is applied when it reaches the target.
    /// </summary>
    public class Bullet : MonoBehaviour
    {
        private Transform _target;
        private Vector3 _localPoint;
        private float _speed;
        private DamageInfo _info;
        private bool _done;

        /// <summary>
        /// If this shot will kill the player, fires a tracer carrying the damage
        /// and starts the kill-cam following it. Returns false otherwise and
        /// leaves normal shot handling alone.
        /// </summary>
        public static bool TryKillShot(Vector3 origin,
            in RaycastHit hit, in DamageInfo info, float speed)
        {
            var player = hit.collider.GetComponentInParent<PlayerController>();
            // Only fatal hits become tracers; every other hit is left to the caller, which must
            // still apply its damage.
            if (player == null || Effects.Instance == null || KillCam.Instance == null ||
                !KillPrediction.IsFatalHit(player.Health.Health, info.Amount)) return false;
            // The tracer carries the damage, so the kill lands only when it arrives, after the
            // kill-cam has started following it.
            var bullet = Effects.Instance.FireBullet(origin, player.transform,
                hit.point, speed, info);
            KillCam.TryBegin(new KillShot
            {
                Subject = bullet.transform,
                Source = info.Source,
                Back = 1f,
                Height = 0.12f,
                Side = 0.4f,
            });
            return true;
        }

        internal void Launch(Transform target, Vector3 hitPoint, float speed,
            in DamageInfo info)
        {
            _target = target;
            // Stored in the target's local space so the tracer keeps aiming at the same spot on
            // the body as the player moves.
            _localPoint = target.InverseTransformPoint(hitPoint);
            _speed = speed;
            _info = info;
            transform.rotation = Quaternion.LookRotation(hitPoint - transform.position);
        }

        private void Update()
        {
            if (_done) return;
            // The target was destroyed before impact, so the tracer is dropped and its damage
            // never applied.
            if (_target == null)
            {
                Destroy(gameObject);
                return;
            }
            var end = _target.TransformPoint(_localPoint);
            var toward = end - transform.position;
            float step = _speed * Time.deltaTime;
            // Moves at a fixed speed while the remaining distance exceeds one frame's step;
            // otherwise it snaps to the target and hits this frame.
            if (toward.magnitude > step)
            {
                transform.SetPositionAndRotation(transform.position + toward.normalized * step,
                    Quaternion.LookRotation(toward));
                return;
            }
            transform.position = end;
            // Set before the damage call so later frames never apply the hit twice during the
            // half-second delay before removal.
            _done = true;
            var info = _info;
            // Impact point is where the tracer actually arrived, not the original raycast hit.
            info.Point = end;
            _target.GetComponentInParent<IDamageable>()?.TakeDamage(info);
            var fx = Effects.Instance;
            if (fx != null)
                fx.Play(fx.Blood, end, Quaternion.LookRotation(-toward.normalized + Vector3.up * 0.2f),
                    1f, 3f);
            // Hide the trail, then remove the tracer shortly after.
            foreach (var trail in GetComponentsInChildren<LineRenderer>())
                trail.enabled = false;
            Destroy(gameObject, 0.5f);
        }
    }
}
