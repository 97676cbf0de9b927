/*
 * Thought defs resolved by field name when RimWorld fills DefOf classes; reading them earlier
 * gives null.
 */
using RimWorld;

namespace Riding.Defs
{
    [DefOf]
    public static class ThoughtDefOf_Riding
    {
        public static ThoughtDef Riding_ChargeCharge = null!;
        public static ThoughtDef Riding_ChargeCrushThem = null!;
        public static ThoughtDef Riding_ChargeFront = null!;
        public static ThoughtDef Riding_BondedMountHappy = null!;
        public static ThoughtDef Riding_BondedMountLost = null!;
    }
}
