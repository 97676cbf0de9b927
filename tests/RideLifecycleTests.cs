/*
 * Follows a ride through its life: the mount carrying the rider's move orders, mount jobs that are
 * refused, events that end a ride, and saving and loading. Riding() bonds a human and a horse one
 * cell apart and gives the rider an ordered mount-up job. It fails at once if no ride exists after
 * 60 ticks, so every test starts mounted.
 */
using System.IO;
using System.Linq;
using Riding.Defs;
using Riding.Game;
using RimWorld;
using Verse;
using Verse.AI;
using Xunit;

namespace Riding.Tests;

public class RideLifecycleTests
{
    private static RidingGameComponent Component => RidingGameComponent.Instance;

    private static (Map map, Pawn rider, Pawn horse) Riding()
    {
        var map = Host.NewGame();
        var rider = Host.Spawn(map, "Human", 5, 5);
        var horse = Host.Spawn(map, "Horse", 6, 5);
        Component.TryBond(rider, horse, out _);
        rider.jobs.TryTakeOrderedJob(JobMaker.MakeJob(JobDefOf_Riding.Riding_MountUp, horse));
        Host.Ticks(60);
        Assert.NotNull(Component.GetRideForRider(rider));
        return (map, rider, horse);
    }

    [Fact]
    public void Job11_MoveOrderToRiderIsCarriedByMountCellByCell()
    {
        var (_, rider, horse) = Riding();
        var target = new IntVec3(20, 0, 12);
        // The move order goes to the rider. Within 30 ticks the horse holds the Goto and both
        // share a cell.
        rider.jobs.TryTakeOrderedJob(JobMaker.MakeJob(JobDefOf.Goto, target));
        Host.Ticks(30);
        Assert.Equal(JobDefOf.Goto, horse.jobs.curJob?.def);
        Assert.Equal(horse.Position, rider.Position);
        // 600 ticks are enough to reach (20,12) from about (6,5), and both pawns must end exactly
        // on the target.
        Host.Ticks(600);
        Assert.Equal(target, horse.Position);
        Assert.Equal(target, rider.Position);
    }

    [Fact]
    public void Job11_MountsOwnUnforcedMovesAndCombatWaitAreBlocked()
    {
        var (_, _, horse) = Riding();
        // The horse's own Goto is refused, and so is a combat wait even when marked playerForced.
        horse.jobs.StartJob(JobMaker.MakeJob(JobDefOf.Goto, new IntVec3(15, 0, 15)));
        Assert.NotEqual(JobDefOf.Goto, horse.jobs.curJob?.def);
        var wait = JobMaker.MakeJob(JobDefOf.Wait_Combat);
        wait.playerForced = true;
        horse.jobs.StartJob(wait);
        Assert.NotEqual(JobDefOf.Wait_Combat, horse.jobs.curJob?.def);
    }

    [Fact]
    public void Job12_DownedKilledOrDespawnedPartnerEndsRide()
    {
        var (_, rider, horse) = Riding();
        // Movement offset by -1 downs the horse, and the ride must end at once with no ticks run.
        horse.health.AddHediff(new HediffDef { defName = "Test_Legless", stages = { new HediffStage { capMods = { new PawnCapacityModifier { capacity = PawnCapacityDefOf.Moving, offset = -1f } } } } });
        Assert.Null(Component.GetRideForRider(rider));

        (_, rider, horse) = Riding();
        rider.Kill(null);
        // After the rider dies, the ride is gone when looked up from the mount's side too.
        Assert.Null(Component.GetRideForMount(horse));

        (_, rider, horse) = Riding();
        horse.DeSpawn();
        Assert.Null(Component.GetRideForRider(rider));
    }

    [Fact]
    public void Job12_RiderManipulationZeroForcesDismount()
    {
        var (map, rider, _) = Riding();
        // He rides in the middle of a group of three, so his dismount refreshes their formation.
        Component.StartRide(Host.Spawn(map, "Human", 5, 5), Host.Spawn(map, "Horse", 5, 5));
        Component.StartRide(Host.Spawn(map, "Human", 7, 5), Host.Spawn(map, "Horse", 7, 5));
        // With debug logging on, the ride end is logged. Single requires exactly one RideEnd line
        // even though the other riders' formation is refreshed; NewGame cleared Log.Lines.
        Component.SettingsData.EnableDebugLogging = true;
        rider.health.AddHediff(new HediffDef { defName = "Test_NoHands", stages = { new HediffStage { capMods = { new PawnCapacityModifier { capacity = PawnCapacityDefOf.Manipulation, offset = -1f } } } } });
        Assert.Null(Component.GetRideForRider(rider));
        Assert.Single(Log.Lines, l => l.Contains("RideEnd"));
    }

    [Fact]
    public void Job18_SaveAndLoadRestoresBondsAndRides()
    {
        var (_, rider, horse) = Riding();
        // A GUID in the file name keeps separate runs from sharing a save file.
        var path = Path.Combine(Path.GetTempPath(), "riding-save-" + System.Guid.NewGuid().ToString("N") + ".xml");
        GameDataSaveLoader.SaveGame(path);
        GameDataSaveLoader.LoadGame(path);
        // Same asserts identity: after loading, the component must refer to the loaded pawns, not
        // copies.
        Assert.Same(horse, Component.GetBondedMount(rider));
        Assert.Same(horse, Component.GetRideForRider(rider)?.Mount);
        Assert.Same(rider, Component.GetRideForMount(horse)?.Rider);
    }

    [Fact]
    public void Job12_SleepIsBlockedForDraftedOwnersMountAndEndsRideOtherwise()
    {
        // A job def named LayDown with a waiting driver, used below for both the mount's and the
        // rider's sleep job.
        var layDown = new JobDef { defName = "LayDown", driverClass = typeof(JobDriver_Wait) };
        var (_, rider, horse) = Riding();
        rider.drafter.Drafted = true;
        // While its owner is drafted, the mount's sleep job is refused and the ride goes on.
        horse.jobs.StartJob(JobMaker.MakeJob(layDown));
        Assert.NotEqual(layDown, horse.jobs.curJob?.def);
        Assert.NotNull(Component.GetRideForRider(rider));

        rider.drafter.Drafted = false;
        // Once undrafted, the rider's own sleep job starts and ends the ride.
        rider.jobs.StartJob(JobMaker.MakeJob(layDown));
        Assert.Equal(layDown, rider.jobs.curJob?.def);
        Assert.Null(Component.GetRideForRider(rider));
    }
}
