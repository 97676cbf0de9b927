/*
 * Permits mounting a free mount, and an occupied one only when the same rider is retrying.
 */
namespace Riding.Rules;

public static class MountOccupancyService
{
    public static bool CanMount(bool mountAlreadyOccupied, bool sameRiderRetrying)
    {
        if (!mountAlreadyOccupied)
        {
            return true;
        }

        return sameRiderRetrying;
    }
}
