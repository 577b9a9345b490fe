/*
 * Ways a death is classified; None is the zero default.
 */
namespace GALMETO
{
    public enum DeathCause
    {
        None,
        Mine,
        Explosion,
        Grenade,
        Gunfire,
        Drone,
        Fall,
        BarbedWire,
        Desertion,
        Sniper
    }
}
