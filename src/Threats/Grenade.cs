using GALMETO.Game;
using GALMETO.Player;
using UnityEngine;

namespace GALMETO.Threats
{
    /// <summary>
    /// A thrown grenade. Shows its blast ring once it touches down and detonates when its fuse
    /// runs out; all damage comes from the shared Explosion.Detonate.
    /// </summary>
    [RequireComponent(typeof(Rigidbody))]
    public class Grenade : MonoBehaviour
    {
        [SerializeField] private float fuse = 2.4f;
        [SerializeField] private float radius = 5f;
        [SerializeField] private float lethalRadius = 2.2f;
        [SerializeField] private float maxDamage = 75f;

        private float _explodeAt;
        private TelegraphRing _ring;
        private bool _killCam;

        public Rigidbody Body { get; private set; }

        /// <summary>
        /// The blast centre sits 0.3 m above the grenade's pivot.
        /// </summary>
        private Vector3 BlastPosition => transform.position + Vector3.up * 0.3f;

        private void Awake()
        {
            Body = GetComponent<Rigidbody>();
            // The fuse counts from spawn, not from landing, so a long flight leaves less time on
            // the ground.
            _explodeAt = Time.time + fuse;
        }

        private void OnCollisionEnter(Collision collision)
        {
            // The ground ring appears on first contact.
            if (_ring == null && Effects.Instance != null)
            {
                // _ring doubles as the "has landed" flag. It is only set on the first collision,
                // and only if Effects exists.
                _ring = Effects.Instance.CreateRing(transform, radius);
            }
        }

        private void Update()
        {
            // Once the grenade has landed, a certain kill hands the rest of the fuse to the kill cam.
            if (!_killCam && _ring != null)
            {
                CheckCertainKill();
            }

            if (Time.time < _explodeAt)
            {
                return;
            }

            Explosion.Detonate(BlastPosition, radius, lethalRadius, maxDamage, DeathCause.Grenade, this);
            Destroy(gameObject);
        }

        private void CheckCertainKill()
        {
            PlayerController player = PlayerController.Current;
            // Must be resting on the ground: a rolling grenade can still end up somewhere else.
            if (Body.linearVelocity.sqrMagnitude <= 1f &&
                KillPrediction.IsInescapable(player, BlastPosition, lethalRadius, _explodeAt - Time.time))
            {
                // If TryBegin fails, the check repeats every frame until it succeeds or the fuse
                // ends.
                _killCam = KillCam.TryBegin(new KillShot
                {
                    Subject = transform,
                    Source = this,
                    Back = 1.6f,
                    Height = 0.35f,
                    Flat = true,
                });
            }
        }
    }
}
