using UnityEngine;

using GALMETO.Threats;

namespace GALMETO.Briefing
{
    /// <summary>
    /// A truck of the convoy. The ride sets its speed every frame and it
    /// drives along +z, easing sideways onto its lane and turning a little
    /// into the steer. The road's bumps come out as <see cref="Jolt"/> for the
    /// men on its benches. Once a shell hits it, it burns where it stopped.
    /// </summary>
    public class ConvoyVehicle : MonoBehaviour
    {
        [Tooltip("How quickly x closes on the lane, per second; at 0.8 half the gap closes in under a second.")]
        [SerializeField] private float steerRate = 0.8f;
        [Tooltip("How quickly the body turns to its direction of travel, per second.")]
        [SerializeField] private float turnRate = 4f;

        [Header("Road")]
        [Tooltip("Largest jolt, in metres of lift.")]
        [SerializeField] private float bumpHeight = 0.03f;
        [Tooltip("Bumps per metre of road, roughly.")]
        [SerializeField] private float roughness = 0.6f;

        [Header("Wreck")]
        [SerializeField] private float blastRadius = 7f;
        [Tooltip("Seconds the wreck burns.")]
        [SerializeField] private float burnTime = 40f;
        [Tooltip("Pitch and roll the wreck settles at, in degrees.")]
        [SerializeField] private Vector3 wreckTilt = new Vector3(4f, 0f, 8f);

        /// <summary>Metres a second along +z; set every frame by the ride, ignored once wrecked.</summary>
        public float Speed { get; set; }

        /// <summary>The x it steers toward; starts at the x it was placed at.</summary>
        public float LaneX { get; set; }

        /// <summary>The road's bump this frame, in metres of lift; 0 once wrecked.</summary>
        public float Jolt { get; private set; }

        private float _travelled;
        private float _yaw;
        private bool _wrecked;

        private void Awake()
        {
            // Without this every truck would swerve to x 0 on the first frame.
            LaneX = transform.position.x;
        }

        private void Update()
        {
            if (_wrecked)
            {
                return;
            }

            float dt = Time.deltaTime;
            Vector3 pos = transform.position;
            float x = Mathf.Lerp(pos.x, LaneX, 1f - Mathf.Exp(-steerRate * dt));
            float step = Speed * dt;

            // The body faces where it is going, eased, so a new lane turns it in and straightens
            // it out again instead of snapping.
            float heading = Mathf.Atan2(x - pos.x, step) * Mathf.Rad2Deg;
            _yaw = Mathf.Lerp(_yaw, heading, 1f - Mathf.Exp(-turnRate * dt));
            transform.SetPositionAndRotation(new Vector3(x, pos.y, pos.z + step), Quaternion.Euler(0f, _yaw, 0f));

            // Noise over the road travelled rather than over time, so a faster truck meets the
            // bumps faster and a standing one does not shake.
            _travelled += step;
            Jolt = bumpHeight * (Mathf.PerlinNoise(_travelled * roughness, 0.5f) * 2f - 1f);
        }

        /// <summary>
        /// A shell hits it: it blows up with <paramref name="power"/>, stops
        /// for good and burns. A wreck hit again blows up again.
        /// </summary>
        public void Explode(float power)
        {
            var fx = Effects.Instance;
            if (fx != null)
            {
                fx.Explosion(transform.position + Vector3.up * 1.5f, blastRadius * power, 0.5f * power);
            }

            if (_wrecked)
            {
                return;
            }

            _wrecked = true;
            Speed = 0f;
            Jolt = 0f;
            // Knocked askew on its wheels.
            transform.rotation *= Quaternion.Euler(wreckTilt.x, wreckTilt.y, wreckTilt.z);
            if (fx != null)
            {
                fx.Play(fx.Fire, transform.position + Vector3.up, Quaternion.identity, power, burnTime);
                fx.Play(fx.Smoke, transform.position + Vector3.up * 2f, Quaternion.identity, power, burnTime);
            }
        }
    }
}
