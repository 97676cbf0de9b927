using Verse;

namespace Riding.Game
{
    /// <summary>
    /// Holds one active ride: saved references to the pair plus two tick values.
    /// </summary>
    public sealed class RideSession : IExposable
    {
        public Pawn Rider;
        public Pawn Mount;
        /// <summary>
        /// The same -999999 is used as the load default, so a save without this key loads with the
        /// value a new session starts with.
        /// </summary>
        public int LastMovementLogTick = -999999;
        /// <summary>
        /// Defaults to 0, both in a new session and when the key is missing from a save.
        /// </summary>
        public int ChargeCooldownUntilTick;

        public void ExposeData()
        {
            Scribe_References.Look(ref Rider, "rider");
            Scribe_References.Look(ref Mount, "mount");
            Scribe_Values.Look(ref LastMovementLogTick, "lastMovementLogTick", -999999);
            Scribe_Values.Look(ref ChargeCooldownUntilTick, "chargeCooldownUntilTick", 0);
        }
    }
}
