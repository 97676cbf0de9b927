/*
 * Adds, refreshes and removes the hediffs that mark mounted states on riders, mounts and charge
 * targets, and returns fixed stat sets and labels for those states. Each Ensure or Apply method
 * goes through EnsureHediff, which adds a missing hediff or restarts the countdown of an existing
 * timed one. Each Remove method deletes the first matching hediff.
 * MountedChargeService.TryApplyChargeImpact calls the impact and crush debuffs on struck pawns.
 */
using Riding.Defs;
using Riding.Rules;
using Verse;

namespace Riding.Game
{
    public static class MountedCombatStateService
    {
        public static MountedCombatStats ResolveMountedCombatStats()
        {
            return new MountedCombatStats(1.2f, -2f, 3f, 0.8f, 1.4f, 1f);
        }

        public static FormationCombatBonusStats ResolveFormationBonusStats()
        {
            return new FormationCombatBonusStats(1.15f, 0.9f);
        }

        /// <summary>
        /// MovingOffset -0.6 is the same -60% that BuildChargeCrushTipExtra shows as text.
        /// </summary>
        public static ChargeImpactCrushStats ResolveChargeImpactCrushStats()
        {
            return new ChargeImpactCrushStats(
                PainFactor: 1.3f,
                MovingOffset: -0.6f,
                DurationDays: 0.25f);
        }

        public static PostChargeSpeedStats ResolvePostChargeSpeedStats()
        {
            return new PostChargeSpeedStats(
                MoveSpeedFactor: 1.5f,
                DurationDays: 0.5f);
        }

        public static bool ShouldApplyPostChargeSpeedBuff(bool applyToMount)
        {
            return true;
        }

        /// <summary>
        /// Only hediffs with a disappear timer can be refreshed. EnsureHediff leaves any other
        /// existing hediff unchanged.
        /// </summary>
        public static bool ShouldRefreshTimedHediffDuration(bool hasDisappearComp)
        {
            return hasDisappearComp;
        }

        /// <summary>
        /// The formation state is suppressed exactly while a charge state is active.
        /// </summary>
        public static bool ShouldSuppressFormationState(bool chargeStateActive)
        {
            return chargeStateActive;
        }

        public static string BuildChargeCrushTipExtra()
        {
            return "移动能力：-60%";
        }

        public static string BuildCavalryChargeStatusLabel(int extraPenetration)
        {
            // The bonus is added to the label only when it is positive. A value of 3 gives the
            // base label followed by " +3", while 0 or below gives the base label alone.
            return extraPenetration <= 0 ? "骑兵冲锋" : string.Format("骑兵冲锋 +{0}", extraPenetration);
        }

        public static bool ShouldApplyMountedCombatState(bool riderSpawned, bool mountSpawned)
        {
            return riderSpawned && mountSpawned;
        }

        public static bool ShouldRemoveMountedCombatState(bool rideEnded)
        {
            return rideEnded;
        }

        public static void EnsureMountedCombatState(Pawn rider)
        {
            EnsureHediff(rider, HediffDefOf_Riding.Riding_MountedCombat);
        }

        public static void RemoveMountedCombatState(Pawn rider)
        {
            RemoveHediff(rider, HediffDefOf_Riding.Riding_MountedCombat);
        }

        public static void EnsureCavalryFormationState(Pawn rider)
        {
            EnsureHediff(rider, HediffDefOf_Riding.Riding_CavalryFormation);
        }

        public static void RemoveCavalryFormationState(Pawn rider)
        {
            RemoveHediff(rider, HediffDefOf_Riding.Riding_CavalryFormation);
        }

        public static void EnsureCavalryChargeState(Pawn rider)
        {
            EnsureHediff(rider, HediffDefOf_Riding.Riding_CavalryCharge);
        }

        public static void RemoveCavalryChargeState(Pawn rider)
        {
            RemoveHediff(rider, HediffDefOf_Riding.Riding_CavalryCharge);
        }

        public static void EnsureChargeImpactState(Pawn target)
        {
            EnsureHediff(target, HediffDefOf_Riding.Riding_ChargeImpact);
        }

        public static void ApplyChargeImpactDebuff(Pawn target)
        {
            // A repeated hit restarts the timer of a timed debuff instead of stacking a second
            // copy.
            EnsureChargeImpactState(target);
        }

        public static void ApplyChargeCrushDebuff(Pawn target)
        {
            EnsureHediff(target, HediffDefOf_Riding.Riding_ChargeCrush);
        }

        public static void ApplyPostChargeSpeedBuff(Pawn rider)
        {
            EnsureHediff(rider, HediffDefOf_Riding.Riding_PostChargeSpeed);
        }

        public static void ApplyPostChargeSpeedBuffToMount(Pawn mount)
        {
            // Uses the same hediff as the rider's buff, so each pawn keeps its own single copy.
            EnsureHediff(mount, HediffDefOf_Riding.Riding_PostChargeSpeed);
        }

        /// <summary>
        /// A null pawn, health tracker, hediff set or def makes this a no-op. An existing hediff is
        /// never duplicated. If it has HediffComp_Disappears, its elapsed ticks are reset, giving
        /// it a full new duration. Otherwise nothing changes.
        /// </summary>
        private static void EnsureHediff(Pawn pawn, HediffDef hediffDef)
        {
            if (pawn?.health?.hediffSet == null || hediffDef == null)
            {
                return;
            }

            Hediff existingHediff = pawn.health.hediffSet.GetFirstHediffOfDef(hediffDef);
            if (existingHediff != null)
            {
                HediffComp_Disappears disappearsComp = existingHediff.TryGetComp<HediffComp_Disappears>();
                if (ShouldRefreshTimedHediffDuration(disappearsComp != null))
                {
                    disappearsComp.ResetElapsedTicks();
                }
            }
            else
            {
                pawn.health.AddHediff(hediffDef);
            }
        }

        /// <summary>
        /// Removes only the first hediff of the def. A pawn without one is left as it is, and null
        /// inputs are ignored.
        /// </summary>
        private static void RemoveHediff(Pawn pawn, HediffDef hediffDef)
        {
            if (pawn?.health?.hediffSet == null || hediffDef == null)
            {
                return;
            }

            Hediff existingHediff = pawn.health.hediffSet.GetFirstHediffOfDef(hediffDef);
            if (existingHediff != null)
            {
                pawn.health.RemoveHediff(existingHediff);
            }
        }
    }

    public readonly record struct ChargeImpactCrushStats(float PainFactor, float MovingOffset, float DurationDays);

    public readonly record struct PostChargeSpeedStats(float MoveSpeedFactor, float DurationDays);
}
