/*
 * Turns part of a non-player raid into cavalry and later drives its charges. BuildRaidCavalryPairs
 * ranks humanlike raiders that carry charge-capable weapons by combat power and pairs a capped
 * share of them with generated rideable animals whose tameness is trained. StartEnemyRide checks a
 * pair, starts the ride through the shared game component and puts the rider on a charge cooldown.
 * ShouldIssueEnemyMountedCharge and FindEnemyChargeTarget then scan hostile pawns from farthest to
 * nearest and roll a chance for one at medium range. The bool-only overloads hold the same rules
 * as plain predicates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using RimWorld;
using RimWorld.Planet;
using Riding.Defs;
using Riding.Game;
using UnityEngine;
using Verse;

namespace Riding.Rules;

/// <summary>
/// Snapshot inputs for the predicate overloads; ChargeChance is the threshold that
/// ShouldLaunchEnemyCharge compares its roll against.
/// </summary>
public readonly record struct MountedRaidCavalrySnapshot(
    bool IsEnemyRaidPawn,
    bool IsMeleePawn,
    bool HasAvailableMount,
    bool HasEnemyTarget,
    float ChargeChance);

public sealed record EnemyRaidCavalryPair(Pawn Rider, Pawn Mount);

public static class MountedRaidCavalryService
{
    /// <summary>
    /// Used only by the Pawn overload of ShouldLaunchEnemyCharge; the snapshot overload uses the
    /// snapshot's ChargeChance instead.
    /// </summary>
    private const float EnemyChargeChance = 0.35f;
    /// <summary>
    /// An animal with fewer tameness steps than this fails IsEligibleEnemyMount before
    /// RideEligibilityService is consulted.
    /// </summary>
    private const int MinimumTamenessSteps = 3;
    /// <summary>
    /// With 10 eligible raiders, floor(10 × 0.3) = 3 get mounts; with 2, floor(0.6) = 0 is raised
    /// to 1 by ResolveMaxMountedRaiders.
    /// </summary>
    private const float MaxMountedRaiderRatio = 0.3f;
    /// <summary>
    /// Shared by the regular and the initial charge cooldown.
    /// </summary>
    private const int EnemyChargeCooldownTicks = 2400;

    public static bool ShouldConvertEnemyPawnToRider(MountedRaidCavalrySnapshot snapshot)
    {
        return snapshot.IsEnemyRaidPawn
            && snapshot.IsMeleePawn
            && snapshot.HasAvailableMount
            && snapshot.HasEnemyTarget;
    }

    public static bool ShouldPickChargeTarget(bool targetIsHostile, bool canReach, bool hasChargeChance)
    {
        return targetIsHostile && canReach && hasChargeChance;
    }

    /// <summary>
    /// The roll passes when it is at or below the chance, so a roll of 0.2 against a chance of 0.35
    /// launches a charge.
    /// </summary>
    public static bool ShouldLaunchEnemyCharge(float chanceRoll, MountedRaidCavalrySnapshot snapshot)
    {
        return ShouldConvertEnemyPawnToRider(snapshot) && chanceRoll <= snapshot.ChargeChance;
    }

    public static int ResolveEnemyChargePenetration()
    {
        return 3;
    }

    public static int ResolveEnemyChargeCooldownTicks()
    {
        return EnemyChargeCooldownTicks;
    }

    /// <summary>
    /// StartEnemyRide applies this right after the ride begins.
    /// </summary>
    public static int ResolveEnemyInitialChargeCooldownTicks()
    {
        return EnemyChargeCooldownTicks;
    }

    public static bool IsEnemyMountCandidate(bool hasRace, bool isAnimal, bool isRideable, bool hasPawnKind)
    {
        return hasRace && isAnimal && isRideable && hasPawnKind;
    }

    /// <summary>
    /// The index is the first entry whose cumulative normalized weight reaches the clamped roll.
    /// With weights 0.645, 0.968 and 1.0, a roll of 0.6 gives 0 and a roll of 0.7 gives 1.
    /// </summary>
    public static int ResolveEnemyMountCandidateIndex(IReadOnlyList<float> normalizedWeights, float normalizedRoll)
    {
        if (normalizedWeights == null || normalizedWeights.Count == 0)
        {
            return -1;
        }

        var clampedRoll = Mathf.Clamp01(normalizedRoll);
        var index = 0;
        while (index < normalizedWeights.Count - 1 && clampedRoll > normalizedWeights[index])
        {
            index += 1;
        }

        return index;
    }

    public static int ResolveMaxMountedRaiders(int totalRaiders)
    {
        if (totalRaiders <= 0)
        {
            return 0;
        }

        return Math.Max(1, (int)Math.Floor(totalRaiders * MaxMountedRaiderRatio));
    }

    public static List<EnemyRaidCavalryPair> BuildRaidCavalryPairs(IEnumerable<Pawn> pawns, Faction faction, Map map)
    {
        var result = new List<EnemyRaidCavalryPair>();
        if (pawns == null || faction == null || map == null)
        {
            return result;
        }

        // Strongest raiders come first, so they take the limited mounts. The cap is computed from
        // the filtered count, not the raw pawn count.
        var orderedPawns = pawns
            .Where(IsEligibleEnemyRaidPawn)
            .Where(MountedChargeCommandService.HasChargeCapableWeapon)
            .OrderByDescending(pawn => pawn.kindDef?.combatPower ?? 0f)
            .ToList();

        var maxMountedRaiders = ResolveMaxMountedRaiders(orderedPawns.Count);
        for (var index = 0; index < orderedPawns.Count; index += 1)
        {
            var pawn = orderedPawns[index];
            if (pawn == null || pawn.Dead || pawn.Downed || !pawn.Spawned)
            {
                continue;
            }

            // Once the cap is reached, every remaining pawn is skipped.
            if (result.Count >= maxMountedRaiders)
            {
                continue;
            }

            // A failed generation skips only this pawn, and the cap counts successful pairs only,
            // so a later pawn can still get a mount.
            var mount = GenerateEnemyMount(faction, map);
            if (mount == null)
            {
                continue;
            }

            // Tameness is trained here because IsEligibleEnemyMount later demands tameness steps
            // when StartEnemyRide checks the pair.
            EnsureEnemyMountIsTameReady(mount);

            result.Add(new EnemyRaidCavalryPair(pawn, mount));
        }

        return result;
    }

    /// <summary>
    /// Each call rolls a fresh random value, so repeated checks on the same pair can give different
    /// answers.
    /// </summary>
    public static bool ShouldLaunchEnemyCharge(Pawn rider, Pawn target)
    {
        if (rider == null || target == null || rider.Map == null || rider.Map != target.Map)
        {
            return false;
        }

        if (rider.jobs?.curJob?.def != JobDefOf.AttackMelee && rider.jobs?.curJob?.def != JobDefOf.Goto)
        {
            return false;
        }

        if (!target.HostileTo(rider))
        {
            return false;
        }

        var distance = rider.Position.DistanceTo(target.Position);
        // The range is inclusive on both ends, so targets 20 to 100 cells away qualify.
        if (distance < 20f || distance > 100f)
        {
            return false;
        }

        return Rand.Value <= EnemyChargeChance;
    }

    public static Pawn FindEnemyChargeTarget(Pawn rider)
    {
        if (rider?.Map == null)
        {
            return null;
        }

        // Candidates are ordered farthest first, and each one in range gets its own 35% roll. With
        // two candidates in range, the chance of getting any target is 1 − 0.65² ≈ 0.58, and the
        // farther one is tried first.
        var candidates = rider.Map.mapPawns
            .AllPawnsSpawned
            .Where(pawn => pawn != null
                && pawn.Spawned
                && pawn.Map == rider.Map
                && pawn.HostileTo(rider))
            .OrderByDescending(pawn => rider.Position.DistanceTo(pawn.Position))
            .ToList();

        foreach (var candidate in candidates)
        {
            if (ShouldLaunchEnemyCharge(rider, candidate))
            {
                return candidate;
            }
        }

        return null;
    }

    /// <summary>
    /// Checks run in order (rider, mount, same map), and reason names the first one that failed.
    /// </summary>
    public static bool TryStartEnemyRide(Pawn rider, Pawn mount, out string reason)
    {
        reason = "OK";
        if (!IsEligibleEnemyRaidPawn(rider))
        {
            reason = "EnemyRiderNotEligible";
            return false;
        }

        if (!IsEligibleEnemyMount(mount))
        {
            reason = "EnemyMountNotEligible";
            return false;
        }

        if (rider.Map == null || mount.Map == null || rider.Map != mount.Map)
        {
            reason = "EnemyPairNotSameMap";
            return false;
        }

        return true;
    }

    public static bool ShouldIssueEnemyMountedCharge(Pawn rider, Pawn mount)
    {
        // All four arguments are evaluated before the call, so whenever the rider is non-null the
        // target scan and its random rolls run even if another flag already rules the charge out.
        return ShouldIssueEnemyMountedCharge(
            rider != null && rider.Spawned && rider.Map != null && IsEligibleEnemyRaidPawn(rider),
            mount != null && mount.Spawned && rider != null && rider.Map == mount.Map,
            rider?.jobs?.curJob?.def == JobDefOf_Riding.Riding_MountedCharge,
            rider != null && FindEnemyChargeTarget(rider) != null);
    }

    public static bool ShouldIssueEnemyMountedCharge(bool riderValid, bool mountValid, bool riderAlreadyCharging, bool hasEnemyTarget)
    {
        return riderValid && mountValid && !riderAlreadyCharging && hasEnemyTarget;
    }

    public static void StartEnemyRide(Pawn rider, Pawn mount)
    {
        if (!TryStartEnemyRide(rider, mount, out _))
        {
            return;
        }

        EnsureEnemyMountIsTameReady(mount);

        // The ride starts before the cooldown is set, so the rider enters the ride already on
        // cooldown.
        RidingGameComponent.Instance.StartRide(rider, mount);
        RidingGameComponent.Instance.StartChargeCooldown(rider, ResolveEnemyInitialChargeCooldownTicks());
    }

    /// <summary>
    /// Dead and downed are not tested here; BuildRaidCavalryPairs checks those separately.
    /// </summary>
    public static bool IsEligibleEnemyRaidPawn(Pawn pawn)
    {
        return pawn != null
            && pawn.Spawned
            && pawn.Faction != null
            && !pawn.Faction.IsPlayer
            && pawn.RaceProps?.Humanlike == true
            && pawn.kindDef?.combatPower > 0f;
    }

    public static bool IsEligibleEnemyMount(Pawn pawn)
    {
        // Cheap state checks run first, and the reflection-based tameness read runs last.
        if (pawn == null || !pawn.Spawned || pawn.Dead || pawn.Downed || pawn.Map == null)
        {
            return false;
        }

        if (pawn.Faction == null || pawn.Faction.IsPlayer)
        {
            return false;
        }

        if (pawn.RaceProps == null || !pawn.RaceProps.Animal)
        {
            return false;
        }

        if (pawn.def == null || !CaravanRideableUtility.IsCaravanRideable(pawn.def))
        {
            return false;
        }

        return HasMinimumTameness(pawn);
    }

    private static Pawn GenerateEnemyMount(Faction faction, Map map)
    {
        // Candidates are animal races that are caravan-rideable and have a pawn kind, sorted from
        // largest body size to smallest.
        var candidateDefs = DefDatabase<ThingDef>.AllDefsListForReading
            .Where(def => IsEnemyMountCandidate(
                def?.race != null,
                def?.race?.Animal == true,
                def != null && CaravanRideableUtility.IsCaravanRideable(def),
                def?.race?.AnyPawnKind != null))
            .OrderByDescending(def => def.race.baseBodySize)
            .ToList();

        if (candidateDefs.Count == 0)
        {
            return null;
        }

        // Weights are body sizes floored at 0.1, then accumulated and normalized. Sizes 2.0, 1.0
        // and 0.05 give 2.0, 3.0 and 3.1, which normalize to about 0.645, 0.968 and 1.0.
        var totalWeight = 0f;
        var cumulativeWeights = new List<float>(candidateDefs.Count);
        for (var index = 0; index < candidateDefs.Count; index += 1)
        {
            totalWeight += Mathf.Max(0.1f, candidateDefs[index].race.baseBodySize);
            cumulativeWeights.Add(totalWeight);
        }

        for (var index = 0; index < cumulativeWeights.Count; index += 1)
        {
            cumulativeWeights[index] /= totalWeight;
        }

        var selectedIndex = ResolveEnemyMountCandidateIndex(cumulativeWeights, Rand.Value);
        // If the index is out of range, the largest-bodied candidate is used.
        var thingDef = selectedIndex >= 0 && selectedIndex < candidateDefs.Count
            ? candidateDefs[selectedIndex]
            : candidateDefs[0];

        if (thingDef?.race?.AnyPawnKind == null)
        {
            return null;
        }

        var request = new PawnGenerationRequest(
            thingDef.race.AnyPawnKind,
            faction,
            PawnGenerationContext.NonPlayer,
            map.Tile,
            true, false, false, false, false, 0f, false, true, false, true,
            false, false, false, false, false, 0f, 0f,
            null, 0f,
            null, null, null, null,
            null, null, null, null,
            null, null, null, null,
            true, true, true, false,
            null, null, null, null, null, 0f,
            DevelopmentalStage.Adult,
            null, null, null,
            false, true, true, -1, 0, true);

        return PawnGenerator.GeneratePawn(request);
    }

    private static bool HasMinimumTameness(Pawn pawn)
    {
        if (pawn?.training == null)
        {
            return false;
        }

        var tameness = TrainableDefOf.Tameness;
        // The step count must reach MinimumTamenessSteps and also pass RideEligibilityService
        // against the tameness def's own step count.
        var steps = GetTrainableSteps(pawn.training, tameness);
        if (steps < MinimumTamenessSteps)
        {
            return false;
        }

        return RideEligibilityService.HasRequiredTameness(steps, tameness.steps);
    }

    private static void EnsureEnemyMountIsTameReady(Pawn mount)
    {
        if (mount?.training == null)
        {
            return;
        }

        mount.training.SetWantedRecursive(TrainableDefOf.Tameness, true);
        // The mount's master is cleared after training, so it has no master.
        mount.training.Train(TrainableDefOf.Tameness, null, true);
        if (mount.playerSettings != null)
        {
            mount.playerSettings.Master = null;
        }
    }

    private static int GetTrainableSteps(Pawn_TrainingTracker training, TrainableDef trainable)
    {
        if (training == null || trainable == null)
        {
            return 0;
        }

        // The tracker's private steps field is read through Harmony's AccessTools, and its indexer
        // (the Item property) is called with the trainable def. A missing field, a missing indexer
        // or a non-int value gives 0, which fails the minimum-step check.
        var stepsField = AccessTools.Field(training.GetType(), "steps");
        var steps = stepsField?.GetValue(training);
        if (steps == null)
        {
            return 0;
        }

        var itemProperty = steps.GetType().GetProperty("Item", new[] { typeof(TrainableDef) });
        var value = itemProperty?.GetValue(steps, new object[] { trainable });
        return value is int result ? result : 0;
    }
}
