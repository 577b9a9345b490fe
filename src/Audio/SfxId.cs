/*
 * Keys passed to SfxPlayer.Play to choose a sound, as ShellStrike does with Whistle.
 */
namespace GALMETO.Audio
{
    public enum SfxId
    {
        Explosion,
        DistantBoom,
        Whistle,
        MgBurst,
        Cannon,
        TankEngine,
        DroneBuzz,
        Rumble,
        VoiceBark,
        OfficerWhistle,
        Tinnitus,
        SniperShot
    }
}
