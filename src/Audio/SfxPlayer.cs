using UnityEngine;

namespace GALMETO.Audio
{
    /// <summary>
    /// Pooled 3D sfx playback for the generated clips in ProceduralSfx. Distant
    /// sounds can be delayed by distance over 343 m/s, and explosions switch to
    /// the low boom clip beyond a threshold.
    /// </summary>
    public class SfxPlayer : MonoBehaviour
    {
        private const float SpeedOfSound = 343f;

        [SerializeField] private int poolSize = 40;
        [SerializeField, Range(0f, 1f)] private float masterVolume = 0.8f;
        [SerializeField, Range(0f, 1f)] private float rumbleVolume = 0.35f;
        [SerializeField, Tooltip("Explosions further than this use the distant boom clip.")]
        private float distantThreshold = 60f;

        public static SfxPlayer Instance { get; private set; }

        private AudioSource[] _sources;
        private float[] _busyUntil;
        private AudioSource _rumble;
        private Transform _listener;
        private float _timePitch = 1f;

        public float TimePitch => _timePitch;

        private void Awake()
        {
            Instance = this;
            _sources = new AudioSource[poolSize];
            _busyUntil = new float[poolSize];
            for (int i = 0; i < poolSize; i++)
            {
                var go = new GameObject("Sfx");
                go.transform.SetParent(transform, false);
                _sources[i] = Configure3D(go.AddComponent<AudioSource>(), 6f, 350f);
            }

            _rumble = gameObject.AddComponent<AudioSource>();
            _rumble.clip = ProceduralSfx.Clip(SfxId.Rumble);
            _rumble.loop = true;
            _rumble.spatialBlend = 0f;
            _rumble.volume = rumbleVolume * masterVolume;
            _rumble.Play();
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        private static AudioSource Configure3D(AudioSource source, float minDistance, float maxDistance)
        {
            source.playOnAwake = false;
            source.spatialBlend = 1f;
            source.rolloffMode = AudioRolloffMode.Logarithmic;
            source.minDistance = minDistance;
            source.maxDistance = maxDistance;
            // Pitch comes only from jitter and the time pitch.
            source.dopplerLevel = 0f;
            return source;
        }

        private Vector3 ListenerPosition
        {
            get
            {
                // The lookup is retried while no listener is cached. Without one, this object's
                // position is used.
                if (_listener == null)
                {
                    var listener = FindAnyObjectByType<AudioListener>();
                    if (listener != null) _listener = listener.transform;
                }
                return _listener != null ? _listener.position : transform.position;
            }
        }

        /// <summary>Scales the rumble bed volume by intensity (0.5× at 0, 1.2× at 1).</summary>
        public void SetIntensity(float intensity)
        {
            // Mathf.Lerp clamps intensity to the range 0 to 1.
            _rumble.volume = rumbleVolume * masterVolume * Mathf.Lerp(0.5f, 1.2f, intensity);
        }

        /// <summary>
        /// Scales the pitch of every live source with the time scale (floored at 0.3). Pooled sounds
        /// and attached loops started later use the same pitch factor.
        /// </summary>
        public void SetTimeScale(float scale)
        {
            float clamped = Mathf.Max(0.3f, scale);
            // A ratio rather than a fixed value keeps each source's own jitter. Going from 1 to
            // 0.5 turns a pitch of 1.05 into 0.525. The 0.3 floor keeps _timePitch above zero, so
            // this division stays defined.
            float ratio = clamped / _timePitch;
            _timePitch = clamped;
            // This covers every AudioSource in the scene, including the rumble and attached loops,
            // not only the pool.
            foreach (var source in FindObjectsByType<AudioSource>())
                source.pitch *= ratio;
        }

        /// <param name="position">world position of the sound</param>
        /// <param name="pitchJitter">± pitch variation</param>
        /// <param name="delayByDistance">delay playback by the sound's travel time to the listener</param>
        public void Play(SfxId id, Vector3 position, float volume = 1f, float pitchJitter = 0.1f,
            bool delayByDistance = false)
        {
            // At 686 m the delay is 2 s.
            float delay = delayByDistance
                ? Vector3.Distance(position, ListenerPosition) / SpeedOfSound
                : 0f;
            var clip = ProceduralSfx.Clip(id);
            int slot = FreeSource();
            var source = _sources[slot];
            float pitch = (1f + Random.Range(-pitchJitter, pitchJitter)) * _timePitch;

            // A stolen slot may still be playing or waiting on a delay.
            source.Stop();
            source.transform.position = position;
            source.clip = clip;
            source.pitch = pitch;
            source.volume = volume * masterVolume;
            // Delays under 10 ms play at once.
            if (delay > 0.01f)
                source.PlayDelayed(delay);
            else
                source.Play();

            // Clip length over pitch is real seconds of audio, and multiplying by Time.timeScale
            // turns it into Time.time units. A 2 s clip at pitch 0.5 runs 4 real seconds, which is
            // 2 s of Time.time at timeScale 0.5.
            _busyUntil[slot] = Time.time + delay + clip.length / pitch * Time.timeScale;
        }

        public void PlayExplosion(Vector3 position, float size)
        {
            bool far = Vector3.Distance(position, ListenerPosition) > distantThreshold;
            // Size 0 gives volume 0.5, size 1 gives 0.7, and size 2.5 or more gives 1. Only a
            // negative size reaches the 0.4 floor.
            Play(far ? SfxId.DistantBoom : SfxId.Explosion, position, Mathf.Clamp(0.5f + size * 0.2f, 0.4f, 1f),
                pitchJitter: 0.15f, delayByDistance: far);
        }

        /// <summary>Loops a source attached to the transform (e.g. an engine that follows its body).</summary>
        public AudioSource AttachLoop(SfxId id, Transform target, float volume, float minDistance = 5f,
            float maxDistance = 150f)
        {
            // Each call adds a new component to the target, and the caller owns it.
            var source = Configure3D(target.gameObject.AddComponent<AudioSource>(), minDistance, maxDistance);
            source.clip = ProceduralSfx.Clip(id);
            source.loop = true;
            source.volume = volume * masterVolume;
            source.pitch = (1f + Random.Range(-0.08f, 0.08f)) * _timePitch;
            // Out of phase in a crowd of identical engines.
            source.time = Random.Range(0f, source.clip.length);
            source.Play();
            return source;
        }

        /// <summary>
        /// Returns the first expired slot. Otherwise it returns the one with the smallest
        /// busy-until time.
        /// </summary>
        private int FreeSource()
        {
            int oldest = 0;
            for (int i = 0; i < _busyUntil.Length; i++)
            {
                if (_busyUntil[i] <= Time.time) return i;
                if (_busyUntil[i] < _busyUntil[oldest]) oldest = i;
            }
            return oldest; // pool exhausted: steal the soonest-finishing source
        }
    }
}
