/*
 * Appends riding command buttons to a pawn's gizmo list during play. The existing gizmos are
 * collected once, then the shared component is queried for four roles. A rider in a ride gets
 * dismount and group charge, a leader gets release, and a pawn with a bonded mount gets recall and
 * unbond. A mount that is bonded or ridden gets unbond and, when ridden, a dismount button for its
 * rider. Roles combine, so one pawn can receive buttons from several blocks.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Riding.Defs;
using Riding.Game;
using Riding.Rules;
using Riding.UI;
using RimWorld;
using Verse;
using Verse.AI;

namespace Riding.Patches;

[HarmonyPatch(typeof(Pawn), nameof(Pawn.GetGizmos))]
public static class Pawn_GetGizmos_Patch
{
    public static void Postfix(Pawn __instance, ref IEnumerable<Gizmo> __result)
    {
        // ToList enumerates the original lazy sequence once. The list is assigned back even on the
        // early exit, so callers always get a list.
        var gizmos = __result.ToList();
        if (Current.ProgramState != ProgramState.Playing || Current.Game == null)
        {
            __result = gizmos;
            return;
        }

        var component = RidingGameComponent.Instance;
        var rideSession = component.GetRideForRider(__instance);
        if (rideSession != null)
        {
            gizmos.Add(new Command_Action
            {
                defaultLabel = "\u4e0b\u9a6c",
                defaultDesc = "\u89e3\u9664\u5f53\u524d\u9a91\u4e58\u72b6\u6001\u3002",
                icon = RidingCommandTex.Dismount,
                action = () =>
                {
                    // Dismount goes through an ordered job on the rider.
                    __instance.jobs.TryTakeOrderedJob(
                        JobMaker.MakeJob(JobDefOf_Riding.Riding_Dismount),
                        JobTag.NoTag);
                },
            });

            // Weapon capability is checked only for the pawn showing the button, but the command
            // acts on every rider resolved from the selection.
            var canUseCharge = MountedChargeCommandService.HasChargeCapableWeapon(__instance);
            // The selection is captured when the gizmos are built. The target callback and the
            // preview both use this snapshot rather than the selection at click time.
            var selectedRiders = MountedChargeCommandService.ResolveSelectedChargeRiders(
                Find.Selector.SelectedPawns);
            var chargeCommand = new Command_Target
            {
                defaultLabel = "\u51b2\u950b",
                defaultDesc = "\u5bf9 20 \u5230 100 \u683c\u5185\u7684\u76ee\u6807\u53d1\u8d77\u9a91\u5175\u51b2\u950b\u3002",
                icon = RidingCommandTex.Charge,
                targetingParams = new TargetingParameters
                {
                    canTargetLocations = MountedChargeService.CanTargetChargeDestination(true),
                    canTargetPawns = false,
                    canTargetBuildings = false,
                    mapObjectTargetsMustBeAutoAttackable = false,
                },
                action = target =>
                {
                    // With no eligible riders in the snapshot, the click does nothing.
                    if (selectedRiders.Count == 0)
                    {
                        return;
                    }

                    // Distance and formation are checked for the whole group against the clicked
                    // cell. On failure a rejection message is shown and no order is issued.
                    if (!MountedChargeCommandService.CanLaunchGroupCharge(selectedRiders, target.Cell))
                    {
                        Messages.Message(
                            "\u5f53\u524d\u76ee\u6807\u8ddd\u79bb\u6216\u9635\u578b\u4e0d\u6ee1\u8db3\u51b2\u950b\u6761\u4ef6\u3002",
                            MessageTypeDefOf.RejectInput,
                            false);
                        return;
                    }

                    MountedChargeCommandService.IssueGroupCharge(selectedRiders, target.Cell);
                    // After the group order is issued, every captured rider gets the same cooldown
                    // length, taken from the charge service.
                    for (var riderIndex = 0; riderIndex < selectedRiders.Count; riderIndex++)
                    {
                        component.StartChargeCooldown(
                            selectedRiders[riderIndex],
                            MountedChargeService.ResolveChargeCooldownTicks());
                    }
                },
            };
            // Cooldown is checked for this pawn only. If the weapon check below also fails, its
            // Disable call comes later and its reason replaces this one.
            if (component.IsChargeOnCooldown(__instance))
            {
                var remainingTicks = component.GetChargeCooldownTicksLeft(__instance);
                chargeCommand.Disable(
                    "\u51b2\u950b\u51b7\u5374\u4e2d\uff1a" +
                    remainingTicks.ToStringTicksToPeriod());
            }

            // While targeting, the preview is drawn for the captured riders at the hovered cell.
            chargeCommand.onUpdate = target =>
            {
                MountedChargePreviewService.DrawPreview(selectedRiders, target.Cell);
            };

            if (!canUseCharge)
            {
                chargeCommand.Disable("\u9700\u8981\u88c5\u5907\u53ef\u7528\u4e8e\u8fd1\u6218\u51b2\u950b\u7684\u6b66\u5668\u3002");
            }
            else if (MountedChargeCommandService.ShouldApplyClusterCharge(
                         selectedRiders,
                         __instance.Position))
            {
                chargeCommand.defaultDesc =
                    "\u96c6\u7fa4\u51b2\u950b\uff1a\u4e09\u540d\u4ee5\u4e0a\u9a91\u5175\u5728 3x3 \u8303\u56f4\u5185\u5e76\u4e0b\u8fbe\u51b2\u950b\u65f6\u89e6\u53d1\uff0c\u7a7f\u900f\u6b21\u6570\u4f1a\u63d0\u9ad8\u3002";
            }

            gizmos.Add(chargeCommand);
        }

        // A pawn currently leading a mount gets a release button that ends the lead through the
        // component.
        var leadSession = component.GetLeadForLeader(__instance);
        if (leadSession != null)
        {
            gizmos.Add(new Command_Action
            {
                defaultLabel = "\u89e3\u9664\u7275\u5f15",
                defaultDesc = "\u89e3\u9664\u5f53\u524d\u5bf9\u5750\u9a91\u7684\u7275\u5f15\u72b6\u6001\u3002",
                action = () =>
                {
                    component.EndLead(__instance, true);
                },
            });
        }

        var bondedMount = component.GetBondedMount(__instance);
        if (bondedMount != null)
        {
            // Recall availability is computed when the button is built, from a constant true,
            // same-map presence, the usability rules, and touch reachability allowing deadly
            // danger. Reachability is queried only when both pawns are spawned.
            var canRecall = RidingGameComponent.CanRecallBondedMount(
                true,
                __instance.Spawned
                && bondedMount.Spawned
                && ReferenceEquals(__instance.Map, bondedMount.Map),
                RidingRuntime.CanUseMount(__instance, bondedMount, out _),
                __instance.Spawned
                && bondedMount.Spawned
                && __instance.CanReach(
                    bondedMount,
                    PathEndMode.Touch,
                    Danger.Deadly));
            var recallCommand = new Command_Action
            {
                defaultLabel = "\u5feb\u6377\u5750\u9a91",
                defaultDesc = "\u547d\u4ee4\u7f81\u7ef1\u5750\u9a91\u4e3b\u52a8\u9760\u8fd1\u4e3b\u4eba\u5e76\u8fdb\u5165\u9a91\u4e58\u3002",
                icon = RidingCommandTex.Bond,
                action = () =>
                {
                    // When clicked, the recall kind is worked out again from the captured
                    // canRecall value, and anything other than a mount recall does nothing.
                    if (RecallCommandService.ResolveExplicitRecallCommand(
                            true,
                            canRecall) != RecallCommandKind.RecallMount)
                    {
                        return;
                    }

                    // If the current job's def name counts as a sleep job and the policy allows
                    // it, that job is force-ended before the recall starts.
                    var shouldInterruptSleep =
                        MountedSleepPolicy.ShouldInterruptSleepForExplicitRecall(
                            RidingGameComponent.IsSleepJobDefName(
                                __instance.jobs?.curJob?.def?.defName));
                    if (shouldInterruptSleep)
                    {
                        __instance.jobs?.EndCurrentJob(
                            JobCondition.InterruptForced,
                            true,
                            true);
                    }

                    component.StartRecall(__instance, bondedMount);
                },
            };
            // When recall is not possible, the button stays visible but disabled.
            if (!canRecall)
            {
                recallCommand.Disable("\u5f53\u524d\u65e0\u6cd5\u53ec\u56de\u7f81\u7ef1\u5750\u9a91\u3002");
            }

            gizmos.Add(recallCommand);

            // This unbond and the mount-side unbond both call UnbondFor with the pawn that owns
            // the button: here as rider, below as mount.
            gizmos.Add(new Command_Action
            {
                defaultLabel = "\u89e3\u9664\u7f81\u7ef1",
                defaultDesc = "\u89e3\u9664\u8fd9\u4e2a pawn 与当前坐骑的羁绊关系。",
                icon = RidingCommandTex.Bond,
                action = () =>
                {
                    component.UnbondFor(__instance);
                },
            });
        }

        var mountBondedRider = component.GetBondedRider(__instance);
        var mountRide = component.GetRideForMount(__instance);
        // A mount gets the unbond button when it is bonded or merely being ridden.
        if (mountBondedRider != null || mountRide != null)
        {
            gizmos.Add(new Command_Action
            {
                defaultLabel = "\u53d6\u6d88\u7f81\u7ef1",
                defaultDesc = "\u89e3\u9664\u5f53\u524d\u5750\u9a91\u4e0e\u4e3b\u4eba\u7684\u7f81\u7ef1\u5173\u7cfb。",
                icon = RidingCommandTex.Bond,
                action = () =>
                {
                    component.UnbondFor(__instance);
                },
            });

            // The mount-side dismount gives the dismount job to the rider, not to the mount.
            if (mountRide?.Rider != null)
            {
                gizmos.Add(new Command_Action
                {
                    defaultLabel = "\u4e0b\u9a6c",
                    defaultDesc = "\u547d\u4ee4\u5f53\u524d\u9a91\u624b\u7acb\u523b\u4e0b\u9a6c。",
                    icon = RidingCommandTex.Dismount,
                    action = () =>
                    {
                        mountRide.Rider.jobs.TryTakeOrderedJob(
                            JobMaker.MakeJob(JobDefOf_Riding.Riding_Dismount),
                            JobTag.NoTag);
                    },
                });
            }
        }

        __result = gizmos;
    }
}
