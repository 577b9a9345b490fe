/*
 * Flies a drone in a straight line until a set time, then makes it fall, spin and trail smoke
 * until it crashes. Init sets the velocity, the hit time and a heading, and it must run before the
 * first Update; otherwise the hit time is zero and the drone is hit at once. Update spins the
 * rotors and calls TakeHit once. From then on, each frame adds gravity, casts a ray ahead and
 * either moves the drone or crashes it. A drone that leaves the height or width bounds is
 * destroyed with no crash effects.
 */
using UnityEngine;
using GALMETO.Audio;
using GALMETO.Threats;

namespace GALMETO.Ambience
{
    /// <summary>
    /// A quadcopter that buzzes across the area, gets hit, spins down trailing smoke and crashes
    /// into whatever it meets, or the ground.
    /// </summary>
    public class CrashingDrone : MonoBehaviour
    {
        [SerializeField] private Transform[] rotors;
        [SerializeField] private ParticleSystem smokeTrail;
        [SerializeField] private float gravity = 9f;
        [SerializeField] private float spinRate = 600f;

        private Vector3 _velocity;
        private float _hitAt;
        private bool _hit;
        private AudioSource _buzz;

        public void Init(Vector3 velocity, float hitAfter)
        {
            _velocity = velocity;
            _hitAt = Time.time + hitAfter;
            // Faces along velocity.Flat(), falling back to world forward when its squared length
            // is 0.01 or less, which is a length of 0.1.
            transform.rotation = Quaternion.LookRotation(velocity.Flat().sqrMagnitude > 0.01f ? velocity.Flat() : Vector3.forward);
        }

        private void Start()
        {
            // Clears the trail so that no smoke shows before the hit.
            if (smokeTrail != null) smokeTrail.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            if (SfxPlayer.Instance != null) _buzz = SfxPlayer.Instance.AttachLoop(SfxId.DroneBuzz, transform, 0.7f, 4f, 90f);
        }

        private void Update()
        {
            var dt = Time.deltaTime;
            // Rotors slow from 2400 to 900 degrees per second once the drone is hit.
            foreach (var r in rotors) r.Rotate(0f, (_hit ? 900f : 2400f) * dt, 0f, Space.Self);

            if (!_hit && Time.time >= _hitAt) TakeHit();
            if (_hit)
            {
                // With gravity at 9 and a frame time of 0.02, the downward speed grows by 0.18
                // each frame.
                _velocity += Vector3.down * (gravity * dt);
                transform.Rotate(Vector3.up, spinRate * dt, Space.World);
                // Adds a roll of 30% of spinRate, which is 180 degrees per second at the default
                // of 600.
                transform.Rotate(Vector3.forward, spinRate * 0.3f * dt, Space.Self);
                // Perlin noise is roughly 0 to 1, so the pitch wobbles between about 0.9 and 1.7
                // times TimePitch.
                if (_buzz != null) _buzz.pitch = (0.9f + Mathf.PerlinNoise(Time.time * 8f, 0f) * 0.8f) * SfxPlayer.Instance.TimePitch;
            }

            var move = _velocity * dt;
            // The ray reaches 0.2 past this frame's step so a fast fall cannot pass through a thin
            // collider between frames. Only the Default layer is tested.
            if (Physics.Raycast(transform.position, move.normalized, out var hit, move.magnitude + 0.2f, 1 << Layers.Default, QueryTriggerInteraction.Ignore)
                || transform.position.y + move.y <= 0.1f)
            {
                // If the ray missed, the crash came from the height test, so the impact goes to
                // ground level under the drone.
                Crash(hit.collider != null ? hit.point : new Vector3(transform.position.x, 0f, transform.position.z));
                return;
            }
            transform.position += move;
            // A drone that drifts above 120 or beyond 150 on x is removed silently.
            if (transform.position.y > 120f || Mathf.Abs(transform.position.x) > 150f) Destroy(gameObject);
        }

        private void TakeHit()
        {
            _hit = true;
            var fx = Effects.Instance;
            if (fx != null) fx.Play(fx.Sparks, transform.position, Quaternion.identity, 1.2f, 3f);
            if (smokeTrail != null) smokeTrail.Play(true);
            _velocity += Random.insideUnitSphere * 3f;
        }

        private void Crash(Vector3 point)
        {
            ShellStrike.Impact(point, 0.55f, 0.3f);
            var fx = Effects.Instance;
            if (fx != null) fx.Play(fx.Fire, point, Quaternion.identity, 0.6f, Random.Range(6f, 12f));
            if (smokeTrail != null)
            {
                // Detaches the trail and keeps its world position, so the emitted smoke lingers
                // for 4 seconds after the drone is gone.
                smokeTrail.transform.SetParent(null, true);
                smokeTrail.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                Destroy(smokeTrail.gameObject, 4f);
            }
            Destroy(gameObject);
        }
    }
}
