/*
 * Keeps a saved game's riding state: bonds between riders and mounts, and the active ride, lead
 * and recall sessions, plus a per-game copy of the riding settings. Each session kind lives in a
 * saved list and is also registered in an unsaved RidingSessionIndex, which answers every session
 * lookup. So each Start and End method changes the list and the index together, and FinalizeInit
 * rebuilds the index from the loaded lists. Bond lookups scan the bond list directly. Private
 * static helpers make a mount follow its rider's move orders, stop a mount's own jobs, and send
 * hostile riders to charge or pursue; public ...Now wrappers expose some of them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Verse;
using RimWorld;
using Verse.AI;
using UnityEngine;
using Riding.Debug;
using Riding.Settings;
using Riding.Defs;
using Riding.Rules;

namespace Riding.Game
{
    public sealed class RidingGameComponent : GameComponent
    {
        /// <summary>
        /// Per-game settings. The constructor replaces this initial value with a Clone of the
        /// global defaults, and loading a save replaces it with the saved value.
        /// </summary>
        private RidingSettingsData settingsData = new RidingSettingsData();
        /// <summary>
        /// The four lists are what gets saved. sessionIndex is not saved, so it must be rebuilt
        /// from these lists after loading.
        /// </summary>
        private List<BondEntry> bonds = new List<BondEntry>();
        private List<RideSession> rides = new List<RideSession>();
        private List<LeadSession> leads = new List<LeadSession>();
        private List<RecallSession> recalls = new List<RecallSession>();
        /// <summary>
        /// Lookup index over rides, leads and recalls. It only stays correct if every add or remove
        /// on those lists is followed by a matching Register or Unregister call.
        /// </summary>
        private readonly RidingSessionIndex sessionIndex = new RidingSessionIndex();

        public RidingGameComponent(Verse.Game game)
        {
            settingsData = RidingMod.Settings.GlobalDefaults.Clone();
        }

        public IReadOnlyList<BondEntry> Bonds => bonds;
        public IReadOnlyList<RideSession> Rides => rides;
        public IReadOnlyList<LeadSession> Leads => leads;
        public IReadOnlyList<RecallSession> Recalls => recalls;
        public RidingSettingsData SettingsData => settingsData;

        /// <summary>
        /// Fetched from the current game on every access, so it can only be used while a game is
        /// loaded.
        /// </summary>
        public static RidingGameComponent Instance => Current.Game.GetComponent<RidingGameComponent>();

        /// <summary>
        /// &amp;&amp; binds tighter than ||, so the manipulation test counts only when a level is
        /// given and it is at most zero. For example, a level of 0 ends the ride. A null level does
        /// not, even though GetValueOrDefault gives 0, because HasValue is false.
        /// </summary>
        public static bool ShouldForceEndRide(bool riderDead, bool riderDowned, bool mountDead, bool mountDowned, float? riderManipulationLevel)
        {
            return riderDead || riderDowned || mountDead || mountDowned || riderManipulationLevel.GetValueOrDefault() <= 0f && riderManipulationLevel.HasValue;
        }

        /// <summary>
        /// Case-sensitive substring test on the def name. Null, empty or whitespace names are never
        /// treated as sleep jobs.
        /// </summary>
        public static bool IsSleepJobDefName(string jobDefName)
        {
            if (string.IsNullOrWhiteSpace(jobDefName))
            {
                return false;
            }

            return jobDefName.Contains("LayDown") || jobDefName.Contains("Sleep");
        }

        public static bool ShouldBlockSleepJobForDraftedOwner(bool ownerDrafted, bool sleepJob, bool relatedToOwner)
        {
            return ownerDrafted && sleepJob && relatedToOwner;
        }

        public static bool CanRecallBondedMount(bool hasBondedMount, bool sameMap, bool mountValid, bool canReach)
        {
            return hasBondedMount && sameMap && mountValid && canReach;
        }

        public RecallSession GetRecallForRider(Pawn rider)
        {
            return sessionIndex.GetRecallForRider(rider);
        }

        public RecallSession GetRecallForMount(Pawn mount)
        {
            return sessionIndex.GetRecallForMount(mount);
        }

        /// <summary>
        /// TryBond allows at most one bond per rider and one per mount, so the first match is the
        /// only match.
        /// </summary>
        public Pawn GetBondedMount(Pawn rider)
        {
            return bonds.FirstOrDefault(entry => entry.Rider == rider)?.Mount;
        }

        public Pawn GetBondedRider(Pawn mount)
        {
            return bonds.FirstOrDefault(entry => entry.Mount == mount)?.Rider;
        }

        public RideSession GetRideForRider(Pawn rider)
        {
            return sessionIndex.GetRideForRider(rider);
        }

        public RideSession GetRideForMount(Pawn mount)
        {
            return sessionIndex.GetRideForMount(mount);
        }

        public LeadSession GetLeadForLeader(Pawn leader)
        {
            return sessionIndex.GetLeadForLeader(leader);
        }

        public LeadSession GetLeadForMount(Pawn mount)
        {
            return sessionIndex.GetLeadForMount(mount);
        }

        /// <summary>
        /// The cooldown holds while its end tick is still ahead. A rider who is not riding has no
        /// session and so is never on cooldown. For example, with an end tick of 1000 and a current
        /// tick of 1000, this returns false.
        /// </summary>
        public bool IsChargeOnCooldown(Pawn rider)
        {
            var ride = GetRideForRider(rider);
            return ride != null && ride.ChargeCooldownUntilTick > Find.TickManager.TicksGame;
        }

        public int GetChargeCooldownTicksLeft(Pawn rider)
        {
            var ride = GetRideForRider(rider);
            if (ride == null)
            {
                return 0;
            }

            // Clamped at zero. For example, an end tick of 1200 gives 200 at tick 1000 and 0 at
            // tick 1300.
            return Mathf.Max(ride.ChargeCooldownUntilTick - Find.TickManager.TicksGame, 0);
        }

        /// <summary>
        /// The cooldown is stored on the RideSession. Calling this for a rider who is not riding
        /// does nothing, and ending the ride discards the cooldown.
        /// </summary>
        public void StartChargeCooldown(Pawn rider, int cooldownTicks)
        {
            var ride = GetRideForRider(rider);
            if (ride == null)
            {
                return;
            }

            ride.ChargeCooldownUntilTick = Find.TickManager.TicksGame + cooldownTicks;
        }

        /// <summary>
        /// Both checks run before anything is added, which keeps bonds one-to-one. For example, if
        /// rider A is bonded to mount M, TryBond(A, N) fails with "RiderAlreadyBonded" and adds
        /// nothing. The reason strings are returned as keys, not as display text.
        /// </summary>
        public bool TryBond(Pawn rider, Pawn mount, out string reason)
        {
            if (GetBondedMount(rider) != null)
            {
                reason = "RiderAlreadyBonded";
                return false;
            }

            if (GetBondedRider(mount) != null)
            {
                reason = "MountAlreadyBonded";
                return false;
            }

            bonds.Add(new BondEntry
            {
                Rider = rider,
                Mount = mount
            });

            reason = "Bonded";
            RidingLogger.Message("Bond", rider.LabelShort, mount.LabelShort, "Bonded", reason);
            return true;
        }

        /// <summary>
        /// Removes every bond with the pawn on either side, so a rider or a mount can be passed.
        /// The message is logged even when no bond is removed.
        /// </summary>
        public void UnbondFor(Pawn pawn)
        {
            RidingLogger.Message("Unbond", pawn.LabelShort, null, "Unbonded", null);
            bonds.RemoveAll(entry => entry.Rider == pawn || entry.Mount == pawn);
        }

        /// <summary>
        /// Refuses only when a different rider is already on this mount. Calling it again for the
        /// same rider and mount rebuilds the session.
        /// </summary>
        public void StartRide(Pawn rider, Pawn mount)
        {
            var existingMountRide = GetRideForMount(mount);
            if (existingMountRide?.Rider != null && existingMountRide.Rider != rider)
            {
                RidingLogger.Message("RideRejected", rider.LabelShort, mount.LabelShort, "Rejected", "MountAlreadyOccupied");
                return;
            }

            // Ends any ride this rider already has, placing the rider near that mount, so a rider
            // holds at most one ride.
            EndRide(rider);

            // The matches are copied before RemoveAll so they can still be unregistered from the
            // index afterwards. The same pattern is used in every End method. A pending recall for
            // either pawn would otherwise stay active after the pawn is mounted.
            var recallsToEnd = recalls.Where(session => session.Rider == rider || session.Mount == mount).ToList();
            recalls.RemoveAll(session => session.Rider == rider || session.Mount == mount);
            for (var i = 0; i < recallsToEnd.Count; i++)
            {
                sessionIndex.UnregisterRecall(recallsToEnd[i]);
            }

            rides.RemoveAll(session => session.Mount == mount);

            var ride = new RideSession
            {
                Rider = rider,
                Mount = mount
            };
            rides.Add(ride);
            sessionIndex.RegisterRide(ride);

            // Only the rider's current job kind decides whether that job is interrupted. Both
            // pathers are stopped either way, and the mount's job ends without a new one being
            // started.
            var movementClassification = MountedJobClassifier.ClassifyJobDefName(rider.jobs?.curJob?.def?.defName);
            if (MountedCommandService.ShouldInterruptRiderMoveJobWhenMounted(movementClassification))
            {
                rider.jobs?.EndCurrentJob(JobCondition.InterruptForced);
            }
            rider.pather?.StopDead();
            mount.jobs?.EndCurrentJob(JobCondition.InterruptForced, startNewJob: false);
            mount.pather?.StopDead();

            RidingLogger.Message("RideStart", rider.LabelShort, mount.LabelShort, "Mounted");
            // The new session is already in the list and the index when the lifecycle service is
            // notified.
            MountedLifecycleService.NotifyRideStarted(rider, mount);
        }

        /// <summary>
        /// With placeRiderNearMount the lifecycle service gets NotifyRideEnded; otherwise it gets
        /// NotifyRideCleanedUp. Either notice is sent only when the pawn is found as a rider with a
        /// mount. The removal matches the pawn as rider or mount, so passing a mount only clears
        /// its sessions without notifying. The sessions are removed before the notice, mirroring
        /// StartRide, so nearby riders are refreshed without the ending ride.
        /// </summary>
        public void EndRide(Pawn rider, bool placeRiderNearMount = true)
        {
            var ride = GetRideForRider(rider);
            var removedRides = rides.Where(session => session.Rider == rider || session.Mount == rider).ToList();
            rides.RemoveAll(session => session.Rider == rider || session.Mount == rider);
            for (var i = 0; i < removedRides.Count; i++)
            {
                sessionIndex.UnregisterRide(removedRides[i]);
            }

            if (ride?.Mount != null)
            {
                RidingLogger.Message("RideEnd", rider.LabelShort, ride.Mount.LabelShort, "Dismounted");
                if (placeRiderNearMount)
                {
                    MountedLifecycleService.NotifyRideEnded(rider, ride.Mount);
                }
                else
                {
                    MountedLifecycleService.NotifyRideCleanedUp(rider);
                }
            }
        }

        /// <summary>
        /// Ends the leader's earlier lead first, stopping that mount's follow job. It then removes
        /// any other lead on this mount, so each leader and each mount is in at most one lead. The
        /// destination stays Invalid until TryUpdateLeadDestination sets it.
        /// </summary>
        public void StartLead(Pawn leader, Pawn mount)
        {
            EndLead(leader, stopMountJob: true);
            var leadsToEnd = leads.Where(session => session.Mount == mount).ToList();
            leads.RemoveAll(session => session.Mount == mount);
            for (var i = 0; i < leadsToEnd.Count; i++)
            {
                sessionIndex.UnregisterLead(leadsToEnd[i]);
            }

            var lead = new LeadSession
            {
                Leader = leader,
                Mount = mount,
                Destination = IntVec3.Invalid
            };
            leads.Add(lead);
            sessionIndex.RegisterLead(lead);

            leader.pather?.StopDead();
            mount.pather?.StopDead();
            RidingLogger.Message("LeadStart", leader.LabelShort, mount.LabelShort, "Leading");
            MountedLifecycleService.TryRefreshLeadNow(mount);
        }

        /// <summary>
        /// The mount's job is ended only when it is a JobDriver_FollowRoper job, and a new job is
        /// allowed to start. Removal matches the pawn as leader or mount.
        /// </summary>
        public void EndLead(Pawn leader, bool stopMountJob = true)
        {
            var session = GetLeadForLeader(leader);
            if (session?.Mount != null)
            {
                RidingLogger.Message("LeadEnd", leader.LabelShort, session.Mount.LabelShort, "LeadEnded");

                if (stopMountJob && session.Mount.jobs?.curDriver is JobDriver_FollowRoper)
                {
                    session.Mount.jobs.EndCurrentJob(JobCondition.InterruptForced, startNewJob: true);
                }
            }

            var removedLeads = leads.Where(candidate => candidate.Leader == leader || candidate.Mount == leader).ToList();
            leads.RemoveAll(candidate => candidate.Leader == leader || candidate.Mount == leader);
            for (var i = 0; i < removedLeads.Count; i++)
            {
                sessionIndex.UnregisterLead(removedLeads[i]);
            }
        }

        /// <summary>
        /// Replaces any recall that involves either pawn, so each rider and mount has at most one
        /// pending recall. The rider's job is interrupted and a new one may start, and the mount's
        /// path is cleared before the lifecycle service refreshes the recall.
        /// </summary>
        public void StartRecall(Pawn rider, Pawn mount)
        {
            var removedRecalls = recalls.Where(session => session.Rider == rider || session.Mount == mount).ToList();
            recalls.RemoveAll(session => session.Rider == rider || session.Mount == mount);
            for (var i = 0; i < removedRecalls.Count; i++)
            {
                sessionIndex.UnregisterRecall(removedRecalls[i]);
            }

            rider.jobs?.EndCurrentJob(JobCondition.InterruptForced, startNewJob: true);

            var recall = new RecallSession
            {
                Rider = rider,
                Mount = mount
            };
            recalls.Add(recall);
            sessionIndex.RegisterRecall(recall);
            mount.pather?.StopDead();
            RidingLogger.Message("RecallStart", rider.LabelShort, mount.LabelShort, "RecallPending");
            MountedLifecycleService.TryRefreshRecallNow(mount);
        }

        /// <summary>
        /// Matches the pawn on either side of a recall, the same as EndRecallForMount.
        /// </summary>
        public void EndRecallForRider(Pawn rider)
        {
            var removedRecalls = recalls.Where(session => session.Rider == rider || session.Mount == rider).ToList();
            recalls.RemoveAll(session => session.Rider == rider || session.Mount == rider);
            for (var i = 0; i < removedRecalls.Count; i++)
            {
                sessionIndex.UnregisterRecall(removedRecalls[i]);
            }
        }

        public void EndRecallForMount(Pawn mount)
        {
            var removedRecalls = recalls.Where(session => session.Rider == mount || session.Mount == mount).ToList();
            recalls.RemoveAll(session => session.Rider == mount || session.Mount == mount);
            for (var i = 0; i < removedRecalls.Count; i++)
            {
                sessionIndex.UnregisterRecall(removedRecalls[i]);
            }
        }

        /// <summary>
        /// StartRide already drops recalls for these pawns when it succeeds. The explicit
        /// EndRecallForRider also clears the recall when StartRide refuses because another rider
        /// holds the mount.
        /// </summary>
        public void CompleteRecall(RecallSession recall)
        {
            if (recall?.Rider == null || recall.Mount == null)
            {
                return;
            }

            StartRide(recall.Rider, recall.Mount);
            EndRecallForRider(recall.Rider);
        }

        /// <summary>
        /// True if the pawn is drafted, or if its bonded rider, its current leader or its current
        /// rider is drafted. The checks run in that order and stop at the first match. Null gives
        /// false.
        /// </summary>
        public bool IsRelatedToDraftedOwner(Pawn pawn)
        {
            if (pawn == null)
            {
                return false;
            }

            if (pawn.drafter?.Drafted == true)
            {
                return true;
            }

            var ownerPawn = GetBondedRider(pawn);
            if (ownerPawn?.drafter?.Drafted == true)
            {
                return true;
            }

            var lead = GetLeadForMount(pawn);
            if (lead?.Leader?.drafter?.Drafted == true)
            {
                return true;
            }

            var ride = GetRideForMount(pawn);
            return ride?.Rider?.drafter?.Drafted == true;
        }

        /// <summary>
        /// Returns true only when the stored cell actually changes. For example, setting the same
        /// cell twice gives true and then false; a leader with no lead gives false.
        /// </summary>
        public bool TryUpdateLeadDestination(Pawn leader, IntVec3 destination)
        {
            var session = GetLeadForLeader(leader);
            if (session == null)
            {
                return false;
            }

            if (session.Destination == destination)
            {
                return false;
            }

            session.Destination = destination;
            return true;
        }

        /// <summary>
        /// Each tick, every ride's mount is kept from acting on its own and the ride's movement is
        /// logged when the debug setting asks for it; every led mount is sent after its leader.
        /// </summary>
        public override void GameComponentTick()
        {
            foreach (var ride in rides.ToList())
            {
                if (ride.Rider == null || ride.Mount == null) continue;
                SuppressMountedAutonomy(ride.Rider, ride.Mount);
                LogRideMovementDebug(ride, ride.Rider.pather?.Moving == true && ride.Rider.jobs?.curJob?.playerForced != true);
            }

            foreach (var lead in leads.ToList())
            {
                MountedLifecycleService.TryRefreshLeadNow(lead.Mount);
            }
        }

        /// <summary>
        /// The index is built from the loaded lists before the cleanup. The cleanup removes broken
        /// entries and rebuilds the index again, and only then does the lifecycle service restore
        /// its runtime state from the remaining sessions.
        /// </summary>
        public override void FinalizeInit()
        {
            sessionIndex.Rebuild(rides, leads, recalls);
            CleanupInvalidSessions();
            MountedLifecycleService.RestoreRuntimeState();
        }

        /// <summary>
        /// Runs for both saving and loading. Deep mode saves each entry through its own ExposeData.
        /// The null checks afterwards give a usable component when a save has no value under one of
        /// these keys.
        /// </summary>
        public override void ExposeData()
        {
            Scribe_Deep.Look(ref settingsData, "settingsData");
            Scribe_Collections.Look(ref bonds, "bonds", LookMode.Deep);
            Scribe_Collections.Look(ref rides, "rides", LookMode.Deep);
            Scribe_Collections.Look(ref leads, "leads", LookMode.Deep);
            Scribe_Collections.Look(ref recalls, "recalls", LookMode.Deep);

            if (settingsData == null) settingsData = RidingMod.Settings.GlobalDefaults.Clone();
            if (bonds == null) bonds = new List<BondEntry>();
            if (rides == null) rides = new List<RideSession>();
            if (leads == null) leads = new List<LeadSession>();
            if (recalls == null) recalls = new List<RecallSession>();
        }

        public void TryIssueEnemyMountedChargeNow(Pawn rider, Pawn mount)
        {
            TryIssueEnemyMountedCharge(rider, mount);
        }

        public void TryMirrorMountedOrderNow(Pawn rider, Pawn mount)
        {
            TryMirrorRiderMoveJob(rider, mount);
        }

        public void UpdateMountedCombatStatesNow(Pawn rider)
        {
            UpdateMountedCombatStates(rider);
        }

        /// <summary>
        /// Drops entries that are null or that lack a pawn on either side, such as a pawn reference
        /// that did not resolve on load. The index is then rebuilt to match the lists.
        /// </summary>
        private void CleanupInvalidSessions()
        {
            bonds.RemoveAll(entry => entry?.Rider == null || entry.Mount == null);
            rides.RemoveAll(session => session?.Rider == null || session.Mount == null);
            leads.RemoveAll(session => session?.Leader == null || session.Mount == null);
            recalls.RemoveAll(session => session?.Rider == null || session.Mount == null);
            sessionIndex.Rebuild(rides, leads, recalls);
        }

        /// <summary>
        /// A rider with no map loses both the formation and the charge state.
        /// </summary>
        private void UpdateMountedCombatStates(Pawn rider)
        {
            var map = rider.Map;
            if (map == null)
            {
                MountedCombatStateService.RemoveCavalryFormationState(rider);
                MountedCombatStateService.RemoveCavalryChargeState(rider);
                return;
            }

            // Counts riders on the same map within 8.9 cells, which includes this rider when it
            // has a ride. The same count is passed as both arguments below.
            var mountedNearbyCount = rides.Count(session =>
                session?.Rider != null
                && session.Rider.Spawned
                && session.Rider.Map == map
                && session.Rider.Position.InHorDistOf(rider.Position, 8.9f));
            // Unlike the nearby count, this includes every spawned rider on the map whose primary
            // weapon can charge, at any distance.
            var mountedTroopPositions = rides
                .Where(session => session?.Rider != null
                    && session.Rider.Spawned
                    && session.Rider.Map == map
                    && session.Rider.equipment?.Primary != null
                    && MountedChargeCommandService.HasChargeCapableWeapon(session.Rider))
                .Select(session => session.Rider.Position)
                .ToList();
            var applyCharge = MountedFormationCombatService.ShouldApplyCavalryCharge(mountedTroopPositions, rider.Position);

            // The formation state is kept only when the bonus applies and the charge result does
            // not suppress it. The charge state is set or removed on its own below.
            if (MountedFormationService.ShouldApplyFormationBonus(mountedNearbyCount, mountedNearbyCount))
            {
                if (MountedCombatStateService.ShouldSuppressFormationState(applyCharge))
                {
                    MountedCombatStateService.RemoveCavalryFormationState(rider);
                }
                else
                {
                    MountedCombatStateService.EnsureCavalryFormationState(rider);
                }
            }
            else
            {
                MountedCombatStateService.RemoveCavalryFormationState(rider);
            }

            if (applyCharge)
            {
                MountedCombatStateService.EnsureCavalryChargeState(rider);
            }
            else
            {
                MountedCombatStateService.RemoveCavalryChargeState(rider);
            }
        }

        /// <summary>
        /// Leaves the mount's job alone in these cases: it has no job; a redirect issued through
        /// MountedJobRedirectGuard is in progress; it is charging; or it is already moving on a
        /// Goto or FollowRoper job. Otherwise ShouldBlockMountAutonomousMove decides whether the
        /// job is ended and the mount stopped.
        /// </summary>
        private static void SuppressMountedAutonomy(Pawn rider, Pawn mount)
        {
            var jobs = mount.jobs;
            if (jobs?.curJob?.def == null)
            {
                return;
            }

            if (MountedJobRedirectGuard.IsActive(jobs))
            {
                return;
            }

            if (jobs.curJob.def == JobDefOf_Riding.Riding_MountedCharge)
            {
                return;
            }

            var classification = MountedJobClassifier.ClassifyJobDefName(jobs.curJob.def.defName);
            if ((jobs.curJob.def == JobDefOf.Goto || jobs.curJob.def == JobDefOf.FollowRoper)
                && mount.pather?.Moving == true)
            {
                return;
            }

            if (MountedCommandService.ShouldBlockMountAutonomousMove(
                mountMounted: true,
                playerForced: jobs.curJob.playerForced,
                kind: classification))
            {
                jobs.EndCurrentJob(JobCondition.InterruptForced, startNewJob: false);
                mount.pather?.StopDead();
            }
        }

        /// <summary>
        /// Gives the mount a Goto to where the rider is heading, when ShouldMirrorMountedJob
        /// accepts the rider's job. It skips the order if the mount is already on that cell or
        /// already has a Goto to it, so an unchanged order does not restart the mount's path.
        /// </summary>
        private static void TryMirrorRiderMoveJob(Pawn rider, Pawn mount)
        {
            var riderJob = rider.jobs?.curJob;
            if (riderJob?.def == null)
            {
                return;
            }

            var classification = MountedJobClassifier.ClassifyJobDefName(riderJob.def.defName);
            var isMeleeAttackJob = riderJob.def == JobDefOf.AttackMelee;
            if (!MountedCommandService.ShouldMirrorMountedJob(rider.IsColonistPlayerControlled, classification, isMeleeAttackJob))
            {
                return;
            }

            if (!rider.Spawned || rider.Map == null)
            {
                return;
            }

            var destination = ResolveRiderDestination(rider, classification, isMeleeAttackJob);
            if (!destination.IsValid || destination == mount.Position)
            {
                return;
            }

            var mountedGotoAlreadyMatches = mount.jobs?.curJob?.def == JobDefOf.Goto
                && mount.jobs.curJob.targetA.Cell == destination;
            if (mountedGotoAlreadyMatches)
            {
                return;
            }

            var moveJob = JobMaker.MakeJob(JobDefOf.Goto, destination);
            moveJob.playerForced = true;
            moveJob.ignoreForbidden = true;
            moveJob.ignoreDesignations = true;
            // The Goto is player-forced, ignores forbidden cells and designations, and copies the
            // rider's urgency so the mount moves at the rider's pace.
            moveJob.locomotionUrgency = riderJob.locomotionUrgency;
            var mountJobs = mount.jobs;
            if (mountJobs == null)
            {
                return;
            }
            // Run under the redirect guard, so SuppressMountedAutonomy sees the guard as active
            // for this order and does not cancel it.
            MountedJobRedirectGuard.RunGuarded(mountJobs, () => mountJobs.TryTakeOrderedJob(moveJob, JobTag.NoTag));
        }

        /// <summary>
        /// The order of preference is: the path destination while the rider is moving, then the
        /// position of the job's target thing, then the target cell, then Invalid. For example, a
        /// standing rider on AttackMelee against a pawn gets that pawn's position.
        /// </summary>
        private static IntVec3 ResolveRiderDestination(Pawn rider, OrderedJobKind kind, bool isMeleeAttackJob)
        {
            if (rider.pather?.Moving == true)
            {
                return rider.pather.Destination.Cell;
            }

            var riderJob = rider.jobs?.curJob;
            if (riderJob == null)
            {
                return IntVec3.Invalid;
            }

            if (MountedCommandService.ShouldMirrorAttackAsGoto(kind, isMeleeAttackJob)
                && riderJob.targetA.IsValid
                && riderJob.targetA.HasThing)
            {
                return riderJob.targetA.Thing.Position;
            }

            if (riderJob.targetA.IsValid && riderJob.targetA.HasThing)
            {
                return riderJob.targetA.Thing.Position;
            }

            return riderJob.targetA.IsValid ? riderJob.targetA.Cell : IntVec3.Invalid;
        }

        /// <summary>
        /// Ordered on the rider's job tracker, not the mount's. If the charge is refused, is on
        /// cooldown or has no target, the mount pursues the rider's enemy instead. Uses Instance,
        /// so a game must be loaded.
        /// </summary>
        private static void TryIssueEnemyMountedCharge(Pawn rider, Pawn mount)
        {
            if (rider == null || mount == null)
            {
                return;
            }

            var chargeTarget = MountedRaidCavalryService.FindEnemyChargeTarget(rider);
            var shouldCharge = MountedRaidCavalryService.ShouldIssueEnemyMountedCharge(
                rider.Spawned && rider.Map != null && MountedRaidCavalryService.IsEligibleEnemyRaidPawn(rider),
                mount.Spawned && rider.Map == mount.Map,
                rider.jobs?.curJob?.def == JobDefOf_Riding.Riding_MountedCharge,
                chargeTarget != null);
            // The cooldown is read from the rider's RideSession, so a rider with no ride is never
            // treated as on cooldown.
            if (!shouldCharge || Instance.IsChargeOnCooldown(rider) || chargeTarget == null)
            {
                TryIssueEnemyMountedPursuit(rider, mount);
                return;
            }

            var job = JobMaker.MakeJob(JobDefOf_Riding.Riding_MountedCharge, chargeTarget);
            job.playerForced = false;
            job.ignoreForbidden = true;
            job.ignoreDesignations = true;
            // The queue is built from the cells between the rider's position and the target's
            // position.
            job.targetQueueA = MountedChargeCommandService.BuildChargePathQueue(
                MountedChargeService.ResolveChargePath(rider.Position, chargeTarget.Position),
                rider.Position,
                rider.Position);
            var riderJobs = rider.jobs;
            if (riderJobs == null)
            {
                return;
            }
            MountedJobRedirectGuard.RunGuarded(riderJobs, () => riderJobs.TryTakeOrderedJob(job, JobTag.NoTag));
            // The cooldown is started after the order call, and only takes hold when the rider has
            // a ride session.
            Instance.StartChargeCooldown(rider, MountedRaidCavalryService.ResolveEnemyChargeCooldownTicks());
        }

        /// <summary>
        /// Sends the mount toward the rider's current enemy target. This happens only when that
        /// target is spawned, on the rider's map and hostile to the rider, and the mount is not
        /// already heading to that same thing.
        /// </summary>
        private static void TryIssueEnemyMountedPursuit(Pawn rider, Pawn mount)
        {
            if (rider == null || mount == null)
            {
                return;
            }

            var enemy = rider.mindState?.enemyTarget;
            if (enemy == null || !enemy.Spawned || enemy.Map != rider.Map || !GenHostility.HostileTo(enemy, rider))
            {
                return;
            }

            var mountJobs = mount.jobs;
            if (mountJobs == null)
            {
                return;
            }

            if (mountJobs.curJob?.def == JobDefOf.Goto && mountJobs.curJob.targetA.Thing == enemy)
            {
                return;
            }

            var gotoJob = JobMaker.MakeJob(JobDefOf.Goto, enemy);
            gotoJob.playerForced = true;
            gotoJob.ignoreForbidden = true;
            gotoJob.ignoreDesignations = true;
            MountedJobRedirectGuard.RunGuarded(mountJobs, () => mountJobs.TryTakeOrderedJob(gotoJob, JobTag.NoTag));
        }

        /// <summary>
        /// Destinations are compared as strings, with "-" standing in for a missing pather. A
        /// different destination, position or rotation marks the ride as diverged, which
        /// ShouldLogRideMovement weighs along with the setting, the drafted flag and the ticks
        /// since the last log.
        /// </summary>
        private static void LogRideMovementDebug(RideSession ride, bool riderAutonomousMove)
        {
            if (ride.Rider == null || ride.Mount == null)
            {
                return;
            }

            var ticksGame = Find.TickManager?.TicksGame ?? 0;
            var riderPather = ride.Rider.pather;
            var mountPather = ride.Mount.pather;
            var riderDestinationText = riderPather?.Destination.ToString() ?? "-";
            var mountDestinationText = mountPather?.Destination.ToString() ?? "-";
            var pathDiverged = riderDestinationText != mountDestinationText
                || ride.Rider.Position != ride.Mount.Position
                || ride.Rider.Rotation != ride.Mount.Rotation;

            if (!RidingLogger.ShouldLogRideMovement(
                    RidingMod.Settings.Data.EnableMovementDebugLogging,
                    ticksGame,
                    ride.LastMovementLogTick,
                    ride.Rider.drafter?.Drafted == true,
                    pathDiverged))
            {
                return;
            }

            // Stamped only when a log line is actually written, so the interval is counted from
            // the last real log.
            ride.LastMovementLogTick = ticksGame;

            var riderJobDef = ride.Rider.jobs?.curJob?.def?.defName ?? "-";
            var mountJobDef = ride.Mount.jobs?.curJob?.def?.defName ?? "-";
            var riderMoving = riderPather?.Moving == true;
            var mountMoving = mountPather?.Moving == true;

            RidingLogger.Movement(
                "RideTick",
                ride.Rider.LabelShort,
                ride.Mount.LabelShort,
                riderAutonomousMove ? "AutonomousMove" : "Mounted",
                pathDiverged ? "Diverged" : "Periodic",
                new RidingMovementDebugSnapshot(
                    RiderJob: riderJobDef,
                    MountJob: mountJobDef,
                    RiderMoving: riderMoving,
                    MountMoving: mountMoving,
                    RiderDestination: riderDestinationText,
                    MountDestination: mountDestinationText,
                    RiderPosition: ride.Rider.Position.ToString(),
                    MountPosition: ride.Mount.Position.ToString(),
                    RiderNextCell: riderPather?.nextCell.ToString() ?? "-",
                    MountNextCell: mountPather?.nextCell.ToString() ?? "-",
                    RiderRotation: ride.Rider.Rotation.ToString(),
                    MountRotation: ride.Mount.Rotation.ToString()));
        }
    }
}
