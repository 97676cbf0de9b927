/*
 * Decides from a snapshot of bond facts whether a rider may use a mount. The checks run in a fixed
 * order and the first one that applies gives the answer, so an unbonded mount is allowed whoever
 * owns it.
 */
namespace Riding.Rules;

public static class BondPermissionService
{
    public static BondPermissionResult EvaluateUse(BondUseSnapshot snapshot)
    {
        if (!snapshot.MountHasBond)
        {
            return new BondPermissionResult(true, false, "UnbondedMount");
        }

        if (snapshot.MountOwnedByRider)
        {
            return new BondPermissionResult(true, false, "Owner");
        }

        // When the bonded owner's manipulation is zero, another rider is allowed, but only
        // temporarily; otherwise the mount is refused.
        if (snapshot.OwnerManipulationZero)
        {
            return new BondPermissionResult(true, true, "OwnerManipulationZero");
        }

        return new BondPermissionResult(false, false, "BondedToAnotherOwner");
    }
}
