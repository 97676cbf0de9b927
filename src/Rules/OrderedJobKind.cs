/*
 * Categories for player-ordered jobs, running from Move to a final Other.
 */
namespace Riding.Rules
{
    public enum OrderedJobKind
    {
        Move,
        Attack,
        Work,
        Haul,
        Sleep,
        Ingest,
        Equip,
        Tend,
        Other
    }
}
