/*
 * Hand gestures, with None as the default enum value.
 */
namespace GALMETO.Briefing
{
    public enum Gesture { None, Point, Fist, Salute, Sweep }
}
