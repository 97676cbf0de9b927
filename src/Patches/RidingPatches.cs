/*
 * Harmony patches that tie riding sessions to vanilla pawn systems. Health, job, death, downing
 * and pathing hooks forward events to MountedLifecycleService, and the job prefixes can block a
 * job, redirect it or end a ride before the game acts. Ordered jobs are routed between rider and
 * mount, and MountedJobRedirectGuard lets the redirected call pass through unchanged. The rope
 * drawing and projectile launch patches use the same pattern: a prefix rewrites a private field,
 * Harmony's __state carries the old value, and a postfix restores it. Private fields are reached
 * through FieldRefs built once per class; if one is missing, a warning is logged and the patch
 * does nothing.
 */
using System.Collections.Generic;
using RimWorld;
using HarmonyLib;
using Riding.Defs;
using Riding.Debug;
using Riding.Game;
using Riding.Rendering;
using Riding.Rules;
using UnityEngine;
using Verse;
using Verse.AI;

namespace Riding.Patches;

/// <summary>
/// Forwards the pawn that owns the health tracker to MountedLifecycleService after each hediff
/// change.
/// </summary>
[HarmonyPatch(typeof(Pawn_HealthTracker), nameof(Pawn_HealthTracker.Notify_HediffChanged))]
public static class Pawn_HealthTracker_Notify_HediffChanged_Patch
{
    /// <summary>
    /// Resolved once when the class is initialised. A null value means the private field was not
    /// found, and the postfix then returns at once.
    /// </summary>
    private static readonly AccessTools.FieldRef<Pawn_HealthTracker, Pawn> PawnField = CreatePawnField();

    private static AccessTools.FieldRef<Pawn_HealthTracker, Pawn> CreatePawnField()
    {
        try
        {
            return AccessTools.FieldRefAccess<Pawn_HealthTracker, Pawn>("pawn");
        }
        catch
        {
            Log.Warning("[Riding] Failed to access Pawn_HealthTracker.pawn; hediff riding patch disabled.");
            return null;
        }
    }

    public static void Postfix(Pawn_HealthTracker __instance)
    {
        if (PawnField == null)
        {
            return;
        }

        Pawn pawn = PawnField(__instance);
        // Hediff changes raised while a map is initialising, or outside a running game, are
        // ignored.
        if (pawn == null || Current.ProgramState != ProgramState.Playing || Current.Game == null)
        {
            return;
        }

        MountedLifecycleService.NotifyHealthChanged(pawn);
    }
}

/// <summary>
/// Returning false from the prefix skips StartJob, so the new job never starts. When the job is
/// allowed, the prefix may first end a ride so that the job runs dismounted.
/// </summary>
[HarmonyPatch(typeof(Pawn_JobTracker), nameof(Pawn_JobTracker.StartJob))]
public static class Pawn_JobTracker_StartJob_Patch
{
    private static readonly AccessTools.FieldRef<Pawn_JobTracker, Pawn> PawnField = CreatePawnField();

    private static AccessTools.FieldRef<Pawn_JobTracker, Pawn> CreatePawnField()
    {
        try
        {
            return AccessTools.FieldRefAccess<Pawn_JobTracker, Pawn>("pawn");
        }
        catch
        {
            Log.Warning("[Riding] Failed to access Pawn_JobTracker.pawn; StartJob riding patch disabled.");
            return null;
        }
    }

    public static bool Prefix(Pawn_JobTracker __instance, Job newJob)
    {
        // A job without a def passes through untouched, because every check below reads
        // newJob.def.
        if (newJob?.def == null)
        {
            return true;
        }

        if (PawnField == null)
        {
            return true;
        }

        Pawn pawn = PawnField(__instance);
        if (pawn == null || Current.ProgramState != ProgramState.Playing || Current.Game == null)
        {
            return true;
        }

        RidingGameComponent comp = RidingGameComponent.Instance;
        bool isSleepJob = RidingGameComponent.IsSleepJobDefName(newJob.def.defName);
        // Filters sleep jobs for pawns tied to a drafted owner; a true result cancels the job.
        if (RidingGameComponent.ShouldBlockSleepJobForDraftedOwner(
            comp.IsRelatedToDraftedOwner(pawn),
            isSleepJob,
            comp.IsRelatedToDraftedOwner(pawn)))
        {
            return false;
        }

        RecallSession recall = comp.GetRecallForRider(pawn);
        // A rider whose recall session is still pending may not start a sleep job.
        if (MountedSleepPolicy.ShouldBlockSleepWhileRecallPending(recall != null, isSleepJob))
        {
            return false;
        }

        RideSession asRider = comp.GetRideForRider(pawn);
        RideSession asMount = comp.GetRideForMount(pawn);
        // The job kind is classified once, then reused by the mount filters and the auto-dismount
        // checks below.
        OrderedJobKind orderedJobKind = MountedJobClassifier.ClassifyJobDefName(newJob.def.defName);
        // The checks in this block apply only when the pawn is currently the mount in a ride.
        if (asMount != null)
        {
            // Explicit mounted combat chains may already have accepted and triggered this exact redirect once.
            if (MountedJobRedirectGuard.IsActive(__instance))
            {
                return true;
            }

            // Mounted charge jobs on a mount always pass, before the wait and autonomous-move
            // filters are checked.
            if (newJob.def == JobDefOf_Riding.Riding_MountedCharge)
            {
                return true;
            }

            // A Wait_Combat job for a mount is judged together with the mount's drafted state; a
            // rejection cancels the job.
            if (MountedCommandService.ShouldRejectMountCombatWait(
                mountMounted: true,
                mountDrafted: pawn.drafter?.Drafted == true,
                isWaitCombatJob: newJob.def == JobDefOf.Wait_Combat))
            {
                return false;
            }

            // Jobs the player did not force are checked against the job kind, so the mount's own
            // autonomous jobs can be refused while it is ridden.
            if (MountedCommandService.ShouldBlockMountAutonomousMove(
                mountMounted: true,
                playerForced: newJob.playerForced,
                kind: orderedJobKind))
            {
                return false;
            }
        }

        // For a rider, any job kind whose proxy result has AutoDismountFirst ends the ride first;
        // the job itself still starts.
        if (asRider != null && MountedOrderProxyService.Resolve(orderedJobKind).AutoDismountFirst)
        {
            comp.EndRide(pawn, placeRiderNearMount: true);
        }

        // Ends the ride when the rider is about to sleep, with the drafted state passed in; the
        // sleep job itself still runs.
        if (asRider != null && MountedSleepPolicy.ShouldAutoDismountForOwnerSleep(
            pawn.drafter?.Drafted == true,
            isSleepJob))
        {
            comp.EndRide(pawn, placeRiderNearMount: true);
        }

        // When the mount starts a sleep job, the ride is ended through its rider, since EndRide is
        // called with the rider pawn.
        if (asMount?.Rider != null && RidingGameComponent.IsSleepJobDefName(newJob.def.defName))
        {
            comp.EndRide(asMount.Rider, placeRiderNearMount: true);
        }

        return true;
    }

    public static void Postfix(Pawn_JobTracker __instance, Job newJob)
    {
        if (newJob?.def == null)
        {
            return;
        }

        if (PawnField == null)
        {
            return;
        }

        Pawn pawn = PawnField(__instance);
        if (pawn == null || Current.ProgramState != ProgramState.Playing || Current.Game == null)
        {
            return;
        }

        // Passes the job that was just started to MountedLifecycleService so ride state can follow
        // the pawn's job.
        MountedLifecycleService.NotifyJobChanged(pawn, newJob);
    }
}

/// <summary>
/// Routes player orders between rider and mount. An order given to the mount is reissued to the
/// rider, a rider's move order is copied to the mount as a Goto, and some job kinds make the rider
/// dismount first.
/// </summary>
[HarmonyPatch(typeof(Pawn_JobTracker), nameof(Pawn_JobTracker.TryTakeOrderedJob))]
public static class Pawn_JobTracker_TryTakeOrderedJob_Patch
{
    private static readonly AccessTools.FieldRef<Pawn_JobTracker, Pawn> PawnField = CreatePawnField();

    private static AccessTools.FieldRef<Pawn_JobTracker, Pawn> CreatePawnField()
    {
        try
        {
            return AccessTools.FieldRefAccess<Pawn_JobTracker, Pawn>("pawn");
        }
        catch
        {
            Log.Warning("[Riding] Failed to access Pawn_JobTracker.pawn; TryTakeOrderedJob riding patch disabled.");
            return null;
        }
    }

    public static bool Prefix(Pawn_JobTracker __instance, ref Job job)
    {
        // Dismount orders always reach the original method, so they are never redirected or
        // blocked.
        if (job == null || job.def == JobDefOf_Riding.Riding_Dismount)
        {
            return true;
        }

        if (PawnField == null)
        {
            return true;
        }

        // RunGuarded below is given the mount's tracker. While IsActive reports that tracker, its
        // nested order goes straight to the original instead of being redirected back to the
        // rider.
        if (MountedJobRedirectGuard.IsActive(__instance))
        {
            return true;
        }

        Pawn pawn = PawnField(__instance);
        if (pawn == null)
        {
            return true;
        }

        RidingGameComponent comp = RidingGameComponent.Instance;
        RideSession asRider = comp.GetRideForRider(pawn);
        RideSession asMount = comp.GetRideForMount(pawn);

        // Both partners are found whichever role the pawn has. A pawn in no ride session takes its
        // order normally.
        Pawn rider = asRider?.Rider ?? asMount?.Rider;
        Pawn mount = asRider?.Mount ?? asMount?.Mount;
        if (rider == null || mount == null)
        {
            return true;
        }

        OrderedJobKind orderedJobKind = MountedJobClassifier.ClassifyJobDefName(job.def.defName);
        MountedOrderProxyResult proxy = MountedOrderProxyService.Resolve(orderedJobKind);
        // The attack driver depends on whether the order is a melee attack; it is used only by the
        // mount-redirect check below.
        MountedAttackDriver attackDriver = MountedAttackCommandService.ResolveAttackDriver(job.def == JobDefOf.AttackMelee);
        // Sleep orders are refused for either partner while the rider is drafted.
        if (orderedJobKind == OrderedJobKind.Sleep && RidingGameComponent.ShouldBlockSleepJobForDraftedOwner(
            rider.drafter?.Drafted == true,
            sleepJob: true,
            relatedToOwner: true))
        {
            return false;
        }

        // Only the rider dismounts first. The ride ends, and the original method then gives the
        // rider the order on foot.
        if (proxy.AutoDismountFirst && pawn == rider)
        {
            RidingLogger.Message(
                "AutoDismount",
                rider.LabelShort,
                mount.LabelShort,
                "DismountBeforeJob",
                job.def.defName);
            comp.EndRide(rider, placeRiderNearMount: true);
            return true;
        }

        // An order given to the mount is copied and handed to the rider, and returning false drops
        // it for the mount. Example: selecting the mount and ordering a move makes the rider take
        // a copy of that move job.
        if (pawn == mount)
        {
            rider.jobs?.TryTakeOrderedJob(CloneJob(job), JobTag.NoTag, requestQueueing: false);
            RidingLogger.Message(
                "MoveRedirect",
                rider.LabelShort,
                mount.LabelShort,
                "RedirectMountSelectionToRider",
                job.def.defName);
            return false;
        }

        // A rider's move order that the command service marks for redirect is copied to the mount
        // as a Goto to the same target; the rider still takes the original order afterward.
        if (pawn == rider
            && MountedCommandService.ShouldRedirectExplicitMountedCommandToMount(orderedJobKind, attackDriver)
            && orderedJobKind == OrderedJobKind.Move)
        {
            Pawn_JobTracker mountJobs = mount.jobs;
            // A mount with no job tracker cannot receive the copied move, so the rider's order
            // goes through alone without halting its path.
            if (mountJobs == null)
            {
                return true;
            }

            Job mountJob = CreateMoveJobForMount(job);
            MountedJobRedirectGuard.RunGuarded(mountJobs, () =>
                mountJobs.TryTakeOrderedJob(mountJob, JobTag.NoTag, requestQueueing: false));
        }

        // Any move order that reaches this point came from the rider. The rider's current path is
        // halted before the original method takes the new job.
        if (orderedJobKind == OrderedJobKind.Move)
        {
            rider.pather?.StopDead();
        }

        return true;
    }

    public static void Postfix(Pawn_JobTracker __instance, Job job, bool __result)
    {
        // Harmony leaves __result false when a prefix skips the original, so redirected or refused
        // orders are not reported. Only accepted orders reach MountedLifecycleService.
        if (!__result || job?.def == null)
        {
            return;
        }

        if (PawnField == null)
        {
            return;
        }

        Pawn pawn = PawnField(__instance);
        if (pawn == null || Current.ProgramState != ProgramState.Playing || Current.Game == null)
        {
            return;
        }

        MountedLifecycleService.NotifyJobChanged(pawn, job);
    }

    /// <summary>
    /// Builds a new job from the source's def and three targets and copies its counts, attack
    /// limits and urgency. The queue lists are copied into new lists so the two jobs never share
    /// them. The clone is always player-forced and ignores forbidden items and designations.
    /// </summary>
    private static Job CloneJob(Job source)
    {
        Job clone = JobMaker.MakeJob(
            source.def,
            source.targetA,
            source.targetB,
            source.targetC);

        clone.playerForced = true;
        clone.ignoreForbidden = true;
        clone.ignoreDesignations = true;
        clone.count = source.count;
        clone.countQueue = source.countQueue == null ? null : new List<int>(source.countQueue);
        clone.targetQueueA = source.targetQueueA == null ? null : new List<LocalTargetInfo>(source.targetQueueA);
        clone.targetQueueB = source.targetQueueB == null ? null : new List<LocalTargetInfo>(source.targetQueueB);
        clone.maxNumMeleeAttacks = source.maxNumMeleeAttacks;
        clone.maxNumStaticAttacks = source.maxNumStaticAttacks;
        clone.locomotionUrgency = source.locomotionUrgency;

        return clone;
    }

    /// <summary>
    /// Builds a plain player-forced Goto for the mount that keeps only the source's targetA and
    /// locomotion urgency; the other targets and queues are dropped.
    /// </summary>
    private static Job CreateMoveJobForMount(Job source)
    {
        LocalTargetInfo destination = source.targetA;
        // An invalid target is normalised to LocalTargetInfo.Invalid before the job is made.
        if (!destination.IsValid)
        {
            destination = LocalTargetInfo.Invalid;
        }

        Job move = JobMaker.MakeJob(JobDefOf.Goto, destination);
        move.playerForced = true;
        move.ignoreForbidden = true;
        move.ignoreDesignations = true;
        move.locomotionUrgency = source.locomotionUrgency;
        return move;
    }
}

/// <summary>
/// A prefix is used so that MountedLifecycleService learns of the death before the game's Kill
/// logic runs.
/// </summary>
[HarmonyPatch(typeof(Pawn), "Kill")]
public static class Pawn_Kill_Patch
{
    public static void Prefix(Pawn __instance)
    {
        if (__instance == null || Current.ProgramState != ProgramState.Playing || Current.Game == null)
        {
            return;
        }

        MountedLifecycleService.NotifyPawnKilled(__instance);
    }
}

/// <summary>
/// A postfix is used, so the notification arrives after the game has handled the downing.
/// </summary>
[HarmonyPatch(typeof(Pawn), nameof(Pawn.Notify_Downed))]
public static class Pawn_Notify_Downed_Patch
{
    public static void Postfix(Pawn __instance)
    {
        if (__instance == null || Current.ProgramState != ProgramState.Playing || Current.Game == null)
        {
            return;
        }

        MountedLifecycleService.NotifyPawnDowned(__instance);
    }
}

/// <summary>
/// Every pawn that starts a path is forwarded after StartPath runs; this patch does no filtering
/// for mounted pawns.
/// </summary>
[HarmonyPatch(typeof(Pawn_PathFollower), nameof(Pawn_PathFollower.StartPath))]
public static class Pawn_PathFollower_StartPath_Patch
{
    private static readonly AccessTools.FieldRef<Pawn_PathFollower, Pawn> PawnField = CreatePawnField();

    private static AccessTools.FieldRef<Pawn_PathFollower, Pawn> CreatePawnField()
    {
        try
        {
            return AccessTools.FieldRefAccess<Pawn_PathFollower, Pawn>("pawn");
        }
        catch
        {
            Log.Warning("[Riding] Failed to access Pawn_PathFollower.pawn; StartPath riding patch disabled.");
            return null;
        }
    }

    public static void Postfix(Pawn_PathFollower __instance)
    {
        if (PawnField == null)
        {
            return;
        }

        Pawn pawn = PawnField(__instance);
        if (pawn == null || Current.ProgramState != ProgramState.Playing || Current.Game == null)
        {
            return;
        }

        MountedLifecycleService.NotifyMountedPathStarted(pawn);
    }
}

/// <summary>
/// Every pawn whose path is stopped dead is forwarded after StopDead runs, whatever its role.
/// </summary>
[HarmonyPatch(typeof(Pawn_PathFollower), nameof(Pawn_PathFollower.StopDead))]
public static class Pawn_PathFollower_StopDead_Patch
{
    private static readonly AccessTools.FieldRef<Pawn_PathFollower, Pawn> PawnField = CreatePawnField();

    private static AccessTools.FieldRef<Pawn_PathFollower, Pawn> CreatePawnField()
    {
        try
        {
            return AccessTools.FieldRefAccess<Pawn_PathFollower, Pawn>("pawn");
        }
        catch
        {
            Log.Warning("[Riding] Failed to access Pawn_PathFollower.pawn; StopDead riding patch disabled.");
            return null;
        }
    }

    public static void Postfix(Pawn_PathFollower __instance)
    {
        if (PawnField == null)
        {
            return;
        }

        Pawn pawn = PawnField(__instance);
        if (pawn == null || Current.ProgramState != ProgramState.Playing || Current.Game == null)
        {
            return;
        }

        MountedLifecycleService.NotifyMountedPathStopped(pawn);
    }
}

/// <summary>
/// Detects a completed step. The prefix records nextCell before the original runs, and the postfix
/// compares it with the pawn's position afterward.
/// </summary>
[HarmonyPatch(typeof(Pawn_PathFollower), "TryEnterNextPathCell")]
public static class Pawn_PathFollower_TryEnterNextPathCell_Patch
{
    private static readonly AccessTools.FieldRef<Pawn_PathFollower, Pawn> PawnField = CreatePawnField();
    private static readonly AccessTools.FieldRef<Pawn_PathFollower, IntVec3> NextCellField = CreateNextCellField();

    private static AccessTools.FieldRef<Pawn_PathFollower, Pawn> CreatePawnField()
    {
        try
        {
            return AccessTools.FieldRefAccess<Pawn_PathFollower, Pawn>("pawn");
        }
        catch
        {
            Log.Warning("[Riding] Failed to access Pawn_PathFollower.pawn; mounted path sync patch disabled.");
            return null;
        }
    }

    private static AccessTools.FieldRef<Pawn_PathFollower, IntVec3> CreateNextCellField()
    {
        try
        {
            return AccessTools.FieldRefAccess<Pawn_PathFollower, IntVec3>("nextCell");
        }
        catch
        {
            Log.Warning("[Riding] Failed to access Pawn_PathFollower.nextCell; mounted path sync patch disabled.");
            return null;
        }
    }

    public static void Prefix(Pawn_PathFollower __instance, ref IntVec3 __state)
    {
        if (NextCellField == null)
        {
            return;
        }

        // Captured before the original method can change nextCell, so the postfix compares against
        // the cell the pawn was heading to.
        __state = NextCellField(__instance);
    }

    public static void Postfix(Pawn_PathFollower __instance, IntVec3 __state)
    {
        if (PawnField == null)
        {
            return;
        }

        Pawn pawn = PawnField(__instance);
        if (pawn == null || Current.ProgramState != ProgramState.Playing || Current.Game == null)
        {
            return;
        }

        // Equal means the pawn now stands on the cell it was heading to. For example, heading to
        // (10,0,5) and ending at (10,0,5) sends a notification. A blocked step leaves the position
        // unchanged and sends none.
        if (pawn.Position == __state)
        {
            MountedLifecycleService.NotifyMountedPathAdvanced(pawn);
        }
    }
}

/// <summary>
/// Points the mount's rope at its lead session's leader for the duration of RopingDraw, then
/// restores the previous target.
/// </summary>
[HarmonyPatch(typeof(Pawn_RopeTracker), nameof(Pawn_RopeTracker.RopingDraw))]
public static class Pawn_RopeTracker_RopingDraw_Patch
{
    private static readonly AccessTools.FieldRef<Pawn_RopeTracker, Pawn> PawnField = CreatePawnField();
    private static readonly AccessTools.FieldRef<Pawn_RopeTracker, LocalTargetInfo> RopedToField = CreateRopedToField();

    private static AccessTools.FieldRef<Pawn_RopeTracker, Pawn> CreatePawnField()
    {
        try
        {
            return AccessTools.FieldRefAccess<Pawn_RopeTracker, Pawn>("pawn");
        }
        catch
        {
            Log.Warning("[Riding] Failed to access Pawn_RopeTracker.pawn; rope draw override disabled.");
            return null;
        }
    }

    private static AccessTools.FieldRef<Pawn_RopeTracker, LocalTargetInfo> CreateRopedToField()
    {
        try
        {
            return AccessTools.FieldRefAccess<Pawn_RopeTracker, LocalTargetInfo>("ropedTo");
        }
        catch
        {
            Log.Warning("[Riding] Failed to access Pawn_RopeTracker.ropedTo; rope draw override disabled.");
            return null;
        }
    }

    public static void Prefix(Pawn_RopeTracker __instance, ref RidingRopeDrawState __state)
    {
        // Resetting __state first keeps Overridden false on every early return, so the postfix
        // leaves ropedTo untouched.
        __state = default;
        if (PawnField == null || RopedToField == null || Current.ProgramState != ProgramState.Playing || Current.Game == null)
        {
            return;
        }

        Pawn mount = PawnField(__instance);
        if (mount == null)
        {
            return;
        }

        RidingGameComponent comp = RidingGameComponent.Instance;
        LeadSession lead = comp.GetLeadForMount(mount);
        // The rope is redirected only when the leader and the mount are both spawned on the same
        // map.
        if (lead?.Leader == null || !lead.Leader.Spawned || !mount.Spawned || lead.Leader.Map != mount.Map)
        {
            return;
        }

        __state.Overridden = true;
        __state.OriginalTarget = RopedToField(__instance);
        // The leader replaces the stored rope target for this draw call only; the old target is
        // saved in __state.
        RopedToField(__instance) = new LocalTargetInfo(lead.Leader);
    }

    public static void Postfix(Pawn_RopeTracker __instance, RidingRopeDrawState __state)
    {
        if (!__state.Overridden || RopedToField == null)
        {
            return;
        }

        // Restores the saved target so the rope tracker's real state is unchanged after drawing.
        RopedToField(__instance) = __state.OriginalTarget;
    }
}

/// <summary>
/// Moves the rider's tweened position to a mounted shot origin for the duration of TryCastShot,
/// then puts the saved position back.
/// </summary>
[HarmonyPatch(typeof(Verb_LaunchProjectile), nameof(Verb_LaunchProjectile.TryCastShot))]
public static class Verb_LaunchProjectile_TryCastShot_Patch
{
    private static readonly AccessTools.FieldRef<PawnTweener, Vector3> TweenedPosField = CreateTweenedPosField();

    private static AccessTools.FieldRef<PawnTweener, Vector3> CreateTweenedPosField()
    {
        try
        {
            return AccessTools.FieldRefAccess<PawnTweener, Vector3>("tweenedPos");
        }
        catch
        {
            Log.Warning("[Riding] Failed to access PawnTweener.tweenedPos; mounted shot origin adjustment disabled.");
            return null;
        }
    }

    public static void Prefix(Verb_LaunchProjectile __instance, ref MountedShotOriginState __state)
    {
        // Starting from default leaves Applied false on every early return, so the postfix
        // restores nothing.
        __state = default;
        if (TweenedPosField == null)
        {
            return;
        }

        Pawn rider = __instance.CasterPawn;
        if (rider?.Drawer?.tweener == null)
        {
            return;
        }

        RideSession ride = RidingGameComponent.Instance.GetRideForRider(rider);
        // Only riders whose ride has a spawned mount have their position adjusted.
        if (ride?.Mount == null || !ride.Mount.Spawned)
        {
            return;
        }

        PawnTweener tweener = rider.Drawer.tweener;
        __state.Applied = true;
        // The original position is saved before it is overwritten, so the postfix can restore the
        // rider's drawn position.
        __state.OriginalTweenedPos = tweener.TweenedPos;

        Vector3 mountedDrawLoc = RidingDrawUtility.GetMountedDrawLoc(ride.Mount);
        // The new origin is resolved from the rider's current tweened position and the mount's
        // draw location.
        TweenedPosField(tweener) = MountedShotOriginService.ResolveShotOrigin(
            tweener.TweenedPos,
            mountedDrawLoc,
            riderMounted: true);
    }

    public static void Postfix(Verb_LaunchProjectile __instance, MountedShotOriginState __state)
    {
        if (!__state.Applied || TweenedPosField == null)
        {
            return;
        }

        Pawn rider = __instance.CasterPawn;
        // If the rider's tweener is gone by the time the shot finishes, nothing is restored.
        if (rider?.Drawer?.tweener == null)
        {
            return;
        }

        TweenedPosField(rider.Drawer.tweener) = __state.OriginalTweenedPos;
    }
}
