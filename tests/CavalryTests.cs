/*
 * Tests mounted combat: the charge gizmo with its targeting preview and cooldown, charge impact
 * damage, mounted-combat and formation hediffs, the shot origin of a mounted shooter, and hostile
 * raiders that arrive and charge on horseback. MountedRider places an armed rider and a horse on
 * one cell. Several tests line such riders up in adjacent cells to form a group. Charge tests use
 * an 80-cell map so the path has room.
 */
using System.Collections.Generic;
using System.Linq;
using Riding.Defs;
using Riding.Game;
using Riding.Rules;
using RimWorld;
using Verse;
using Verse.AI;
using Xunit;

namespace Riding.Tests;

public class CavalryTests
{
    private const string ChargeLabel = "\u51b2\u950b";
    private static RidingGameComponent Component => RidingGameComponent.Instance;

    /// <summary>
    /// With no faction, Host.Spawn uses the player faction, and the ride starts at once. A hostile
    /// rider is left unmounted so the test can start an enemy ride itself. Every rider gets a long
    /// sword.
    /// </summary>
    private static Pawn MountedRider(Map map, int x, int z, Faction faction = null)
    {
        var rider = Host.Spawn(map, "Human", x, z, faction);
        var horse = Host.Spawn(map, "Horse", x, z, faction);
        if (faction == null || faction.IsPlayer) Component.StartRide(rider, horse);
        var sword = new ThingWithComps { def = DefDatabase<ThingDef>.GetNamed("MeleeWeapon_LongSword") };
        rider.equipment.AddEquipment(sword);
        return rider;
    }

    private static bool HasHediff(Pawn pawn, string defName) => pawn.health.hediffSet.hediffs.Any(h => h.def.defName == defName);

    [Fact]
    public void Job13_ChargeGizmoPreviewsChargesAndHitsPawnsOnPath()
    {
        var map = Host.NewGame(80);
        var rider = MountedRider(map, 5, 40);
        rider.drafter.Drafted = true;
        // Two enemies share cell (15,40), which lies on the straight line from the rider at (5,40)
        // to the target (35,40), so both are on the charge path.
        var enemy = Host.Spawn(map, "Human", 15, 40, Find.FactionManager.FirstHostile);
        var enemyBeside = Host.Spawn(map, "Human", 15, 40, Find.FactionManager.FirstHostile);
        Find.Selector.SelectedPawns.Add(rider);

        // Pressing the gizmo only hands the command to Find.Targeter; the charge begins when
        // Complete invokes the command's action.
        Host.Click(rider, ChargeLabel);
        // Cleared so that the next assertion proves this update drew the path preview.
        CellRenderer.Cells.Clear();
        Find.Targeter.TargeterUpdate(new IntVec3(35, 0, 40));
        Assert.NotEmpty(CellRenderer.Cells);
        Find.Targeter.Complete(new IntVec3(35, 0, 40));
        Assert.Equal(JobDefOf_Riding.Riding_MountedCharge, rider.jobs.curJob?.def);
        // Humans spawn with 100 hit points, so either enemy is hit if it ends below 100 or dead.
        Host.Ticks(400);

        Assert.True(enemy.HitPoints < 100 || enemy.Dead);
        Assert.True(enemyBeside.HitPoints < 100 || enemyBeside.Dead);
        Assert.True(Component.IsChargeOnCooldown(rider));
        // Host.Gizmo finds the charge command again, and it must report disabled while the
        // cooldown runs.
        Assert.True(Host.Gizmo(rider, ChargeLabel).disabled);
        Assert.True(rider.health.hediffSet.hediffs.Any(h => h.def.defName.StartsWith("Riding_")));
        Assert.Contains(rider.needs.mood.thoughts.memories.Memories, m => m.def.defName == "Riding_ChargeCharge");
    }

    [Fact]
    public void Job13_TargetOutOfRangeIsRefusedWithMessage()
    {
        var map = Host.NewGame(80);
        var rider = MountedRider(map, 5, 40);
        rider.drafter.Drafted = true;
        Find.Selector.SelectedPawns.Add(rider);
        Host.Click(rider, ChargeLabel);
        // The target is only five cells from the rider at (5,40), so no charge job may start, and
        // a message must be shown.
        Find.Targeter.Complete(new IntVec3(10, 0, 40));
        Assert.NotEqual(JobDefOf_Riding.Riding_MountedCharge, rider.jobs.curJob?.def);
        Assert.NotEmpty(Messages.Shown);
    }

    [Fact]
    public void Job14_MountedCombatAndFormationStates()
    {
        var map = Host.NewGame(60);
        var riders = new List<Pawn> { MountedRider(map, 10, 10), MountedRider(map, 11, 10), MountedRider(map, 12, 10) };
        // Called directly so the hediffs are checked without waiting for ticks.
        foreach (var rider in riders) Component.UpdateMountedCombatStatesNow(rider);
        Assert.True(HasHediff(riders[0], "Riding_MountedCombat"));
        Assert.True(HasHediff(riders[0], "Riding_CavalryFormation"));

        // The outer riders at x 10 and 12 are two cells apart once the middle one dismounts, and
        // they lose the formation hediff but keep mounted combat.
        Component.EndRide(riders[1]);
        Assert.DoesNotContain(riders[1].health.hediffSet.hediffs, h => h.def.defName.StartsWith("Riding_"));
        Assert.False(HasHediff(riders[0], "Riding_CavalryFormation") || HasHediff(riders[2], "Riding_CavalryFormation"));
        Assert.True(HasHediff(riders[0], "Riding_MountedCombat"));
    }

    [Fact]
    public void Job14_ShotLeavesFromMountedPosition()
    {
        var map = Host.NewGame();
        var rider = MountedRider(map, 10, 10);
        var verb = new Verb_LaunchProjectile { caster = rider, verbProps = new VerbProperties() };
        // The verb is built directly with the rider as caster; the origin must move away from the
        // centre of the rider's cell.
        verb.TryCastShot();
        Assert.NotEqual(rider.Position.ToVector3Shifted(), verb.lastShotOrigin);
    }

    [Fact]
    public void Job15_RaidersArriveMountedOnAnimals()
    {
        var map = Host.NewGame(60);
        var parms = new IncidentParms { target = map, faction = Find.FactionManager.FirstHostile, points = 200f };
        Assert.True(new IncidentWorker_Raid().TryGenerateRaidInfo(parms, out var pawns));
        // At least one generated raider must already ride an animal.
        Assert.Contains(pawns, p => Component.GetRideForRider(p)?.Mount.RaceProps.Animal == true);
    }

    [Fact]
    public void Job15_EnemyRiderPursuesThenChargesColonist()
    {
        var map = Host.NewGame(80);
        var colonist = Host.Spawn(map, "Human", 40, 45);
        var raider = MountedRider(map, 40, 10, Find.FactionManager.FirstHostile);
        // The only animal on this map is the horse spawned beside the raider.
        MountedRaidCavalryService.StartEnemyRide(raider, map.mapPawns.AllPawns.First(p => p.RaceProps.Animal));
        Assert.NotNull(Component.GetRideForRider(raider));

        // The raid's AI sets the raider on the colonist: on cooldown its mount pursues, then it charges.
        raider.mindState.enemyTarget = colonist;
        // StartJob is used rather than an ordered job, as the raid's own AI would start it.
        raider.jobs.StartJob(JobMaker.MakeJob(JobDefOf.AttackMelee, colonist));
        var mount = Component.GetRideForRider(raider).Mount;
        // While the charge is on its initial cooldown, the mount pursues the colonist with a Goto
        // job.
        Assert.Equal(JobDefOf.Goto, mount.jobs.curJob?.def);
        Assert.Same(colonist, mount.jobs.curJob.targetA.Thing);
        mount.jobs.EndCurrentJob(JobCondition.InterruptForced);
        raider.jobs.EndCurrentJob(JobCondition.InterruptForced);
        // Both jobs were ended above, so after exactly the initial cooldown the next attack order
        // starts fresh.
        Host.Ticks(MountedRaidCavalryService.ResolveEnemyInitialChargeCooldownTicks());
        // Each attack order rolls the charge chance once.
        for (var order = 0; order < 30 && raider.jobs.curJob?.def != JobDefOf_Riding.Riding_MountedCharge; order++)
        {
            // Thirty orders make failure from unlucky rolls unlikely, yet the test still fails if
            // the charge never fires.
            raider.jobs.StartJob(JobMaker.MakeJob(JobDefOf.AttackMelee, colonist));
        }
        Assert.Equal(JobDefOf_Riding.Riding_MountedCharge, raider.jobs.curJob?.def);
        Assert.Same(colonist, raider.jobs.curJob.targetA.Thing);
    }

    [Fact]
    public void ChargeImpactHitsOnlyHostilesWithSettingsFactorAndCrushesInCluster()
    {
        var map = Host.NewGame();
        var rider = MountedRider(map, 10, 10);
        var mount = Component.GetRideForRider(rider).Mount;
        // The same 0.1 factor goes into ResolveChargeDamage below, so the expected damage follows
        // this setting.
        Component.SettingsData.PlayerChargeDamageMassFactor = 0.1f;
        var friend = Host.Spawn(map, "Human", 11, 10);
        // The friendly pawn belongs to the player's faction, so the impact returns false and
        // leaves its 100 hit points.
        Assert.False(MountedChargeService.TryApplyChargeImpact(rider, mount, friend, new IntVec3(9, 0, 10), new IntVec3(10, 0, 10)));
        Assert.Equal(100, friend.HitPoints);

        var enemy = Host.Spawn(map, "Human", 11, 10, Find.FactionManager.FirstHostile);
        Assert.True(MountedChargeService.TryApplyChargeImpact(rider, mount, enemy, new IntVec3(9, 0, 10), new IntVec3(10, 0, 10), clusterChargeActive: true));
        // The expected damage uses the literal 250 and 60 with the 0.1 factor. The impact must
        // compute the same value for this rider and horse, rounded with RoundToInt and taken off
        // 100.
        var damage = MountedChargeService.ResolveChargeDamage(250f, 60f, 0.1f);
        Assert.Equal(100 - UnityEngine.Mathf.RoundToInt(damage), enemy.HitPoints);
        Assert.True(enemy.stances.stunner.Stunned);
        Assert.True(HasHediff(enemy, "Riding_ChargeImpact"));
        // The crush hediff is expected because clusterChargeActive was passed as true.
        Assert.True(HasHediff(enemy, "Riding_ChargeCrush"));
    }

    [Fact]
    public void Job12_WeaponChangeUpdatesCavalryChargeStateAround()
    {
        var map = Host.NewGame(60);
        // Four armed riders in adjacent cells from x 10 to 13; the charge-state hediff appears
        // without any explicit update call.
        var riders = Enumerable.Range(0, 4).Select(i => MountedRider(map, 10 + i, 10)).ToList();
        Assert.True(HasHediff(riders[0], "Riding_CavalryCharge"));
        // Disarming the rider three cells away is enough to remove the state from riders[0].
        riders[3].equipment.Remove(riders[3].equipment.Primary);
        Assert.False(HasHediff(riders[0], "Riding_CavalryCharge"));
    }
}
