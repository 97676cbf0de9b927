/*
 * Immutable pair of float multipliers for melee damage dealt and damage taken.
 */
namespace Riding.Rules
{
    public readonly record struct FormationCombatBonusStats(
        float MeleeDamageFactor,
        float IncomingDamageFactor
    );
}
