/*
 * Decides how orders travel between a mounted rider and its mount. It settles which explicit or
 * autonomous jobs are passed to the mount or mirrored on it, and when either pawn is stopped or
 * held back. Each method only computes a bool from its arguments and changes no game state.
 */
using RimWorld;
using Riding.Rules;
using Verse;
using Verse.AI;

namespace Riding.Game
{
    public static class MountedCommandService
    {
        public static bool ShouldRedirectExplicitMountedCommandToMount(OrderedJobKind kind, MountedAttackDriver attackDriver)
        {
            // Only move orders are redirected to the mount.
            return kind == OrderedJobKind.Move;
        }

        public static bool ShouldPassThroughRiderExplicitCommand(bool currentPawnIsRider, OrderedJobKind kind, MountedAttackDriver attackDriver)
        {
            // A rider keeps its own explicit attack order only when the rider is set as the attack
            // driver.
            return currentPawnIsRider && kind == OrderedJobKind.Attack && attackDriver == MountedAttackDriver.Rider;
        }

        public static bool ShouldStopMountAfterRedirect(bool isMoveCommand)
        {
            return !isMoveCommand;
        }

        public static bool ShouldStopMountAfterExplicitRedirect(OrderedJobKind kind)
        {
            // After a redirect, the mount is stopped for every order kind except Move.
            return kind != OrderedJobKind.Move;
        }

        public static bool ShouldMirrorRiderAutonomousMove(OrderedJobKind kind)
        {
            return kind == OrderedJobKind.Move;
        }

        public static bool ShouldMirrorMountedJob(bool playerControlledRider, OrderedJobKind kind, bool isMeleeAttackJob)
        {
            // Moves are always mirrored, and attacks only when they are melee.
            // ShouldMirrorAttackAsGoto then marks such a mirrored melee attack to be copied as a
            // goto.
            return kind == OrderedJobKind.Move
                || (kind == OrderedJobKind.Attack && isMeleeAttackJob);
        }

        public static bool ShouldMirrorAttackAsGoto(OrderedJobKind kind, bool isMeleeAttackJob)
        {
            return kind == OrderedJobKind.Attack && isMeleeAttackJob;
        }

        public static bool ShouldStopRiderDuringMountedSync(bool riderAutonomousMove)
        {
            return true;
        }

        public static bool ShouldClearRiderIndicatorWhenMounted()
        {
            return true;
        }

        public static bool ShouldInterruptRiderMoveJobWhenMounted(OrderedJobKind kind)
        {
            return kind == OrderedJobKind.Move;
        }

        public static bool ShouldRedirectRiderAutonomousMoveToMount(bool riderMounted, bool playerForced, OrderedJobKind kind)
        {
            // Autonomous moves reach the mount only from a mounted rider, and only when the player
            // did not force the job.
            return riderMounted && !playerForced && kind == OrderedJobKind.Move;
        }

        public static bool ShouldRedirectAutonomousMountedJob(bool riderMounted, bool playerForced, bool playerControlledRider, OrderedJobKind kind)
        {
            return false;
        }

        public static bool ShouldBlockMountAutonomousMove(bool mountMounted, bool playerForced, OrderedJobKind kind)
        {
            // A mounted mount may not start any unforced move of its own, whatever the order kind.
            return mountMounted && !playerForced;
        }

        public static bool ShouldForceMountFollowRider(bool riderDrafted, bool playerControlledRider)
        {
            return riderDrafted && playerControlledRider;
        }

        public static bool ShouldRejectMountCombatWait(bool mountMounted, bool mountDrafted, bool isWaitCombatJob)
        {
            // A mounted mount refuses combat wait jobs whether or not it is drafted.
            return mountMounted && isWaitCombatJob;
        }
    }
}
