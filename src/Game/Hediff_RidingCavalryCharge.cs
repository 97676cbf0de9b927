/*
 * Health condition whose label and tooltip show a live extra-penetration bonus for the pawn that
 * has it. Both properties work the bonus out again on each read from the positions of spawned
 * riders on the pawn's map who carry a charge-capable weapon. If anything throws, they log the
 * exception type and message and fall back to an empty label or the base tooltip.
 */
using RimWorld;
using Riding.Debug;
using System;
using System.Linq;
using Riding.Rules;
using Verse;

namespace Riding.Game
{
    public sealed class Hediff_RidingCavalryCharge : HediffWithComps
    {
        public override string LabelInBrackets
        {
            get
            {
                try
                {
                    var bonus = ResolveExtraPenetrationBonus();
                    // A bonus of 2 shows as "+2"; zero or less shows nothing in brackets.
                    return bonus > 0 ? $"+{bonus}" : string.Empty;
                }
                catch (Exception ex)
                {
                    RidingLogger.Message("ChargeHediffLabelError", pawn?.LabelShort, null, ex.GetType().Name, ex.Message);
                    return string.Empty;
                }
            }
        }

        public override string TipStringExtra
        {
            get
            {
                try
                {
                    var baseTip = base.TipStringExtra ?? string.Empty;
                    var bonus = ResolveExtraPenetrationBonus();
                    if (bonus <= 0)
                    {
                        return baseTip;
                    }

                    // The bonus line uses a fixed label and goes on a new line after any base
                    // tooltip.
                    var bonusLine = string.Format("{0}：+{1}", "额外穿透", bonus);
                    return baseTip.NullOrEmpty() ? bonusLine : baseTip + "\n" + bonusLine;
                }
                catch (Exception ex)
                {
                    RidingLogger.Message("ChargeHediffTipError", pawn?.LabelShort, null, ex.GetType().Name, ex.Message);
                    return base.TipStringExtra ?? string.Empty;
                }
            }
        }

        /// <summary>
        /// Returns 0 when the pawn has no map or the game component is missing. The rider filter is
        /// the same one the charge job uses, so the shown bonus follows the same formation rule.
        /// </summary>
        private int ResolveExtraPenetrationBonus()
        {
            if (pawn?.Map == null)
            {
                return 0;
            }

            var component = RidingGameComponent.Instance;
            if (component == null)
            {
                return 0;
            }

            var sameMapRiders = component.Rides
                .Where(session => session?.Rider != null
                                  && session.Rider.Spawned
                                  && session.Rider.Map == pawn.Map
                                  && session.Rider.equipment?.Primary != null
                                  && MountedChargeCommandService.HasChargeCapableWeapon(session.Rider))
                .Select(session => session.Rider.Position)
                .ToList();

            return MountedFormationCombatService.ResolveExtraPenetrationBonus(sameMapRiders, pawn.Position);
        }
    }

}
