/*
 * Per-mount size and rotation inputs from which the rider attachment offsets are derived.
 */
namespace Riding.Rendering;

public readonly record struct AttachmentBaseline(
    string DefName,
    float BodySize,
    float DrawSizeX,
    float DrawSizeY,
    int Rotation);
