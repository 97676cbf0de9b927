// Stand-in for the game (RimWorld's Verse.AI): jobs, job drivers and their toils, the job tracker
// and a pather that walks a pawn cell by cell. It is not the game; each part does the plain work
// its callers need, so the mod's code can run outside the game.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using RimWorld;
using UnityEngine;
using Verse.AI;

namespace Verse
{
    public enum Danger { None, Some, Deadly }

    public struct TraverseParms
    {
        public Pawn pawn;
        public Danger maxDanger;
        public static TraverseParms For(Pawn pawn, Danger maxDanger = Danger.Deadly) => new TraverseParms { pawn = pawn, maxDanger = maxDanger };
    }

    public class JobDef : Def
    {
        public Type driverClass;
        public string reportString = "";
        public bool casualInterruptible = true;
    }
}

namespace Verse.AI
{
    public enum TargetIndex { None, A, B, C }
    public enum PathEndMode { None, OnCell, Touch, ClosestTouch }
    public enum JobCondition { None, Ongoing, Succeeded, Incompletable, InterruptOptional, InterruptForced, Errored, ErroredPather }
    public enum JobTag { NoTag, Misc, DraftedOrder }
    public enum LocomotionUrgency { None, Amble, Walk, Jog, Sprint }
    public enum ToilCompleteMode { Undefined, Instant, PatherArrival, Never }

    public class Job
    {
        public JobDef def;
        public LocalTargetInfo targetA = LocalTargetInfo.Invalid, targetB = LocalTargetInfo.Invalid, targetC = LocalTargetInfo.Invalid;
        public List<LocalTargetInfo> targetQueueA, targetQueueB;
        public int count = -1;
        public List<int> countQueue;
        public bool playerForced, ignoreForbidden, ignoreDesignations;
        public int maxNumMeleeAttacks = -1, maxNumStaticAttacks = -1;
        public LocomotionUrgency locomotionUrgency = LocomotionUrgency.Jog;

        public LocalTargetInfo GetTarget(TargetIndex ind) =>
            ind == TargetIndex.A ? targetA : ind == TargetIndex.B ? targetB : ind == TargetIndex.C ? targetC : LocalTargetInfo.Invalid;

        public override string ToString() => $"{def?.defName}({targetA})";
    }

    public static class JobMaker
    {
        public static Job MakeJob(JobDef def) => new Job { def = def };
        public static Job MakeJob(JobDef def, LocalTargetInfo targetA) => new Job { def = def, targetA = targetA };
        public static Job MakeJob(JobDef def, LocalTargetInfo targetA, LocalTargetInfo targetB) => new Job { def = def, targetA = targetA, targetB = targetB };
        public static Job MakeJob(JobDef def, LocalTargetInfo targetA, LocalTargetInfo targetB, LocalTargetInfo targetC) =>
            new Job { def = def, targetA = targetA, targetB = targetB, targetC = targetC };
    }

    public class Toil
    {
        public string debugName;
        public Pawn actor;
        public Action initAction;
        public Action tickAction;
        public ToilCompleteMode defaultCompleteMode = ToilCompleteMode.Instant;
    }

    public static class ToilMaker
    {
        public static Toil MakeToil(string debugName = "") => new Toil { debugName = debugName };
    }

    public static class Toils_General
    {
        public static Toil Do(Action action) => new Toil { debugName = "Do", initAction = action };
    }

    public static class Toils_Goto
    {
        /// <summary>Paths to the target and ends when the pather arrives.</summary>
        public static Toil GotoThing(TargetIndex ind, PathEndMode peMode)
        {
            var toil = new Toil { debugName = "GotoThing", defaultCompleteMode = ToilCompleteMode.PatherArrival };
            toil.initAction = () => toil.actor.pather.StartPath(toil.actor.jobs.curJob.GetTarget(ind), peMode);
            // A pawn carried onto its target (not by its own pather) has arrived as well.
            toil.tickAction = () =>
            {
                if (!toil.actor.pather.Moving && PathFinder.IsArrived(toil.actor.Position, toil.actor.jobs.curJob.GetTarget(ind), peMode)) toil.actor.jobs.curDriver.ReadyForNextToil();
            };
            return toil;
        }

        public static Toil GotoCell(TargetIndex ind, PathEndMode peMode) => GotoThing(ind, peMode);
    }

    public static class ToilFailConditions
    {
        public static T FailOnDespawnedOrNull<T>(this T driver, TargetIndex ind) where T : JobDriver
        {
            driver.AddFailCondition(() => driver.job.GetTarget(ind).Thing is not { Spawned: true });
            return driver;
        }
    }

    /// <summary>Runs the toils from MakeNewToils one after another; a toil ends when its complete
    /// mode says so (at once or on pather arrival) or when the driver readies the next.</summary>
    public abstract class JobDriver : IExposable
    {
        public Pawn pawn;
        public Job job;
        private readonly List<Toil> toils = new List<Toil>();
        private readonly List<Func<bool>> failConditions = new List<Func<bool>>();
        private int curToilIndex = -1;
        public bool ended;

        public Toil CurToil => curToilIndex >= 0 && curToilIndex < toils.Count ? toils[curToilIndex] : null;
        public abstract bool TryMakePreToilReservations(bool errorOnFailed);
        protected abstract IEnumerable<Toil> MakeNewToils();
        public virtual void ExposeData() => Scribe_Values.Look(ref curToilIndex, "curToilIndex", -1);
        public void AddFailCondition(Func<bool> condition) => failConditions.Add(condition);

        public void SetupToils()
        {
            foreach (var toil in MakeNewToils())
            {
                toil.actor = pawn;
                toils.Add(toil);
            }
        }

        public void ReadyForNextToil()
        {
            while (!ended)
            {
                curToilIndex++;
                var toil = CurToil;
                if (toil == null)
                {
                    EndJobWith(JobCondition.Succeeded);
                    return;
                }
                toil.initAction?.Invoke();
                if (ended || CurToil != toil || toil.defaultCompleteMode != ToilCompleteMode.Instant) return;
            }
        }

        public void DriverTick()
        {
            if (ended) return;
            if (failConditions.Any(c => c()))
            {
                EndJobWith(JobCondition.Incompletable);
                return;
            }
            CurToil?.tickAction?.Invoke();
        }

        public void EndJobWith(JobCondition condition)
        {
            if (!ended && pawn.jobs?.curDriver == this) pawn.jobs.EndCurrentJob(condition);
            ended = true;
        }

        public virtual void Notify_PatherArrived()
        {
            if (CurToil?.defaultCompleteMode == ToilCompleteMode.PatherArrival) ReadyForNextToil();
        }

        /// <summary>
        /// The literal text "TargetA" is replaced with the target's ToString output, where the game
        /// inserts the target's label.
        /// </summary>
        public virtual string GetReport() => (job.def.reportString ?? "").Replace("TargetA", job.targetA.ToString());
    }

    public class JobDriver_Goto : JobDriver
    {
        public override bool TryMakePreToilReservations(bool errorOnFailed) => true;

        protected override IEnumerable<Toil> MakeNewToils()
        {
            yield return Toils_Goto.GotoCell(TargetIndex.A, PathEndMode.OnCell);
        }
    }

    /// <summary>Waits in place until something ends the job.</summary>
    public class JobDriver_Wait : JobDriver
    {
        public override bool TryMakePreToilReservations(bool errorOnFailed) => true;

        protected override IEnumerable<Toil> MakeNewToils()
        {
            yield return new Toil { debugName = "Wait", defaultCompleteMode = ToilCompleteMode.Never };
        }
    }

    /// <summary>Keeps within two cells of the pawn holding the rope.</summary>
    public class JobDriver_FollowRoper : JobDriver
    {
        public override bool TryMakePreToilReservations(bool errorOnFailed) => true;

        protected override IEnumerable<Toil> MakeNewToils()
        {
            var follow = new Toil { debugName = "FollowRoper", defaultCompleteMode = ToilCompleteMode.Never };
            follow.tickAction = () =>
            {
                var roper = job.targetA.Thing as Pawn ?? pawn.roping?.RopedByPawn;
                if (roper == null || !roper.Spawned) EndJobWith(JobCondition.Incompletable);
                else if (!pawn.Position.InHorDistOf(roper.Position, 2f) && !pawn.pather.Moving) pawn.pather.StartPath(roper, PathEndMode.Touch);
            };
            yield return follow;
        }
    }

    /// <summary>Walks up to the target and hits it every 100 ticks until it is dead or downed.</summary>
    public class JobDriver_AttackMelee : JobDriver
    {
        /// <summary>
        /// Every hit does this fixed blunt damage whatever the attacker holds, whereas the game
        /// takes damage and cooldown from the pawn's melee verbs. Because cooldown starts at 0, the
        /// first hit lands on the first tick the target is in reach.
        /// </summary>
        public const float HitDamage = 10f;
        public override bool TryMakePreToilReservations(bool errorOnFailed) => true;

        protected override IEnumerable<Toil> MakeNewToils()
        {
            var cooldown = 0;
            var attack = new Toil { debugName = "AttackMelee", defaultCompleteMode = ToilCompleteMode.Never };
            attack.tickAction = () =>
            {
                var target = job.targetA.Thing;
                if (target == null || target.Destroyed || (target as Pawn)?.Downed == true || (target as Pawn)?.Dead == true)
                {
                    EndJobWith(JobCondition.Succeeded);
                }
                else if (!pawn.Position.InHorDistOf(target.Position, 1.5f))
                {
                    if (!pawn.pather.Moving || pawn.pather.Destination.Thing != target) pawn.pather.StartPath(target, PathEndMode.Touch);
                }
                else if (--cooldown <= 0)
                {
                    cooldown = 100;
                    target.TakeDamage(new DamageInfo(DamageDefOf.Blunt, HitDamage, instigator: pawn));
                }
            };
            yield return attack;
        }
    }

    public static class ReachabilityUtility
    {
        /// <summary>
        /// maxDanger is ignored and reach is simply a full path search from the pawn's cell; the
        /// game also weighs danger.
        /// </summary>
        public static bool CanReach(this Pawn pawn, LocalTargetInfo dest, PathEndMode peMode, Danger maxDanger) =>
            pawn.Spawned && dest.IsValid && PathFinder.FindPath(pawn.Map, pawn.Position, dest, peMode) != null;
    }

    /// <summary>Breadth-first search over walkable cells (eight neighbours).</summary>
    public static class PathFinder
    {
        public static bool IsArrived(IntVec3 cell, LocalTargetInfo dest, PathEndMode peMode) =>
            peMode == PathEndMode.OnCell || !dest.HasThing ? cell == dest.Cell : cell.InHorDistOf(dest.Cell, 1.5f);

        /// <summary>The cells to walk from start (excluded) to the end, or null if none leads there.</summary>
        public static List<IntVec3> FindPath(Map map, IntVec3 start, LocalTargetInfo dest, PathEndMode peMode)
        {
            var previous = new Dictionary<IntVec3, IntVec3> { [start] = start };
            var open = new Queue<IntVec3>();
            open.Enqueue(start);
            while (open.Count > 0)
            {
                var cell = open.Dequeue();
                if (IsArrived(cell, dest, peMode))
                {
                    var path = new List<IntVec3>();
                    for (var c = cell; c != start; c = previous[c]) path.Insert(0, c);
                    return path;
                }
                // Each of the eight steps counts the same, so the path has the fewest steps rather
                // than the shortest length, and a diagonal may pass between two blocked cells. The
                // game's pathfinder costs diagonals more and does not cut corners.
                for (var dx = -1; dx <= 1; dx++)
                for (var dz = -1; dz <= 1; dz++)
                {
                    var next = cell + new IntVec3(dx, 0, dz);
                    if (previous.ContainsKey(next) || !next.Walkable(map)) continue;
                    previous[next] = cell;
                    open.Enqueue(next);
                }
            }
            return null;
        }
    }

    /// <summary>Walks the pawn one cell every 60 / MoveSpeed ticks along a fresh path to the
    /// destination, and tells the job driver when it has arrived or cannot get there.</summary>
    public class Pawn_PathFollower
    {
        private readonly Pawn pawn;
        public IntVec3 nextCell = IntVec3.Invalid;
        private LocalTargetInfo destination = LocalTargetInfo.Invalid;
        private PathEndMode peMode;
        private bool moving;
        private int ticksUntilMove;

        public Pawn_PathFollower(Pawn pawn) { this.pawn = pawn; }
        public bool Moving => moving;
        public LocalTargetInfo Destination => destination;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StartPath(LocalTargetInfo dest, PathEndMode peMode)
        {
            destination = dest;
            this.peMode = peMode;
            moving = true;
            ticksUntilMove = TicksPerMove();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StopDead()
        {
            moving = false;
            destination = LocalTargetInfo.Invalid;
            nextCell = pawn.Position;
        }

        /// <summary>
        /// Straight and diagonal steps take the same time, unlike in the game. A MoveSpeed of 4.6
        /// gives 60 / 4.6 = 13.04, rounded to 13 ticks per cell, and a base of 6 gives 10.
        /// </summary>
        private int TicksPerMove() => Mathf.Max(1, Mathf.RoundToInt(60f / Mathf.Max(0.1f, pawn.GetStatValue(StatDefOf.MoveSpeed))));

        public void PatherTick()
        {
            if (!moving || !pawn.Spawned) return;
            if (destination.HasThing && !destination.Thing.Spawned)
            {
                StopDead();
                pawn.jobs?.curDriver?.EndJobWith(JobCondition.Incompletable);
                return;
            }
            if (PathFinder.IsArrived(pawn.Position, destination, peMode))
            {
                moving = false;
                pawn.jobs?.curDriver?.Notify_PatherArrived();
                return;
            }
            if (--ticksUntilMove > 0) return;
            ticksUntilMove = TicksPerMove();
            // A fresh path is searched before every step instead of following one kept from the
            // start, so a cell that becomes blocked is routed around on the next step.
            var path = PathFinder.FindPath(pawn.Map, pawn.Position, destination, peMode);
            if (path == null)
            {
                StopDead();
                pawn.jobs?.curDriver?.EndJobWith(JobCondition.ErroredPather);
                return;
            }
            nextCell = path[0];
            TryEnterNextPathCell();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void TryEnterNextPathCell()
        {
            if (!nextCell.Walkable(pawn.Map)) return;
            var step = nextCell - pawn.Position;
            pawn.Rotation = Math.Abs(step.x) >= Math.Abs(step.z) ? (step.x > 0 ? Rot4.East : Rot4.West) : (step.z > 0 ? Rot4.North : Rot4.South);
            pawn.Position = nextCell;
            pawn.Drawer.tweener.ResetTweenedPosToRoot();
        }
    }

    /// <summary>The pawn's current job and driver. A job ends into idleness; the game's think tree
    /// is not part of the stand-in.</summary>
    public class Pawn_JobTracker
    {
        private readonly Pawn pawn;
        public Job curJob;
        public JobDriver curDriver;
        public Pawn_JobTracker(Pawn pawn) { this.pawn = pawn; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StartJob(Job newJob, JobCondition lastJobEndCondition = JobCondition.None, JobTag? tag = null)
        {
            if (curJob != null) EndCurrentJob(lastJobEndCondition == JobCondition.None ? JobCondition.InterruptForced : lastJobEndCondition, false);
            var driver = (JobDriver)Activator.CreateInstance(newJob.def.driverClass);
            driver.pawn = pawn;
            driver.job = newJob;
            curJob = newJob;
            curDriver = driver;
            if (!driver.TryMakePreToilReservations(false))
            {
                EndCurrentJob(JobCondition.Incompletable, false);
                return;
            }
            driver.SetupToils();
            driver.ReadyForNextToil();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TryTakeOrderedJob(Job job, JobTag? tag = JobTag.Misc, bool requestQueueing = false)
        {
            // requestQueueing and tag are ignored. The job always replaces the current one at
            // once, and true is returned even if it ends immediately, whereas the game queues the
            // job when queueing is requested.
            job.playerForced = true;
            StartJob(job, JobCondition.InterruptForced, tag);
            return true;
        }

        public void EndCurrentJob(JobCondition condition, bool startNewJob = true, bool canReturnToPool = true)
        {
            // startNewJob and canReturnToPool are ignored and no next job is chosen, so the pawn
            // stays idle until given another job.
            if (curJob == null) return;
            var driver = curDriver;
            curJob = null;
            curDriver = null;
            driver.ended = true;
            if (pawn.pather?.Moving == true) pawn.pather.StopDead();
        }

        public void JobTrackerTick() => curDriver?.DriverTick();
    }
}
