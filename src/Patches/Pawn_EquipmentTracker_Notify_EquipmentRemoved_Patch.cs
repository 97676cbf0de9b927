/*
 * After equipment is removed from a pawn, sends that pawn to the same lifecycle notification that
 * additions use. The tracker's private pawn field is read through a Harmony field reference
 * resolved once, when the class is initialised.
 */
using HarmonyLib;
using Riding.Game;
using Verse;

namespace Riding.Patches;

[HarmonyPatch(typeof(Pawn_EquipmentTracker), nameof(Pawn_EquipmentTracker.Notify_EquipmentRemoved))]
public static class Pawn_EquipmentTracker_Notify_EquipmentRemoved_Patch
{
    private static readonly AccessTools.FieldRef<Pawn_EquipmentTracker, Pawn> PawnField =
        CreatePawnField();

    /// <summary>
    /// A failed lookup logs a warning and yields null, and the postfix then does nothing for the
    /// rest of the session.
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
        // A null pawn or a game that is not running skips the notification.
        if (pawn == null || Current.ProgramState != ProgramState.Playing || Current.Game == null)
        {
            return;
        }

        MountedLifecycleService.NotifyEquipmentChanged(pawn);
    }
}
