/*
 * Passes every argument straight to the attachment calculator, so rider anchors match its offsets
 * exactly.
 */
using Riding.Settings;

namespace Riding.Rendering;

public static class RiderRenderAnchorService
{
    public static AttachmentResult Resolve(
        AttachmentBaseline baseline,
        AttachmentTuning general,
        AttachmentTuning animalOverride,
        bool hasAnimalOverride)
    {
        return AttachmentCalculator.Calculate(baseline, general, animalOverride, hasAnimalOverride);
    }
}
