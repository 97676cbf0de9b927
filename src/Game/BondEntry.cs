/*
 * Saved pairing of a rider pawn and a mount pawn, both stored by reference.
 */
using Verse;

namespace Riding.Game
{
    public sealed class BondEntry : IExposable
    {
        public Pawn Rider = null;

        public Pawn Mount = null;

        public void ExposeData()
        {
            Scribe_References.Look(ref Rider, "rider");
            Scribe_References.Look(ref Mount, "mount");
        }
    }
}
