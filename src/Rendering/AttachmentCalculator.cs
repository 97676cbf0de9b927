/*
 * Places a rider on a mount as a size-based baseline plus offsets from either general or
 * per-animal tuning.
 */
using Riding.Settings;

namespace Riding.Rendering;

public static class AttachmentCalculator
{
    public static AttachmentResult Calculate(
        AttachmentBaseline baseline,
        AttachmentTuning general,
        AttachmentTuning animalOverride,
        bool hasAnimalOverride)
    {
        // An override replaces the general flat forward and height terms entirely.
        AttachmentTuning tuning = hasAnimalOverride ? animalOverride : general;
        // Example: draw size 2 by 2 and body size 1 give forward 0.44+0.12=0.56 and height
        // 0.36+0.08=0.44.
        float baseForward = baseline.DrawSizeY * 0.22f + baseline.BodySize * 0.12f;
        float baseHeight = baseline.DrawSizeX * 0.18f + baseline.BodySize * 0.08f;

        AttachmentDirectionalOffset directional = tuning.ResolveForRotation(baseline.Rotation);
        // An override with no enabled offset for this rotation falls back to the general offset,
        // which is used even if disabled.
        if (!directional.Enabled && hasAnimalOverride)
        {
            directional = general.ResolveForRotation(baseline.Rotation);
        }

        // Horizontal and layer come only from the directional offset.
        float horizontal = directional.Horizontal;
        float forward = baseForward + directional.Forward + tuning.Forward;
        float height = baseHeight + directional.Height + tuning.Height;
        float layer = directional.Layer;

        return new AttachmentResult(
            Horizontal: horizontal,
            Forward: forward,
            Height: height,
            Layer: layer,
            Source: hasAnimalOverride ? "AnimalOverride" : "General");
    }
}
