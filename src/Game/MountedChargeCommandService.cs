/*
 * Turns a selection of drafted riders into a coordinated charge that keeps its formation. Riders
 * holding a melee weapon, or a weapon with any melee verb, form the charge group. The first of
 * them is the anchor, and every other rider's target and path are the anchor's, shifted by that
 * rider's offset from the anchor. CanLaunchGroupCharge decides both the preview colour and whether
 * the cluster bonus applies, and MountedFormationCombatService's cluster checks decide the extra
 * penetration. IssueGroupCharge computes the anchor path once and gives each rider an ordered job
 * whose target queue is its own shifted copy of that path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Riding.Defs;
using RimWorld;
using Verse;
using Verse.AI;
using Riding.Rules;
using UnityEngine;

namespace Riding.Game
{
    public static class MountedChargeCommandService
    {
        /// <summary>
        /// Immutable result for the preview: whether the charge may launch, the lane width and the
        /// overlay colour. Equality compares all three fields, so two states are equal only when
        /// the flag, the width and the colour all match. ToString prints them as
        /// "ChargePreviewState { Allowed = ..., Width = ..., Color = ... }".
        /// </summary>
        public readonly record struct ChargePreviewState(bool Allowed, float Width, Color Color);

        /// <summary>
        /// Returns 0 for every index, so every charge job gets count 0 and the whole group starts
        /// on the same tick.
        /// </summary>
        public static int ResolveChargeStartDelayTick(int riderIndex)
        {
            return 0;
        }

        /// <summary>
        /// Every group filter in this class routes its weapon test through here, so this method
        /// alone decides who joins the group.
        /// </summary>
        public static bool ShouldRiderJoinChargeGroup(bool hasChargeCapableWeapon)
        {
            return hasChargeCapableWeapon;
        }

        /// <summary>
        /// A rider with no primary equipment cannot charge. A weapon whose def is melee qualifies
        /// at once. Any other weapon still qualifies when one of its verbs is a melee attack, and
        /// null verbs or verb props are skipped.
        /// </summary>
        public static bool HasChargeCapableWeapon(Pawn rider)
        {
            if (rider?.equipment?.Primary == null)
            {
                return false;
            }

            if (rider.equipment.Primary.def.IsMeleeWeapon)
            {
                return true;
            }

            List<Verb> verbs = rider.equipment.PrimaryEq?.AllVerbs;
            return verbs != null && verbs.Any(verb => verb?.verbProps?.IsMeleeAttack == true);
        }

        /// <summary>
        /// Adds the rider's offset from the anchor to the clicked cell. Example: anchor (10,0,10),
        /// rider (12,0,9) and target (20,0,15) give (22,0,14). The anchor itself maps to the
        /// target.
        /// </summary>
        public static IntVec3 ResolveProjectedTarget(IntVec3 anchorPosition, IntVec3 riderPosition, IntVec3 targetCell)
        {
            return targetCell + (riderPosition - anchorPosition);
        }

        /// <summary>
        /// The positions are not read; the result is whatever
        /// MountedChargeService.ResolveChargeWidth returns, the same width ResolvePreviewState
        /// uses.
        /// </summary>
        public static float ResolvePreviewWidth(IReadOnlyList<IntVec3> riderPositions)
        {
            return MountedChargeService.ResolveChargeWidth();
        }

        /// <summary>
        /// The colour is translucent yellow when the charge may launch and a more opaque red when
        /// it may not. The width is the same in both cases.
        /// </summary>
        public static ChargePreviewState ResolvePreviewState(IReadOnlyList<Pawn> riders, IntVec3 targetCell)
        {
            bool allowed = CanLaunchGroupCharge(riders, targetCell);
            return new ChargePreviewState(
                allowed,
                MountedChargeService.ResolveChargeWidth(),
                allowed ? new Color(0.95f, 0.85f, 0.25f, 0.35f) : new Color(0.95f, 0.2f, 0.2f, 0.45f)
            );
        }

        /// <summary>
        /// A null or empty list, or a list with no melee-capable rider, means no charge. The anchor
        /// is the first qualifying rider in list order.
        /// </summary>
        public static bool CanLaunchGroupCharge(IReadOnlyList<Pawn> riders, IntVec3 targetCell)
        {
            if (riders == null || riders.Count == 0)
            {
                return false;
            }

            List<Pawn> chargeRiders = riders
                .Where(rider => rider?.equipment?.Primary != null && ShouldRiderJoinChargeGroup(HasChargeCapableWeapon(rider)))
                .ToList();

            if (chargeRiders.Count == 0)
            {
                return false;
            }

            IntVec3 anchorPosition = chargeRiders[0].Position;

            // Each rider is tested against the distance to its shifted target. That target carries
            // the same offset as the rider, so the distance equals the anchor's distance to the
            // clicked cell. Example: anchor (10,0,10), rider (12,0,10) and target (20,0,10) give
            // projected (22,0,10), and the distance is 10 for both. One failing rider blocks the
            // whole group.
            for (int i = 0; i < chargeRiders.Count; i++)
            {
                Pawn rider = chargeRiders[i];
                IntVec3 projectedTarget = ResolveProjectedTarget(anchorPosition, rider.Position, targetCell);
                if (!MountedChargeService.CanCharge(true, rider.Position.DistanceTo(projectedTarget)))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Returns true only when the charging riders' positions pass the formation cluster check
        /// and the group can also launch. The cluster check runs first, on riders chosen by the
        /// same filter that CanLaunchGroupCharge uses.
        /// </summary>
        public static bool ShouldApplyClusterCharge(IReadOnlyList<Pawn> riders, IntVec3 targetCell)
        {
            if (riders == null || riders.Count == 0)
            {
                return false;
            }

            List<IntVec3> chargingRiderPositions = riders
                .Where(rider => rider?.equipment?.Primary != null && ShouldRiderJoinChargeGroup(HasChargeCapableWeapon(rider)))
                .Select(rider => rider.Position)
                .ToList();

            if (chargingRiderPositions.Count == 0)
            {
                return false;
            }

            return MountedFormationCombatService.ShouldApplyCavalryCharge(chargingRiderPositions) && CanLaunchGroupCharge(riders, targetCell);
        }

        /// <summary>
        /// With no charging riders the result is the base limit: no bonus and 0 extra. Otherwise
        /// extra penetration comes from the formation service only when the cluster check passes,
        /// and is 0 when it fails.
        /// </summary>
        public static int ResolveClusterChargePenetration(IReadOnlyList<Pawn> riders)
        {
            if (riders == null || riders.Count == 0)
            {
                return MountedChargeService.ResolveChargeHitLimit(false, 0);
            }

            List<IntVec3> chargingRiderPositions = riders
                .Where(rider => rider?.equipment?.Primary != null && ShouldRiderJoinChargeGroup(HasChargeCapableWeapon(rider)))
                .Select(rider => rider.Position)
                .ToList();

            if (chargingRiderPositions.Count == 0)
            {
                return MountedChargeService.ResolveChargeHitLimit(false, 0);
            }

            bool hasClusterBonus = MountedFormationCombatService.ShouldApplyCavalryCharge(chargingRiderPositions);
            int extraPenetration = hasClusterBonus
                ? MountedFormationCombatService.ResolveExtraPenetrationBonus(chargingRiderPositions)
                : 0;

            return MountedChargeService.ResolveChargeHitLimit(hasClusterBonus, extraPenetration);
        }

        public static int ResolveChargeHitLimit(bool hasClusterBonus, int clusterSize)
        {
            return MountedChargeService.ResolveChargeHitLimit(hasClusterBonus, clusterSize);
        }

        /// <summary>
        /// Only members beyond three count toward the bonus. A cluster of 5 passes 2, a cluster of
        /// 3 or fewer passes 0, and without the bonus the size is ignored.
        /// </summary>
        public static int ResolveChargeHitLimitForJob(bool hasClusterBonus, int actualClusterSize)
        {
            int clusterSize = hasClusterBonus ? Math.Max(0, actualClusterSize - 3) : 0;
            return ResolveChargeHitLimit(hasClusterBonus, clusterSize);
        }

        /// <summary>
        /// Lists each position's shifted target in input order, with the first position as the
        /// anchor, so index 0 is targetCell itself. A null or empty list gives an empty result.
        /// </summary>
        public static List<IntVec3> ResolveChargeTargets(IReadOnlyList<IntVec3> riderPositions, IntVec3 targetCell)
        {
            List<IntVec3> targetCells = new();
            if (riderPositions == null || riderPositions.Count == 0)
            {
                return targetCells;
            }

            IntVec3 anchorPosition = riderPositions[0];
            for (int i = 0; i < riderPositions.Count; i++)
            {
                targetCells.Add(ResolveProjectedTarget(anchorPosition, riderPositions[i], targetCell));
            }

            return targetCells;
        }

        /// <summary>
        /// Copies the anchor path cell by cell, moving each cell by the rider's offset, so the
        /// lanes run parallel. Example: anchor (5,0,5), rider (5,0,7) and path [(6,0,5),(7,0,5)]
        /// give [(6,0,7),(7,0,7)].
        /// </summary>
        public static List<IntVec3> ResolveProjectedChargePath(IReadOnlyList<IntVec3> anchorPath, IntVec3 anchorPosition, IntVec3 riderPosition)
        {
            List<IntVec3> path = new();
            if (anchorPath == null || anchorPath.Count == 0)
            {
                return path;
            }

            IntVec3 delta = riderPosition - anchorPosition;
            for (int i = 0; i < anchorPath.Count; i++)
            {
                path.Add(anchorPath[i] + delta);
            }

            return path;
        }

        public static List<List<IntVec3>> ResolveProjectedFormationPaths(IReadOnlyList<IntVec3> riderPositions, IntVec3 targetCell)
        {
            List<List<IntVec3>> formationPaths = new();
            if (riderPositions == null || riderPositions.Count == 0)
            {
                return formationPaths;
            }

            // The path is computed once from the first position. It is then shifted for every
            // position, including the first, whose offset is zero.
            List<IntVec3> anchorPath = MountedChargeService.ResolveChargePath(riderPositions[0], targetCell);
            for (int i = 0; i < riderPositions.Count; i++)
            {
                formationPaths.Add(ResolveProjectedChargePath(anchorPath, riderPositions[0], riderPositions[i]));
            }

            return formationPaths;
        }

        /// <summary>
        /// Wraps the shifted path, in path order, as cell targets for a job's target queue.
        /// </summary>
        public static List<LocalTargetInfo> BuildChargePathQueue(IReadOnlyList<IntVec3> anchorPath, IntVec3 anchorPosition, IntVec3 riderPosition)
        {
            List<IntVec3> projectedPath = ResolveProjectedChargePath(anchorPath, anchorPosition, riderPosition);
            List<LocalTargetInfo> chargeQueue = new List<LocalTargetInfo>(projectedPath.Count);
            for (int i = 0; i < projectedPath.Count; i++)
            {
                chargeQueue.Add(projectedPath[i]);
            }

            return chargeQueue;
        }

        public static void IssueGroupCharge(IReadOnlyList<Pawn> riders, IntVec3 targetCell)
        {
            if (riders == null || riders.Count == 0)
            {
                return;
            }

            List<Pawn> chargeRiders = riders
                .Where(rider => rider?.equipment?.Primary != null && ShouldRiderJoinChargeGroup(HasChargeCapableWeapon(rider)))
                .ToList();

            if (chargeRiders.Count == 0)
            {
                return;
            }

            // The anchor path is built once for the whole group. Every job is ordered toward the
            // clicked cell, while its queue carries that rider's shifted lane.
            List<IntVec3> anchorPath = MountedChargeService.ResolveChargePath(chargeRiders[0].Position, targetCell);
            for (int i = 0; i < chargeRiders.Count; i++)
            {
                Pawn rider = chargeRiders[i];
                if (rider?.jobs == null)
                {
                    // A rider without a job tracker is skipped, but the index still advances, so
                    // later riders keep their place in the start order.
                    continue;
                }

                Job job = JobMaker.MakeJob(JobDefOf_Riding.Riding_MountedCharge, targetCell);
                job.targetQueueA = BuildChargePathQueue(anchorPath, chargeRiders[0].Position, rider.Position);
                // The job's count field carries the start delay.
                job.count = ResolveChargeStartDelayTick(i);
                rider.jobs.TryTakeOrderedJob(job);
            }
        }

        public static List<Pawn> ResolveSelectedChargeRiders(IEnumerable<Pawn> selectedPawns)
        {
            // Keeps drafted pawns that RidingRuntime counts as riders, and turns a null selection
            // into an empty list. The weapon filter is applied later by the group methods.
            return selectedPawns?.Where(rider => RidingRuntime.IsRider(rider) && rider.drafter?.Drafted == true).ToList() ?? new List<Pawn>();
        }
    }
}
