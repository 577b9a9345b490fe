using System;
using GALMETO.Audio;
using UnityEngine;
using Random = UnityEngine.Random;

namespace GALMETO.Game
{
    /// <summary>
    /// Zones ranked from least to most dangerous.
    /// </summary>
    public enum CorridorZone { Safe, Warning, Lethal }
}
