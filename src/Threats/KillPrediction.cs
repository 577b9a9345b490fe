using GALMETO.Player;
using UnityEngine;

namespace GALMETO.Threats
{
    /// <summary>Decides whether a pending blast can still be escaped, so the kill cam only starts on a certain death.</summary>
    public static class KillPrediction
    {
        /// <summary>Worst-case player reaction time in seconds: the escape only starts after this.</summary>
        public const float ReactionTime = 0.2f;

        /// <summary>Inescapable when the victim, drifting with <paramref name="velocity"/> for the reaction time and then fleeing at <paramref name="escapeSpeed"/> for the rest of <paramref name="timeLeft"/>, still ends up more than <paramref name="margin"/> inside the lethal radius.</summary>
        public static bool IsInescapable(Vector3 victim, Vector3 velocity, Vector3 blastCenter,
            float lethalRadius, float timeLeft, float escapeSpeed, float reactionTime = ReactionTime, float margin = 0.2f)
        {
            // A negative time left, meaning detonation is already due, counts as zero: no time to
            // move.
            timeLeft = Mathf.Max(0f, timeLeft);
            // During the reaction time the victim only drifts with its current velocity. Fleeing
            // starts after that, and only if time is left.
            float still = Mathf.Min(timeLeft, reactionTime);
            // This is the worst case for the blast, taken as fleeing straight outward. Example:
            // 0.5 m away, no drift, 0.3 s left, 6 m/s escape, margin 0.2: 0.5 + 6×0.1 + 0.2 = 1.3
            // < 2 means inescapable.
            return Vector3.Distance(victim + velocity * still, blastCenter)
                   + escapeSpeed * (timeLeft - still) + margin < lethalRadius;
        }

        public static bool IsInescapable(PlayerController player, Vector3 blastCenter,
            float lethalRadius, float timeLeft)
        {
            // A missing or already dead player never counts as a certain kill, so no kill cam
            // starts for one.
            return player != null && !player.Health.IsDead &&
                   IsInescapable(player.AimPosition, player.Motor.Velocity, blastCenter, lethalRadius,
                       timeLeft, player.Motor.MaxEscapeSpeed);
        }

        /// <summary>True when a hit of <paramref name="damage"/> finishes a target that is still alive.</summary>
        public static bool IsFatalHit(float health, float damage)
        {
            // A target already at zero health does not count, so a corpse is never "killed" again.
            return health > 0f && damage >= health;
        }
    }
}
