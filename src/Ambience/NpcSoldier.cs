using System.Collections.Generic;
using UnityEngine;
using GALMETO.Audio;
using GALMETO.Threats;

namespace GALMETO.Ambience
{
    /// <summary>
    /// A soldier walking down a street with a gentle weave, then meeting one of three fates:
    /// gunfire, a shell or a mine.
    /// </summary>
    public class NpcSoldier : MonoBehaviour
    {
        public enum Fate { Gunfire, Shell, Mine }

        private static readonly List<NpcSoldier> AliveList = new List<NpcSoldier>();
        /// <summary>
        /// Ground is the Default and Threat layers only; any other collider under the feet counts as
        /// no ground.
        /// </summary>
        private const int GroundMask = (1 << Layers.Default) | (1 << Layers.Threat);
        public static IReadOnlyList<NpcSoldier> Alive => AliveList;
        public bool IsDead { get; private set; }

        [SerializeField] private Animator animator;
        [SerializeField] private ProceduralRunCycle runCycle; // fallback when no animator clip is assigned
        [SerializeField] private SoldierRagdoll ragdoll;
        [SerializeField] private Transform chest;

        private float _speed, _dieAt;
        private Fate _fate;
        private bool _fateTriggered;
        private float _weavePhase, _baseX;
        private static readonly int SpeedId = Animator.StringToHash("Speed");

        public void Init(float speed, float lifetime, Fate fate)
        {
            _speed = speed;
            _dieAt = Time.time + lifetime;
            _fate = fate;
        }

        private void Awake()
        {
            _weavePhase = Random.value * 10f;
            var locomotionAuthored = animator != null && animator.runtimeAnimatorController != null;
            // The procedural cycle runs only when no controller is assigned, so the two never
            // drive the legs together.
            if (runCycle != null) runCycle.enabled = !locomotionAuthored;
        }
        /// <summary>
        /// Alive mirrors enabled state; Kill disables the component, which drops the dead soldier
        /// from the list.
        /// </summary>
        private void OnEnable() { AliveList.Add(this); }
        private void OnDisable() { AliveList.Remove(this); }

        private void Start() { _baseX = transform.position.x; }

        private void Update()
        {
            if (IsDead) return;
            var dt = Time.deltaTime;
            var next = transform.position + transform.forward * (_speed * dt);
            // X is recomputed from the start lane each frame, never added to, so the weave cannot
            // drift; it stays within 0.6 of _baseX.
            next.x = _baseX + Mathf.Sin(Time.time * 0.9f + _weavePhase) * 0.6f; // gentle weave, stays on the street
            if (Physics.Raycast(next + Vector3.up * 1.5f, Vector3.down, out var g, 3f, GroundMask, QueryTriggerInteraction.Ignore))
                next.y = g.point.y > 0.5f ? 0f : g.point.y; // step down onto a parking bay, no steps up
            else
            {
                Kill(Vector3.down * 2f, next); // walked off the world
                return;
            }
            transform.position = next;

            if (runCycle != null && runCycle.enabled) runCycle.Speed = _speed;
            if (animator != null && animator.runtimeAnimatorController != null) animator.SetFloat(SpeedId, _speed);

            // A shell is called 0.75 s early so it lands where the soldier arrives.
            if (!_fateTriggered && Time.time >= _dieAt - (_fate == Fate.Shell ? 0.75f : 0f))
                TriggerFate();
        }

        private void TriggerFate()
        {
            _fateTriggered = true;
            var director = BattlefieldDirector.Instance;
            switch (_fate)
            {
                case Fate.Shell:
                    // ahead of them, where they will be when it lands
                    var impact = transform.position + transform.forward * (_speed * 0.75f) + Random.insideUnitSphere.Flat() * 1.5f;
                    if (director != null) director.Strike(impact, 0.9f, 0.4f, true);
                    else Kill(Vector3.up * 8f, transform.position);
                    _dieAt = Time.time + 2f;
                    // Turning the fate into Gunfire and clearing the flag re-arms the check, so
                    // gunfire follows 2 s later unless the soldier is already dead.
                    _fate = Fate.Gunfire; // whether it lands on them or not, gunfire follows
                    _fateTriggered = false;
                    break;
                case Fate.Mine:
                    // Inside the director's safe radius, the mine gives way to gunfire.
                    if (director != null && !director.IsOutsideSafeRadius(transform.position)) Gunned(); // inside the safe radius: shot instead
                    else
                    {
                        ShellStrike.Impact(transform.position + transform.forward * 0.3f, 0.5f, 0.2f);
                        Kill(Vector3.up * 9f + Random.insideUnitSphere * 2f, transform.position);
                    }
                    break;
                default:
                    Gunned();
                    break;
            }
        }

        /// <summary>Gunfire fate: distant long tracers walking out to the walker (the hit is visible
        /// coming), torso hit, falls.</summary>
        private void Gunned()
        {
            var chestPos = chest != null ? chest.position : transform.position + Vector3.up * 1.3f;
            // Fire comes from 70 to 110 ahead along +z, up to 30 to either side, at rifle height.
            var origin = new Vector3(transform.position.x + Random.Range(-30f, 30f), 1.2f, transform.position.z + Random.Range(70f, 110f));
            var fx = Effects.Instance;
            if (fx != null)
            {
                // The first tracer stays within 0.1 of the chest; the rest scatter up to 1.2. Each
                // end is pushed 20 past the chest so the rounds carry on beyond.
                for (var i = 0; i < 5; i++) fx.LongTracer(origin, chestPos + Random.insideUnitSphere * (i == 0 ? 0.1f : 1.2f) + (chestPos - origin).normalized * 20f, 220f, 7f);
                fx.Play(fx.Blood, chestPos, Quaternion.LookRotation(origin - chestPos), 1f, 3f);
            }
            if (SfxPlayer.Instance != null) SfxPlayer.Instance.Play(SfxId.MgBurst, origin, 0.7f, 0.1f, true);
            var awayFromSound = (chestPos - origin).normalized;
            Kill(new Vector3(awayFromSound.x, 0.2f, awayFromSound.z) * 3f, chestPos);
        }

        public void Kill(Vector3 push, Vector3 point)
        {
            // Kill can be reached from several paths in one frame, so the second call is ignored.
            if (IsDead) return;
            IsDead = true;
            enabled = false;
            if (runCycle != null) runCycle.enabled = false;
            if (animator != null) animator.enabled = false;
            if (ragdoll != null) ragdoll.Activate(transform.forward * _speed, push, point, false);
            var fx = Effects.Instance;
            // Only upward pushes above 3, as from a mine or shell, add this burst; gunfire pushes
            // y = 0.6.
            if (fx != null && push.y > 3f) fx.Play(fx.Blood, point + Vector3.up, Quaternion.identity, 1f, 3f); // shell fate leaves a burst; gunfire already showed theirs
            if (BattlefieldDirector.Instance != null) BattlefieldDirector.Instance.RegisterBody(gameObject);
        }
    }
}
