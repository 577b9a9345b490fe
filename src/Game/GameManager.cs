using System;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

using GALMETO.Core;
using GALMETO.Level;
using GALMETO.Player;

namespace GALMETO.Game
{
    [DefaultExecutionOrder(-50)]
    public class GameManager : MonoBehaviour
    {
        public enum State { Running, Dead }

        [SerializeField] private PlayerController player;
        [SerializeField] private CorridorRules corridor = new CorridorRules();
        [SerializeField] private float deathScreenDelay = 1.2f;

        public static GameManager Instance { get; private set; }
        public State CurrentState { get; private set; }
        public RunStats Stats { get; private set; }
        public CorridorRules Corridor => corridor;
        public PlayerController Player => player;
        public CorridorZone Zone { get; private set; }

        /// <summary>The map this run is on, captured at the start.</summary>
        public MapId Map { get; private set; }

        /// <summary>
        /// How many of the map's milestones have been passed this run. Only
        /// ever grows: going back over one does not play it a second time.
        /// </summary>
        public int MilestonesReached { get; private set; }

        /// <summary>
        /// The story name of the map's last reached milestone, null before
        /// the first.
        /// </summary>
        public string LastMilestone =>
            MilestonesReached > 0 ? Milestones.Name(Map, MilestonesReached - 1) : null;

        /// <summary>Fired once per crossed milestone, with its story name.</summary>
        public event Action<string> MilestoneReached;

        private InputAction _restart;
        private float _warningTime;
        private float _deathTime;

        /// <summary>Sets the player at runtime.</summary>
        public void Configure(PlayerController target)
        {
            player = target;
        }

        /// <summary>Seconds of margin left before the desertion shot, 0 once out of margin.</summary>
        public float DesertionCountdown => Mathf.Max(0f, corridor.GraceTime - _warningTime);

        /// <summary>The death screen shows once the kill cam is done and the delay has passed.</summary>
        public bool ShowDeathScreen =>
            CurrentState == State.Dead && !KillCam.IsPlaying && Time.unscaledTime - _deathTime >= deathScreenDelay;

        private void Awake()
        {
            Instance = this;
            // Throws at startup if the input actions have no "Player/Restart", rather than failing
            // when the restart key is pressed.
            _restart = InputSystem.actions.FindAction("Player/Restart", throwIfNotFound: true);
        }

        private void Start()
        {
            // Distance and best progress are measured from the spawn z.
            Stats = new RunStats(player.transform.position.z);
            // MapDirector sets its map in its own Awake, which runs first.
            Map = MapDirector.Instance != null ? MapDirector.Instance.Current : SceneHandoff.CurrentMap;
            // Subscribes in Start because player may be set through Configure after Awake.
            player.Health.Died += OnPlayerDied;
        }

        private void OnDestroy()
        {
            if (Instance == this)
            {
                Instance = null;
            }

            // A run can end while paused; the next scene must not inherit that.
            ResetTime();
        }

        private void Update()
        {
            if (CurrentState == State.Running)
            {
                Stats.Track(player.transform.position);
                UpdateMilestones();

                // No desertion checks while the kill cam plays.
                if (!KillCam.IsPlaying)
                {
                    UpdateCorridor();
                }
                // Restart input is only read once dead.
                return;
            }

            if (ShowDeathScreen && _restart.WasPressedThisFrame())
            {
                Restart();
            }
        }

        /// <summary>
        /// Story milestones are judged from distance travelled, the same
        /// stat as the score.
        /// </summary>
        private void UpdateMilestones()
        {
            int crossed = Milestones.CountReached(Stats.Distance);
            // Looping fires one event per milestone, even when several are crossed in a single
            // frame.
            while (MilestonesReached < crossed)
            {
                MilestonesReached++;
                MilestoneReached?.Invoke(LastMilestone);
            }
        }

        private void UpdateCorridor()
        {
            Zone = corridor.Evaluate(player.transform.position, Stats.BestZ);

            // The grace timer only runs while continuously in the warning zone; any frame in the
            // safe zone resets it to 0.
            _warningTime = Zone == CorridorZone.Warning
                ? _warningTime + Time.deltaTime
                : 0f;

            if (Zone == CorridorZone.Lethal || _warningTime >= corridor.GraceTime)
            {
                // The shot comes from 30 m behind the player, so the hit pushes him forward along
                // +z with strength 3.
                Vector3 command = player.transform.position - Vector3.forward * 30f;
                Vector3 direction = (player.transform.position - command).normalized * 3f;
                // 1000 damage is meant to kill outright; until Died changes the state, the check
                // can fire again on later frames.
                player.Health.TakeDamage(new DamageInfo(1000f, DeathCause.Desertion, player.AimPosition, direction));
            }
        }

        private void OnPlayerDied(DeathCause cause)
        {
            CurrentState = State.Dead;
            // Unscaled time, so the death-screen delay still counts when the kill cam slows or
            // stops time.
            _deathTime = Time.unscaledTime;
            Stats.Commit();
        }

        public void Restart()
        {
            ResetTime();
            SceneManager.LoadScene(SceneManager.GetActiveScene().buildIndex);
        }

        /// <summary>
        /// Time can be slowed or stopped when the scene reloads. A fresh
        /// scene must always start back at full speed, so the scene
        /// turnover is the reset point.
        /// </summary>
        private static void ResetTime()
        {
            Time.timeScale = 1f;
            // 0.02 s is Unity's default fixed step, the value that matches a time scale of 1.
            Time.fixedDeltaTime = 0.02f;
        }
    }
}
