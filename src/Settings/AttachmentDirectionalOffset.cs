/*
 * Placement offsets for one facing; Enabled false means a switched-off facing.
 */
namespace Riding.Settings;

public readonly record struct AttachmentDirectionalOffset(
    float Horizontal,
    float Forward,
    float Height,
    float Layer,
    bool Enabled = true);
