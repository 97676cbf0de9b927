/*
 * Recall command kinds: None, MountUp or RecallMount.
 */
namespace Riding.Rules
{
    public enum RecallCommandKind
    {
        None,
        MountUp,
        RecallMount
    }
}
