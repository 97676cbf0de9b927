/*
 * Before a pawn leaves the map during play, notifies the mounted lifecycle service, while the pawn
 * is still spawned.
 */
using HarmonyLib;
using Riding.Game;
using Verse;

namespace Riding.Patches;

[HarmonyPatch(typeof(Pawn), nameof(Pawn.DeSpawn))]
public static class Pawn_DeSpawn_Patch
{
    public static void Prefix(Pawn __instance)
    {
        if (__instance == null || Current.ProgramState != ProgramState.Playing || Current.Game == null)
        {
            return;
        }

        MountedLifecycleService.NotifyPawnDespawned(__instance);
    }
}
