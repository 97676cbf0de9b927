/*
 * Pure yes/no rules for how a mount should support its rider's melee attack, given flags the
 * caller has already worked out. No game state is read here, so every result follows directly from
 * the arguments.
 */
namespace Riding.Game
{
    public static class MountedMeleeAssistService
    {
        /// <summary>
        /// Example: if the rider is attacking, the target is valid, the mount cannot reach it and
        /// is not already attacking it, the result is Pursue; with reach it would be
        /// Strike.
        /// </summary>
        public static MountedMeleeAssistAction ResolveAssistAction(
            bool riderAttackingMelee,
            bool targetValid,
            bool mountCanReachImmediate,
            bool mountAlreadyAttackingSameTarget)
        {
            if (!riderAttackingMelee
                || !targetValid
                || mountAlreadyAttackingSameTarget)
            {
                return MountedMeleeAssistAction.None;
            }

            return mountCanReachImmediate
                ? MountedMeleeAssistAction.Strike
                : MountedMeleeAssistAction.Pursue;
        }

        /// <summary>
        /// Returns true exactly when ResolveAssistAction would return something other than None,
        /// since reach does not matter here.
        /// </summary>
        public static bool ShouldIssuePursuit(
            bool riderAttackingMelee,
            bool targetValid,
            bool mountAlreadyAttackingSameTarget)
        {
            return riderAttackingMelee
                && targetValid
                && !mountAlreadyAttackingSameTarget;
        }

        /// <summary>
        /// Returns true exactly when ResolveAssistAction would return Strike.
        /// </summary>
        public static bool ShouldIssueAssist(
            bool riderAttackingMelee,
            bool targetValid,
            bool mountCanReachImmediate,
            bool mountAlreadyAttackingSameTarget)
        {
            return riderAttackingMelee
                && targetValid
                && mountCanReachImmediate
                && !mountAlreadyAttackingSameTarget;
        }

        /// <summary>
        /// Checks only attack and reach; target validity and an existing attack on the same target
        /// are not considered.
        /// </summary>
        public static bool ShouldMountAssistAttack(bool riderAttackingMelee, bool mountCanReachImmediate)
        {
            return riderAttackingMelee && mountCanReachImmediate;
        }

        public static bool ShouldMoveMountForRiderAttack(
            bool riderAttackingMelee,
            bool targetValid,
            bool mountAlreadyMovingToTarget)
        {
            return riderAttackingMelee && targetValid && !mountAlreadyMovingToTarget;
        }
    }
}
