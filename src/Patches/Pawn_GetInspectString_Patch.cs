/*
 * Appends riding status lines to a pawn's inspect text. A pawn that has a bonded mount, rides, or
 * leads gets a rider-side summary built from mount labels. A pawn that has a bonded rider, is
 * ridden, or is led gets a mount-side summary with labelled owner, rider and leader names. Both
 * summaries include a cavalry charge label computed from the positions of charge-capable riders on
 * the same map.
 */
using System.Linq;
using HarmonyLib;
using Verse;
using Riding.Game;
using Riding.Rules;

namespace Riding.Patches;

[HarmonyPatch(typeof(Pawn), nameof(Pawn.GetInspectString))]
public static class Pawn_GetInspectString_Patch
{
    public static void Postfix(Pawn __instance, ref string __result)
    {
        if (Current.ProgramState != ProgramState.Playing || Current.Game == null)
        {
            return;
        }

        RidingGameComponent comp = RidingGameComponent.Instance;
        Pawn mount = comp.GetBondedMount(__instance);
        Pawn rider = comp.GetBondedRider(__instance);
        RideSession ride = comp.GetRideForRider(__instance) ?? comp.GetRideForMount(__instance);
        LeadSession lead = comp.GetLeadForLeader(__instance) ?? comp.GetLeadForMount(__instance);
        // Both partners show the charge status of the session's rider. With no ride,
        // ResolveChargeStatus gets null and returns null.
        string chargeStatus = ResolveChargeStatus(ride?.Rider);
        // A ride on a mount bonded to another pawn is temporary use, which CanUseMount allows only
        // while that owner cannot manipulate.
        Pawn rideOwner = ride?.Mount == null ? null : comp.GetBondedRider(ride.Mount);
        bool temporaryUse = rideOwner != null && rideOwner != ride.Rider;

        string extra;
        // Rider-side summary: the bonded mount, the ridden mount and the led mount, each passed as
        // null when absent.
        if (mount != null || ride?.Rider == __instance || lead?.Leader == __instance)
        {
            extra = UI.RidingStatusFormatter.BuildRiderStatus(
                new UI.RidingStatusSnapshot(
                    mount?.LabelShort,
                    ride?.Mount?.LabelShort,
                    lead?.Mount?.LabelShort,
                    TemporaryUse: temporaryUse,
                    ChargeStatus: chargeStatus));
        }
        else if (rider != null || ride?.Mount == __instance || lead?.Mount == __instance)
        {
            // Mount-side summary: each partner name gets its label prefix, and a missing partner
            // is passed as null.
            extra = UI.RidingStatusFormatter.BuildRiderStatus(
                new UI.RidingStatusSnapshot(
                    rider == null ? null : "主人：" + rider.LabelShort,
                    ride?.Rider == null ? null : "骑手：" + ride.Rider.LabelShort,
                    lead?.Leader == null ? null : "牵引者：" + lead.Leader.LabelShort,
                    TemporaryUse: temporaryUse,
                    ChargeStatus: chargeStatus));
        }
        else
        {
            return;
        }

        if (!extra.NullOrEmpty())
        {
            // The status is joined to any existing text with a newline; an empty result leaves the
            // text unchanged.
            __result = __result.NullOrEmpty() ? extra : __result + "\n" + extra;
        }
    }

    private static string ResolveChargeStatus(Pawn rider)
    {
        if (rider == null || !rider.Spawned || rider.Map == null)
        {
            return null;
        }

        // Collects the positions of every spawned rider on this rider's map that holds a
        // charge-capable primary weapon, including this rider when it qualifies.
        var friendlyRiders = RidingGameComponent.Instance.Rides
            .Where(session => session?.Rider != null
                && session.Rider.Spawned
                && session.Rider.Map == rider.Map
                && session.Rider.equipment?.Primary != null
                && MountedChargeCommandService.HasChargeCapableWeapon(session.Rider))
            .Select(session => session.Rider.Position)
            .ToList();

        // The formation bonus is resolved from those positions relative to this rider's own cell.
        int extraPenetrationBonus = MountedFormationCombatService.ResolveExtraPenetrationBonus(friendlyRiders, rider.Position);
        return MountedCombatStateService.BuildCavalryChargeStatusLabel(extraPenetrationBonus);
    }
}
