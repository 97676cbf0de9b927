/*
 * Two enums: which side drives a mounted attack, and which melee-assist step applies.
 */
namespace Riding.Game
{
    public enum MountedAttackDriver
    {
        Rider,
        Mount
    }

    public enum MountedMeleeAssistAction
    {
        None,
        Pursue,
        Strike
    }
}
