/*
 * Picks the lead-command label from a snapshot: a bonded mount gives LeadMine, otherwise a
 * qualified target gives LeadTarget, and neither gives None.
 */
using Verse;

namespace Riding.UI
{
    public static class RidingCommandResolver
    {
        public static RidingCommandLabel ResolveLeadLabel(RidingCommandSnapshot snapshot)
        {
            if (snapshot.HasBondedMount)
            {
                return RidingCommandLabel.LeadMine;
            }

            return snapshot.TargetQualified
                ? RidingCommandLabel.LeadTarget
                : RidingCommandLabel.None;
        }
    }

    public readonly record struct RidingCommandSnapshot(bool HasBondedMount, bool TargetQualified);
}
