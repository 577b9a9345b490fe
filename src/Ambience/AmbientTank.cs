/*
 * A tank drives forward each frame, spinning its wheels, and swings its turret toward a random
 * ground point on its own side of x = 0. It fires only once the fire timer has passed and the
 * turret is within 3 degrees of that point. Each shot kicks the barrel back along the muzzle axis,
 * plays effects and sound when those singletons exist, asks the director for a delayed strike, and
 * picks a new target. Init sets the speed and an optional lifetime; when that runs out the tank
 * explodes, leaves a wreck and destroys itself.
 */
using GALMETO.Audio;
using GALMETO.Threats;
using UnityEngine;

namespace GALMETO.Ambience
{
    /// <summary>
    /// A tank doing its own thing in the middle distance: it drives on, sweeps its turret and fires now and then at a spot out to
    /// its side. It makes the battlefield read as involving entities and actions that are unrelated to what you are doing - then,
    /// when its time is up, it blows up and leaves a wreck behind.
    /// </summary>
    public class AmbientTank : MonoBehaviour
    {
        [SerializeField] private Transform turret;
        [SerializeField] private Transform barrel;
        [SerializeField] private Transform muzzle;
        [SerializeField] private Transform[] wheels;
        [SerializeField] private float wheelRadius = 0.42f;
        [SerializeField] private float turretSpeed = 22f;
        [SerializeField] private Vector2 fireInterval = new(4f, 9f);
        [SerializeField] private float recoil = 0.45f;
        [SerializeField] private GameObject wreckPrefab;

        private float _speed;
        private float _destroyAt = float.MaxValue, _nextFire, _recoil, _turretYaw;
        private Vector3 _target;
        private Quaternion _turretRest;
        private Vector3 _barrelRestPos, _barrelAxis;

        /// <summary>Called by <see cref="BattlefieldDirector"/> when the tank is spawned.</summary>
        public void Init(float speed, float destroyAfter)
        {
            _speed = speed;
            // A lifetime of zero or less means the tank is never knocked out; Init(5, 20) at time
            // 100 knocks it out at 120.
            _destroyAt = destroyAfter > 0f ? Time.time + destroyAfter : float.MaxValue;
        }

        private void Awake()
        {
            // The turret's rest rotation relative to the hull, so that Update can apply the swept
            // yaw on top of the original pose.
            _turretRest = Quaternion.Inverse(transform.rotation) * turret.rotation;
            // Rest position and firing axis are kept in turret space, so the recoil slide follows
            // the turret as it turns.
            _barrelRestPos = turret.InverseTransformPoint(barrel.position);
            _barrelAxis = turret.InverseTransformDirection(muzzle.forward);
            // The first shot comes sooner than later ones: between 1 second and the longest
            // interval, 1 to 9 seconds by default.
            _nextFire = Time.time + Random.Range(1f, fireInterval.y);
            PickTarget();
        }

        private void Start()
        {
            if (SfxPlayer.Instance != null)
            {
                SfxPlayer.Instance.AttachLoop(SfxId.TankEngine, transform, 0.9f, 8f, 140f);
            }
        }

        private void Update()
        {
            var dt = Time.deltaTime;

            // Drive and spin the wheels.
            var step = _speed * dt;
            transform.position += transform.forward * step;
            // Arc length over radius gives radians: a 0.42 step on a 0.42 wheel is 1 radian, about
            // 57.3 degrees.
            var spin = step / wheelRadius * Mathf.Rad2Deg;
            foreach (var w in wheels)
            {
                w.Rotate(transform.right, spin, Space.World);
            }

            var toTarget = transform.InverseTransformPoint(_target);
            // Yaw of the target in hull space: 0 is straight ahead and positive is to the right.
            var wantYaw = Mathf.Atan2(toTarget.x, toTarget.z) * Mathf.Rad2Deg;
            _turretYaw = Mathf.MoveTowardsAngle(_turretYaw, wantYaw, turretSpeed * dt);
            turret.rotation = transform.rotation * Quaternion.Euler(0f, _turretYaw, 0f) * _turretRest;
            // The barrel returns at 1.5 times the full kick per second, so any kick settles in
            // about 0.67 seconds.
            _recoil = Mathf.MoveTowards(_recoil, 0f, recoil * 1.5f * dt);
            barrel.position = turret.TransformPoint(_barrelRestPos - _barrelAxis * _recoil);

            if (Time.time >= _nextFire && Mathf.Abs(Mathf.DeltaAngle(_turretYaw, wantYaw)) < 3f)
            {
                Fire();
            }

            if (Time.time >= _destroyAt)
            {
                KnockOut();
            }
        }

        private void PickTarget()
        {
            // Mathf.Sign returns 1 for zero, so a tank at x = 0 aims at the positive side.
            var side = Mathf.Sign(transform.position.x);
            _target = new Vector3(side * Random.Range(70f, 130f), 0f, transform.position.z + Random.Range(-60f, 160f));
        }

        private void Fire()
        {
            _nextFire = Time.time + Random.Range(fireInterval.x, fireInterval.y);
            _recoil = recoil;

            var fx = Effects.Instance;
            if (fx != null)
            {
                fx.Play(fx.MuzzleFlash, muzzle.position, muzzle.rotation, 1.6f, 3f);
                fx.Play(fx.Dirt, muzzle.position.Flat(), Quaternion.identity, 0.8f, 3f);
                fx.Shake(muzzle.position, 0.25f);
            }

            if (SfxPlayer.Instance != null)
            {
                SfxPlayer.Instance.Play(SfxId.Cannon, muzzle.position, 1f, 0.08f, false);
            }

            // The shell lands a little off target after a delay that grows with the distance.
            var aim = _target + Random.insideUnitSphere.Flat() * 6f;
            if (BattlefieldDirector.Instance != null)
            {
                // The delay is distance over 400, so a point 200 units away is struck after 0.5
                // seconds.
                BattlefieldDirector.Instance.Strike(aim, Vector3.Distance(muzzle.position, aim) / 400f, 1.2f, false);
            }

            PickTarget();
        }

        private void KnockOut()
        {
            var fx = Effects.Instance;
            if (fx != null)
            {
                fx.Explosion(transform.position + Vector3.up * 1.5f, 8f, 0.5f);
                fx.Play(fx.Sparks, transform.position + Vector3.up * 2f, Quaternion.identity, 2f, 3f);
            }
            if (wreckPrefab != null)
            {
                var director = BattlefieldDirector.Instance;
                // Without a director the wreck is created with no parent.
                var chunk = director != null ? director.ChunkAt(transform.position.z) : null;
                var toward = Vector3.right * Mathf.Sign(transform.position.x);
                var yaw = Quaternion.Euler(0f, Random.Range(-30f, 30f), 0f);
                Instantiate(wreckPrefab, transform.position + toward * Random.Range(5f, 7f), yaw * transform.rotation, chunk);
            }

            Destroy(gameObject);
        }
    }
}
