using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

using GALMETO.Game;
using GALMETO.Level;
using GALMETO.UI;

namespace GALMETO.Briefing
{
    /// <summary>
    /// Runs the briefing scene. It rolls the map, has the General give the
    /// map's justification line by line under a typed subtitle, dismisses
    /// the rank and hands over to the ride, whose lines and screen fades it
    /// then shows. Space skips a line, Enter the whole speech, and during the
    /// ride Enter skips to the end of it.
    /// </summary>
    public class DialogueDirector : MonoBehaviour
    {
        [SerializeField] private General general;
        [Tooltip("Sent off in this order, one after another.")]
        [SerializeField] private RankSoldier[] rank;
        [SerializeField] private OrbitLook orbit;
        [SerializeField] private TruckRide ride;

        [Header("Dismissal")]
        [Tooltip("Seconds from the end of the speech to the first soldier running off.")]
        [SerializeField] private float dismissDelay = 0.8f;
        [Tooltip("Seconds between one soldier and the next.")]
        [SerializeField] private float dismissStagger = 0.15f;
        [Tooltip("Orbit view (horizontal, vertical axis) the camera swings to as the rank runs off.")]
        [SerializeField] private Vector2 dismissView = new Vector2(180f, 10f);
        [SerializeField] private float swingTime = 2.5f;
        [Tooltip("Seconds from the end of the speech to the start of the ride.")]
        [SerializeField] private float rideDelay = 4f;

        private enum Phase { Briefing, Dismissed, Ride }

        private Phase _phase;
        private SpeechTimeline _speech;
        // The timeline line last handed to the General; -1 before the first.
        private int _line = -1;
        private float _rideAt;
        private InputAction _skipLine, _skipAll;
        private Text _speaker, _subtitle;
        private Image _black, _white;
        // Whether a briefing has rolled a map in this launch; before that there is no last map.
        private static bool _rolled;

        /// <summary>Wires a briefing built at runtime. Call before the first frame.</summary>
        public void Configure(General speaker, RankSoldier[] soldiers, OrbitLook orbitLook, TruckRide truckRide)
        {
            general = speaker;
            rank = soldiers;
            orbit = orbitLook;
            ride = truckRide;
        }

        private void Awake()
        {
            // Rolled as the briefing wakes, well before the ride starts loading the run scene,
            // which reads it. Never the last run's map, so each conscript sees a new target; the
            // first roll of a launch passes an index outside the list, so every map is eligible.
            var rng = new System.Random(System.Environment.TickCount);
            int last = _rolled ? (int)SceneHandoff.CurrentMap : -1;
            SceneHandoff.CurrentMap = (MapId)MapRoll.Pick(rng, MapTexts.Count, last);
            _rolled = true;
            _speech = new SpeechTimeline(MapTexts.Get(SceneHandoff.CurrentMap).Justification);

            // Throws at startup if the actions are missing, rather than when a key is pressed.
            _skipLine = InputSystem.actions.FindAction("Player/Jump", throwIfNotFound: true);
            _skipAll = InputSystem.actions.FindAction("UI/Submit", throwIfNotFound: true);

            var font = UiFactory.DefaultFont;
            var canvas = UiFactory.MakeCanvas(transform, "Briefing Canvas");

            // The General's words, and later the ride's lines under the speaker's name.
            _speaker = UiFactory.MakeText(canvas, font, "Speaker", 30, TextAnchor.MiddleCenter,
                new Vector2(0.5f, 0.2f), Vector2.zero, new Vector2(1600f, 45f));
            _speaker.fontStyle = FontStyle.Bold;
            _speaker.color = new Color(0.95f, 0.78f, 0.3f);
            _subtitle = UiFactory.MakeText(canvas, font, "Subtitle", 40, TextAnchor.MiddleCenter,
                new Vector2(0.5f, 0.12f), Vector2.zero, new Vector2(1600f, 150f));

            // Made after the texts so they cover them: the ride fades everything from black, and
            // its flash is drawn over the black it leaves behind.
            _black = UiFactory.MakeImage(canvas, "Black", Color.clear, Vector2.zero, Vector2.one);
            _black.raycastTarget = false;
            _white = UiFactory.MakeImage(canvas, "Flash", new Color(1f, 1f, 1f, 0f), Vector2.zero, Vector2.one);
            _white.raycastTarget = false;
        }

        private void Update()
        {
            switch (_phase)
            {
                case Phase.Briefing:
                    UpdateBriefing();
                    break;
                case Phase.Dismissed:
                    if (Time.time < _rideAt)
                    {
                        break;
                    }
                    ride.Begin();
                    _phase = Phase.Ride;
                    // The ride camera cuts in at once, so the black must cover it on this same
                    // frame.
                    UpdateRide();
                    break;
                case Phase.Ride:
                    UpdateRide();
                    break;
            }
        }

        private void UpdateBriefing()
        {
            if (_skipLine.WasPressedThisFrame())
            {
                _speech.SkipLine();
            }
            if (_skipAll.WasPressedThisFrame())
            {
                _speech.SkipAll();
            }
            _speech.Advance(Time.deltaTime);

            if (_speech.IsFinished)
            {
                Dismiss();
                return;
            }

            // A new line sends him to its spot with its gesture; he barks only while it types.
            if (_speech.Index != _line)
            {
                _line = _speech.Index;
                general.SayLine(_speech.CurrentLine);
            }
            general.Talking = _speech.IsTyping;
            _subtitle.text = _speech.VisibleText;
        }

        /// <summary>The speech is over: the General salutes, the rank runs off and the view follows them.</summary>
        private void Dismiss()
        {
            _subtitle.text = "";
            general.Dismiss();
            // One after another, so the rank breaks up rather than leaving in step.
            for (int i = 0; i < rank.Length; i++)
            {
                rank[i].Dismiss(dismissDelay + i * dismissStagger);
            }
            orbit.SwingTo(dismissView, swingTime);
            _rideAt = Time.time + rideDelay;
            _phase = Phase.Dismissed;
        }

        private void UpdateRide()
        {
            // The name shows only over a line, so an empty caption leaves the screen clear.
            _speaker.text = ride.Line.Length > 0 ? TruckRide.Speaker : "";
            _subtitle.text = ride.Line;
            SetAlpha(_black, ride.Fade01);
            SetAlpha(_white, ride.Flash01);

            if (_skipAll.WasPressedThisFrame())
            {
                ride.Skip();
            }
        }

        private static void SetAlpha(Graphic g, float a)
        {
            var c = g.color;
            c.a = a;
            g.color = c;
        }
    }
}
