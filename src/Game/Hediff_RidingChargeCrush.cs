/*
 * Health condition whose tooltip adds text from MountedCombatStateService after any base tooltip;
 * if building that text throws, only the base tooltip is shown.
 */
using Verse;

namespace Riding.Game
{
    public sealed class Hediff_RidingChargeCrush : HediffWithComps
    {
        public override string TipStringExtra
        {
            get
            {
                try
                {
                    var baseTip = base.TipStringExtra ?? string.Empty;
                    var crushTip = MountedCombatStateService.BuildChargeCrushTipExtra();
                    return baseTip.NullOrEmpty() ? crushTip : baseTip + "\n" + crushTip;
                }
                catch
                {
                    return base.TipStringExtra ?? string.Empty;
                }
            }
        }
    }
}
