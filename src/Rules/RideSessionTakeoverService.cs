/*
 * A new rider displaces the previous one whenever another rider already holds the mount.
 */
namespace Riding.Rules;

public static class RideSessionTakeoverService
{
    public static bool ShouldDismountPreviousRider(bool mountAlreadyMountedByAnotherRider)
    {
        return mountAlreadyMountedByAnotherRider;
    }
}
