/*
 * Final rider offsets, plus the name of the tuning source that produced them.
 */
namespace Riding.Rendering;

public readonly record struct AttachmentResult(
    float Horizontal,
    float Forward,
    float Height,
    float Layer,
    string Source);
