/*
 * Immutable bundle of six float modifiers for mounted ranged and melee combat.
 */
namespace Riding.Rules
{
    public readonly record struct MountedCombatStats(
        float RangedAimSpeedFactor,
        float RangedAccuracyOffset,
        float MeleeHitChanceOffset,
        float MeleeCooldownFactor,
        float MeleeDamageFactor,
        float MeleeRangeFactor
    );
}
