/*
 * Receives ride, path, health, job and equipment events and turns them into changes on
 * RidingGameComponent's sessions. Starting a ride snaps the rider onto the mount and sets up
 * combat state. Each path event while riding re-snaps the rider. Being downed, losing
 * manipulation, despawning or dying ends rides, leads and recalls. Many steps finish by refreshing
 * the mounted-combat state of nearby riders, not only the pawn involved. Lead and recall followers
 * are ordered to follow inside MountedJobRedirectGuard, with the mount's job tracker as the token.
 */
using System.Linq;
using RimWorld;
using Verse;
using Verse.AI;
using Riding.Rules;

namespace Riding.Game
{
    public static class MountedLifecycleService
    {
        public static void NotifyRideStarted(Pawn rider, Pawn mount)
        {
            if (rider == null || mount == null)
            {
                return;
            }

            // A roped mount is released first, so nobody keeps leading it by rope while it is
            // ridden.
            if (mount.roping?.RopedByPawn != null)
            {
                mount.roping.RopedByPawn.roping.DropRope(mount);
            }

            // Combat state is created before the charge refresh below, which updates the states of
            // nearby riders, this rider included if it is in range.
            MountedCombatStateService.EnsureMountedCombatState(rider);
            MountedPawnSynchronizer.SyncRiderToMount(rider, mount, false);
            UpdateChargeStateAround(rider);
        }

        public static void NotifyRideEnded(Pawn rider, Pawn mount)
        {
            if (rider == null || mount == null)
            {
                return;
            }

            // All three combat states are cleared before the rider is moved off the mount's cell
            // and before nearby riders are refreshed.
            MountedCombatStateService.RemoveMountedCombatState(rider);
            MountedCombatStateService.RemoveCavalryFormationState(rider);
            MountedCombatStateService.RemoveCavalryChargeState(rider);
            MountedPawnSynchronizer.TryPlaceRiderNearMount(rider, mount);
            UpdateChargeStateAround(rider);
        }

        /// <summary>
        /// Does the same cleanup as NotifyRideEnded but does not move the rider off the mount's
        /// cell.
        /// </summary>
        public static void NotifyRideCleanedUp(Pawn rider)
        {
            if (rider == null)
            {
                return;
            }

            MountedCombatStateService.RemoveMountedCombatState(rider);
            MountedCombatStateService.RemoveCavalryFormationState(rider);
            MountedCombatStateService.RemoveCavalryChargeState(rider);
            UpdateChargeStateAround(rider);
        }

        public static void NotifyMountedPathStarted(Pawn mount)
        {
            RideSession session = RidingGameComponent.Instance.GetRideForMount(mount);
            if (session?.Rider == null)
            {
                return;
            }

            MountedPawnSynchronizer.SyncRiderToMount(session.Rider, mount, false);
            UpdateChargeStateAround(session.Rider);
        }

        public static void NotifyMountedPathAdvanced(Pawn mount)
        {
            // Recall is checked first. A horizontal distance of 1.9 covers the mount's own cell
            // and all eight neighbours (a diagonal is about 1.41 away, two cells is 2), so the
            // recall completes once the mount is adjacent.
            RecallSession recall = RidingGameComponent.Instance.GetRecallForMount(mount);
            if (recall?.Rider != null && mount.Position.InHorDistOf(recall.Rider.Position, 1.9f))
            {
                RidingGameComponent.Instance.CompleteRecall(recall);
                return;
            }

            RideSession session = RidingGameComponent.Instance.GetRideForMount(mount);
            if (session?.Rider == null)
            {
                return;
            }

            MountedPawnSynchronizer.SyncRiderToMount(session.Rider, mount, false);
            UpdateChargeStateAround(session.Rider);
        }

        public static void NotifyMountedPathStopped(Pawn mount)
        {
            RideSession session = RidingGameComponent.Instance.GetRideForMount(mount);
            if (session?.Rider == null)
            {
                return;
            }

            MountedPawnSynchronizer.SyncRiderToMount(session.Rider, mount, false);
            UpdateChargeStateAround(session.Rider);
        }

        /// <summary>
        /// Ends at most one ride. A downed rider ends its own ride; otherwise, if the pawn is a
        /// mount, its rider's ride is ended.
        /// </summary>
        public static void NotifyPawnDowned(Pawn pawn)
        {
            if (pawn == null)
            {
                return;
            }

            RidingGameComponent component = RidingGameComponent.Instance;
            RideSession riderSession = component.GetRideForRider(pawn);
            if (riderSession?.Mount != null)
            {
                component.EndRide(pawn, true);
                return;
            }

            RideSession mountSession = component.GetRideForMount(pawn);
            if (mountSession?.Rider != null)
            {
                component.EndRide(mountSession.Rider, true);
            }
        }

        /// <summary>
        /// Unlike NotifyPawnDowned, this checks both roles without returning early. It then also
        /// ends any lead or recall the pawn takes part in, whatever its role.
        /// </summary>
        public static void NotifyPawnDespawned(Pawn pawn)
        {
            if (pawn == null)
            {
                return;
            }

            RidingGameComponent component = RidingGameComponent.Instance;
            RideSession riderSession = component.GetRideForRider(pawn);
            if (riderSession?.Mount != null)
            {
                component.EndRide(pawn, false);
            }

            RideSession mountSession = component.GetRideForMount(pawn);
            if (mountSession?.Rider != null)
            {
                component.EndRide(mountSession.Rider, false);
            }

            component.EndLead(pawn, false);
            component.EndRecallForRider(pawn);
            component.EndRecallForMount(pawn);
        }

        /// <summary>
        /// Runs the full despawn cleanup and then removes the pawn's bonds.
        /// </summary>
        public static void NotifyPawnKilled(Pawn pawn)
        {
            if (pawn == null)
            {
                return;
            }

            NotifyPawnDespawned(pawn);
            RidingGameComponent.Instance.UnbondFor(pawn);
        }

        public static void NotifyEquipmentChanged(Pawn pawn)
        {
            if (pawn == null)
            {
                return;
            }

            RidingGameComponent component = RidingGameComponent.Instance;
            RideSession riderSession = component.GetRideForRider(pawn);
            // A rider whose manipulation has dropped to zero is forced off and no combat refresh
            // follows.
            if (riderSession?.Mount != null && ShouldForceEndRideForManipulation(pawn))
            {
                component.EndRide(pawn, true);
                return;
            }

            UpdateChargeStateAround(pawn);
        }

        public static void NotifyJobChanged(Pawn pawn, Job newJob)
        {
            if (pawn == null)
            {
                return;
            }

            RidingGameComponent component = RidingGameComponent.Instance;
            if (component.GetRideForRider(pawn)?.Mount != null && ShouldForceEndRideForManipulation(pawn))
            {
                component.EndRide(pawn, true);
                return;
            }

            // The pawn may be either the rider or the mount, so the session is looked up in both
            // roles.
            RideSession session = component.GetRideForRider(pawn) ?? component.GetRideForMount(pawn);
            if (session?.Rider != null && session.Mount != null)
            {
                Pawn rider = session.Rider;
                Pawn mount = session.Mount;

                // Mirroring is decided from the rider's current job, even when the changed pawn is
                // the mount. The enemy charge check below uses the new job instead.
                OrderedJobKind kind = MountedJobClassifier.ClassifyJobDefName(rider.jobs?.curJob?.def?.defName);
                bool isMeleeAttackJob = rider.jobs?.curJob?.def == JobDefOf.AttackMelee;
                if (MountedCommandService.ShouldMirrorMountedJob(
                    rider.IsColonistPlayerControlled,
                    kind,
                    isMeleeAttackJob))
                {
                    component.TryMirrorMountedOrderNow(rider, mount);
                }
                TryIssueEnemyMountedChargeNow(rider, mount, newJob);

                // Lead and recall are refreshed only for pawns that are in an active ride.
                TryRefreshLeadNow(mount);
                TryRefreshRecallNow(mount);
            }
        }

        public static void TryRefreshLeadNow(Pawn mount)
        {
            LeadSession session = RidingGameComponent.Instance.GetLeadForMount(mount);
            if (session?.Leader == null || session.Mount == null)
            {
                return;
            }

            bool bothSpawned = session.Leader.Spawned && session.Mount.Spawned;
            bool sameMap = session.Leader.Map == session.Mount.Map;
            if (!bothSpawned || !sameMap)
            {
                return;
            }

            // A new follow order is given only when the mount has stopped and is not yet adjacent,
            // so a mount that is already walking is not given the job again on every call.
            if (!session.Mount.pather.Moving && !session.Mount.Position.InHorDistOf(session.Leader.Position, 1.9f))
            {
                Job job = JobMaker.MakeJob(JobDefOf.FollowRoper, session.Leader);
                job.playerForced = true;
                Pawn_JobTracker mountJobs = session.Mount.jobs;
                if (mountJobs == null)
                {
                    return;
                }

                // The mount's job tracker is the guard token, so code that checks IsActive for
                // that tracker can tell this ordered job comes from here.
                MountedJobRedirectGuard.RunGuarded(mountJobs, () => mountJobs.TryTakeOrderedJob(job, JobTag.NoTag, false));
            }
        }

        public static void TryRefreshRecallNow(Pawn mount)
        {
            RecallSession session = RidingGameComponent.Instance.GetRecallForMount(mount);
            if (session?.Rider == null || session.Mount == null)
            {
                return;
            }

            bool bothSpawned = session.Rider.Spawned && session.Mount.Spawned;
            bool sameMap = session.Rider.Map == session.Mount.Map;
            if (!bothSpawned || !sameMap)
            {
                return;
            }

            // If the rider can no longer use the mount, the recall is dropped instead of being
            // kept pending.
            if (!RidingRuntime.CanUseMount(session.Rider, session.Mount, out string error))
            {
                RidingGameComponent.Instance.EndRecallForRider(session.Rider);
                return;
            }

            if (session.Mount.Position.InHorDistOf(session.Rider.Position, 1.9f))
            {
                RidingGameComponent.Instance.CompleteRecall(session);
                return;
            }

            // The mount is already following this rider, so giving the job again would only
            // restart it.
            if (session.Mount.jobs?.curJob?.def == JobDefOf.FollowRoper &&
                session.Mount.jobs.curJob.targetA.Thing == session.Rider)
            {
                return;
            }

            Job followJob = JobMaker.MakeJob(JobDefOf.FollowRoper, session.Rider);
            followJob.playerForced = true;
            Pawn_JobTracker recallMountJobs = session.Mount.jobs;
            if (recallMountJobs == null)
            {
                return;
            }

            MountedJobRedirectGuard.RunGuarded(recallMountJobs, () => recallMountJobs.TryTakeOrderedJob(followJob, JobTag.NoTag, false));
        }

        public static void TryIssueEnemyMountedChargeNow(Pawn rider, Pawn mount, Job newJob)
        {
            // Only riders of a non-player faction take part; factionless riders and player riders
            // are skipped.
            if (rider == null || mount == null || rider.Faction == null || rider.Faction.IsPlayer)
            {
                return;
            }

            // A null newJob yields a null def, which matches neither job type, so nothing is
            // issued.
            if (newJob?.def != JobDefOf.AttackMelee && newJob?.def != JobDefOf.Goto)
            {
                return;
            }

            RidingGameComponent.Instance.TryIssueEnemyMountedChargeNow(rider, mount);
        }

        /// <summary>
        /// Revalidates every saved ride. A ride whose pawn is dead or downed, or whose rider has no
        /// manipulation, is ended; any other ride is run through NotifyRideStarted again to rebuild
        /// its runtime state.
        /// </summary>
        public static void RestoreRuntimeState()
        {
            RidingGameComponent component = RidingGameComponent.Instance;
            // The loop runs backwards so that if EndRide removes the current entry, the next one
            // is not skipped.
            for (int i = component.Rides.Count - 1; i >= 0; i--)
            {
                RideSession session = component.Rides[i];
                // Sessions with a missing pawn are skipped and stay in the list.
                if (session?.Rider == null || session.Mount == null)
                {
                    continue;
                }

                bool valid = !session.Rider.Dead && !session.Rider.Downed && !session.Mount.Dead && !session.Mount.Downed;
                if (!valid || ShouldForceEndRideForManipulation(session.Rider))
                {
                    component.EndRide(session.Rider, true);
                }
                else
                {
                    NotifyRideStarted(session.Rider, session.Mount);
                }
            }
        }

        /// <summary>
        /// Refreshes every spawned rider on the anchor's map within a horizontal distance of 8.9 of
        /// the anchor. The anchor itself is included when it is still riding.
        /// </summary>
        private static void UpdateChargeStateAround(Pawn anchorPawn)
        {
            if (anchorPawn?.Map == null)
            {
                return;
            }

            RidingGameComponent component = RidingGameComponent.Instance;
            // ToList takes a snapshot of the riders, so the updates below never run while Rides is
            // being enumerated.
            var affectedRiders = component.Rides
                .Where(session => session?.Rider != null
                    && session.Mount != null
                    && session.Rider.Spawned
                    && session.Mount.Spawned
                    && session.Rider.Map == anchorPawn.Map
                    && session.Rider.Position.InHorDistOf(anchorPawn.Position, 8.9f))
                .Select(session => session.Rider)
                .ToList();

            foreach (Pawn rider in affectedRiders)
            {
                component.UpdateMountedCombatStatesNow(rider);
            }
        }

        /// <summary>
        /// Returns false when any part of the capacity chain is null, so only a known level of 0 or
        /// less forces a dismount.
        /// </summary>
        private static bool ShouldForceEndRideForManipulation(Pawn rider)
        {
            float? manipulation = rider?.health?.capacities?.GetLevel(PawnCapacityDefOf.Manipulation);
            return manipulation.HasValue && manipulation.Value <= 0f;
        }

        public static void NotifyHealthChanged(Pawn pawn)
        {
            if (pawn == null)
            {
                return;
            }

            RidingGameComponent component = RidingGameComponent.Instance;

            RideSession riderSession = component.GetRideForRider(pawn);
            if (riderSession?.Mount != null && ShouldForceEndRideForManipulation(pawn))
            {
                component.EndRide(pawn, true);
                return;
            }

            RideSession mountSession = component.GetRideForMount(pawn);
            // For a mount, it is the rider's manipulation that decides whether the ride ends, not
            // the mount's own.
            if (mountSession?.Rider != null && ShouldForceEndRideForManipulation(mountSession.Rider))
            {
                component.EndRide(mountSession.Rider, true);
            }
        }
    }
}
