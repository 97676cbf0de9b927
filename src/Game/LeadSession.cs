/*
 * Saved state of a pawn leading a mount: both pawns by reference and a destination cell that
 * starts invalid.
 */
using Verse;

namespace Riding.Game
{
    public sealed class LeadSession : IExposable
    {
        public Pawn Leader = null;

        public Pawn Mount = null;

        public IntVec3 Destination = IntVec3.Invalid;

        public void ExposeData()
        {
            Scribe_References.Look(ref Leader, "leader");
            Scribe_References.Look(ref Mount, "mount");
            Scribe_Values.Look(ref Destination, "destination");
        }
    }

}
