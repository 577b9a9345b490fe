/*
 * Carries one hit as a value: how much damage, its cause, where it landed, the push it gives and
 * the object that dealt it. DeathCauseText turns a cause into the line the death screen shows.
 */
using UnityEngine;

namespace GALMETO
{
    /// <summary>
    /// Being a struct, assigning it copies every field, so a copy's Point can be rewritten without
    /// touching the caller's value.
    /// </summary>
    public struct DamageInfo
    {
        public float Amount;
        public DeathCause Cause;
        public Vector3 Point;
        public Vector3 Impulse;
        public Object Source;

        /// <summary>
        /// Impulse defaults to a zero vector and Source to null, so callers that only know amount,
        /// cause and point can leave them out.
        /// </summary>
        public DamageInfo(float amount, DeathCause cause, Vector3 point,
            Vector3 impulse = default, Object source = null)
        {
            Amount = amount;
            Cause = cause;
            Point = point;
            Impulse = impulse;
            Source = source;
        }
    }

    public static class DeathCauseText
    {
        public static string Describe(DeathCause cause)
        {
            // Any cause without its own arm here falls through to the generic "Killed in action".
            return cause switch
            {
                DeathCause.Mine => "Stepped on a mine",
                DeathCause.Explosion => "Caught in an explosion",
                DeathCause.Grenade => "Killed by a grenade",
                DeathCause.Gunfire => "Cut down by machine-gun fire",
                DeathCause.Drone => "Hunted down by a drone",
                DeathCause.Fall => "Fell into a trap",
                DeathCause.BarbedWire => "Bled out in the barbed wire",
                DeathCause.Desertion => "Shot for desertion by your own lines",
                DeathCause.Sniper => "Picked off by a sniper",
                _ => "Killed in action",
            };
        }
    }
}
