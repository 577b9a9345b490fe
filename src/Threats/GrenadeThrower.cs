using GALMETO.Game;
using GALMETO.Player;
using UnityEngine;

namespace GALMETO.Threats
{
    /// <summary>
    /// The thrower. Arcs a grenade toward where the player will be, from their current position
    /// and velocity, with some scatter around the landing point.
    /// </summary>
    public class GrenadeThrower : MonoBehaviour
    {
        [SerializeField] private Grenade grenadePrefab;
        [SerializeField] private Transform throwPoint;
        [SerializeField] private float minRange = 7f;
        [SerializeField] private float maxRange = 38f;
        [SerializeField] private Vector2 interval = new Vector2(2.2f, 3.8f);
        [SerializeField] private Vector2 flightTime = new Vector2(1.1f, 1.5f);

        [SerializeField, Range(0f, 1.5f)] private float leadFactor = 0.7f;

        [SerializeField] private float scatter = 1.8f;

        private float _nextThrow;

        private void Start()
        {
            // The first throw comes sooner than a normal interval, between 0.3 s and interval.x.
            _nextThrow = Time.time + Random.Range(0.3f, interval.x);
        }

        private void Update()
        {
            PlayerController player = PlayerController.Current;
            if (player == null || player.Health.IsDead || KillCam.IsPlaying || Time.time < _nextThrow)
            {
                return;
            }

            Vector3 toPlayer = player.transform.position - transform.position;
            if (toPlayer.z > -1f) // The thrower only lobs at what is ahead of it — behind is beyond its arc.
            {
                return;
            }

            // Only horizontal distance counts, so height differences don't affect the range check.
            float dist = new Vector2(toPlayer.x, toPlayer.z).magnitude;
            if (dist < minRange || dist > maxRange)
            {
                return;
            }

            Throw(player);
            _nextThrow = Time.time + Random.Range(interval.x, interval.y);
        }

        private void Throw(PlayerController player)
        {
            float time = Random.Range(flightTime.x, flightTime.y);

            // Where the player will be after the flight, if they keep up their current motion.
            Vector3 velocity = player.Motor.Velocity;
            // The lead ignores vertical velocity and is scaled by leadFactor. At 5 m/s, a 1.2 s
            // flight and 0.7 it aims 4.2 m ahead.
            Vector3 target = player.transform.position + new Vector3(velocity.x, 0f, velocity.z) * (time * leadFactor);

            // Scatter is uniform within a disc of radius scatter around the predicted point.
            Vector2 jitter = Random.insideUnitCircle * scatter;
            target += new Vector3(jitter.x, 0f, jitter.y);

            Vector3 origin = throwPoint != null ? throwPoint.position : transform.position + Vector3.up * 1.5f;
            Grenade grenade = Instantiate(grenadePrefab, origin, Random.rotation);

            // s = v0·t + ½·g·t² — solve the launch velocity that lands at target after `time` seconds.
            Vector3 v0 = (target - origin - 0.5f * Physics.gravity * (time * time)) / time;
            grenade.Body.linearVelocity = v0;
            // The random spin is only for looks. Launch velocity alone sets the arc.
            grenade.Body.angularVelocity = Random.insideUnitSphere * 10f;
        }
    }
}
