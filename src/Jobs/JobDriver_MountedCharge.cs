/*
 * Runs a mounted charge as three toils. The first copies the queued target cells into a path,
 * decides whether a cluster charge applies and sets how many things may be hit. The second moves
 * the mount cell by cell on a movement budget that builds up each tick, keeps the rider synced and
 * strikes things along each step. The third stops both pawns and grants post-charge speed buffs
 * and memories. Each toil finds the rider and mount through the ride sessions, so the job may run
 * on either pawn. Progress lives in fields that ExposeData saves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using Riding.Defs;
using Riding.Game;
using Riding.Rules;
using UnityEngine;
using Verse;
using Verse.AI;

namespace Riding.Jobs
{
    public sealed class JobDriver_MountedCharge : JobDriver
    {
        /// <summary>
        /// Path cells in order, filled from job.targetQueueA in the validate toil; currentCellIndex
        /// points at the next cell to enter.
        /// </summary>
        private List<IntVec3> chargeCells = new List<IntVec3>();
        private int currentCellIndex;
        /// <summary>
        /// Things struck so far; once this reaches hitLimit the charge stops moving. The limit
        /// starts at 3 and is replaced in the validate toil.
        /// </summary>
        private int hitCount;
        private int hitLimit = 3;
        /// <summary>
        /// Ticks left to stand still after the charge before finishing; zero means no pause is
        /// running.
        /// </summary>
        private int endPauseTicksLeft;
        /// <summary>
        /// Counts ticks on which the charge advanced; reset to zero at validation.
        /// </summary>
        private int chargeTickSerial;
        /// <summary>
        /// Fractional cells of movement carried between ticks; each whole unit lets the mount step
        /// one cell, so a slow mount may wait several ticks per cell and a fast one may cross
        /// several cells in one tick.
        /// </summary>
        private float movementBudget;
        /// <summary>
        /// Ticks to hold both pawns still before the first step, taken from job.count.
        /// </summary>
        private int startDelayTicksLeft;
        private bool clusterChargeActive;
        /// <summary>
        /// thingIDNumber of each thing already struck, so a thing that lies in the impact cells of
        /// several steps is hit only once.
        /// </summary>
        private HashSet<int> hitThingIds = new HashSet<int>();

        /// <summary>
        /// Reserves nothing and reports success, so the job starts without claiming any target.
        /// </summary>
        public override bool TryMakePreToilReservations(bool errorOnFailed)
        {
            return true;
        }

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Collections.Look(ref chargeCells, "chargeCells", LookMode.Value);
            Scribe_Values.Look(ref currentCellIndex, "currentCellIndex", 0);
            Scribe_Values.Look(ref hitCount, "hitCount", 0);
            Scribe_Values.Look(ref hitLimit, "hitLimit", 3);
            Scribe_Values.Look(ref endPauseTicksLeft, "endPauseTicksLeft", 0);
            Scribe_Values.Look(ref chargeTickSerial, "chargeTickSerial", 0);
            Scribe_Values.Look(ref movementBudget, "movementBudget", 0f);
            Scribe_Values.Look(ref startDelayTicksLeft, "startDelayTicksLeft", 0);
            Scribe_Values.Look(ref clusterChargeActive, "clusterChargeActive", false);
            Scribe_Collections.Look(ref hitThingIds, "hitThingIds", LookMode.Value);
            // Loading can leave the collections null when nothing was saved for them; recreating
            // them keeps the later Count, Clear and Contains calls valid.
            if (chargeCells == null)
            {
                chargeCells = new List<IntVec3>();
            }

            if (hitThingIds == null)
            {
                hitThingIds = new HashSet<int>();
            }
        }

        protected override IEnumerable<Toil> MakeNewToils()
        {
            var validate = ToilMaker.MakeToil("Riding_ValidateCharge");
            // Runs once when the job begins; a missing pair, an invalid target or an empty queue
            // ends the job as Incompletable before any charge state is set.
            validate.initAction = delegate
            {
                if (!TryResolveMountedPair(out var rider, out var mount))
                {
                    EndJobWith(JobCondition.Incompletable);
                    return;
                }

                if (!job.targetA.IsValid)
                {
                    EndJobWith(JobCondition.Incompletable);
                    return;
                }

                if (job.targetQueueA == null || job.targetQueueA.Count == 0)
                {
                    EndJobWith(JobCondition.Incompletable);
                    return;
                }

                // Only the cell of each queued target is kept, in queue order, so queued things
                // count by where they stand at this moment.
                chargeCells = new List<IntVec3>(job.targetQueueA.Count);
                for (var i = 0; i < job.targetQueueA.Count; i++)
                {
                    chargeCells.Add(job.targetQueueA[i].Cell);
                }

                if (chargeCells.Count == 0)
                {
                    EndJobWith(JobCondition.Incompletable);
                    return;
                }

                currentCellIndex = 0;
                hitCount = 0;
                var selectedRiders = MountedChargeCommandService.ResolveSelectedChargeRiders(Find.Selector.SelectedPawns);
                var finalChargeCell = chargeCells.Count > 0 ? chargeCells[chargeCells.Count - 1] : IntVec3.Invalid;
                // Positions of spawned riders on this map whose primary weapon counts as
                // charge-capable; the charging rider itself is in this list if it qualifies.
                var otherRidersNearFinalTarget = RidingGameComponent.Instance.Rides
                    .Where(session => session?.Rider != null
                        && session.Rider.Spawned
                        && session.Rider.Map == pawn.Map
                        && session.Rider.equipment?.Primary != null
                        && MountedChargeCommandService.HasChargeCapableWeapon(session.Rider))
                    .Select(session => session.Rider.Position)
                    .ToList();
                // Cluster mode is on if either the formation check around this pawn's position or
                // the selected-rider check at the final path cell passes.
                clusterChargeActive = MountedFormationCombatService.ShouldApplyCavalryCharge(otherRidersNearFinalTarget, pawn.Position)
                    || MountedChargeCommandService.ShouldApplyClusterCharge(selectedRiders, finalChargeCell);
                // Candidate count is 3 outside cluster mode; in cluster mode it is 3 plus the
                // formation bonus, capped at 10, so a bonus of 4 gives 7 and a bonus of 9 gives
                // 10.
                var penetrationCandidateCount = clusterChargeActive
                    ? Math.Min(10, 3 + MountedFormationCombatService.ResolveExtraPenetrationBonus(otherRidersNearFinalTarget, pawn.Position))
                    : 3;
                hitLimit = MountedChargeCommandService.ResolveChargeHitLimitForJob(clusterChargeActive, penetrationCandidateCount);
                // job.count serves as the start delay in ticks.
                startDelayTicksLeft = job.count;
                endPauseTicksLeft = 0;
                chargeTickSerial = 0;
                movementBudget = 0f;
                hitThingIds.Clear();
            };
            validate.defaultCompleteMode = ToilCompleteMode.Instant;
            yield return validate;

            var charge = ToilMaker.MakeToil("Riding_ExecuteCharge");
            // Runs every tick; because completion mode is Never, only ReadyForNextToil or
            // EndJobWith in this code ends the toil.
            charge.tickAction = delegate
            {
                if (!TryResolveMountedPair(out var rider, out var mount))
                {
                    EndJobWith(JobCondition.Incompletable);
                    return;
                }

                // Both pathers are stopped on each delay tick so neither pawn walks off before the
                // charge moves.
                if (startDelayTicksLeft > 0)
                {
                    startDelayTicksLeft--;
                    mount.pather?.StopDead();
                    rider.pather?.StopDead();
                    return;
                }

                // The charge is over once the hit limit is reached or the path is used up; an
                // optional end pause then runs before the finish toil.
                if (hitCount >= hitLimit || currentCellIndex >= chargeCells.Count)
                {
                    // A pause is started only when none is running, so the counter counts down
                    // instead of being refilled each tick.
                    if (MountedChargeService.ShouldPauseAtChargeEnd() && endPauseTicksLeft <= 0)
                    {
                        endPauseTicksLeft = MountedChargeService.ResolveChargeEndPauseTicks();
                    }

                    // With a pause running, both pawns stand still and the toil ends on the tick
                    // the counter reaches zero; with no pause, the finish toil starts at once.
                    if (endPauseTicksLeft > 0)
                    {
                        mount.pather?.StopDead();
                        rider.pather?.StopDead();
                        endPauseTicksLeft--;
                        if (endPauseTicksLeft <= 0)
                        {
                            ReadyForNextToil();
                        }
                    }
                    else
                    {
                        ReadyForNextToil();
                    }
                    return;
                }

                var moveSpeed = mount.GetStatValue(StatDefOf.MoveSpeed);
                // Adds this tick's share of cells from the 1-based step number and the mount's
                // move speed.
                movementBudget += MountedChargeService.ResolveChargeMovementBudget(currentCellIndex + 1, moveSpeed);
                chargeTickSerial++;

                // Spends whole cells from the budget and carries the fraction over; a budget of
                // 2.3 moves two cells and leaves 0.3 for the next tick.
                while (movementBudget >= 1f)
                {
                    // TryApplyImpacts sets currentCellIndex to the path length when the hit limit
                    // is reached, and that stops the loop here.
                    if (currentCellIndex >= chargeCells.Count)
                    {
                        break;
                    }

                    var previousCell = mount.Position;
                    var nextCell = chargeCells[currentCellIndex];
                    // Both pawns face the step's direction before it is tried, so they turn even
                    // when the step is blocked.
                    var rotation = MountedChargeService.ResolveChargeRotation(previousCell, nextCell);
                    mount.Rotation = rotation;
                    rider.Rotation = rotation;

                    // A blocked next cell ends the path instead of failing the job, and raises the
                    // end pause to at least the configured length if pausing is enabled.
                    if (MountedChargeService.IsBlockedCell(mount.Map, mount, nextCell))
                    {
                        currentCellIndex = chargeCells.Count;
                        if (MountedChargeService.ShouldPauseAtChargeEnd())
                        {
                            endPauseTicksLeft = Mathf.Max(endPauseTicksLeft, MountedChargeService.ResolveChargeEndPauseTicks());
                        }
                        break;
                    }

                    // A failed move ends the job as a pathing error, so the finish toil with its
                    // buffs and memories does not run.
                    if (!MountedChargeService.TryMoveMountOneCell(mount, nextCell))
                    {
                        EndJobWith(JobCondition.ErroredPather);
                        return;
                    }

                    // The rider is synced to the mount's new cell before impacts are applied for
                    // this step.
                    MountedPawnSynchronizer.SyncRiderToMount(rider, mount, false);
                    TryApplyImpacts(rider, mount, previousCell, nextCell);
                    currentCellIndex++;
                    movementBudget -= 1f;
                }
            };
            charge.defaultCompleteMode = ToilCompleteMode.Never;
            yield return charge;

            var finish = ToilMaker.MakeToil("Riding_FinishCharge");
            // Runs once after the charge toil; if the pair can no longer be resolved, nothing is
            // granted.
            finish.initAction = delegate
            {
                if (!TryResolveMountedPair(out var rider, out var mount))
                {
                    return;
                }

                mount.pather?.StopDead();
                rider.pather?.StopDead();
                // Rider and mount buffs are checked separately, so either, both or neither may
                // apply.
                if (MountedCombatStateService.ShouldApplyPostChargeSpeedBuff(applyToMount: false))
                {
                    MountedCombatStateService.ApplyPostChargeSpeedBuff(rider);
                }
                if (MountedCombatStateService.ShouldApplyPostChargeSpeedBuff(applyToMount: true))
                {
                    MountedCombatStateService.ApplyPostChargeSpeedBuffToMount(mount);
                }
                // Every charge that reaches this toil gives the rider the charge memory, and a
                // cluster charge adds a second one.
                rider.needs?.mood?.thoughts?.memories?.TryGainMemory(ThoughtDefOf_Riding.Riding_ChargeCharge);
                if (clusterChargeActive)
                {
                    rider.needs?.mood?.thoughts?.memories?.TryGainMemory(ThoughtDefOf_Riding.Riding_ChargeCrushThem);
                }
            };
            finish.defaultCompleteMode = ToilCompleteMode.Instant;
            yield return finish;
        }

        /// <summary>
        /// Looks the job's pawn up first as a rider, then as a mount, and the matching session
        /// supplies the other pawn. Returns false with both outputs null if no session has a
        /// partner; otherwise the result is the validity check, and the outputs stay set even when
        /// that check fails.
        /// </summary>
        private bool TryResolveMountedPair(out Pawn rider, out Pawn mount)
        {
            rider = null;
            mount = null;
            var component = RidingGameComponent.Instance;
            var riderSession = component.GetRideForRider(pawn);
            if (riderSession?.Mount != null)
            {
                rider = pawn;
                mount = riderSession.Mount;
                return IsValidMountedPair(rider, mount);
            }

            var mountSession = component.GetRideForMount(pawn);
            if (mountSession?.Rider != null)
            {
                rider = mountSession.Rider;
                mount = pawn;
                return IsValidMountedPair(rider, mount);
            }

            return false;
        }

        /// <summary>
        /// Both pawns must exist, be alive, be spawned and share the same non-null map.
        /// </summary>
        private static bool IsValidMountedPair(Pawn rider, Pawn mount)
        {
            return rider != null
                   && mount != null
                   && !rider.Destroyed
                   && !mount.Destroyed
                   && !rider.Dead
                   && !mount.Dead
                   && rider.Spawned
                   && mount.Spawned
                   && rider.Map != null
                   && rider.Map == mount.Map;
        }

        /// <summary>
        /// Strikes each thing not yet hit in the cells that the step from previousCell to
        /// currentCell affects, skipping the rider, the mount and cells off the map. A thing counts
        /// as hit only when TryApplyChargeImpact returns true.
        /// </summary>
        private void TryApplyImpacts(Pawn rider, Pawn mount, IntVec3 previousCell, IntVec3 currentCell)
        {
            var impactCells = MountedChargeService.ResolveImpactCells(previousCell, currentCell);
            for (var c = 0; c < impactCells.Count; c++)
            {
                var cell = impactCells[c];
                if (!cell.InBounds(mount.Map))
                {
                    continue;
                }

                // A copy, since a hit that kills a thing or knocks it back takes it off the live list.
                var thingsHere = new List<Thing>(cell.GetThingList(mount.Map));
                for (var i = 0; i < thingsHere.Count; i++)
                {
                    var thing = thingsHere[i];
                    if (thing == rider || thing == mount)
                    {
                        continue;
                    }

                    if (hitThingIds.Contains(thing.thingIDNumber))
                    {
                        continue;
                    }

                    if (!MountedChargeService.TryApplyChargeImpact(rider, mount, thing, previousCell, currentCell, clusterChargeActive))
                    {
                        continue;
                    }

                    hitThingIds.Add(thing.thingIDNumber);
                    hitCount++;
                    // On reaching the limit the path index jumps to the end and, if pausing is
                    // enabled, the end pause is raised to at least the configured length; things
                    // left in this and later cells are not touched.
                    if (hitCount >= hitLimit)
                    {
                        currentCellIndex = chargeCells.Count;
                        if (MountedChargeService.ShouldPauseAtChargeEnd())
                        {
                            endPauseTicksLeft = Mathf.Max(endPauseTicksLeft, MountedChargeService.ResolveChargeEndPauseTicks());
                        }
                        return;
                    }
                }
            }
        }
    }
}
