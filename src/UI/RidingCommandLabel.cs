/*
 * Riding command labels, with None as the empty choice.
 */
using RimWorld;
using Verse;

namespace Riding.UI
{
    public enum RidingCommandLabel
    {
        None,
        BondMount,
        UnbondMount,
        MountUp,
        Dismount,
        LeadMine,
        LeadTarget
    }
}
