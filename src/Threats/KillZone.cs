using GALMETO.Player;
using UnityEngine;

namespace GALMETO.Threats
{
    /// <summary>Trigger volume that kills the player on entry.</summary>
    public class KillZone : MonoBehaviour
    {
        [SerializeField] private DeathCause cause = DeathCause.Fall;

        private void OnTriggerEnter(Collider other)
        {
            // GetComponentInParent lets any child collider of the player trigger the zone. Entry
            // always kills, whatever the health.
            var player = other.GetComponentInParent<PlayerController>();
            if (player != null)
                player.Health.Kill(cause);
        }
    }
}
