using System.Collections.Generic;
using GALMETO.Audio;
using GALMETO.Player;
using GALMETO.Threats;
using UnityEngine;

namespace GALMETO.Ambience
{
    /// <summary>
    /// The wider engagement: tracer streams from machine guns out on the flank, sudden flashes at the horizon, and a flare now and
    /// then. This is what makes a straight road across empty country feel like a place someone else is fighting in, and the
    /// streams and flashes come more often as the battlefield intensity rises.
    /// </summary>
    public class BackgroundFire : MonoBehaviour
    {
        [SerializeField] private Vector2 tracerStreamInterval = new(0.6f, 2.2f);
        [SerializeField] private Vector2 flashInterval = new(0.4f, 1.6f);
        [SerializeField] private Vector2 flareInterval = new(7f, 14f);
        [SerializeField] private int flashLights = 5;
        [SerializeField] private int maxFlares = 3;
        [SerializeField] private float flareFallSpeed = 1.6f;
        [SerializeField] private float flareLifetime = 16f;
        [SerializeField] private GameObject flarePrefab;

        [Tooltip("Centre of the action when there is no player (e.g. the briefing scene).")]
        [SerializeField] private Transform anchor;
        public Transform Anchor { get => anchor; set => anchor = value; }

        private readonly List<Flash> _flashes = new();
        private readonly List<Flare> _flares = new();
        private readonly Stack<Light> _freeLights = new();
        private float _nextStream, _nextFlash, _nextFlare;

        /// <summary>
        /// Without a director the background runs at full intensity.
        /// </summary>
        private float Intensity => BattlefieldDirector.Instance != null ? BattlefieldDirector.Instance.Intensity : 1f;

        private void Awake()
        {
            for (var i = 0; i < flashLights; i++)
            {
                var lightGo = new GameObject("HorizonFlash");
                lightGo.transform.SetParent(transform, false);
                var light = lightGo.AddComponent<Light>();
                light.type = LightType.Point;
                light.color = new Color(1f, 0.55f, 0.25f);
                light.range = 90f;
                light.shadows = LightShadows.None; // these come and go - too many real-time shadows is a frame-rate cliff
                light.enabled = false;
                _freeLights.Push(light);
            }

            _nextFlare = Time.time + 3f;
        }

        private void Update()
        {
            var player = PlayerController.Current;
            // Falls back to the anchor when there is no player; with neither, nothing is scheduled
            // or updated, and live flashes and flares freeze.
            var focus = player != null ? player.transform : anchor;
            if (focus == null)
            {
                return;
            }

            var p = focus.position;
            // The floor of 0.1 caps the stretch of the gaps at ten times their base length and
            // keeps a zero intensity from dividing by zero.
            var intensity = Mathf.Max(0.1f, Intensity);

            if (Time.time >= _nextStream)
            {
                // Gaps shrink in proportion to intensity: at intensity 2, a base gap of 1.2
                // seconds becomes 0.6.
                _nextStream = Time.time + Random.Range(tracerStreamInterval.x, tracerStreamInterval.y) / intensity;
                TracerStream(p);
            }
            if (Time.time >= _nextFlash)
            {
                _nextFlash = Time.time + Random.Range(flashInterval.x, flashInterval.y) / intensity;
                HorizonFlash(p);
            }
            if (flarePrefab != null && Time.time >= _nextFlare)
            {
                // Flare timing ignores intensity, unlike streams and flashes.
                _nextFlare = Time.time + Random.Range(flareInterval.x, flareInterval.y);
                LaunchFlare(p);
            }

            UpdateFlashes();
            UpdateFlares();
        }

        /// <summary>
        /// A machine gun a long way off: a fan of tracers arriving out of the dark at an angle, not at the player, with the matching
        /// report. It passes behind you to nothing - that is the point, it is somebody else's fight.
        /// </summary>
        private void TracerStream(Vector3 player)
        {
            var fx = Effects.Instance;
            if (fx == null)
            {
                return;
            }

            var side = Random.value < 0.5f ? -1f : 1f;
            // Guns sit 55 to 90 units out on one side and fire across the road towards the other
            // side, rising as they go.
            var origin = new Vector3(side * Random.Range(55f, 90f), Random.Range(0.5f, 3f), player.z + Random.Range(20f, 160f));
            var heading = (new Vector3(-side * Random.Range(10f, 80f), Random.Range(2f, 25f), origin.z + Random.Range(-60f, 30f)) - origin).normalized;
            var count = Random.Range(5, 14); // a burst per gun rather than continuous - there are far fewer sources than rounds
            for (var i = 0; i < count; i++)
            {
                var jitter = Random.insideUnitSphere * 1.5f;
                // Rounds are strung 16 units apart back along the heading, so the burst arrives as
                // a stream rather than all at once.
                var start = origin - heading * (i * 16f);
                fx.LongTracer(start, origin + heading * 220f + jitter * 10f, 240f, 6f);
            }

            if (SfxPlayer.Instance != null)
            {
                SfxPlayer.Instance.Play(SfxId.MgBurst, origin, 0.4f, 0.15f, true);
            }
        }

        private void HorizonFlash(Vector3 player)
        {
            // The light pool caps how many flashes show at once; when it is empty, the flash and
            // its boom are skipped.
            if (_freeLights.Count == 0)
            {
                return;
            }

            var light = _freeLights.Pop();
            var side = Random.value < 0.5f ? -1f : 1f;
            var row = Random.value < 0.35f;
            // About a third of flashes fall in a row far ahead across the road; the rest are out
            // on one flank.
            var pos = row ? new Vector3(Random.Range(-60f, 60f), 8f, player.z + Random.Range(160f, 240f))
                          : new Vector3(side * Random.Range(90f, 150f), 8f, player.z + Random.Range(-40f, 180f));
            light.transform.position = pos;
            light.enabled = true;
            _flashes.Add(new Flash { Light = light, Start = Time.time, Duration = Random.Range(0.15f, 0.45f), Peak = Random.Range(8f, 25f) });

            if (SfxPlayer.Instance != null)
            {
                SfxPlayer.Instance.Play(SfxId.DistantBoom, pos, Random.Range(0.4f, 0.8f), 0.2f, true);
            }
        }

        private void UpdateFlashes()
        {
            // The loop runs backwards so RemoveAt does not skip the next entry.
            for (var i = _flashes.Count - 1; i >= 0; i--)
            {
                var f = _flashes[i];
                var t = (Time.time - f.Start) / f.Duration;
                if (t >= 1f)
                {
                    // Spent lights are switched off and returned to the pool for reuse.
                    f.Light.enabled = false;
                    _freeLights.Push(f.Light);
                    _flashes.RemoveAt(i);
                    continue;
                }
                // A detonation, not a lamp - sharp rise, long fall, a little flicker through it.
                f.Light.intensity = f.Peak * (1f - t) * (1f - t) * (0.7f + 0.3f * Random.value);
            }
        }

        private void LaunchFlare(Vector3 player)
        {
            // Once the cap is reached, that launch is skipped and the next is still scheduled.
            if (_flares.Count >= maxFlares)
            {
                return;
            }

            var origin = new Vector3(Random.Range(-40f, 40f), Random.Range(45f, 60f), player.z + Random.Range(25f, 90f));
            var go = Instantiate(flarePrefab, origin, Quaternion.identity, transform);
            // The light may be missing from the prefab; UpdateFlares checks for that before
            // touching it.
            _flares.Add(new Flare { Go = go, Light = go.GetComponentInChildren<Light>(), Born = Time.time, Drift = new Vector3(Random.Range(-1f, 1f), -flareFallSpeed, Random.Range(-0.5f, 0.5f)) });
        }

        /// <summary>
        /// Flares drift slowly down and are removed once they have burnt out.
        /// </summary>
        private void UpdateFlares()
        {
            for (var i = _flares.Count - 1; i >= 0; i--)
            {
                var f = _flares[i];
                var age = Time.time - f.Born;
                // An entry whose object was destroyed elsewhere is dropped as well as one that has
                // outlived its lifetime.
                if (f.Go == null || age > flareLifetime)
                {
                    if (f.Go != null)
                    {
                        Destroy(f.Go);
                    }
                    _flares.RemoveAt(i);
                    continue;
                }

                f.Go.transform.position += f.Drift * Time.deltaTime;
                if (f.Light != null)
                {
                    // Fade in, burn with a flicker, fade out at the end of its life.
                    f.Light.intensity = Mathf.Clamp01(age * 2f) * Mathf.Clamp01((flareLifetime - age) / 2f) * (5f + Mathf.PerlinNoise(age * 6f, 0f) * 3f);
                }
            }
        }

        private struct Flash
        {
            public Light Light;
            public float Start, Duration, Peak;
        }

        private struct Flare
        {
            public GameObject Go;
            public Light Light;
            public float Born;
            public Vector3 Drift;
        }
    }
}
