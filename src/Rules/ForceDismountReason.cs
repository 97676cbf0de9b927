/*
 * Forced-dismount causes, with None meaning no forced dismount.
 */
namespace Riding.Rules
{
    public enum ForceDismountReason
    {
        None,
        ManipulationZero,
        MountDowned,
        MountDead
    }
}
