using UnityEngine;

namespace GALMETO.Core
{
    /// <summary>
    /// The numbers of one run: how far the conscript got from the spawn,
    /// the furthest z he reached (the line he may not fall back from), and
    /// the stored best distance across runs.
    /// </summary>
    public class RunStats
    {
        // PlayerPrefs key of the record; it outlasts runs and restarts of the game.
        private const string BestKey = "BestDistance";

        private readonly float _startZ;

        /// <summary>Measures the run from <paramref name="startZ"/>, the spawn z.</summary>
        public RunStats(float startZ)
        {
            _startZ = startZ;
            BestZ = startZ;
            // Read once: the record this run is trying to beat stays fixed while it runs, so
            // IsNewRecord keeps its answer after Commit has stored the new one.
            BestEver = PlayerPrefs.GetFloat(BestKey, 0f);
        }

        /// <summary>Metres advanced from the spawn, never below 0: the score.</summary>
        public float Distance { get; private set; }

        /// <summary>The furthest z reached this run; the retreat limit is measured from it.</summary>
        public float BestZ { get; private set; }

        /// <summary>The stored record as it stood when this run began.</summary>
        public float BestEver { get; }

        /// <summary>This run went further than the stored record.</summary>
        public bool IsNewRecord => Distance > BestEver;

        public void Track(Vector3 position)
        {
            // Standing behind the spawn scores nothing rather than a negative distance.
            Distance = Mathf.Max(0f, position.z - _startZ);
            BestZ = Mathf.Max(BestZ, position.z);
        }

        /// <summary>Stores this run's distance if it beat the record.</summary>
        public void Commit()
        {
            if (!IsNewRecord)
            {
                return;
            }

            PlayerPrefs.SetFloat(BestKey, Distance);
            // Written straight away, so the record survives the game being closed on the death
            // screen.
            PlayerPrefs.Save();
        }
    }
}
