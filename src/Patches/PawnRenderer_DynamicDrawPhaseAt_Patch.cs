/*
 * Before the renderer's per-phase draw, moves a mounted rider to the seat position computed from
 * its mount and gives it the mount's facing. It acts only in a running game while the ride's mount
 * is spawned; other pawns draw unchanged.
 */
using HarmonyLib;
using Riding.Game;
using Riding.Rendering;
using UnityEngine;
using Verse;

namespace Riding.Patches;

[HarmonyPatch(typeof(PawnRenderer), nameof(PawnRenderer.DynamicDrawPhaseAt))]
public static class PawnRenderer_DynamicDrawPhaseAt_Patch
{
    public static void Prefix(ref Vector3 drawLoc, ref Rot4? rotOverride, Pawn ___pawn)
    {
        if (Current.ProgramState != ProgramState.Playing || Current.Game == null || ___pawn == null)
        {
            return;
        }

        var rideSession = RidingGameComponent.Instance.GetRideForRider(___pawn);
        if (rideSession?.Mount == null || !rideSession.Mount.Spawned)
        {
            return;
        }

        var renderContext = RidingDrawUtility.ResolveRiderRenderContext(___pawn, rideSession.Mount);
        // Both parameters are passed by reference, so the original method draws with the replaced
        // location and rotation.
        drawLoc = renderContext.DrawLoc;
        rotOverride = renderContext.Rotation;
    }
}
