/*
 * Job defs bound by field name when the DefOf class is filled at load; null before that.
 */
using RimWorld;
using Verse;

namespace Riding.Defs
{
    [DefOf]
    public static class JobDefOf_Riding
    {
        public static JobDef Riding_MountUp = null!;
        public static JobDef Riding_Dismount = null!;
        public static JobDef Riding_LeadMount = null!;
        public static JobDef Riding_MountedCharge = null!;
    }
}
