using GALMETO.Level;

namespace GALMETO.Game
{
    /// <summary>
    /// What one scene tells the next. Static, so it survives the scene
    /// loads: the briefing rolls the map and the ride marks the arrival,
    /// and the run scene reads both when it wakes.
    /// </summary>
    public static class SceneHandoff
    {
        /// <summary>The map of the current run; the briefing rolls the next one away from it.</summary>
        public static MapId CurrentMap { get; set; }

        /// <summary>
        /// Set by the ride just before the run scene activates; the arrival intro consumes it,
        /// so a restart starts without the intro.
        /// </summary>
        public static bool ArrivedByTruck { get; set; }
    }
}
