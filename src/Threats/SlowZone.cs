using GALMETO.Player;
using UnityEngine;

namespace GALMETO.Threats
{
    /// <summary>Barbed wire: slows the player's planar speed and wears them down.</summary>
    public class SlowZone : MonoBehaviour
    {
        [SerializeField, Range(0.05f, 1f)] private float speedMultiplier = 0.35f;
        [SerializeField] private float damagePerSecond = 6f;

        /// <summary>
        /// Only one player is tracked, and the last one to enter wins.
        /// </summary>
        private PlayerController _inside;

        /// <summary>
        /// A player with several colliders fires one enter per collider. Re-applying the slow for
        /// this same source looks intended to be repeat-safe.
        /// </summary>
        private void OnTriggerEnter(Collider other)
        {
            var player = other.GetComponentInParent<PlayerController>();
            if (player == null)
                return;
            _inside = player;
            player.Motor.SetSlow(this, speedMultiplier);
        }

        private void OnTriggerExit(Collider other)
        {
            var player = other.GetComponentInParent<PlayerController>();
            if (player == null)
                return;
            // The first collider of the player to leave clears the slow and ends the damage, even
            // if other colliders are still inside.
            player.Motor.ClearSlow(this);
            _inside = null;
        }

        private void Update()
        {
            if (_inside == null || damagePerSecond <= 0f)
                return;
            // Damage is scaled per frame to give damagePerSecond. Example: 6/s at 60 fps is 0.1
            // per frame.
            var info = new DamageInfo(damagePerSecond * Time.deltaTime, DeathCause.BarbedWire, transform.position);
            _inside.Health.TakeDamage(info);
        }

        /// <summary>
        /// If the zone is destroyed with the player inside, the slow is cleared here, or it would
        /// stay on.
        /// </summary>
        private void OnDestroy()
        {
            if (_inside != null)
                _inside.Motor.ClearSlow(this);
        }
    }
}
