/*
 * Immutable value carrying four yes/no flags about rider and mount bonds and ownership.
 */
namespace Riding.Rules
{
    public readonly record struct BondUseSnapshot(
        bool RiderHasBond,
        bool MountHasBond,
        bool MountOwnedByRider,
        bool OwnerManipulationZero
    );
}
