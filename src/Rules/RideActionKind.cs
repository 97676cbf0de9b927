/*
 * Ride action categories; unlike OrderedJobKind, this enum has no Ingest or Equip.
 */
namespace Riding.Rules
{
    public enum RideActionKind
    {
        Move,
        Attack,
        Work,
        Haul,
        Sleep,
        Tend,
        Other,
        Follow,
        Guard,
        Draft
    }
}
