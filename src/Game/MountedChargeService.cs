/*
 * Holds the rules of a mounted charge and the steps that carry it out on the map. Fixed constants
 * set when a charge may start, its hit cap, cooldown, stun lengths and run-up. Pure helpers turn
 * those constants into the path, the speed ramp, the facing and the three-cell strike line ahead
 * of the mount. The map helpers step the mount one cell, treat walls, closed doors and off-map
 * cells as blocking, and resolve a hit. A hit deals mass-based crush damage using factors from the
 * settings, then knocks the struck pawn back, stuns it, adds charge hediffs through
 * MountedCombatStateService, gives it a thought and makes it drop its weapon.
 */
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using Riding.Debug;
using Riding.Defs;
using UnityEngine;
using Verse;

namespace Riding.Game
{
    public static class MountedChargeService
    {
        /// <summary>
        /// Charge range in cells. CanCharge accepts a target distance from 20 to 100 inclusive, and
        /// ResolveChargePreview caps the path at 100 cells.
        /// </summary>
        private const int MinimumChargeDistance = 20;
        private const int MaximumChargeDistance = 100;
        /// <summary>
        /// Hit caps. The base cap is 3 hits, and ResolveChargeHitLimit raises it to at most 10 when
        /// a cluster bonus applies.
        /// </summary>
        private const int MaximumChargeHitCount = 3;
        private const int MaximumClusterChargeHitCount = 10;
        /// <summary>
        /// Cells of run-up before the charge reaches top speed. Both the speed factor and the
        /// movement budget grow linearly up to this count.
        /// </summary>
        private const int MaxAccelerationCells = 20;
        private const int ChargeCooldownTicks = 1200; // 冲锋冷却时间：1200游戏刻
        private const int ChargePathWidth = 3; // 冲锋路径宽度：3格（中间1格+两侧扩展）
        /// <summary>
        /// Stun lengths in ticks, chosen by ResolveImpactStunTicks. A target on the center cell
        /// gets 240 and any other target gets 180.
        /// </summary>
        private const int CenterImpactStunTicks = 240;
        private const int EdgeImpactStunTicks = 180;
        /// <summary>
        /// Movement budget multiplier once MaxAccelerationCells cells have been travelled.
        /// </summary>
        private const float ChargeTopSpeedMultiplier = 2f;

        /// <summary>
        /// The width is always 3, which matches the three cells ResolveImpactCells returns for each
        /// step.
        /// </summary>
        public static float ResolveChargeWidth()
        {
            return ChargePathWidth;
        }

        /// <summary>
        /// Both distance bounds are inclusive, so a target exactly 20 or 100 cells away qualifies.
        /// Without a melee weapon the distance is never looked at.
        /// </summary>
        public static bool CanCharge(bool meleeWeaponEquipped, float targetDistance)
        {
            return meleeWeaponEquipped && targetDistance >= MinimumChargeDistance && targetDistance <= MaximumChargeDistance;
        }

        /// <summary>
        /// A wall hit ends the charge at once. Otherwise the charge stops when the count reaches
        /// the fixed cap of 3, not the cluster limit from ResolveChargeHitLimit.
        /// </summary>
        public static bool ShouldStopCharge(int hitCount, bool hitWall)
        {
            return hitWall || hitCount >= MaximumChargeHitCount;
        }

        /// <summary>
        /// Each cluster member adds one hit above the base 3, with the extra capped at 7 and
        /// negative sizes treated as 0. A cluster of 4 gives min(10, 3 + 4) = 7, and a cluster of
        /// 12 gives 10.
        /// </summary>
        public static int ResolveChargeHitLimit(bool hasClusterBonus, int clusterSize)
        {
            if (!hasClusterBonus)
            {
                return MaximumChargeHitCount;
            }

            return System.Math.Min(MaximumClusterChargeHitCount, MaximumChargeHitCount + System.Math.Min(7, System.Math.Max(0, clusterSize)));
        }

        public static float ResolveChargeDamage()
        {
            return 30f;
        }

        /// <summary>
        /// 坐骑质量伤害。
        /// </summary>
        public static float ResolveChargeDamage(float mountMass)
        {
            // Half the mount's mass. For example, a mount with mass 200 deals 100.
            return mountMass * 0.5f;
        }

        public static float ResolveChargeDamage(float mountMass, float massFactor)
        {
            return mountMass * massFactor;
        }

        /// <summary>
        /// 玩家冲锋：按骑手+坐骑总重量计算伤害
        /// 计算方式：(骑手重量 + 坐骑重量) × 配置系数
        /// </summary>
        public static float ResolveChargeDamage(float mountMass, float riderMass, float massFactor)
        {
            // For example, mount 150 plus rider 60 with factor 0.5 gives 105.
            return (mountMass + riderMass) * massFactor;
        }

        public static float ResolveEnemyChargeDamage(float mountMass)
        {
            // A quarter of the mount mass, which is half the rate of the single-argument
            // ResolveChargeDamage.
            return mountMass * 0.25f;
        }

        /// <summary>
        /// TryApplyChargeImpact passes mount plus rider mass here, so enemy damage also counts both
        /// weights and differs only in the factor.
        /// </summary>
        public static float ResolveEnemyChargeDamage(float mountMass, float massFactor)
        {
            return mountMass * massFactor;
        }

        /// <summary>
        /// Linear run-up ramp. Ten travelled cells give 0.5, twenty or more give 1, and zero or
        /// negative give 0.
        /// </summary>
        public static float ResolveChargeSpeedFactor(int travelCells)
        {
            if (travelCells <= 0)
            {
                return 0f;
            }

            return Mathf.Clamp01(travelCells / (float)MaxAccelerationCells);
        }

        public static int ResolveCellsToAdvanceForTick(int travelledCells, int tickSerial)
        {
            // The mount advances one cell per tick through the first 20 travelled cells and two
            // cells per tick after that.
            if (travelledCells <= MaxAccelerationCells)
            {
                return 1;
            }

            return 2;
        }

        /// <summary>
        /// Ramps from 0 up to ChargeTopSpeedMultiplier. Five travelled cells give 0.25 × 2 = 0.5,
        /// and twenty or more give the full 2.
        /// </summary>
        public static float ResolveChargeMovementBudget(int travelledCells)
        {
            if (travelledCells <= 0)
            {
                return 0f;
            }

            if (travelledCells >= MaxAccelerationCells)
            {
                return ChargeTopSpeedMultiplier;
            }

            return (travelledCells / (float)MaxAccelerationCells) * ChargeTopSpeedMultiplier;
        }

        /// <summary>
        /// Scales that ramp by the mount's move speed relative to 4. At full run-up, a mount with
        /// speed 5 gets 2 × 1.25 = 2.5.
        /// </summary>
        public static float ResolveChargeMovementBudget(int travelledCells, float mountMoveSpeed)
        {
            if (travelledCells <= 0)
            {
                return 0f;
            }

            float speedFactor = ResolveChargeMovementBudget(travelledCells);
            return speedFactor * (mountMoveSpeed / 4.0f);
        }

        public static int ResolveChargeCooldownTicks()
        {
            return ChargeCooldownTicks;
        }

        /// <summary>
        /// The three mood numbers are fixed: +20 for a charge, +15 for a cluster charge and -30 for
        /// being at the charge front.
        /// </summary>
        public static int ResolveChargeMoodBonus()
        {
            return 20;
        }

        public static int ResolveClusterChargeMoodBonus()
        {
            return 15;
        }

        public static int ResolveChargeFrontMoodPenalty()
        {
            return -30;
        }

        public static bool CanTargetChargeDestination(bool canTargetLocations)
        {
            return canTargetLocations;
        }

        /// <summary>
        /// ShouldTreatCellAsWall reads this switch, so closed doors stop a charge the same way
        /// walls do.
        /// </summary>
        public static bool ShouldTreatClosedDoorAsWall()
        {
            return true;
        }

        /// <summary>
        /// Builds the Bresenham line from origin to destination and drops the origin cell when it
        /// leads the list, so the first entry is the first cell the mount moves into.
        /// </summary>
        public static List<IntVec3> ResolveChargePath(IntVec3 origin, IntVec3 destination)
        {
            List<IntVec3> path = GenSight.BresenhamCellsBetween(origin, destination);
            if (path.Count > 0 && path[0] == origin)
            {
                path.RemoveAt(0);
            }

            return path;
        }

        /// <summary>
        /// The cap is the rounded straight-line distance, limited to 100. For a target 130 cells
        /// due east, the 130-cell path is cut to 100 and NormalizedDistance is 1. A zero-distance
        /// target leaves maxCells at 0, which skips the cut.
        /// </summary>
        public static ChargePreview ResolveChargePreview(IntVec3 origin, IntVec3 target)
        {
            List<IntVec3> rawPath = ResolveChargePath(origin, target);
            int maxCells = Mathf.Clamp(Mathf.RoundToInt(origin.DistanceTo(target)), 0, MaximumChargeDistance);
            if (maxCells > 0 && rawPath.Count > maxCells)
            {
                rawPath = rawPath.GetRange(0, maxCells);
            }

            float normalizedDistance = Mathf.Clamp01(origin.DistanceTo(target) / MaximumChargeDistance);
            return new ChargePreview(rawPath, normalizedDistance);
        }

        public static List<IntVec3> ResolveFormationOffsets(IReadOnlyList<IntVec3> selectedPositions)
        {
            // Copies the positions as given. A null argument becomes an empty list.
            return selectedPositions == null ? new List<IntVec3>() : new List<IntVec3>(selectedPositions);
        }

        /// <summary>
        /// Picks the dominant axis of the step, with ties going to North or South. A delta of (2,
        /// -2) faces South, (3, 1) faces East, and no movement faces North.
        /// </summary>
        public static Rot4 ResolveChargeRotation(IntVec3 current, IntVec3 next)
        {
            IntVec3 delta = next - current;
            if (delta == IntVec3.Zero)
            {
                return Rot4.North;
            }

            if (Mathf.Abs(delta.x) > Mathf.Abs(delta.z))
            {
                return delta.x >= 0 ? Rot4.East : Rot4.West;
            }

            return delta.z >= 0 ? Rot4.North : Rot4.South;
        }

        /// <summary>
        /// When the target is off both the x line and the z line of the current cell, the mount
        /// faces toward the target. Otherwise it keeps the travel direction from the previous cell.
        /// For example, current (5,5) and target (6,7) give North through the delta (1,2).
        /// </summary>
        public static Rot4 ResolveChargeRotationForImpact(IntVec3 previousCell, IntVec3 currentCell, IntVec3 targetCell)
        {
            if (targetCell != currentCell && targetCell.x != currentCell.x && targetCell.z != currentCell.z)
            {
                return ResolveChargeRotation(currentCell, targetCell);
            }

            return ResolveChargeRotation(previousCell, currentCell);
        }

        /// <summary>
        /// Returns the cell ahead plus its two neighbours across the direction of travel, forming
        /// the three-cell-wide strike front. Moving east from (5,5) to (6,5) yields (6,5), (6,4)
        /// and (6,6).
        /// </summary>
        public static List<IntVec3> ResolveImpactCells(IntVec3 currentCell, IntVec3 nextCell)
        {
            List<IntVec3> impactCells = new List<IntVec3>();
            Rot4 forward = ResolveChargeRotation(currentCell, nextCell);
            impactCells.Add(nextCell);
            IntVec3 lateral = forward.IsHorizontal ? IntVec3.South : IntVec3.East;
            IntVec3 left = nextCell + lateral;
            IntVec3 right = nextCell - lateral;
            if (!impactCells.Contains(left))
            {
                impactCells.Add(left);
            }

            if (!impactCells.Contains(right))
            {
                impactCells.Add(right);
            }

            return impactCells;
        }

        /// <summary>
        /// Center means the struck thing stands on the mount's current cell. Every other cell
        /// counts as an edge cell, so this test and IsEdgeImpactCell are exact opposites.
        /// </summary>
        public static bool IsCenterImpactCell(IntVec3 currentCell, IntVec3 impactCell)
        {
            return impactCell == currentCell;
        }

        public static bool IsEdgeImpactCell(IntVec3 currentCell, IntVec3 impactCell)
        {
            return impactCell != currentCell;
        }

        /// <summary>
        /// Unwalkable cells always block. A walkable cell blocks only when a closed door stands on
        /// it and closed doors are set to count as walls.
        /// </summary>
        public static bool ShouldTreatCellAsWall(bool walkable, bool hasClosedDoor)
        {
            if (!walkable)
            {
                return true;
            }

            return hasClosedDoor && ShouldTreatClosedDoorAsWall();
        }

        /// <summary>
        /// A missing map, a missing mount or an out-of-bounds cell all count as blocked. With
        /// movement debug logging on, each block logs the mount, the cell and the defNames of the
        /// things on it, using the type name for a thing without a def.
        /// </summary>
        public static bool IsBlockedCell(Map map, Pawn mount, IntVec3 cell)
        {
            if (map == null || mount == null || !cell.InBounds(map))
            {
                return true;
            }

            Building_Door closedDoor = cell.GetDoor(map);
            // A door blocks only while it is not open.
            bool blocked = ShouldTreatCellAsWall(cell.WalkableBy(map, mount), closedDoor != null && !closedDoor.Open);
            if (blocked && RidingMod.Settings.Data.EnableMovementDebugLogging)
            {
                List<string> thingDefNames = cell.GetThingList(map).Select(thing => thing.def?.defName ?? thing.GetType().Name).ToList();
                RidingLogger.Message("ChargeBlocked", mount.LabelShort, null, cell.ToString(), string.Join(",", thingDefNames));
            }

            return blocked;
        }

        public static bool ShouldPauseAtChargeEnd()
        {
            return true;
        }

        public static int ResolveChargeEndPauseTicks()
        {
            return 30;
        }

        public static bool ShouldHitTarget(bool isHostileTarget)
        {
            return isHostileTarget;
        }

        public static int ResolveImpactStunTicks(bool isCenter)
        {
            return isCenter ? CenterImpactStunTicks : EdgeImpactStunTicks;
        }

        public static bool ShouldApplyChargeHediff()
        {
            return true;
        }

        /// <summary>
        /// Places the mount straight onto the destination rather than pathing there. A despawned or
        /// mapless mount, or a blocked cell, leaves the mount in place and returns false.
        /// </summary>
        public static bool TryMoveMountOneCell(Pawn mount, IntVec3 destination)
        {
            if (mount == null || !mount.Spawned || mount.Map == null)
            {
                return false;
            }

            if (IsBlockedCell(mount.Map, mount, destination))
            {
                return false;
            }

            mount.Position = destination;
            mount.Notify_Teleported(false, true);
            return true;
        }

        /// <summary>
        /// Returns true once damage is dealt, even for non-pawn targets that receive none of the
        /// pawn effects. False means the thing was skipped: a null argument, a blueprint or frame,
        /// or a non-hostile target.
        /// </summary>
        public static bool TryApplyChargeImpact(Pawn rider, Pawn mount, Thing target, IntVec3 previousCell, IntVec3 currentCell, bool clusterChargeActive = false)
        {
            if (rider == null || mount == null || target == null)
            {
                return false;
            }

            // Blueprints and frames are placement markers and unfinished builds, so the charge
            // passes them without a hit.
            if (target is Blueprint || target is Frame)
            {
                return false;
            }

            Pawn targetPawn = target as Pawn;
            if (!ShouldHitTarget(targetPawn != null ? targetPawn.HostileTo(rider) : target.HostileTo(rider)))
            {
                return false;
            }

            Rot4 impactDirection = ResolveChargeRotationForImpact(previousCell, currentCell, target.Position);
            float mountMass = mount.GetStatValue(StatDefOf.Mass);
            float riderMass = rider.GetStatValue(StatDefOf.Mass);
            // Riders of a non-player faction use the enemy factor on mount plus rider mass. Riders
            // with no faction or the player's faction use the player factor. For example, mount
            // 140 plus rider 60 at a factor of 0.5 gives 100 on either branch, so only the
            // settings factors differ.
            float damageAmount = rider.Faction != null && !rider.Faction.IsPlayer
                ? ResolveEnemyChargeDamage(mountMass + riderMass, RidingMod.Settings.Data.EnemyChargeDamageMassFactor)
                : ResolveChargeDamage(mountMass, riderMass, RidingMod.Settings.Data.PlayerChargeDamageMassFactor);
            // Crush damage with armor penetration 999, aimed along the impact direction, with the
            // mount as instigator and the mount's def as the weapon.
            DamageInfo damage = new DamageInfo(
                DamageDefOf.Crush,
                damageAmount,
                999f,
                impactDirection.AsAngle,
                mount,
                null,
                mount.def,
                DamageInfo.SourceCategory.ThingOrUnknown,
                null,
                true,
                true,
                QualityCategory.Normal,
                true);

            target.TakeDamage(damage);
            // These effects run after the damage, and only for a pawn still spawned on the mount's
            // map. A target that the hit killed or despawned therefore gets no knockback or stun.
            if (targetPawn != null && targetPawn.Spawned && targetPawn.Map == mount.Map)
            {
                bool isCenter = IsCenterImpactCell(currentCell, target.Position);
                // Knockback uses the impact facing, so the pawn is pushed one cell in the
                // direction the charge hit it.
                TryKnockTargetBack(mount.Map, targetPawn, impactDirection.FacingCell);
                targetPawn.stances?.stunner?.StunFor(ResolveImpactStunTicks(isCenter), mount);
                MountedCombatStateService.ApplyChargeImpactDebuff(targetPawn);
                // The crush debuff comes only with a cluster charge, on top of the impact debuff.
                if (clusterChargeActive)
                {
                    MountedCombatStateService.ApplyChargeCrushDebuff(targetPawn);
                }

                targetPawn.needs?.mood?.thoughts?.memories?.TryGainMemory(ThoughtDefOf_Riding.Riding_ChargeFront);
                TryDropPrimaryWeapon(targetPawn);
            }

            return true;
        }

        /// <summary>
        /// Pushes the pawn one cell only if that cell is in bounds and walkable for it. Otherwise
        /// the pawn stays where it is.
        /// </summary>
        private static void TryKnockTargetBack(Map map, Pawn target, IntVec3 direction)
        {
            if (direction == IntVec3.Zero)
            {
                return;
            }

            IntVec3 destination = target.Position + direction;
            if (!destination.InBounds(map) || !destination.WalkableBy(map, target))
            {
                return;
            }

            target.Position = destination;
            target.Notify_Teleported(false, true);
        }

        /// <summary>
        /// Drops the equipped primary weapon at the pawn's held position. A pawn without an
        /// equipment tracker or without a weapon is left alone.
        /// </summary>
        private static void TryDropPrimaryWeapon(Pawn target)
        {
            if (target == null)
            {
                return;
            }

            Pawn_EquipmentTracker equipment = target.equipment;
            ThingWithComps primary = equipment?.Primary;
            if (equipment == null || primary == null)
            {
                return;
            }

            equipment.TryDropEquipment(primary, out _, target.PositionHeld);
        }

        /// <summary>
        /// 冲锋路径预览。
        /// </summary>
        public readonly record struct ChargePreview(IReadOnlyList<IntVec3> Cells, float NormalizedDistance);
    }
}
