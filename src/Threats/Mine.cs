using GALMETO.Game;
using GALMETO.Player;
using UnityEngine;

namespace GALMETO.Threats
{
    /// <summary>Step-triggered mine: flashes briefly, then detonates.</summary>
    public class Mine : MonoBehaviour
    {
        [SerializeField] private Renderer indicator;
        [SerializeField] private float armDelay = 0.35f;
        [SerializeField] private float radius = 4.5f;
        [SerializeField] private float lethalRadius = 2f;
        [SerializeField] private float maxDamage = 80f;
        [SerializeField] private Color armedColor = new Color(4f, 0.2f, 0.1f);

        private bool _triggered;
        private bool _killCam;
        private float _detonateAt;

        /// <summary>Centre of the blast, just above the mine.</summary>
        private Vector3 BlastPosition => transform.position + Vector3.up * 0.2f;

        private void OnTriggerEnter(Collider other)
        {
            // Only the first player entry arms the mine. Later entries, or other bodies, neither
            // re-arm it nor push the fuse back.
            if (_triggered || other.GetComponentInParent<PlayerController>() == null)
                return;
            Arm();
        }

        private void Arm()
        {
            _triggered = true;
            // The fuse is fixed at arming time, so stepping off the mine does not stop it.
            _detonateAt = Time.time + armDelay;
            if (indicator != null)
            {
                // Renderer.material gives this mine its own material copy, so the armed colours
                // never leak to other mines.
                var mat = indicator.material;
                mat.EnableKeyword("_EMISSION");
                mat.SetColor("_EmissionColor", armedColor);
                mat.SetColor("_BaseColor", Color.red);
            }
        }

        private void Update()
        {
            if (!_triggered)
                return;
            // The kill-cam check runs before the detonation test, so on the last frame it sees a
            // zero time left.
            if (!_killCam)
                CheckCertainKill();
            if (Time.time < _detonateAt)
                return;
            Explosion.Detonate(BlastPosition, radius, lethalRadius, maxDamage, DeathCause.Mine, this);
            Destroy(gameObject);
        }

        /// <summary>Arms the kill cam as soon as the player can no longer escape the blast in the time left before detonation.</summary>
        private void CheckCertainKill()
        {
            // The fuse time left is the escape window. Near detonation it drops to zero, and then
            // only the distance and margin decide.
            if (!KillPrediction.IsInescapable(PlayerController.Current, BlastPosition,
                    lethalRadius, _detonateAt - Time.time))
                return;
            _killCam = KillCam.TryBegin(new KillShot
            {
                Subject = transform,
                Source = this,
                Back = 1.5f,
                Height = 0.25f,
                Flat = true
            });
        }
    }
}
