/*
 * Plays a scripted truck ride while the next scene loads additively in the background. Begin
 * starts the async load with activation held back and queues timed events. Update then advances
 * the ride clock, ramps the truck and followers to cruise speed, passes the truck's jolt to the
 * passengers, runs every event that has come due, and spawns squads and barrages on random timers.
 * Once the load reaches 0.9 and either minRideTime has passed or Skip was called, Finale plays the
 * last hit and fades to black. It then activates the run scene and unloads the ride scene. Fade01,
 * Flash01 and Line are public read-only state for other code to present.
 */
using System.Collections;
using System.Collections.Generic;
using GALMETO.Ambience;
using GALMETO.Audio;
using GALMETO.Game;
using GALMETO.Threats;
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace GALMETO.Briefing
{
    /// <summary>
    /// "The ride": the truck behind the line, the men on the bench talking, the convoy behind being
    /// shelled, and then the truck itself is hit. The men around you are the ambient soldiers and the
    /// tanks from the run.
    ///
    /// A scripted clock (At()) drives it: events are sorted by time and every event that has come due
    /// runs in Update. Nothing here is player input apart from Skip(). The run scene loads underneath
    /// from the first second.
    /// </summary>
    public class TruckRide : MonoBehaviour
    {
        public const string Speaker = "CONSCRIPT SOKOLOV";

        [SerializeField] string nextScene = "Main";

        [Header("Timing")]
        [SerializeField] float cruiseSpeed = 9f;
        [SerializeField] float acceleration = 1.6f;
        [Tooltip("The truck is hit no sooner than this, even if the run scene is already loaded.")]
        [SerializeField] float minRideTime = 25f;
        [SerializeField] float fadeInTime = 1.5f;
        [SerializeField] float lineTime = 5f;
        [SerializeField] float blackHold = 1.4f;
        [SerializeField] float tinnitusTime = 9f;

        [Header("War behind us")]
        [SerializeField] Vector2 squadInterval = new Vector2(1.8f, 3.2f);
        [SerializeField] Vector2 barrageInterval = new Vector2(2.2f, 4f);
        [SerializeField] int maxSoldiers = 30;

        [Header("Wiring")]
        [SerializeField] ConvoyVehicle truck;
        [Tooltip("Following vehicles, nearest first.")]
        [SerializeField] ConvoyVehicle[] followers;
        [Tooltip("The men on the benches; the first one faces the player and does the talking.")]
        [SerializeField] ProceduralSeated[] passengers;
        [SerializeField] GameObject rideCamera;
        [SerializeField] RideLook look;
        [SerializeField] BackgroundFire backgroundFire;
        [SerializeField] NpcSoldier[] soldierPrefabs;
        [SerializeField] AmbientTank[] tankPrefabs;
        [SerializeField] Flyover bomberPrefab;

        static readonly (float, string)[] Chatter =
        {
            (2.5f, "First time? Don't look out the back. It doesn't help."),
            (11f, "The ones behind us are the lucky ones. They get to stop early."),
            (19.5f, "When it's our turn, don't wait for the truck to stop. It won't."),
        };

        /// <summary>
        /// Filled by At, sorted once in Begin, and walked in order by Update through _nextEvent.
        /// </summary>
        readonly List<(float at, System.Action act)> _events = new List<(float, System.Action)>();
        readonly List<NpcSoldier> _soldiers = new List<NpcSoldier>();
        AsyncOperation _load;

        /// <summary>
        /// Index of the first event that has not run yet, so each event fires exactly once.
        /// </summary>
        int _nextEvent;
        float _t;
        float _speed;
        float _lineUntil;
        float _nextSquad;
        float _nextBarrage;
        bool _finale;
        bool _skip;

        public bool IsRunning { get; private set; }
        public float Fade01 { get; private set; } = 1f;
        public float Flash01 { get; private set; }
        public string Line { get; private set; } = "";
        /// <summary>
        /// With allowSceneActivation off, Unity holds an async load at 0.9 progress, so 0.9 is the
        /// "ready" mark. A null load counts as ready, which lets Finale take its synchronous
        /// fallback.
        /// </summary>
        public bool Loaded => _load == null || _load.progress >= 0.9f;
        float TruckZ => truck != null ? truck.transform.position.z : 0f;

        public void Begin()
        {
            // Guards against a second Begin, which would start a second load and queue every event
            // again.
            if (IsRunning) return;
            IsRunning = true;
            rideCamera.SetActive(true);

            // The ride camera is not on the stage; a blend from the released FOLLOW shot would hold the
            // lens through the first stretch and pop at the finale.
            var brain = Camera.main != null ? Camera.main.GetComponent<CinemachineBrain>() : null;
            if (brain != null) brain.DefaultBlend = new CinemachineBlendDefinition(
                CinemachineBlendDefinition.Styles.Cut, 0f);

            if (backgroundFire != null) backgroundFire.Anchor = truck.transform;
            if (SfxPlayer.Instance != null) SfxPlayer.Instance.SetIntensity(1f);
            // The load starts on the first frame so it has the whole ride to finish. Activation
            // stays held until Finale releases it.
            _load = SceneManager.LoadSceneAsync(nextScene, LoadSceneMode.Additive);
            if (_load != null) _load.allowSceneActivation = false;

            foreach (var (at, text) in Chatter) At(at, () => Say(text));
            At(3f, SpawnTanks);
            At(6f, () => Barrage(-1, 5));
            At(8.5f, () => StartCoroutine(Hit(Follower(1), 3.2f)));
            At(12.5f, SpawnBomber);
            At(15.5f, () => StartCoroutine(Hit(Follower(0), 3.2f)));
            At(17f, () => Tracers(1));
            At(18.5f, () => Tracers(-1));
            At(21f, () => Tracers(1));
            At(22.5f, () => StartCoroutine(Hit(Follower(2), -2.5f)));

            // sorted by time, so Update can walk them in order
            _events.Sort((a, b) => a.at.CompareTo(b.at));
            // The first squad appears half a second in and the first random barrage at 4 s. After
            // that, Update reschedules each from its own interval.
            _nextSquad = 0.5f;
            _nextBarrage = 4f;
        }

        public void Skip() => _skip = true;

        void At(float time, System.Action act) => _events.Add((time, act));
        /// <summary>
        /// Out-of-range indices give null, and Hit ignores a null vehicle, so a shorter followers
        /// array simply drops those hits.
        /// </summary>
        ConvoyVehicle Follower(int i) => followers != null && i < followers.Length ? followers[i] : null;

        void Update()
        {
            if (!IsRunning) return;
            float dt = Time.deltaTime;
            _t += dt;

            // Fades in linearly: with fadeInTime 1.5, Fade01 is 0.5 at 0.75 s and 0 from 1.5 s.
            // Once the finale starts, Finale owns the value.
            if (!_finale) Fade01 = 1f - Mathf.Clamp01(_t / fadeInTime);
            // At acceleration 1.6 the truck reaches cruiseSpeed 9 after about 5.6 s. All vehicles
            // share this one speed, so the convoy spacing holds.
            _speed = Mathf.MoveTowards(_speed, cruiseSpeed, acceleration * dt);
            if (truck != null) truck.Speed = _speed;
            foreach (var f in followers) if (f != null) f.Speed = _speed;

            float jolt = truck != null ? truck.Jolt : 0f;
            foreach (var p in passengers) if (p != null) p.Jolt = jolt;
            // Line expiry uses Time.time, the same clock Say uses to set _lineUntil.
            if (Time.time > _lineUntil && !_finale) Line = "";

            // Culling runs even during the finale so leftover soldiers are still cleaned up.
            CullSoldiers();
            if (_finale) return;
            // Because the list is sorted, the loop stops at the first event not yet due. A long
            // frame can run several events at once.
            while (_nextEvent < _events.Count && _events[_nextEvent].at <= _t)
                _events[_nextEvent++].act();

            if (_t >= _nextSquad)
            {
                _nextSquad = _t + Random.Range(squadInterval.x, squadInterval.y);
                SpawnSquad();
            }
            if (_t >= _nextBarrage)
            {
                _nextBarrage = _t + Random.Range(barrageInterval.x, barrageInterval.y);
                Barrage(Random.value < 0.5f ? -1 : 1, Random.Range(2, 5));
            }

            // Finale sets _finale before its first yield, so the check above stops this call on
            // the next frame and the finale starts only once.
            if (Loaded && (_t >= minRideTime || _skip)) StartCoroutine(Finale());
        }

        void Say(string text)
        {
            Line = text;
            _lineUntil = Time.time + lineTime;
            // One bark per 12 characters, kept between 3 and 7. A 53-character line gives 4 barks;
            // a 20-character line still gives 3.
            StartCoroutine(Barks(Mathf.Clamp(text.Length / 12, 3, 7)));
        }

        IEnumerator Barks(int count)
        {
            // The first passenger is the talker. With no passengers the loop does not run.
            var talker = passengers.Length > 0 ? passengers[0] : null;
            for (int i = 0; i < count && talker != null; i++)
            {
                if (SfxPlayer.Instance != null)
                    SfxPlayer.Instance.Play(SfxId.VoiceBark, talker.transform.position + Vector3.up * 0.7f,
                        0.5f, 0.12f);
                yield return new WaitForSeconds(Random.Range(0.15f, 0.3f));
            }
        }

        void SpawnSquad()
        {
            // The cap is tested once per squad, so a squad of up to five can leave the list as
            // many as four over maxSoldiers.
            if (soldierPrefabs == null || soldierPrefabs.Length == 0 || _soldiers.Count >= maxSoldiers)
                return;
            float side = Random.value < 0.5f ? -1f : 1f;
            // The squad centre is 4.5 to 11 units to one side and 10 to 35 units ahead of the
            // truck. Each soldier is scattered within ±2 by ±3 of it.
            var p = new Vector3(side * Random.Range(4.5f, 11f), 0f, TruckZ + Random.Range(10f, 35f));
            // The integer Random.Range excludes its maximum, so a squad has 3 to 5 soldiers and
            // the fate cast is 0, 1 or 2.
            for (int i = 0, n = Random.Range(3, 6); i < n; i++)
            {
                var pos = p + new Vector3(Random.Range(-2f, 2f), 0f, Random.Range(-3f, 3f));
                var s = Instantiate(soldierPrefabs[Random.Range(0, soldierPrefabs.Length)],
                                    pos, Quaternion.identity);
                s.Init(Random.Range(3.5f, 5f), Random.Range(3f, 10f),
                       (NpcSoldier.Fate)Random.Range(0, 3));
                _soldiers.Add(s);
            }
        }

        void CullSoldiers()
        {
            // Iterates backwards so RemoveAt does not skip the next entry.
            for (int i = _soldiers.Count - 1; i >= 0; i--)
            {
                var s = _soldiers[i];
                // Null or dead soldiers only leave the list. Soldiers more than 120 units behind
                // the truck are also destroyed.
                if (s == null || s.IsDead) { _soldiers.RemoveAt(i); continue; }
                if (s.transform.position.z < TruckZ - 120f)
                {
                    Destroy(s.gameObject);
                    _soldiers.RemoveAt(i);
                }
            }
        }

        void Barrage(int side, int shells)
        {
            var bf = BattlefieldDirector.Instance;
            if (bf == null) return;
            // The impact area is behind the truck: 20 to 65 units back and 5 to 28 units to the
            // given side. Each shell lands within ±6 of that point.
            var p = new Vector3(side * Random.Range(5f, 28f), 0f, TruckZ - Random.Range(20f, 65f));
            for (int i = 0; i < shells; i++)
                bf.Strike(p + new Vector3(Random.Range(-6f, 6f), 0f, Random.Range(-6f, 6f)),
                          0.75f + i * Random.Range(0.2f, 0.5f), Random.Range(0.8f, 1.3f));
        }

        void Tracers(int side)
        {
            var fx = Effects.Instance;
            if (fx == null) return;
            // Fire comes from 60 to 90 units out on one side. Targets are on the other side, 12 to
            // 40 units behind the truck.
            var from = new Vector3(side * Random.Range(60f, 90f), 1.5f, TruckZ + Random.Range(-10f, 30f));
            for (int i = 0; i < 8; i++)
            {
                var to = new Vector3(-side * Random.Range(0f, 20f), Random.Range(0.3f, 1.8f),
                                     TruckZ - Random.Range(12f, 40f));
                // Each tracer is extended 30 units past its target along the firing direction, so
                // it does not stop at the aim point.
                fx.LongTracer(from, to + (to - from).normalized * 30f, 220f, 7f);
            }
            if (SfxPlayer.Instance != null)
                SfxPlayer.Instance.Play(SfxId.MgBurst, from, 0.8f, 0.1f, true);
        }

        void SpawnTanks()
        {
            if (tankPrefabs == null || tankPrefabs.Length == 0) return;
            // Uses the first and the last prefab, which are the same one if the array has a single
            // entry.
            Instantiate(tankPrefabs[0], new Vector3(-12f, 0f, TruckZ - 22f), Quaternion.identity)
                .Init(6.5f, 0f);
            var b = Instantiate(tankPrefabs[tankPrefabs.Length - 1], new Vector3(12.5f, 0f, TruckZ - 38f),
                                Quaternion.identity);
            b.Init(7f, 11f);
        }

        void SpawnBomber()
        {
            if (bomberPrefab == null) return;
            var f = Instantiate(bomberPrefab, new Vector3(20f, 48f, TruckZ - 170f), Quaternion.identity);
            f.Init(TruckZ - 120f, 4);
        }

        IEnumerator Hit(ConvoyVehicle vehicle, float swerve, bool whistle = true)
        {
            if (vehicle == null) yield break;
            if (whistle)
            {
                // The whistle is placed ahead by speed × WhistleLead, where the vehicle will be
                // once the wait ends.
                ShellStrike.Whistle(vehicle.transform.position + Vector3.forward * (_speed * ShellStrike.WhistleLead));
                yield return new WaitForSeconds(ShellStrike.WhistleLead);
            }
            // Checked again because the vehicle can be destroyed during the whistle wait.
            if (vehicle == null) yield break;
            ShellStrike.Impact(vehicle.transform.position + vehicle.transform.forward * 0.8f, 1.2f, 0.7f);
            vehicle.Explode(1f);
            // the ones behind this one swerve around it
            for (int i = System.Array.IndexOf(followers, vehicle) + 1; i < followers.Length; i++)
                if (followers[i] != null) followers[i].LaneX = swerve;
        }

        // ---------------- the order ----------------

        IEnumerator Finale()
        {
            _finale = true;
            // This line is never cleared by the expiry in Update, because that check is skipped
            // once _finale is set.
            Line = "INCOMING! GET DOWN!";
            StartCoroutine(Barks(4));
            // Marks every passenger as braced; the values are set and not changed back here.
            foreach (var p in passengers) if (p != null) p.Brace = true;

            // The first shell lands 11 units behind the truck with up to 3 units of sideways
            // spread.
            var at = truck.transform.position - Vector3.forward * 11f + Vector3.right * Random.Range(-3f, 3f);
            ShellStrike.Whistle(at);
            yield return new WaitForSeconds(ShellStrike.WhistleLead);
            ShellStrike.Impact(at, 1.6f, 1.4f);
            if (look != null) look.Kick(new Vector3(-6f, 0f, 5f));

            yield return new WaitForSeconds(0.4f);
            foreach (var f in followers)
                if (f != null) { StartCoroutine(Hit(f, 0f, whistle: false)); break; }

            yield return new WaitForSeconds(0.6f);
            ShellStrike.Whistle(truck.transform.position);
            yield return new WaitForSeconds(ShellStrike.WhistleLead);

            Flash01 = 1f;
            // Fade01 jumps to 1 here and stays there, because Update no longer writes it during
            // the finale.
            Fade01 = 1f;
            Line = "";
            var fx = Effects.Instance;
            if (fx != null) fx.Explosion(truck.transform.position + Vector3.up * 1.5f, 9f, 3f);
            if (look != null) look.Kick(new Vector3(-25f, 30f, 45f));
            // Holding keeps the tinnitus going across the scene switch until it is released below.
            var tinnitus = Tinnitus.Play(tinnitusTime, 0.12f);
            tinnitus.Holding = true;
            // The flash decays linearly over 0.8 s; it is set to 0 afterwards in case the last
            // frame stopped short of it.
            for (float t = 0f; t < 0.8f; t += Time.deltaTime)
            { Flash01 = 1f - t / 0.8f; yield return null; }
            Flash01 = 0f;

            yield return new WaitForSeconds(blackHold);

            // Tell the run scene it was entered from the ride.
            SceneHandoff.ArrivedByTruck = true;

            // A null load means the async request was not created. In that case the tinnitus is
            // released and the scene loads the blocking way.
            if (_load == null)
            {
                tinnitus.Holding = false;
                SceneManager.LoadScene(nextScene);
                yield break;
            }

            // Two listeners while the run scene is additive: this scene's on top of Main's own.
            // Mute this scene's before activation.
            var rideScene = gameObject.scene;
            foreach (var l in FindObjectsByType<AudioListener>())
                if (l.gameObject.scene == rideScene) l.enabled = false;

            // The load only reaches isDone after activation is allowed, so this loop waits out the
            // activation frames.
            _load.allowSceneActivation = true;
            while (!_load.isDone) yield return null;
            var main = SceneManager.GetSceneByName(nextScene);
            // Making the run scene active before the unload gives later Instantiate calls a scene
            // that stays loaded.
            SceneManager.SetActiveScene(main);
            // The tinnitus object belongs to this scene; carried over, it outlives the unload and is
            // released there.
            if (tinnitus != null)
            {
                SceneManager.MoveGameObjectToScene(tinnitus.gameObject, main);
                tinnitus.Holding = false;
            }
            // The unload also destroys this object and stops the coroutine, so nothing after this
            // line would run.
            SceneManager.UnloadSceneAsync(gameObject.scene);
        }
    }
}
