/*
 * Grants the formation bonus only when the mounted count and the nearby formation count both reach
 * three.
 */
using Verse;

namespace Riding.Game
{
    public static class MountedFormationService
    {
        public static bool ShouldApplyFormationBonus(int mountedPawnCount, int nearbyFormationCount)
        {
            return mountedPawnCount >= 3 && nearbyFormationCount >= 3;
        }
    }
}
