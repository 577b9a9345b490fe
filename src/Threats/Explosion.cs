/*
 * Detonate shows an explosion effect when one is available, then hurts only the current living
 * player, and only inside the blast radius. The damage falls off with distance from the blast, and
 * the player is kicked away from it and upward.
 */
using GALMETO.Player;
using UnityEngine;

namespace GALMETO.Threats
{
    /// <summary>Radial damage with readable falloff — the player tunes by retreating, not by guessing.</summary>
    public static class Explosion
    {
        public static void Detonate(Vector3 position, float radius, float lethalRadius, float maxDamage,
            DeathCause cause, Object source = null)
        {
            if (Effects.Instance != null)
            {
                Effects.Instance.Explosion(position, radius, 1f);
            }

            var player = PlayerController.Current;
            if (player == null || player.Health.IsDead)
            {
                return;
            }

            Vector3 offset = player.AimPosition - position;
            float dist = offset.magnitude;
            if (dist > radius)
            {
                return;
            }

            // Inside lethalRadius the damage is a flat 1000. Beyond it, damage falls linearly from
            // maxDamage to 15% of maxDamage at the edge. For example, with radius 5, lethal 2.2,
            // max 75 and dist 3.6, t = 1.4 / 2.8 = 0.5, which gives 43.125. The Max(0.01) keeps
            // the division finite when radius equals lethalRadius.
            float damage = dist <= lethalRadius
                ? 1000f
                : Mathf.Lerp(maxDamage, maxDamage * 0.15f, (dist - lethalRadius) / Mathf.Max(0.01f, radius - lethalRadius));

            // Knockback always carries the player away from the blast — never into it.
            float blastShare = 1f - dist / radius;
            // The kick fades to zero at the radius edge. If the player sits straight above the
            // blast, the flat offset normalizes to zero and only the upward part remains.
            Vector3 kick = new Vector3(offset.x, 0f, offset.z).normalized * (14f * blastShare)
                           + Vector3.up * (6f * blastShare);

            player.Health.TakeDamage(new DamageInfo(damage, cause, position, kick, source));
        }
    }
}
