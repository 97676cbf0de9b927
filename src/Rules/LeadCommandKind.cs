/*
 * Lead command kinds, with None meaning no lead command.
 */
namespace Riding.Rules
{
    public enum LeadCommandKind
    {
        None,
        LeadMine,
        LeadTarget
    }
}
