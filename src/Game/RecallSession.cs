using Verse;

namespace Riding.Game
{
    /// <summary>
    /// Holds a pending recall as saved references to the rider and the mount.
    /// </summary>
    public sealed class RecallSession : IExposable
    {
        public Pawn Rider;
        public Pawn Mount;
        public void ExposeData()
        {
            Scribe_References.Look(ref Rider, "rider");
            Scribe_References.Look(ref Mount, "mount");
        }
    }
}
