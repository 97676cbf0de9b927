/*
 * Moves riders between cells so they stay on their mount, or steps them off onto a nearby cell.
 */
using Verse;

namespace Riding.Game
{
    public static class MountedPawnSynchronizer
    {
        /// <summary>
        /// Does no null checks, so callers must pass a spawned rider and mount. The position is set
        /// first, then the teleport notice, then the facing is copied from the mount.
        /// </summary>
        public static void SyncRiderToMount(Pawn rider, Pawn mount, bool riderAutonomousMove)
        {
            if (MountedCommandService.ShouldStopRiderDuringMountedSync(riderAutonomousMove))
            {
                rider.pather?.StopDead();
            }

            rider.Position = mount.Position;
            rider.Notify_Teleported(false, true);
            rider.Rotation = mount.Rotation;
        }

        public static void TryPlaceRiderNearMount(Pawn rider, Pawn mount)
        {
            if (rider == null || mount == null || !rider.Spawned || !mount.Spawned || rider.Map != mount.Map)
            {
                return;
            }

            // The rider is moved only when it still shares the mount's cell; a rider already
            // elsewhere is left in place.
            if (rider.Position != mount.Position)
            {
                return;
            }

            // Searches within radius 2 for a standable cell that the rider can reach. If no cell
            // is found, the rider stays on the mount's cell.
            if (CellFinder.TryFindRandomReachableNearbyCell(
                mount.Position,
                mount.Map,
                2f,
                TraverseParms.For(rider, Danger.Deadly),
                cell => cell.Standable(mount.Map),
                null,
                out IntVec3 nearbyCell))
            {
                rider.Position = nearbyCell;
                rider.Notify_Teleported(false, true);
            }
        }
    }
}
