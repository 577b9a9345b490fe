/*
 * Contract for anything that takes damage, received as a read-only reference.
 */
namespace GALMETO
{
    public interface IDamageable
    {
        void TakeDamage(in DamageInfo info);
    }
}
