/*
 * Extends the right-click menu so that a single selected rider gets bond, lead and mount entries
 * for each clicked pawn that qualifies as a mount. Each Add helper first checks the shared game
 * component or the runtime rules. It then adds either a working option or a disabled one whose
 * label carries the text from DisplayReason. Bonding runs through the component when chosen, while
 * leading and mounting queue ordered jobs on the rider.
 */
using System.Collections.Generic;
using HarmonyLib;
using Riding.Compatibility;
using Riding.Defs;
using Riding.Game;
using Riding.Rules;
using RimWorld;
using UnityEngine;
using Verse;
using Verse.AI;

namespace Riding.Patches;

[HarmonyPatch(typeof(FloatMenuMakerMap), nameof(FloatMenuMakerMap.GetOptions))]
public static class FloatMenuMakerMap_Patch
{
    public static void Postfix(List<Pawn> selectedPawns, Vector3 clickPos, FloatMenuContext context, ref List<FloatMenuOption> __result)
    {
        // A multi-selection or an empty selection adds nothing, and the game's own menu is left
        // untouched.
        if (context == null || context.IsMultiselect || context.FirstSelectedPawn == null)
        {
            return;
        }

        var rider = context.FirstSelectedPawn;
        if (!RidingRuntime.IsRider(rider))
        {
            return;
        }

        // Entries are appended per qualified target, so clicking several mounts stacks up to three
        // entries for each.
        foreach (var target in context.ClickedPawns)
        {
            if (!RidingRuntime.IsQualifiedMount(target))
            {
                continue;
            }

            AddBondOption(rider, target, __result);
            AddLeadOption(rider, target, __result);
            AddMountOption(rider, target, __result);
        }
    }

    private static void AddBondOption(Pawn rider, Pawn mount, List<FloatMenuOption> options)
    {
        var component = RidingGameComponent.Instance;
        // Bonding is offered only when neither side already has a bond. TryBond still checks again
        // when the option is clicked and reports its reason on failure.
        if (component.GetBondedMount(rider) != null || component.GetBondedRider(mount) != null)
        {
            return;
        }

        options.Add(new FloatMenuOption("\u7f81\u7ef1\u5750\u9a91", () =>
        {
            if (component.TryBond(rider, mount, out var reason))
            {
                Messages.Message(
                    "\u5df2\u4e0e " + mount.LabelShort + " \u7f81\u7ef1",
                    mount,
                    MessageTypeDefOf.PositiveEvent,
                    false);
            }
            else
            {
                Messages.Message(DisplayReason(reason), mount, MessageTypeDefOf.RejectInput, false);
            }
        }, mount, Color.white));
    }

    private static void AddLeadOption(Pawn rider, Pawn mount, List<FloatMenuOption> options)
    {
        var leadSession = RidingGameComponent.Instance.GetLeadForLeader(rider);
        // If this rider already leads the clicked mount, only the release entry is added and the
        // usability check is skipped.
        if (leadSession?.Mount == mount)
        {
            options.Add(new FloatMenuOption("\u89e3\u9664\u7275\u5f15", () =>
            {
                RidingGameComponent.Instance.EndLead(rider, true);
            }, mount, Color.white));
            return;
        }

        // A failed check still adds an entry, with a null action so it shows as disabled and the
        // refusal text appended to the label.
        if (!RidingRuntime.CanUseMount(rider, mount, out var reason))
        {
            options.Add(new FloatMenuOption(
                "\u7275\u5f15\u5750\u9a91\uff08" + DisplayReason(reason) + "\uff09",
                null,
                mount,
                Color.white));
            return;
        }

        // A reference comparison chooses between two labels: one for the rider's own bonded mount
        // and one for any other mount.
        var label = ReferenceEquals(RidingGameComponent.Instance.GetBondedMount(rider), mount)
            ? "\u7275\u5f15\u6211\u7684\u5750\u9a91"
            : "\u7275\u5f15\u8fd9\u53ea\u5750\u9a91";
        options.Add(new FloatMenuOption(label, () =>
        {
            // The lead job's destination is the cell east of the mount. It falls back to the
            // mount's own cell when that cell is off the map or not standable.
            var destination = mount.Position + IntVec3.East;
            if (!destination.InBounds(rider.Map) || !destination.Standable(rider.Map))
            {
                destination = mount.Position;
            }

            rider.jobs.TryTakeOrderedJob(
                JobMaker.MakeJob(
                    JobDefOf_Riding.Riding_LeadMount,
                    mount,
                    destination),
                JobTag.NoTag);
        }, mount, Color.white));
    }

    private static void AddMountOption(Pawn rider, Pawn mount, List<FloatMenuOption> options)
    {
        // Same pattern as leading: an unusable mount yields a disabled entry that carries the
        // reason.
        if (!RidingRuntime.CanUseMount(rider, mount, out var reason))
        {
            options.Add(new FloatMenuOption(
                "\u4e0a\u5750\u9a91\uff08" + DisplayReason(reason) + "\uff09",
                null,
                mount,
                Color.white));
            return;
        }

        options.Add(new FloatMenuOption("\u4e0a\u5750\u9a91", () =>
        {
            rider.jobs.TryTakeOrderedJob(
                JobMaker.MakeJob(JobDefOf_Riding.Riding_MountUp, mount),
                JobTag.NoTag);
        }, mount, Color.white));
    }

    private static string DisplayReason(string reason)
    {
        // Known reason codes map to player-facing text, and any unlisted code is shown as the raw
        // string.
        return reason switch
        {
            "RiderAlreadyBonded" => "\u9a91\u624b\u5df2\u6709\u7f81\u7ef1\u5750\u9a91",
            "MountAlreadyBonded" => "\u8fd9\u53ea\u5750\u9a91\u5df2\u7ecf\u6709\u7f81\u7ef1\u4e3b\u4eba",
            "RiderNotPlayerControlled" => "\u53ea\u6709\u73a9\u5bb6\u53ef\u63a7 pawn \u53ef\u4ee5\u9a91\u4e58",
            "TargetNotQualifiedMount" => "\u76ee\u6807\u4e0d\u662f\u5408\u683c\u5750\u9a91",
            "MountTamenessTooLow" => "\u9a6f\u670d\u8fdb\u5ea6\u4e0d\u8db3 60%",
            "MountAlreadyOccupied" => "\u8fd9\u53ea\u5750\u9a91\u5df2\u7ecf\u6709\u4eba\u5728\u9a91",
            "OwnerManipulationZero" => "\u4e3b\u4eba\u5931\u53bb\u64cd\u63a7\u80fd\u529b",
            "MountBondedToAnotherOwner" => "\u8fd9\u53ea\u5750\u9a91\u5df2\u4e0e\u4ed6\u4eba\u7f81\u7ef1",
            _ => reason,
        };
    }
}
