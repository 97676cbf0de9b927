/*
 * After equipment is added to a pawn, passes that pawn to the mounted lifecycle service. The
 * tracker's private pawn field is read through a Harmony field reference that is built once, when
 * the class is initialised.
 */
using HarmonyLib;
using Riding.Game;
using Verse;

namespace Riding.Patches;

[HarmonyPatch(typeof(Pawn_EquipmentTracker), nameof(Pawn_EquipmentTracker.Notify_EquipmentAdded))]
public static class Pawn_EquipmentTracker_Notify_EquipmentAdded_Patch
{
    private static readonly AccessTools.FieldRef<Pawn_EquipmentTracker, Pawn> PawnField =
        CreatePawnField();

    /// <summary>
    /// If the field lookup throws, a warning is logged and null is returned, which makes every
    /// later postfix call return early.
    /// </summary>
    private static AccessTools.FieldRef<Pawn_EquipmentTracker, Pawn> CreatePawnField()
    {
        try
        {
            return AccessTools.FieldRefAccess<Pawn_EquipmentTracker, Pawn>("pawn");
        }
        catch
        {
            Log.Warning("[Riding] Failed to access Pawn_EquipmentTracker.pawn; equipment riding patch disabled.");
            return null;
        }
    }

    public static void Postfix(Pawn_EquipmentTracker __instance)
    {
        if (PawnField == null)
        {
            return;
        }

        var pawn = PawnField(__instance);
        // Nothing is forwarded outside a running game or when the tracker has no pawn.
        if (pawn == null || Current.ProgramState != ProgramState.Playing || Current.Game == null)
        {
            return;
        }

        MountedLifecycleService.NotifyEquipmentChanged(pawn);
    }
}
