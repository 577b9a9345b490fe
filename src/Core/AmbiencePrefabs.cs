using UnityEngine;

using GALMETO.Ambience;
using GALMETO.Level;

namespace GALMETO.Core
{
    /// <summary>The ambient war's figures, vehicles and fire, shared by the run and the truck ride.</summary>
    internal static class AmbiencePrefabs
    {
        public static NpcSoldier Soldier(Transform templates) => null;

        public static AmbientTank Tank(Transform templates) => null;

        public static Flyover Bomber(Transform templates) => null;

        /// <summary>BackgroundFire under parent, with its flare template.</summary>
        public static BackgroundFire Fire(Transform parent, Transform templates) => null;

        /// <summary>The run's ambient layer under root: the BattlefieldDirector and its prefabs.</summary>
        public static BattlefieldDirector BuildMain(Transform root, Transform templates, ChunkSpawner spawner) => null;
    }
}
