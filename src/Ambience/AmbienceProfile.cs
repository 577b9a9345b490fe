/*
 * Holds the ambient combat layer's tuning as a ScriptableObject asset, created from the
 * GALMETO/Ambience Profile menu and edited in the Inspector. Other code reads its public fields
 * directly; the only logic it carries is the distance-to-intensity lookup in GetIntensity.
 */
using UnityEngine;

namespace GALMETO.Ambience
{
    /// <summary>
    /// Shared tunables for the ambient combat layer: density over distance, the safety
    /// invariant, artillery/tank/soldier/drone/flyover ranges, all tunable from the Inspector.
    /// </summary>
    [CreateAssetMenu(menuName = "GALMETO/Ambience Profile")]
    public class AmbienceProfile : ScriptableObject
    {
        [Tooltip("Battle intensity (0..1) over distance travelled. Event intervals scale by 1/intensity.")]
        public AnimationCurve Intensity = AnimationCurve.Linear(0f, 0.6f, 600f, 1f);

        /// <summary>
        /// Clamps the curve sample to 0.05..1.5, so a curve edited down to zero or below still
        /// yields a small positive intensity. With the default curve, distance 300 evaluates to
        /// 0.8.
        /// </summary>
        public float GetIntensity(float distance) => Mathf.Clamp(Intensity.Evaluate(distance), 0.05f, 1.5f);

        [Header("Safety")]
        [Tooltip("Nothing ambient ever lands closer than this to the player.")]
        public float SafeRadius = 8f;
        [Tooltip("Width of the near-miss ring just outside the safe radius.")]
        public float NearMissBand = 6f;
        [Tooltip("Spawning pauses while the frame rate stays below this.")]
        public float MinFps = 35f;

        [Header("Artillery")]
        public Vector2 BarrageInterval = new Vector2(3f, 7f);
        public Vector2Int ShellsPerBarrage = new Vector2Int(3, 8);
        public float BarrageSpread = 2.2f;
        [Range(0f, 1f)] public float CorridorShellChance = 0.3f;
        [Range(0f, 1f)] public float NearMissChance = 0.12f;
        public Vector2 ShellFlankBand = new Vector2(14f, 65f);
        /// <summary>
        /// Used as a zOffset in AmbiencePlacement.Flank or Impact, this is added to the player's z,
        /// so the defaults span 20 units behind to 90 ahead.
        /// </summary>
        public Vector2 ShellZOffset = new Vector2(-20f, 90f);

        [Header("Tanks")]
        public Vector2 TankInterval = new Vector2(9f, 18f);
        public Vector2Int TanksPerColumn = new Vector2Int(1, 3);
        public int MaxTanks = 4;
        [Tooltip("|x| of the lanes tanks drive in; flank scenery is kept off them.")]
        public float[] TankLanes = { 28f, 42f };
        public float TankLaneHalfWidth = 4f;
        public Vector2 TankSpeed = new Vector2(3.5f, 6.5f);
        [Range(0f, 1f)] public float TankHitChance = 0.18f;

        [Header("Soldiers")]
        public Vector2 SquadInterval = new Vector2(4f, 9f);
        public Vector2Int SquadSize = new Vector2Int(3, 8);
        public int MaxSoldiers = 24;
        public int MaxBodies = 30;
        public Vector2 SoldierSpeed = new Vector2(4.5f, 7f);
        public Vector2 SoldierLife = new Vector2(2f, 15f);
        [Range(0f, 1f)] public float CorridorSquadChance = 0.3f;

        [Header("Drones")]
        public Vector2 DroneInterval = new Vector2(6f, 14f);
        public int MaxCrashingDrones = 5;
        [Range(0f, 1f)] public float DroneNearMissChance = 0.2f;

        [Header("Flyover")]
        public Vector2 FlyoverInterval = new Vector2(45f, 90f);
        public float FirstFlyoverDelay = 25f;
    }
}
