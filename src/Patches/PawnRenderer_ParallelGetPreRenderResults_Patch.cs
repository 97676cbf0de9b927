/*
 * Before the renderer's parallel pre-render pass, forces a mounted rider's rotation to match its
 * spawned mount, when the adapter allows overriding the animation add-on. The draw position is not
 * changed here.
 */
using HarmonyLib;
using Riding.Compatibility;
using Riding.Game;
using Verse;

namespace Riding.Patches;

[HarmonyPatch(typeof(PawnRenderer), nameof(PawnRenderer.ParallelGetPreRenderResults))]
[HarmonyAfter("com.yayo.yayoAni")]
public static class PawnRenderer_ParallelGetPreRenderResults_Patch
{
    public static void Prefix(PawnRenderer __instance, Pawn ___pawn, ref Rot4? rotOverride)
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

        // The mount's current rotation is copied on each call, so the rider turns with the mount.
        rotOverride = rideSession.Mount.Rotation;
    }
}
