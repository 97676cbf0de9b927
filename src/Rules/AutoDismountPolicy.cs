/*
 * Two stateless checks about leaving a mount: which ride actions cause an automatic dismount, and
 * which forced-dismount reason applies to a given condition.
 */
namespace Riding.Rules;

public static class AutoDismountPolicy
{
    public static bool ShouldAutoDismount(RideActionKind action)
    {
        // Only these four actions return true; every other action kind returns false.
        return action is RideActionKind.Follow or RideActionKind.Guard or RideActionKind.Draft or RideActionKind.Attack;
    }

    public static ForceDismountReason GetForcedReason(bool manipulationZero, bool mountDowned, bool mountDead)
    {
        // Checks run from most to least serious, so a mount that is both dead and downed reports
        // MountDead.
        if (mountDead)
        {
            return ForceDismountReason.MountDead;
        }

        if (mountDowned)
        {
            return ForceDismountReason.MountDowned;
        }

        if (manipulationZero)
        {
            return ForceDismountReason.ManipulationZero;
        }

        return ForceDismountReason.None;
    }
}
