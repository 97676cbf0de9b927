/*
 * Immutable input to the lead command choice: a bonded-mount flag and a qualified-target flag.
 */
namespace Riding.Rules
{
    public readonly record struct LeadCommandSnapshot(
        bool HasBondedMount,
        bool TargetQualified
    );
}
