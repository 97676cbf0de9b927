/*
 * Pure rules for how an owner's sleep interacts with riding and recall, worked out from flags the
 * caller supplies.
 */
namespace Riding.Game
{
    public static class MountedSleepPolicy
    {
        /// <summary>
        /// Only an undrafted owner in a sleep job dismounts automatically.
        /// </summary>
        public static bool ShouldAutoDismountForOwnerSleep(bool ownerDrafted, bool ownerSleepJob)
        {
            return !ownerDrafted && ownerSleepJob;
        }

        public static bool ShouldInterruptSleepForExplicitRecall(bool ownerSleepJob)
        {
            return ownerSleepJob;
        }

        public static bool ShouldBlockSleepWhileRecallPending(bool recallPending, bool sleepJob)
        {
            return recallPending && sleepJob;
        }
    }
}
