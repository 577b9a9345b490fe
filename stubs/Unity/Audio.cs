// Stand-in for the Unity engine: audio (AudioClip, AudioSource, AudioListener, AudioRolloffMode).
// Nothing is heard here. Clips keep their samples, sources keep their settings and a playback
// position that runs on unscaled time, and each actual start is reported to the host through
// AudioSource.Started. Only the members the game calls, plus the hooks the loop needs.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AudioRolloffMode
    {
        Logarithmic,
        Linear,
        Custom,
    }

    public sealed class AudioClip : Object
    {
        // Interleaved samples, channels per sample frame.
        private float[] _data;
        private int _samples;
        private int _channels;
        private int _frequency;

        private AudioClip()
        {
        }

        public int samples => _samples;
        public int channels => _channels;
        public int frequency => _frequency;

        /// <summary>Length in seconds.</summary>
        public float length => (float)_samples / _frequency;

        /// <summary>A silent clip of <paramref name="lengthSamples"/> sample frames; streaming makes no difference here.</summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0) throw new ArgumentException("Length of created clip must be larger than 0");
            if (channels <= 0) throw new ArgumentException("Number of channels in created clip must be greater than 0");
            if (frequency <= 0) throw new ArgumentException("Frequency in created clip must be greater than 0");
            return new AudioClip
            {
                name = name,
                _samples = lengthSamples,
                _channels = channels,
                _frequency = frequency,
                _data = new float[lengthSamples * channels],
            };
        }

        /// <summary>Writes interleaved samples from sample frame <paramref name="offsetSamples"/>, wrapping past the end.</summary>
        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            if (offsetSamples < 0 || offsetSamples >= _samples) throw new ArgumentException("offsetSamples out of range", nameof(offsetSamples));
            int start = offsetSamples * _channels;
            int count = Math.Min(data.Length, _data.Length);
            for (int i = 0; i < count; i++) _data[(start + i) % _data.Length] = data[i];
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        // Every live source, so the loop can advance them; runtime bookkeeping, never cloned.
        [NonSerialized] private static readonly List<AudioSource> Sources = new List<AudioSource>();

        private float _volume = 1f;
        private float _pitch = 1f;
        private float _spatialBlend;
        private float _minDistance = 1f;
        private float _maxDistance = 500f;
        private float _dopplerLevel = 1f;

        // Playback state belongs to this instance only: a clone of a playing source starts silent.
        [NonSerialized] private bool _playing;
        [NonSerialized] private bool _scheduled;
        [NonSerialized] private float _delay;
        [NonSerialized] private float _position;

        /// <summary>Fired when a source actually starts: at Play(), or when a PlayDelayed wait ends.</summary>
        public static event Action<AudioSource> Started;

        public AudioClip clip { get; set; }
        public bool loop { get; set; }
        public bool ignoreListenerVolume { get; set; }
        public bool playOnAwake { get; set; } = true;
        public AudioRolloffMode rolloffMode { get; set; } = AudioRolloffMode.Logarithmic;

        public float volume
        {
            get => _volume;
            set => _volume = Mathf.Clamp01(value);
        }

        public float pitch
        {
            get => _pitch;
            set => _pitch = Mathf.Clamp(value, -3f, 3f);
        }

        public float spatialBlend
        {
            get => _spatialBlend;
            set => _spatialBlend = Mathf.Clamp01(value);
        }

        public float minDistance
        {
            get => _minDistance;
            set => _minDistance = Mathf.Max(0f, value);
        }

        public float maxDistance
        {
            get => _maxDistance;
            set => _maxDistance = value;
        }

        public float dopplerLevel
        {
            get => _dopplerLevel;
            set => _dopplerLevel = Mathf.Clamp(value, 0f, 5f);
        }

        /// <summary>Playback position in seconds; setting it before Play() starts from there.</summary>
        public float time
        {
            get => _position;
            set
            {
                if (clip == null) return;
                _position = Mathf.Clamp(value, 0f, clip.length);
            }
        }

        /// <summary>True while playing, and (as in Unity) while waiting on PlayDelayed.</summary>
        public bool isPlaying => _playing && isActiveAndEnabled;

        public void Play()
        {
            if (!CanPlay()) return;
            // Play on a playing source restarts it.
            if (_playing) _position = 0f;
            _playing = true;
            _scheduled = false;
            _delay = 0f;
            Started?.Invoke(this);
        }

        /// <summary>Starts after <paramref name="delay"/> unscaled seconds.</summary>
        public void PlayDelayed(float delay)
        {
            if (delay <= 0f)
            {
                Play();
                return;
            }
            if (!CanPlay()) return;
            if (_playing) _position = 0f;
            _playing = true;
            _scheduled = true;
            _delay = delay;
        }

        /// <summary>Stops playback and cancels a pending delayed start; the position goes back to 0.</summary>
        public void Stop()
        {
            _playing = false;
            _scheduled = false;
            _delay = 0f;
            _position = 0f;
        }

        private bool CanPlay()
        {
            if (!isActiveAndEnabled)
            {
                Debug.LogWarning("Can not play a disabled audio source");
                return false;
            }
            // Without a clip there is nothing to play.
            return clip != null;
        }

        internal override void OnAttached()
        {
            Sources.Add(this);
            // Play On Awake: a copied source that already has its clip starts as it appears. A
            // source added by AddComponent has no clip yet, so it stays silent, as in Unity.
            if (playOnAwake && clip != null && isActiveAndEnabled) Play();
        }

        internal override void OnDetached()
        {
            Stop();
            Sources.Remove(this);
        }

        /// <summary>Each frame: fire delayed starts, advance positions by unscaled time × pitch, end finished one-shots.</summary>
        internal static void Tick(float unscaledDt)
        {
            // A copy, because a Started handler may start or add sources.
            foreach (var source in Sources.ToArray())
            {
                if (!source._playing || source.destroyed) continue;
                // Disabling a source or its object stops it for good, as in Unity.
                if (!source.isActiveAndEnabled || source.clip == null)
                {
                    source.Stop();
                    continue;
                }

                float dt = unscaledDt;
                if (source._scheduled)
                {
                    if (dt < source._delay)
                    {
                        source._delay -= dt;
                        continue;
                    }
                    dt -= source._delay;
                    source._delay = 0f;
                    source._scheduled = false;
                    Started?.Invoke(source);
                }

                source.Advance(dt);
            }
        }

        private void Advance(float dt)
        {
            float length = clip.length;
            _position += dt * _pitch;
            if (loop)
            {
                _position %= length;
                if (_position < 0f) _position += length;
            }
            else if (_position >= length || _position < 0f)
            {
                Stop();
            }
        }

        internal static void ResetAll()
        {
            foreach (var source in Sources) source.Stop();
            Sources.Clear();
            AudioListener.volume = 1f;
        }
    }

    public sealed class AudioListener : Behaviour
    {
        /// <summary>The global master level (ignoreListenerVolume sources are exempt).</summary>
        public static float volume { get; set; } = 1f;
    }
}
