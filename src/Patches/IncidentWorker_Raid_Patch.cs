/*
 * After the game generates a raid's pawns, pairs raiders with mounts and puts them in the saddle.
 * A mount not yet on the map is spawned near its rider. The pair is then validated, the mount
 * joins the raid's pawn list once, and the ride starts.
 */
using System.Collections.Generic;
using HarmonyLib;
using Riding.Defs;
using Riding.Rules;
using RimWorld;
using Verse;

namespace Riding.Patches;

[HarmonyPatch(typeof(IncidentWorker_Raid), nameof(IncidentWorker_Raid.TryGenerateRaidInfo))]
public static class IncidentWorker_Raid_Patch
{
    public static void Postfix(
        IncidentWorker_Raid __instance,
        IncidentParms parms,
        ref List<Pawn> pawns,
        bool debugTest,
        ref bool __result)
    {
        // Failed generation, debug runs, non-map targets and empty raids are left unchanged.
        if (!__result || debugTest || parms?.target is not Map map || pawns == null || pawns.Count == 0)
        {
            return;
        }

        var pairs = MountedRaidCavalryService.BuildRaidCavalryPairs(pawns, parms.faction, map);
        if (pairs.Count == 0)
        {
            return;
        }

        for (var pairIndex = 0; pairIndex < pairs.Count; pairIndex++)
        {
            var pair = pairs[pairIndex];
            if (!pair.Mount.Spawned)
            {
                // The spawn cell is picked within a radius of 4 around the rider.
                var spawnCell = CellFinder.RandomSpawnCellForPawnNear(pair.Rider.Position, map, 4);
                GenSpawn.Spawn(pair.Mount, spawnCell, map);
            }

            // Pairs that fail validation are skipped before their mount is added to the raid list
            // or the ride starts, and the mount is taken off the map again.
            if (!MountedRaidCavalryService.TryStartEnemyRide(pair.Rider, pair.Mount, out _))
            {
                pair.Mount.Destroy();
                continue;
            }

            // The Contains guard keeps a mount from being listed twice.
            if (!pawns.Contains(pair.Mount))
            {
                pawns.Add(pair.Mount);
            }

            MountedRaidCavalryService.StartEnemyRide(pair.Rider, pair.Mount);
        }
    }
}
