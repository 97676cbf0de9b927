/*
 * Holds where a rider is placed on one kind of animal: a general set of horizontal, forward,
 * height and layer offsets, one such set for each of the four facings, and an on/off switch per
 * facing. ResolveForRotation turns a rotation number into a single AttachmentDirectionalOffset,
 * and Clone copies every field, switches included, into a separate object. ExposeData reads and
 * writes each field under its own key through RimWorld's Scribe system. Instances are mutable
 * objects with public fields, so RidingSettingsData stores clones rather than the caller's
 * instance.
 */
using Verse;

namespace Riding.Settings;

public sealed class AttachmentTuning : IExposable
{
    /// <summary>
    /// The switches start true, so a new tuning places riders for every facing; setting one false
    /// makes ResolveForRotation return a zeroed offset marked disabled for that facing.
    /// </summary>
    public bool NorthEnabled = true;
    public bool SouthEnabled = true;
    public bool EastEnabled = true;
    public bool WestEnabled = true;

    /// <summary>
    /// The general set is read only by ResolveForRotation's fallback arm, for rotations outside 0
    /// to 3; no facing falls back to these values when its own are zero.
    /// </summary>
    public float Horizontal;
    public float Forward;
    public float Height;
    public float Layer;

    /// <summary>
    /// The north and south layer values are declared further down, after the west group, but are
    /// used the same way as EastLayer and WestLayer.
    /// </summary>
    public float NorthHorizontal;
    public float NorthForward;
    public float NorthHeight;

    public float SouthHorizontal;
    public float SouthForward;
    public float SouthHeight;

    public float EastHorizontal;
    public float EastForward;
    public float EastHeight;
    public float EastLayer;

    public float WestHorizontal;
    public float WestForward;
    public float WestHeight;
    public float WestLayer;

    public float NorthLayer;
    public float SouthLayer;

    /// <summary>
    /// Deep loading through Scribe builds instances with this constructor, which leaves every
    /// offset at zero and every facing enabled until ExposeData fills the fields in.
    /// </summary>
    public AttachmentTuning()
    {
    }

    /// <summary>
    /// The parameter order follows the field declarations, so northLayer and southLayer come last.
    /// The enabled switches are not parameters and stay true unless the caller sets them in an
    /// initializer.
    /// </summary>
    public AttachmentTuning(
        float horizontal,
        float forward,
        float height,
        float layer,
        float northHorizontal,
        float northForward,
        float northHeight,
        float southHorizontal,
        float southForward,
        float southHeight,
        float eastHorizontal,
        float eastForward,
        float eastHeight,
        float eastLayer,
        float westHorizontal,
        float westForward,
        float westHeight,
        float westLayer,
        float northLayer,
        float southLayer)
    {
        Horizontal = horizontal;
        Forward = forward;
        Height = height;
        Layer = layer;
        NorthHorizontal = northHorizontal;
        NorthForward = northForward;
        NorthHeight = northHeight;
        SouthHorizontal = southHorizontal;
        SouthForward = southForward;
        SouthHeight = southHeight;
        EastHorizontal = eastHorizontal;
        EastForward = eastForward;
        EastHeight = eastHeight;
        EastLayer = eastLayer;
        WestHorizontal = westHorizontal;
        WestForward = westForward;
        WestHeight = westHeight;
        WestLayer = westLayer;
        NorthLayer = northLayer;
        SouthLayer = southLayer;
    }

    /// <summary>
    /// Rotation 0 is north, 1 east, 2 south and 3 west. For example, 1 with EastEnabled set returns
    /// the four East values with Enabled true; with EastEnabled cleared it returns (0, 0, 0, 0,
    /// false). Any other number, such as 4 or -1, returns the general set with Enabled true.
    /// </summary>
    public AttachmentDirectionalOffset ResolveForRotation(int rotation)
    {
        return rotation switch
        {
            0 => NorthEnabled
                ? new AttachmentDirectionalOffset(NorthHorizontal, NorthForward, NorthHeight, NorthLayer)
                : new AttachmentDirectionalOffset(0f, 0f, 0f, 0f, false),
            2 => SouthEnabled
                ? new AttachmentDirectionalOffset(SouthHorizontal, SouthForward, SouthHeight, SouthLayer)
                : new AttachmentDirectionalOffset(0f, 0f, 0f, 0f, false),
            1 => EastEnabled
                ? new AttachmentDirectionalOffset(EastHorizontal, EastForward, EastHeight, EastLayer)
                : new AttachmentDirectionalOffset(0f, 0f, 0f, 0f, false),
            3 => WestEnabled
                ? new AttachmentDirectionalOffset(WestHorizontal, WestForward, WestHeight, WestLayer)
                : new AttachmentDirectionalOffset(0f, 0f, 0f, 0f, false),
            _ => new AttachmentDirectionalOffset(Horizontal, Forward, Height, Layer),
        };
    }

    /// <summary>
    /// The constructor takes no switches, so the initializer copies them; without it a clone of a
    /// tuning with a facing turned off would come back with every facing enabled.
    /// </summary>
    public AttachmentTuning Clone()
    {
        return new AttachmentTuning(
            Horizontal,
            Forward,
            Height,
            Layer,
            NorthHorizontal,
            NorthForward,
            NorthHeight,
            SouthHorizontal,
            SouthForward,
            SouthHeight,
            EastHorizontal,
            EastForward,
            EastHeight,
            EastLayer,
            WestHorizontal,
            WestForward,
            WestHeight,
            WestLayer,
            NorthLayer,
            SouthLayer)
        {
            NorthEnabled = NorthEnabled,
            SouthEnabled = SouthEnabled,
            EastEnabled = EastEnabled,
            WestEnabled = WestEnabled,
        };
    }

    /// <summary>
    /// Passing true as the last argument makes Scribe write each value even when it equals its
    /// default. On load a missing key gives 0 for an offset and true for a switch, so a save
    /// without the switch keys loads with every facing enabled.
    /// </summary>
    public void ExposeData()
    {
        Scribe_Values.Look(ref Horizontal, "horizontal", 0f, true);
        Scribe_Values.Look(ref Forward, "forward", 0f, true);
        Scribe_Values.Look(ref Height, "height", 0f, true);
        Scribe_Values.Look(ref Layer, "layer", 0f, true);

        Scribe_Values.Look(ref NorthHorizontal, "northHorizontal", 0f, true);
        Scribe_Values.Look(ref NorthForward, "northForward", 0f, true);
        Scribe_Values.Look(ref NorthHeight, "northHeight", 0f, true);

        Scribe_Values.Look(ref SouthHorizontal, "southHorizontal", 0f, true);
        Scribe_Values.Look(ref SouthForward, "southForward", 0f, true);
        Scribe_Values.Look(ref SouthHeight, "southHeight", 0f, true);

        Scribe_Values.Look(ref EastHorizontal, "eastHorizontal", 0f, true);
        Scribe_Values.Look(ref EastForward, "eastForward", 0f, true);
        Scribe_Values.Look(ref EastHeight, "eastHeight", 0f, true);
        Scribe_Values.Look(ref EastLayer, "eastLayer", 0f, true);

        Scribe_Values.Look(ref WestHorizontal, "westHorizontal", 0f, true);
        Scribe_Values.Look(ref WestForward, "westForward", 0f, true);
        Scribe_Values.Look(ref WestHeight, "westHeight", 0f, true);
        Scribe_Values.Look(ref WestLayer, "westLayer", 0f, true);

        Scribe_Values.Look(ref NorthLayer, "northLayer", 0f, true);
        Scribe_Values.Look(ref SouthLayer, "southLayer", 0f, true);

        Scribe_Values.Look(ref NorthEnabled, "northEnabled", true, true);
        Scribe_Values.Look(ref SouthEnabled, "southEnabled", true, true);
        Scribe_Values.Look(ref EastEnabled, "eastEnabled", true, true);
        Scribe_Values.Look(ref WestEnabled, "westEnabled", true, true);
    }
}
