/*
 * Decides whether to order a mount to walk to its rider.
 */
namespace Riding.Rules;

public static class RecallFollowService
{
    public static bool ShouldIssueMountApproachJob(
        bool riderSpawned,
        bool mountSpawned,
        bool sameMap,
        bool canUseMount,
        bool alreadyNearby,
        bool mountMovingToRider)
    {
        // Every condition must hold, so an unspawned pawn, a different map, an unusable mount, a
        // nearby mount or one already coming blocks the job.
        return riderSpawned
            && mountSpawned
            && sameMap
            && canUseMount
            && !alreadyNearby
            && !mountMovingToRider;
    }
}
