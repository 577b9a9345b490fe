using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

using GALMETO.Ambience;
using GALMETO.Audio;
using GALMETO.Player;
using GALMETO.UI;

namespace GALMETO.Game
{
    /// <summary>
    /// Cold open for truck arrivals. The run starts in darkness; the
    /// conscript comes round lying on his back among the other passengers,
    /// then gets up. Input stays off until he is standing.
    /// </summary>
    [DefaultExecutionOrder(-40)]
    public class ArrivalIntro : MonoBehaviour
    {
        [SerializeField] private PlayerController player;
        [SerializeField] private CinemachineCamera shoulderCamera;
        [SerializeField] private NpcSoldier[] bodyPrefabs;
        [Tooltip("Where the other passengers lie.")]
        [SerializeField] private Transform[] bodySpots;

        [Header("Timing")]
        [SerializeField] private float blackTime = 1.2f;
        [SerializeField] private float fadeTime = 2.6f;
        [SerializeField] private float getUpAt = 4.6f;
        [SerializeField] private float getUpTime = 1.8f;
        [SerializeField] private float titleTime = 3f;

        [Header("Dazed")]
        [Tooltip("Lying on his back: pitch of the body, pivoting at the feet.")]
        [SerializeField] private float lyingPitch = -82f;
        [Tooltip("Camera view (yaw, pitch) while lying: looking back over him at the wreck.")]
        [SerializeField] private Vector2 dazedView = new Vector2(200f, 38f);
        [SerializeField] private Vector2 readyView = new Vector2(0f, 8f);
        [SerializeField] private float dutch = 24f;

        private Image _black;
        private Text _title;
        private Transform _body;
        private Quaternion _bodyRest;
        private float _start;
        private float _baseDutch;
        private bool _playing;
        private bool _handedOver;

        /// <summary>True while the intro is playing.</summary>
        public bool IsPlaying => _playing;

        private void Awake()
        {
            if (!SceneHandoff.ArrivedByTruck)
            {
                // Disabling stops Update from running; Start still runs but exits because _playing
                // stays false.
                enabled = false;
                return;
            }

            // Consume the flag now: a later start in the same scene must not
            // replay this.
            SceneHandoff.ArrivedByTruck = false;
            _playing = true;

            // Sort order 100 keeps the black overlay above the other UI while it fades.
            var canvas = UiFactory.MakeCanvas(transform, "Arrival Canvas", 100);
            _black = UiFactory.MakeImage(canvas, "Black", Color.black,
                Vector2.zero, Vector2.one);
            // The fade overlay does not catch clicks.
            _black.raycastTarget = false;

            _title = UiFactory.MakeText(canvas, UiFactory.DefaultFont, "Title", 72,
                TextAnchor.MiddleCenter, new Vector2(0.5f, 0.62f),
                Vector2.zero, new Vector2(1600f, 120f));
            _title.text = "FORWARD, CONSCRIPT!";
            _title.fontStyle = FontStyle.Bold;
            // Alpha starts at 0 so the title stays hidden until the caption fades it in.
            _title.color = new Color(0.9f, 0.2f, 0.12f, 0f);
        }

        private void Start()
        {
            if (!_playing)
            {
                return;
            }
            _start = Time.time;

            if (player.InputReader != null)
            {
                // Execution order -40 runs this before the player's own Start, so no input leaks
                // through on the first frame.
                player.InputReader.enabled = false;
            }

            // Lay the body on its back until he gets up.
            var bridge = player.GetComponentInChildren<PlayerAnimatorBridge>();
            if (bridge != null)
            {
                _body = bridge.transform;
                _bodyRest = _body.localRotation;
                // Pitch is applied before the rest rotation, so the body tips about its own local
                // x axis.
                _body.localRotation = Quaternion.Euler(lyingPitch, 0f, 0f) * _bodyRest;
            }

            if (player.CameraRig != null)
            {
                player.CameraRig.SetView(dazedView.x, dazedView.y);
            }

            if (shoulderCamera != null)
            {
                // Stored so the cant is added on top of the authored dutch and falls back to it at
                // the end.
                _baseDutch = shoulderCamera.Lens.Dutch;
            }

            // The others died in the crash: real NPCs on the ground, one spot
            // each, killed with a small random push.
            if (bodyPrefabs != null && bodyPrefabs.Length > 0)
            {
                // Prefabs cycle when there are more spots than prefabs: 5 spots and 2 prefabs give
                // 0,1,0,1,0.
                for (int i = 0; i < bodySpots.Length; i++)
                {
                    var spot = bodySpots[i];
                    var body = Instantiate(bodyPrefabs[i % bodyPrefabs.Length],
                        spot.position, spot.rotation);
                    // After the ride this Start runs while the ride's scene is still the active
                    // one, which would take the body with it when it unloads.
                    SceneManager.MoveGameObjectToScene(body.gameObject, gameObject.scene);
                    // The push is random in the horizontal plane, up to 1.5 m/s, plus one
                    // downward, applied at one metre above the spot.
                    body.Kill(Random.onUnitSphere.Flat() * 1.5f + Vector3.down, spot.position + Vector3.up);
                }
            }
        }

        private void Update()
        {
            if (!_playing)
            {
                return;
            }

            float t = Time.time - _start;
            // A player who is already dead stays down and gets no control.
            bool deadAlready = player.Health.IsDead;

            // Screen: a long fade from black, and a quick bright flash during
            // it, as the eyes briefly reopen.
            float fade = Mathf.Clamp01((t - blackTime) / fadeTime);
            // A Gaussian bump peaking at 0.8 alpha at 45% of the fade; with the defaults it peaks
            // at 1.2 + 1.17 = 2.37 s and is near zero about 0.5 s either side.
            float flash = Mathf.Exp(-Mathf.Pow((t - blackTime - fadeTime * 0.45f) / 0.25f, 2f)) * 0.8f;
            // The darker of fade and flash wins, so the flash can briefly cover the scene again.
            SetAlpha(_black, Mathf.Max(1f - Smooth(fade), flash));

            float up = Smooth(Mathf.Clamp01((t - getUpAt) / getUpTime));

            // Camera: canted while down, then the world evens out unsteadily
            // with a sway on top, fading as he gets up.
            if (shoulderCamera != null)
            {
                var lens = shoulderCamera.Lens;
                float sway = Mathf.Sin(t * 1.3f) * 4f * (1f - up);
                // The (1 - up) factor brings the cant and sway to exactly zero once he is
                // standing.
                lens.Dutch = _baseDutch + (dutch * (1f - Smooth(fade * 0.8f + up * 0.2f)) + sway) * (1f - up);
                shoulderCamera.Lens = lens;
            }

            // Up: the body rises off its back and the view returns to the
            // normal over-the-shoulder one. Dead runs stay down.
            if (!_handedOver && !deadAlready)
            {
                if (_body != null)
                {
                    _body.localRotation = Quaternion.Slerp(
                        Quaternion.Euler(lyingPitch, 0f, 0f) * _bodyRest, _bodyRest, up);
                }

                if (player.CameraRig != null)
                {
                    player.CameraRig.SetView(
                        Mathf.LerpAngle(dazedView.x, readyView.x, up),
                        Mathf.Lerp(dazedView.y, readyView.y, up));
                }
            }

            // Control changes hands exactly when he is standing.
            if (!_handedOver && t >= getUpAt + getUpTime)
            {
                _handedOver = true;
                if (!deadAlready && player.InputReader != null)
                {
                    player.InputReader.enabled = true;
                }

                // A distant whistle.
                if (SfxPlayer.Instance != null)
                {
                    SfxPlayer.Instance.Play(SfxId.OfficerWhistle,
                        player.transform.position + new Vector3(-8f, 1.7f, -14f),
                        0.8f, 0.02f, false);
                }
            }

            // Title caption, then gone.
            float head = t - (getUpAt + getUpTime);
            // The title fades in over 0.25 s and out over the last 0.8 s of titleTime; before head
            // reaches 0 it stays hidden.
            float caption = head < 0f ? 0f : Mathf.Clamp01(head * 4f) * Mathf.Clamp01((titleTime - head) / 0.8f);
            SetAlpha(_title, caption);

            if (head >= titleTime)
            {
                _playing = false;
                // Destroying the canvas also removes the title; _playing is cleared first so
                // Update never touches the destroyed graphics.
                Destroy(_black.canvas.gameObject);
            }
        }

        private static float Smooth(float k)
        {
            return k * k * (3f - 2f * k);
        }

        private static void SetAlpha(Graphic g, float a)
        {
            var c = g.color;
            c.a = a;
            g.color = c;
        }
    }
}
