/*
 * Chooses the mount a rider should use. A qualified leading mount wins, then a qualified bonded
 * mount; otherwise the result has no def name and a source of "None". Source records which rule
 * chose it.
 */
namespace Riding.Rules;

public readonly record struct MountLookupResult(
    string MountDefName,
    string Source);

public static class MountLookupService
{
    public static MountLookupResult ResolveRideTarget(MountLookupSnapshot snapshot)
    {
        if (snapshot.LeadingMountQualified)
        {
            return new MountLookupResult(snapshot.LeadingMountDefName, "LeadingMount");
        }

        if (snapshot.BondedMountQualified)
        {
            return new MountLookupResult(snapshot.BondedMountDefName, "BondedMount");
        }

        return new MountLookupResult(null, "None");
    }
}
