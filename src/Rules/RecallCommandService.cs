/*
 * Offers the recall-mount command only when a bonded mount exists and can be recalled; otherwise
 * it returns None.
 */
namespace Riding.Rules;

public static class RecallCommandService
{
    public static RecallCommandKind ResolveExplicitRecallCommand(
        bool hasBondedMount,
        bool canRecallBondedMount)
    {
        if (!hasBondedMount || !canRecallBondedMount)
        {
            return RecallCommandKind.None;
        }

        return RecallCommandKind.RecallMount;
    }
}
