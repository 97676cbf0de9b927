/*
 * Before a pawn is rendered, redirects a mounted rider's draw location and rotation to the context
 * computed from its spawned mount. Unlike the body-angle, body-position and pre-render patches,
 * this one does not consult the adapter's override check.
 */
using HarmonyLib;
using Riding.Game;
using Riding.Rendering;
using UnityEngine;
using Verse;

namespace Riding.Patches;

[HarmonyPatch(typeof(PawnRenderer), nameof(PawnRenderer.RenderPawnAt))]
public static class PawnRenderer_RenderPawnAt_Patch
{
    public static void Prefix(PawnRenderer __instance, ref Vector3 drawLoc, ref Rot4? rotOverride, Pawn ___pawn)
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
        drawLoc = renderContext.DrawLoc;
        rotOverride = renderContext.Rotation;
    }
}
