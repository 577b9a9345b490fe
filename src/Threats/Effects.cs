/*
 * Spawns short-lived visual effects from a single scene object that registers itself as Instance
 * in Awake. Play hands out particle systems from one stack per prefab, instantiating under this
 * object when a stack is empty, and a Recycle coroutine returns each clone to its stack after its
 * lifetime. Instant and travelling tracers share one LineRenderer stack: instant ones return after
 * tracerDuration, travelling ones are advanced by Update through _flights and return once their
 * tail passes the end. Bullets and telegraph rings are built fresh on each call. Explosion
 * combines two particle plays, an optional SfxPlayer sound and a camera impulse.
 */
using System.Collections;
using System.Collections.Generic;
using GALMETO.Audio;
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.Rendering;

namespace GALMETO.Threats
{
    /// <summary>
    /// Central pooled pyro library: explosions, impacts and tracers, plus a screen shake routed
    /// through Cinemachine. One instance per scene.
    /// </summary>
    public class Effects : MonoBehaviour
    {
        /// <summary>
        /// Each prefab also serves as its pool's key in _pools, and a null prefab makes Play return
        /// null.
        /// </summary>
        [SerializeField] private ParticleSystem explosionPrefab;
        [SerializeField] private ParticleSystem dirtPrefab;
        [SerializeField] private ParticleSystem smokePrefab;
        [SerializeField] private ParticleSystem firePrefab;
        [SerializeField] private ParticleSystem muzzleFlashPrefab;
        [SerializeField] private ParticleSystem bloodPrefab;
        [SerializeField] private ParticleSystem sparksPrefab;
        /// <summary>
        /// Seconds an instant tracer stays visible before RecycleTracer returns it to the pool.
        /// </summary>
        [SerializeField] private float tracerDuration = 0.05f;
        [SerializeField] private Material tracerMaterial;
        [SerializeField] private Material telegraphMaterial;
        /// <summary>
        /// Optional; when unset, Shake does nothing.
        /// </summary>
        [SerializeField] private CinemachineImpulseSource impulseSource;

        /// <summary>
        /// The last Awake wins, and OnDestroy clears it only while it still points at this object,
        /// so a newer instance is not wiped.
        /// </summary>
        public static Effects Instance { get; private set; }

        public Material TelegraphMaterial => telegraphMaterial;
        public ParticleSystem Dirt => dirtPrefab;
        public ParticleSystem Smoke => smokePrefab;
        public ParticleSystem Fire => firePrefab;
        public ParticleSystem MuzzleFlash => muzzleFlashPrefab;
        public ParticleSystem Blood => bloodPrefab;
        public ParticleSystem Sparks => sparksPrefab;

        /// <summary>
        /// Maps each prefab to its inactive clones; a clone is always pushed back onto the stack it
        /// came from.
        /// </summary>
        private readonly Dictionary<ParticleSystem, Stack<ParticleSystem>> _pools = new Dictionary<ParticleSystem, Stack<ParticleSystem>>();
        private readonly Stack<LineRenderer> _tracers = new Stack<LineRenderer>();
        /// <summary>
        /// Flight is a struct, so Update edits a copy and must write it back into the list.
        /// </summary>
        private readonly List<Flight> _flights = new List<Flight>();

        private struct Flight
        {
            public LineRenderer Line;
            public Vector3 From;
            public Vector3 Dir;
            /// <summary>
            /// Travelled is how far the head has gone from From, and Length is how far the tail
            /// trails behind the head.
            /// </summary>
            public float Distance;
            public float Travelled;
            public float Speed;
            public float Length;
        }

        private void Awake() => Instance = this;
        private void OnDestroy() { if (Instance == this) Instance = null; }

        public void Explosion(Vector3 position, float radius, float shake = 1f)
        {
            // The radius-to-size ratio has a floor: radius 8 gives scale 2, while radius 1 gives
            // 0.5 rather than 0.25.
            float scale = Mathf.Max(0.5f, radius / 4f);
            Play(explosionPrefab, position, Quaternion.identity, scale, 3f);
            Play(dirtPrefab, position, Quaternion.identity, scale, 3f);
            if (SfxPlayer.Instance != null) SfxPlayer.Instance.PlayExplosion(position, radius);
            // Shake strength is clamped: radius 9 gives 3, capped to 2, and radius 0.6 gives 0.2,
            // raised to 0.3, before multiplying by shake.
            Shake(position, Mathf.Clamp(radius / 3f, 0.3f, 2f) * shake);
        }

        /// <summary>Plays from the pool; the system recycles itself once its lifetime elapses.</summary>
        public ParticleSystem Play(ParticleSystem prefab, Vector3 position, Quaternion rotation, float scale = 1f, float lifetime = 3f)
        {
            if (prefab == null) return null;
            // A prefab's pool is created the first time that prefab is played.
            if (!_pools.TryGetValue(prefab, out Stack<ParticleSystem> stack)) _pools[prefab] = stack = new Stack<ParticleSystem>();

            ParticleSystem fx = stack.Count > 0 ? stack.Pop() : Instantiate(prefab, transform);
            fx.transform.SetPositionAndRotation(position, rotation);
            fx.transform.localScale = Vector3.one * scale;
            fx.gameObject.SetActive(true);
            // Clear runs before Play so a reused clone shows no particles left from its previous
            // use.
            fx.Clear(true);
            fx.Play(true);
            // The stack is passed along so the clone returns to its own prefab's pool.
            StartCoroutine(Recycle(fx, stack, lifetime));
            return fx;
        }

        /// <summary>Screen shake impulse at <paramref name="position"/> in a random direction.</summary>
        public void Shake(Vector3 position, float strength)
        {
            // Strengths of 0.01 or less are skipped; otherwise the impulse has a random direction
            // with magnitude strength.
            if (impulseSource != null && strength > 0.01f)
                impulseSource.GenerateImpulseAtPositionWithVelocity(position, Random.onUnitSphere * strength);
        }

        /// <summary>A brief instant tracer between two points.</summary>
        public void Tracer(Vector3 from, Vector3 to)
        {
            LineRenderer line = _tracers.Count > 0 ? _tracers.Pop() : CreateTracer();
            line.SetPosition(0, from);
            line.SetPosition(1, to);
            line.gameObject.SetActive(true);
            StartCoroutine(RecycleTracer(line));
        }

        /// <summary>Travelling tracer segment that moves from→to at <paramref name="speed"/>.</summary>
        public void LongTracer(Vector3 from, Vector3 to, float speed = 220f, float length = 7f)
        {
            LineRenderer line = _tracers.Count > 0 ? _tracers.Pop() : CreateTracer();
            // When from equals to, Distance and Dir are zero, and Update retires the flight once
            // Travelled reaches Length.
            Vector3 delta = to - from;
            _flights.Add(new Flight
            {
                Line = line,
                From = from,
                Dir = delta.normalized,
                Distance = delta.magnitude,
                Travelled = 0f,
                Speed = speed,
                Length = length,
            });
            // Both ends start at from so the line first draws as a point and shows none of its
            // previous positions.
            line.SetPosition(0, from);
            line.SetPosition(1, from);
            line.gameObject.SetActive(true);
        }

        /// <summary>
        /// Visible round that travels toward <paramref name="target"/>; drawn as a short line
        /// with a fading trail, and hands <paramref name="info"/> to the bullet for its impact.
        /// </summary>
        public Bullet FireBullet(Vector3 from, Transform target, Vector3 hitPoint, float speed, in DamageInfo info)
        {
            // Bullets are not pooled and not parented to this object. The line is in local space
            // and runs from 0.6 units behind the origin on local z.
            var go = new GameObject("Bullet") { transform = { position = from } };
            var line = go.AddComponent<LineRenderer>();
            line.sharedMaterial = tracerMaterial;
            line.useWorldSpace = false;
            line.positionCount = 2;
            line.SetPosition(0, new Vector3(0f, 0f, -0.6f));
            line.SetPosition(1, Vector3.zero);
            line.widthMultiplier = 0.05f;
            line.shadowCastingMode = ShadowCastingMode.Off;
            line.receiveShadows = false;
            var trail = go.AddComponent<TrailRenderer>();
            trail.sharedMaterial = tracerMaterial;
            trail.time = 0.08f;
            trail.widthMultiplier = 0.035f;
            trail.widthCurve = AnimationCurve.Linear(0f, 1f, 1f, 0f);
            trail.minVertexDistance = 0.1f;
            trail.shadowCastingMode = ShadowCastingMode.Off;
            trail.receiveShadows = false;

            var bullet = go.AddComponent<Bullet>();
            bullet.Launch(target, hitPoint, speed, in info);
            return bullet;
        }

        private void Update()
        {
            float dt = Time.deltaTime;
            // Iterating backwards lets RemoveAt drop entries without skipping any.
            for (int i = _flights.Count - 1; i >= 0; i--)
            {
                Flight f = _flights[i];
                f.Travelled += f.Speed * dt;
                // The flight is retired when the tail reaches the end. With Distance 100, Length 7
                // and Speed 220, the head arrives after about 0.45 s and the tail, at Travelled
                // 107, after about 0.49 s.
                if (f.Travelled - f.Length >= f.Distance)
                {
                    f.Line.gameObject.SetActive(false);
                    _tracers.Push(f.Line);
                    _flights.RemoveAt(i);
                    continue;
                }
                // The tail is clamped to the segment and the head is capped at Distance. At
                // Travelled 3 with Length 7, the tail sits at From and the head 3 units along.
                f.Line.SetPosition(0, f.From + f.Dir * Mathf.Clamp(f.Travelled - f.Length, 0f, f.Distance));
                f.Line.SetPosition(1, f.From + f.Dir * Mathf.Min(f.Travelled, f.Distance));
                _flights[i] = f;
            }
        }

        private LineRenderer CreateTracer()
        {
            var go = new GameObject("Tracer");
            // The tracer is parented without keeping its world pose. Its points stay in world
            // space, so the parent's transform does not move them.
            go.transform.SetParent(transform, false);
            var line = go.AddComponent<LineRenderer>();
            line.sharedMaterial = tracerMaterial;
            line.positionCount = 2;
            line.widthMultiplier = 0.05f;
            line.shadowCastingMode = ShadowCastingMode.Off;
            line.receiveShadows = false;
            return line;
        }

        private IEnumerator Recycle(ParticleSystem fx, Stack<ParticleSystem> pool, float lifetime)
        {
            yield return new WaitForSeconds(lifetime);
            // A clone destroyed during the wait is not pushed back into the pool.
            if (fx == null) yield break;
            // Non-looping systems are disabled as soon as their lifetime is up. Looping ones stop
            // emitting and get up to 6 seconds for their live particles to die out.
            if (fx.main.loop)
            {
                fx.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                for (float t = 0f; t < 6f && fx.IsAlive(true); t += Time.deltaTime) yield return null;
            }
            fx.gameObject.SetActive(false);
            pool.Push(fx);
        }

        private IEnumerator RecycleTracer(LineRenderer line)
        {
            yield return new WaitForSeconds(tracerDuration);
            line.gameObject.SetActive(false);
            _tracers.Push(line);
        }

        /// <summary>A new attack telegraph ring parented under <paramref name="parent"/>.</summary>
        public TelegraphRing CreateRing(Transform parent, float radius)
        {
            var go = new GameObject("Telegraph");
            // The ring keeps its local pose under parent, so it follows that transform; it is not
            // pooled.
            go.transform.SetParent(parent, false);
            var ring = go.AddComponent<TelegraphRing>();
            ring.Init(telegraphMaterial, radius);
            return ring;
        }
    }
}
