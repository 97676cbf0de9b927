/*
 * RimWorld fills each field at load with the HediffDef whose defName matches the field name. Until
 * then the fields hold null, hence null!.
 */
using RimWorld;
using Verse;

namespace Riding.Defs
{
    [DefOf]
    public static class HediffDefOf_Riding
    {
        public static HediffDef Riding_MountedCombat = null!;
        public static HediffDef Riding_CavalryFormation = null!;
        public static HediffDef Riding_ChargeImpact = null!;
        public static HediffDef Riding_ChargeCrush = null!;
        public static HediffDef Riding_CavalryCharge = null!;
        public static HediffDef Riding_PostChargeSpeed = null!;
    }
}
