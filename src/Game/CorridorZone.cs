/*
 * Three zone levels, ordered from Safe through Warning to Lethal.
 */
namespace GALMETO.Game
{
    public enum CorridorZone { Safe, Warning, Lethal }
}
