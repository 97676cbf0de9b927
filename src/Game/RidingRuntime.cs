/*
 * Decides whether a player-controlled colonist may ride a given pawn, and returns a short reason
 * code alongside the yes/no answer. CanUseMount runs its checks in a fixed order: rider control,
 * then mount qualification, then occupancy from the shared RidingGameComponent, then bonds. Mount
 * qualification has two routes. Whitelisted non-animal or mechanoid pawns of the player faction
 * pass on health alone. Every other pawn goes through ResolveMountQualificationReason, which needs
 * a tameness step count read from the training tracker through reflection cached in static fields.
 */
using System.Reflection;
using HarmonyLib;
using RimWorld;
using RimWorld.Planet;
using Riding.Rules;
using UnityEngine;
using Verse;
using Verse.AI;

namespace Riding.Game
{
    public static class RidingRuntime
    {
        /// <summary>
        /// Direct accessor for the tracker's private steps collection. It is null when the field
        /// could not be bound, and then GetTrainableSteps calls the GetSteps method instead.
        /// </summary>
        private static readonly AccessTools.FieldRef<Pawn_TrainingTracker, object?>? StepsField = CreateStepsField();
        /// <summary>
        /// Null if no GetSteps(TrainableDef) method exists. If StepsField is also null, every
        /// tameness lookup yields 0.
        /// </summary>
        private static readonly MethodInfo? GetStepsMethod = AccessTools.Method(
            typeof(Pawn_TrainingTracker),
            "GetSteps",
            new[] { typeof(TrainableDef) },
            null);

        private static AccessTools.FieldRef<Pawn_TrainingTracker, object?>? CreateStepsField()
        {
            // Binding throws when the field is absent. The catch turns that into one warning
            // during static initialization instead of a failed type initializer.
            try
            {
                return AccessTools.FieldRefAccess<Pawn_TrainingTracker, object?>("steps");
            }
            catch
            {
                Log.Warning("[Riding] Failed to access Pawn_TrainingTracker.steps; tameness inspection will use a safe fallback.");
                return null;
            }
        }

        public static bool IsRider(Pawn pawn)
        {
            return pawn.IsColonistPlayerControlled;
        }

        /// <summary>
        /// Resolves the reason code from plain flags. Basic qualification is checked before
        /// tameness, so a downed animal with full tameness still gets "TargetNotQualifiedMount".
        /// Only "OK" means the mount is usable.
        /// </summary>
        public static string ResolveMountQualificationReason(
            bool isPlayerFaction,
            bool isAnimal,
            bool hasTrainingTracker,
            bool isCaravanRideable,
            bool dead,
            bool downed,
            int tamenessCurrentSteps,
            int tamenessTotalSteps)
        {
            var isQualified =
                isPlayerFaction
                && isAnimal
                && hasTrainingTracker
                && isCaravanRideable
                && !dead
                && !downed;

            if (!isQualified)
            {
                return "TargetNotQualifiedMount";
            }

            // The threshold lives in RideEligibilityService; this call only passes the current and
            // total steps, for example 3 of 3.
            if (!RideEligibilityService.HasRequiredTameness(tamenessCurrentSteps, tamenessTotalSteps))
            {
                return "MountTamenessTooLow";
            }

            return "OK";
        }

        public static bool HasRequiredTameness(Pawn pawn)
        {
            // A pawn without a training tracker can never meet the tameness requirement.
            if (pawn.training == null)
            {
                return false;
            }

            var tameness = TrainableDefOf.Tameness;
            var currentSteps = GetTrainableSteps(pawn.training, tameness);
            return RideEligibilityService.HasRequiredTameness(currentSteps, tameness.steps);
        }

        public static bool IsQualifiedMount(Pawn? pawn)
        {
            // Missing core data disqualifies the pawn here, before later member access could
            // throw.
            if (pawn == null || pawn.def == null || pawn.Faction == null || pawn.RaceProps == null)
            {
                return false;
            }

            var isCaravanRideable = CaravanRideableUtility.IsCaravanRideable(pawn);
            var isWhitelisted = RidingMod.Settings.Data.IsWhitelistedRideable(pawn.def.defName);
            var isRideableSource = RideWhitelistService.IsRideableSource(isCaravanRideable, isWhitelisted);
            var raceProps = pawn.RaceProps;

            // Shortcut for whitelisted player-faction pawns that are not plain animals, or are
            // mechanoids. They qualify by being alive and not downed, with no tameness or
            // training-tracker check.
            if (pawn.Faction == Faction.OfPlayer
                && isWhitelisted
                && raceProps != null
                && (!raceProps.Animal || raceProps.IsMechanoid)
                && !pawn.Dead
                && !pawn.Downed)
            {
                return true;
            }

            // All other pawns need the resolver to return "OK". A missing training tracker fails
            // qualification and also counts as 0 tameness steps.
            return ResolveMountQualificationReason(
                pawn.Faction == Faction.OfPlayer,
                raceProps?.Animal == true,
                pawn.training != null,
                isRideableSource,
                pawn.Dead,
                pawn.Downed,
                pawn.training == null ? 0 : GetTrainableSteps(pawn.training, TrainableDefOf.Tameness),
                TrainableDefOf.Tameness.steps) == "OK";
        }

        /// <summary>
        /// Every path sets the reason. A true result does not always come with "OK": a mount bonded
        /// to an owner with zero manipulation returns true with "OwnerManipulationZero", so callers
        /// should branch on the return value.
        /// </summary>
        public static bool CanUseMount(Pawn rider, Pawn mount, out string reason)
        {
            if (!IsRider(rider))
            {
                reason = "RiderNotPlayerControlled";
                return false;
            }

            if (!IsQualifiedMount(mount))
            {
                // IsQualifiedMount returns only a bool, so the same checks are repeated here to
                // recover which reason applies.
                if (mount == null || mount.def == null || mount.Faction == null || mount.RaceProps == null)
                {
                    reason = "TargetNotQualifiedMount";
                    return false;
                }

                var isCaravanRideable = CaravanRideableUtility.IsCaravanRideable(mount);
                var isWhitelisted = RidingMod.Settings.Data.IsWhitelistedRideable(mount.def.defName);
                var raceProps = mount.RaceProps;
                if (mount.Faction == Faction.OfPlayer
                    && isWhitelisted
                    && raceProps != null
                    && (!raceProps.Animal || raceProps.IsMechanoid)
                    && !mount.Dead
                    && !mount.Downed)
                {
                    reason = "OK";
                    return true;
                }

                var isRideableSource = RideWhitelistService.IsRideableSource(isCaravanRideable, isWhitelisted);
                reason = ResolveMountQualificationReason(
                    mount.Faction == Faction.OfPlayer,
                    raceProps?.Animal == true,
                    mount.training != null,
                    isRideableSource,
                    mount.Dead,
                    mount.Downed,
                    mount.training == null ? 0 : GetTrainableSteps(mount.training, TrainableDefOf.Tameness),
                    TrainableDefOf.Tameness.steps);
                return false;
            }

            var component = RidingGameComponent.Instance;
            var ride = component.GetRideForMount(mount);
            // A ride occupies the mount only when it has a rider. Whether that rider is this one
            // is passed on, so MountOccupancyService can tell a re-mount from a conflict.
            var mountBusy = ride?.Rider != null;
            var mountAssignedToThisRider = ride?.Rider == rider;
            if (!MountOccupancyService.CanMount(mountBusy, mountAssignedToThisRider))
            {
                reason = "MountAlreadyOccupied";
                return false;
            }

            var bondedRider = component.GetBondedRider(mount);
            // This is a lifted comparison: if the bonded rider, its health or its capacities is
            // null, the result is false, and that owner is treated as not incapacitated.
            var ownerManipulationZero = bondedRider?.health?.capacities?.GetLevel(PawnCapacityDefOf.Manipulation) <= 0f;
            // Once occupancy passes, an unbonded mount or one bonded to this rider is always
            // allowed.
            if (bondedRider == null || bondedRider == rider)
            {
                reason = "OK";
                return true;
            }

            if (ownerManipulationZero)
            {
                reason = "OwnerManipulationZero";
                return true;
            }

            reason = "MountBondedToAnotherOwner";
            return false;
        }

        private static int GetTrainableSteps(Pawn_TrainingTracker training, TrainableDef trainable)
        {
            if (training == null || trainable == null)
            {
                return 0;
            }

            if (StepsField == null)
            {
                // Fallback used when the field accessor is unavailable; a missing method or a
                // non-int result gives 0.
                return GetStepsMethod?.Invoke(training, new object[] { trainable }) is int fallbackSteps
                    ? fallbackSteps
                    : 0;
            }

            var steps = StepsField(training);
            if (steps == null)
            {
                return 0;
            }

            // The collection's concrete type is known only at runtime, so its TrainableDef indexer
            // is looked up by reflection on each call. A missing indexer or a non-int value yields
            // 0.
            var indexer = steps.GetType().GetProperty("Item", new[] { typeof(TrainableDef) });
            return indexer?.GetValue(steps, new object[] { trainable }) is int indexedSteps
                ? indexedSteps
                : 0;
        }
    }
}
