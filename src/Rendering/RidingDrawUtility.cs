/*
 * Computes where and how a mounted rider is drawn. ResolveRiderRenderContext bundles three things:
 * the seat position from GetMountedDrawLoc, the mount's rotation, and a fallback flag that the
 * animation add-on adapter derives. GetMountedDrawLoc starts from the mount's def, size, draw size
 * and facing plus the per-def tuning. It rotates the tuned offset into map axes with
 * LocalOffsetToWorld and raises the altitude when the mount wears visible apparel.
 */
using System.Linq;
using Riding.Compatibility;
using Riding.Settings;
using UnityEngine;
using Verse;

namespace Riding.Rendering;

public static class RidingDrawUtility
{
    /// <summary>
    /// Rebuilds the running-mod id list on every call. The adapter decides the fallback flag from
    /// two inputs: whether the animation add-on's package id is among the running mods, and whether
    /// the adapter reports its data type ready.
    /// </summary>
    public static RiderRenderContext ResolveRiderRenderContext(Pawn rider, Pawn mount)
    {
        var mountedLoc = GetMountedDrawLoc(mount);
        // Null mods and blank package ids are dropped before the lookup.
        var activeModIds = LoadedModManager.RunningModsListForReading
            .Select(mod => mod?.PackageId)
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .ToList();

        var compatibilityActive = OptionalModDetector.IsLoaded(
            activeModIds,
            "com.yayo.yayoAni.continued");
        var adapterReady = YayoAnimationAdapter.IsAdapterReady("YayoAnimation.Data.PawnDrawData");
        var usedFallback = YayoAnimationAdapter.ResolveUsedCompatibilityFallback(
            compatibilityActive,
            adapterReady);
        return new RiderRenderContext(mountedLoc, mount.Rotation, usedFallback);
    }

    public static Vector3 GetMountedDrawLoc(Pawn mount)
    {
        var graphicData = mount.ageTracker?.CurKindLifeStage?.bodyGraphicData;
        // Without life-stage body graphic data the draw size falls back to 1x1, so the anchor
        // still resolves.
        var mountDrawSize = graphicData?.drawSize ?? Vector2.one;
        var baseline = new AttachmentBaseline(
            mount.def.defName,
            mount.BodySize,
            mountDrawSize.x,
            mountDrawSize.y,
            mount.Rotation.AsInt);
        var settings = RidingMod.Settings.Data;
        var tuning = settings.GetTuningFor(mount.def.defName);
        // The same tuning object fills both tuning parameters, so the resolver sees identical
        // values in each.
        var result = RiderRenderAnchorService.Resolve(baseline, tuning, tuning, hasAnimalOverride: true);
        var worldOffset = LocalOffsetToWorld(mount.Rotation, result.Horizontal, result.Forward);
        // With no apparel tracker or worn list, the count is zero and is treated as no visible
        // armor.
        var visibleApparelCount = mount.apparel?.WornApparel?.Count ?? 0;
        var apparelLayer = MountArmorCompatibilityService.ResolveAdditionalLayer(
            MountArmorCompatibilityService.HasVisibleArmor(visibleApparelCount));
        // Base layer and apparel layer add onto y, the draw order, while x and z carry the rotated
        // horizontal offset and height raises the rider on screen along z.
        return mount.DrawPos + new Vector3(
            worldOffset.x,
            result.Layer + apparelLayer,
            worldOffset.z + result.Height);
    }

    /// <summary>
    /// Turns a mount-local offset (horizontal to the side, forward along the facing) into world
    /// x/z. North passes it through, South negates both, and East puts forward on +x and horizontal
    /// on -z. Any other rotation mirrors East. Example: horizontal 0.1 and forward 0.2 facing East
    /// give (0.2, 0, -0.1).
    /// </summary>
    private static Vector3 LocalOffsetToWorld(Rot4 rotation, float horizontal, float forward)
    {
        if (rotation == Rot4.North)
        {
            return new Vector3(horizontal, 0f, forward);
        }

        if (rotation == Rot4.South)
        {
            return new Vector3(-horizontal, 0f, -forward);
        }

        if (rotation == Rot4.East)
        {
            return new Vector3(forward, 0f, -horizontal);
        }

        return new Vector3(-forward, 0f, horizontal);
    }
}
