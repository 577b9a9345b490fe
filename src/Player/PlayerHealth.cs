using System;
using UnityEngine;

namespace GALMETO.Player
{
    /// <summary>
    /// The player. Implements the same <see cref="IDamageable"/> contract enemies use, so
    /// bullets don't care which side they hit. Death hands off via the <see cref="Died"/> event.
    /// </summary>
    public class PlayerHealth : MonoBehaviour, IDamageable
    {
        [SerializeField] private float maxHealth = 100f;
        [SerializeField] private float killHeight = -8f;

        private PlayerMotor _motor;
        private UnityEngine.Object _lockedTo;

        public float Health { get; private set; }
        public float Health01 => Health / maxHealth;
        public bool IsDead { get; private set; }
        public DeathCause Cause { get; private set; }
        public DamageInfo LastHit { get; private set; }

        public event Action<DamageInfo> Damaged;
        public event Action<DeathCause> Died;

        private void Awake()
        {
            _motor = GetComponent<PlayerMotor>();
            Health = maxHealth;
        }

        private void Update()
        {
            // Checked every frame, and Kill ignores repeat calls, so falling past killHeight fires
            // Died once.
            if (!IsDead && transform.position.y < killHeight) Kill(DeathCause.Fall);
        }

        /// <summary>
        /// Ignore damage from everything except <paramref name="source"/>.
        /// Called with null to release the lock.
        /// </summary>
        public void LockTo(UnityEngine.Object source) => _lockedTo = source;

        public void TakeDamage(in DamageInfo info)
        {
            if (IsDead) return;

            // While locked, hits from any other source are dropped entirely, so LastHit, knockback
            // and Damaged all skip them.
            if (_lockedTo != null && info.Source != _lockedTo) return;

            LastHit = info;
            // Clamped at zero so Health01 stays in 0..1 however large the overkill.
            Health = Mathf.Max(0f, Health - info.Amount);

            // The fatal hit's impulse is left for the death handler, so the motor is not pushed
            // twice.
            if (Health > 0f && _motor != null && info.Impulse != Vector3.zero)
            {
                _motor.AddImpulse(info.Impulse);
            }

            // Damaged fires before Died, so listeners see the final hit before the death hand-off.
            Damaged?.Invoke(info);
            if (Health <= 0f) Die(info.Cause);
        }

        /// <summary>Deaths without a hit — no motor push.</summary>
        public void Kill(DeathCause cause)
        {
            if (IsDead) return;
            Health = 0f;
            // A zero-damage hit at chest height with no impulse or source, so death handlers
            // reading LastHit have a valid point and no push.
            LastHit = new DamageInfo(0f, cause, transform.position + Vector3.up, Vector3.zero, null);
            Die(cause);
        }

        private void Die(DeathCause cause)
        {
            IsDead = true;
            Cause = cause;
            // Released on death so a stale lock does not outlive this life.
            _lockedTo = null;
            Died?.Invoke(cause);
        }
    }
}
