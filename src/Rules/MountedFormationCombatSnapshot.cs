/*
 * Immutable result of the count-based formation check: both counts, the charge flag and the
 * penetration.
 */
namespace Riding.Rules
{
    public readonly record struct MountedFormationCombatSnapshot(
        int MountedPawnCount,
        int NearbyMountedCount,
        bool HasCluster,
        int ChargePenetration
    );
}
