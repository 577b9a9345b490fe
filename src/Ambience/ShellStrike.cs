using System.Collections.Generic;
using GALMETO.Audio;
using GALMETO.Threats;
using UnityEngine;

namespace GALMETO.Ambience
{
    /// <summary>
    /// The visual and lethal consequence of a shell: explosion, smoke,
    /// a crater for larger bursts, and the soldiers caught in the radius.
    /// </summary>
    public static class ShellStrike
    {
        public const float WhistleLead = 0.75f;

        public static void Impact(Vector3 point, float power = 1f, float shake = 0.35f)
        {
            // Effects and the blast origin are pinned to a fixed height just above the ground,
            // whatever the shell's height.
            point.y = 0.05f;

            var effects = Effects.Instance;
            if (effects != null)
            {
                effects.Explosion(point, 4.0f * power, shake);
                effects.Play(effects.Smoke, point, Quaternion.identity, power, Random.Range(4f, 8f));
            }

            // Only bursts of some size leave a crater.
            var bf = BattlefieldDirector.Instance;
            // A crater appears only at power 0.6 or above.
            if (bf != null && power >= 0.6f) bf.SpawnCrater(point, power);

            float radius = 4.5f * power;
            IReadOnlyList<NpcSoldier> alive = NpcSoldier.Alive;
            // Iterates backwards because Kill may remove the soldier from the Alive list.
            for (int i = alive.Count - 1; i >= 0; i--)
            {
                NpcSoldier n = alive[i];
                var d = n.transform.position - point;
                if (d.sqrMagnitude > radius * radius) continue;
                // Force falls linearly from 1 at the centre to 0 at the edge. At power 1 the
                // radius is 4.5 m, so a soldier 2.25 m away gets a force of 0.5, a horizontal push
                // of 10 and a lift of 7.5.
                float force = 1f - d.magnitude / radius;
                // A soldier standing exactly at the point gets a zero horizontal direction from
                // normalized, so only the upward push applies.
                var push = new Vector3(d.x, 0f, d.z).normalized * (6f + 8f * force)
                           + Vector3.up * (4f + 7f * force);
                n.Kill(push, point);
            }
        }

        /// <summary>The falling whistle of a round, sounded above the given point.</summary>
        public static void Whistle(Vector3 point)
        {
            if (SfxPlayer.Instance != null)
                SfxPlayer.Instance.Play(SfxId.Whistle, point + Vector3.up * 12f, 0.55f, 0.2f);
        }
    }
}
