/*
 * Pairs the leading and bonded mount def names with whether each one qualifies.
 */
namespace Riding.Rules;

public readonly record struct MountLookupSnapshot(
    string? LeadingMountDefName,
    bool LeadingMountQualified,
    string? BondedMountDefName,
    bool BondedMountQualified);
