/*
 * Picks which pawn drives a mounted attack; it returns Rider whatever the flag.
 */
using RimWorld;
using Verse;
using Verse.AI;

namespace Riding.Game
{
    public static class MountedAttackCommandService
    {
        public static MountedAttackDriver ResolveAttackDriver(bool isMeleeAttackJob)
        {
            return MountedAttackDriver.Rider;
        }
    }
}
