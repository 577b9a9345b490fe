/*
 * Builds the whole HUD in code when the object wakes: the overlay canvas, vignette, gauges,
 * milestone toast, desertion warning, letterbox bars and death panel. Start then hooks the
 * player's damage event and the game's milestone event. Every frame, Update reads the
 * GameManager's stats and state and pushes them into texts, fills and alphas. Elements created
 * later in Awake are later siblings, so they draw over earlier ones. That puts the letterbox over
 * the gauges and the death panel over everything.
 */
using GALMETO.Audio;
using GALMETO.Game;
using GALMETO.Level;
using UnityEngine;
using UnityEngine.UI;

namespace GALMETO.UI
{
    /// <summary>
    /// The HUD Canvas: distance, objective, the two gauges (health red,
    /// stamina yellow), the quitter's-frontier warning, and the death panel.
    /// Built in code so the prototype needs no hand-made UI prefab.
    /// </summary>
    public class Hud : MonoBehaviour
    {
        /// <summary>
        /// Must be assigned in the inspector, because Start and Update dereference it without a
        /// null check.
        /// </summary>
        [SerializeField] private GameManager game;

        private Text _distance, _best, _objective, _warning;
        private Text _deathTitle, _deathBody;
        private Text _toastTitle, _toastBody;
        [SerializeField] private float toastTime = 3.2f;
        /// <summary>
        /// Starting at float.MaxValue keeps the toast hidden until the first milestone resets it to
        /// 0. Adding deltaTime to MaxValue rounds back to MaxValue, so it never overflows.
        /// </summary>
        private float _toastAge = float.MaxValue;
        /// <summary>
        /// Picked by milestone count in ShowLiberation, cycling once the count passes the array
        /// length.
        /// </summary>
        private static readonly string[] Praise =
        {
            "The Motherland is proud. Keep going.",
            "Victory is near. Do not look at the horizon.",
            "A glorious advance! Reinforcements are... planned.",
            "The front moves forward. So must you.",
            "History will remember this. Keep running.",
        };
        private CanvasGroup _toast;
        private Image _staminaFill, _healthFill;
        private Image _vignette;
        private Image _deathPanel;
        // Cinematic letterbox bars, grown while the kill-cam plays.
        private Image _barTop, _barBottom;
        private CanvasGroup _gauges;

        /// <summary>
        /// Vignette strength set to 0.5 on each hit and drained by one unit per second, so a flash
        /// lasts half a second.
        /// </summary>
        private float _damageFlash;
        /// <summary>
        /// Kill-cam blend from 0 (normal HUD) to 1 (full letterbox, gauges hidden).
        /// </summary>
        private float _cinematic;

        private void Awake()
        {
            var font = UiFactory.DefaultFont;
            var canvas = UiFactory.MakeCanvas(transform, "HUD Canvas");

            _vignette = UiFactory.MakeImage(canvas, "Vignette",
                new Color(0.6f, 0f, 0f, 0f), Vector2.zero, Vector2.one);
            // Not a raycast target, so the full-screen overlay does not swallow clicks meant for
            // UI beneath it.
            _vignette.raycastTarget = false;

            // Normal HUD gauges fade out during the kill-cam.
            var gaugesHost = UiFactory.MakeImage(canvas, "Gauges", Color.clear,
                Vector2.zero, Vector2.one);
            gaugesHost.raycastTarget = false;
            // One CanvasGroup on the host lets a single alpha fade every gauge child together,
            // which is how Update hides them during the kill-cam.
            _gauges = gaugesHost.gameObject.AddComponent<CanvasGroup>();
            var gauges = gaugesHost.transform;
            _distance = UiFactory.MakeText(gauges, font, "Distance", 64, TextAnchor.UpperLeft,
                new Vector2(0, 1), new Vector2(40, -30), new Vector2(700, 90));
            _best = UiFactory.MakeText(gauges, font, "Best", 30, TextAnchor.UpperLeft,
                new Vector2(0, 1), new Vector2(40, -115), new Vector2(700, 45));
            _objective = UiFactory.MakeText(gauges, font, "Objective", 26, TextAnchor.UpperLeft,
                new Vector2(0, 1), new Vector2(40, -158), new Vector2(900, 40));
            _objective.color = new Color(0.95f, 0.78f, 0.3f, 0.9f);

            // Liberation toast, top-center: shows each milestone reached.
            var toastHost = UiFactory.MakeImage(gauges, "Toast", Color.clear,
                new Vector2(0.5f, 0.8f), new Vector2(0.5f, 0.8f));
            toastHost.raycastTarget = false;
            _toast = toastHost.gameObject.AddComponent<CanvasGroup>();
            // The toast starts invisible, and Update recomputes this alpha every frame from
            // _toastAge.
            _toast.alpha = 0f;
            _toastTitle = UiFactory.MakeText(toastHost.transform, font, "ToastTitle", 60, TextAnchor.MiddleCenter,
                new Vector2(0.5f, 0.5f), new Vector2(0, 20), new Vector2(1600, 80));
            _toastTitle.fontStyle = FontStyle.Bold;
            _toastTitle.color = new Color(0.95f, 0.78f, 0.3f);
            _toastBody = UiFactory.MakeText(toastHost.transform, font, "ToastBody", 30, TextAnchor.MiddleCenter,
                new Vector2(0.5f, 0.5f), new Vector2(0, -40), new Vector2(1600, 45));

            // Health bar (top) and stamina bar (below).
            UiFactory.MakeBar(gauges, "Health", new Vector2(40, 90),
                new Color(0.75f, 0.15f, 0.15f), out _healthFill);
            // MakeBar anchors at the bottom-left, so these y values stack health above stamina
            // near the screen bottom.
            UiFactory.MakeBar(gauges, "Stamina", new Vector2(40, 55),
                new Color(0.9f, 0.8f, 0.3f), out _staminaFill);

            // Quitter's-frontier countdown.
            _warning = UiFactory.MakeText(gauges, font, "Warning", 44, TextAnchor.MiddleCenter,
                new Vector2(0.5f, 0.7f), Vector2.zero, new Vector2(1400, 120));
            _warning.color = new Color(1f, 0.3f, 0.2f);

            // Letterbox bars, as full-width black rects grown during the kill-cam.
            _barTop = UiFactory.MakeImage(canvas, "LetterboxTop", Color.black,
                new Vector2(0, 1), Vector2.one);
            // Each bar's anchors start on a single screen edge with zero offsets, so the bar has
            // zero height until Update moves the inner anchor.
            _barBottom = UiFactory.MakeImage(canvas, "LetterboxBottom", Color.black,
                Vector2.zero, new Vector2(1, 0));

            // Death screen.
            _deathPanel = UiFactory.MakeImage(canvas, "DeathPanel",
                new Color(0f, 0f, 0f, 0.65f), Vector2.zero, Vector2.one);
            _deathTitle = UiFactory.MakeText(_deathPanel.transform, font, "Title", 84,
                TextAnchor.MiddleCenter, new Vector2(0.5f, 0.66f), Vector2.zero,
                new Vector2(1600, 120));
            _deathTitle.color = new Color(0.85f, 0.15f, 0.1f);
            _deathBody = UiFactory.MakeText(_deathPanel.transform, font, "Body", 38,
                TextAnchor.MiddleCenter, new Vector2(0.5f, 0.42f), Vector2.zero,
                new Vector2(1500, 420));
            // The panel stays hidden until Update sees ShowDeathScreen turn true.
            _deathPanel.gameObject.SetActive(false);
        }

        private void Start()
        {
            game.Player.Health.Damaged += _ => _damageFlash = 0.5f;
            game.MilestoneReached += ShowLiberation;
            _objective.text = "Objective: " + MapTexts.Get(game.Map).TargetName;
        }

        private void ShowLiberation(string place)
        {
            _toastTitle.text = place.ToUpperInvariant() + " LIBERATED!";
            // The count is expected to already include the milestone just reached. At 1 this picks
            // index 0; at 6 it wraps to 6 % 5 = 0.
            _toastBody.text = Praise[(game.MilestonesReached - 1) % Praise.Length];
            _toastAge = 0f;
            if (SfxPlayer.Instance != null)
                SfxPlayer.Instance.Play(SfxId.OfficerWhistle, game.Player.transform.position + Vector3.up * 1.7f, 0.45f);
        }

        private void Update()
        {
            var stats = game.Stats;
            if (stats == null) return;

            _distance.text = $"{stats.Distance:0} m";
            // Taking the max makes the best figure rise live while the current run beats the
            // stored record.
            _best.text = $"Best: {Mathf.Max(stats.BestEver, stats.Distance):0} m";
            _staminaFill.fillAmount = game.Player.Motor.Stamina01;

            _toastAge += Time.deltaTime;
            // The toast fades in over 0.25 s (×4) and fades out over the last 1/1.5 ≈ 0.67 s. With
            // toastTime 3.2 at age 2.9 s, alpha = 1 × (0.3 × 1.5) = 0.45.
            _toast.alpha = _toastAge < toastTime
                ? Mathf.Clamp01(_toastAge * 4f) * Mathf.Clamp01((toastTime - _toastAge) * 1.5f)
                : 0f;
            _healthFill.fillAmount = game.Player.Health.Health01;

            // The desertion warning shows only while the game is running and the player is in the
            // warning zone; otherwise the text is cleared.
            bool warning = game.CurrentState == GameManager.State.Running && game.Zone == CorridorZone.Warning;
            _warning.text = warning
                ? $"RETURN TO THE ASSAULT LINE!  {game.DesertionCountdown:0.0}s"
                : "";

            _damageFlash = Mathf.Max(0f, _damageFlash - Time.deltaTime);
            // The pulse swings between 0.1 and 0.4. Taking the max with the damage flash lets
            // whichever is stronger drive the vignette.
            float pulse = warning ? 0.25f + 0.15f * Mathf.Sin(Time.time * 12f) : 0f;
            var vc = _vignette.color;
            vc.a = Mathf.Max(pulse, _damageFlash);
            _vignette.color = vc;

            // While the kill-cam plays, the letterbox bars grow and the
            // gauges fade out.
            _cinematic = Mathf.MoveTowards(_cinematic, KillCam.IsPlaying ? 1f : 0f,
                Time.unscaledDeltaTime * 3f);
            // Each bar tops out at 11% of screen height, eased by SmoothStep so it starts and
            // stops gently.
            float barHeight = 0.11f * Mathf.SmoothStep(0f, 1f, _cinematic);
            _barTop.rectTransform.anchorMin = new Vector2(0f, 1f - barHeight);
            _barBottom.rectTransform.anchorMax = new Vector2(1f, barHeight);
            _gauges.alpha = 1f - _cinematic;

            bool dead = game.ShowDeathScreen;
            // Comparing against activeSelf means the death text is built once, on the transition,
            // not every frame.
            if (dead != _deathPanel.gameObject.activeSelf)
            {
                _deathPanel.gameObject.SetActive(dead);
                if (dead)
                {
                    _deathTitle.text = "KILLED IN ACTION";
                    string record = stats.IsNewRecord ? "\nNEW RECORD!" : "";
                    string last = game.LastMilestone != null ? $"\nLast liberated: {game.LastMilestone}" : "";
                    _deathBody.text = DeathCauseText.Describe(game.Player.Health.Cause) + "\n" +
                        $"You advanced {stats.Distance:0} m{record}{last}\n" +
                        $"<i>{MapTexts.Get(game.Map).DeathEpitaph}</i>\n\nPress R to send the next conscript";
                }
            }
        }
    }
}
