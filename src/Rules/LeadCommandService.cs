/*
 * Chooses a lead command from a snapshot: a bonded mount always yields LeadMine, otherwise a
 * qualified target yields LeadTarget and anything else None.
 */
namespace Riding.Rules
{
    public static class LeadCommandService
    {
        public static LeadCommandKind ResolveCommand(LeadCommandSnapshot snapshot)
        {
            if (snapshot.HasBondedMount)
            {
                return LeadCommandKind.LeadMine;
            }

            return snapshot.TargetQualified
                ? LeadCommandKind.LeadTarget
                : LeadCommandKind.None;
        }
    }
}
