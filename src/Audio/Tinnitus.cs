using UnityEngine;

namespace GALMETO.Audio
{
    /// <summary>
    /// Post-explosion audio shock: the world goes quiet (listener volume muffle), a ring
    /// tone sits over the top, then everything fades back in.
    /// </summary>
    public class Tinnitus : MonoBehaviour
    {
        [SerializeField] float duration = 9f;
        [SerializeField, Range(0f, 1f)] float muffle = 0.12f;   // listener volume while muffled
        [SerializeField, Range(0f, 1f)] float volume = 0.45f;

        /// <summary>
        /// While true the fade clock is reset every frame, so the shock stays at full strength.
        /// </summary>
        public bool Holding { get; set; }                        // keep the shock active while set

        /// <summary>
        /// Spawns its own GameObject; Start runs on the next frame with these values.
        /// </summary>
        public static Tinnitus Play(float duration, float muffle = 0.12f)
        {
            var t = new GameObject("Tinnitus").AddComponent<Tinnitus>();
            t.duration = duration;
            t.muffle = muffle;
            return t;
        }

        AudioSource _ring;
        float _start;

        void Start()
        {
            _start = Time.unscaledTime;
            _ring = gameObject.AddComponent<AudioSource>();
            _ring.clip = ProceduralSfx.Clip(SfxId.Tinnitus);
            _ring.loop = true;
            _ring.spatialBlend = 0f;
            // Ring bypasses AudioListener.volume so the muffle does not also mute it.
            _ring.ignoreListenerVolume = true;
            _ring.volume = volume;
            _ring.Play();
            AudioListener.volume = muffle;   // a per-clip lowpass would spare the ring tone; volume doesn't
        }

        void Update()
        {
            if (Holding) _start = Time.unscaledTime;   // extend the shock while the danger holds
            // Smoothstep the listener back up over `duration` while the ring fades out.
            float t = Mathf.Clamp01((Time.unscaledTime - _start) / duration);
            // Smoothstep from the muffle level back to 1; for example at t = 0.5 the volume is
            // halfway.
            AudioListener.volume = Mathf.Lerp(muffle, 1f, t * t * (3f - 2f * t));
            _ring.volume = volume * Mathf.Pow(1f - t, 1.5f);
            // Destroying triggers OnDestroy, which resets the listener volume.
            if (t >= 1f) Destroy(gameObject);
        }

        /// <summary>
        /// Also runs if the object is destroyed early, such as on scene unload.
        /// </summary>
        void OnDestroy() => AudioListener.volume = 1f;   // never leave the world muted
    }
}
