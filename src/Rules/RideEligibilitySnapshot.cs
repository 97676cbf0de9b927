/*
 * Inputs for mount qualification, held as plain flags so the rules run on booleans alone.
 */
namespace Riding.Rules;

public readonly record struct RideEligibilitySnapshot(
    bool IsPlayerFaction,
    bool IsTamed,
    bool IsPlayerControllable,
    bool IsCaravanRideable,
    bool IsWhitelisted,
    bool IsMechanoid,
    bool IsNonAnimalRace);
