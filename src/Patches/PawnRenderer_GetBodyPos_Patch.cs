/*
 * Replaces the body position of a pawn riding a spawned mount with the seat location from
 * GetMountedDrawLoc. The patch is ordered after the animation add-on's patches, so when the
 * adapter permits the override, this value supersedes their offsets.
 */
using HarmonyLib;
using Riding.Compatibility;
using Riding.Game;
using Riding.Rendering;
using UnityEngine;
using Verse;

namespace Riding.Patches;

[HarmonyPatch(typeof(PawnRenderer), nameof(PawnRenderer.GetBodyPos))]
[HarmonyAfter("com.yayo.yayoAni")]
public static class PawnRenderer_GetBodyPos_Patch
{
    public static void Postfix(PawnRenderer __instance, ref Vector3 __result, Pawn ___pawn)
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

        if (!YayoAnimationAdapter.ShouldOverrideYayoOffsets(true, true, true))
        {
            return;
        }

        // Only the position is set here; facing is handled by the other render patches.
        __result = RidingDrawUtility.GetMountedDrawLoc(rideSession.Mount);
    }
}
