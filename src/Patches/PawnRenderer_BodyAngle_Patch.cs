/*
 * Sets the body angle to zero for a pawn riding a spawned mount, so the rider is drawn without
 * tilt. The patch is ordered after the animation add-on's patches and overrides only when the
 * adapter allows it.
 */
using HarmonyLib;
using Riding.Compatibility;
using Riding.Game;
using Verse;

namespace Riding.Patches;

[HarmonyPatch(typeof(PawnRenderer), nameof(PawnRenderer.BodyAngle))]
[HarmonyAfter("com.yayo.yayoAni")]
public static class PawnRenderer_BodyAngle_Patch
{
    public static void Postfix(PawnRenderer __instance, ref float __result, Pawn ___pawn)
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

        // Zero replaces any angle set by the game or by earlier patches.
        __result = 0f;
    }
}
