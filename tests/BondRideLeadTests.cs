/*
 * Drives bonding, mounting, dismounting, leading and recall the way a player does: entries from
 * the right-click menu built by Host.RightClick, and gizmos pressed through Host.Click. Results
 * are then read back from the shared RidingGameComponent. Each test calls Setup, which starts a
 * new game, so bonds and rides from earlier tests do not carry over. Tests that need pawns to walk
 * advance game time with Host.Ticks before checking.
 */
using System.Linq;
using Riding.Game;
using RimWorld;
using Verse;
using Xunit;

namespace Riding.Tests;

public class BondRideLeadTests
{
    /// <summary>
    /// Menu entries are matched against these constants exactly, so they must equal the labels the
    /// mod builds.
    /// </summary>
    private const string BondLabel = "\u7f81\u7ef1\u5750\u9a91";
    private const string MountLabel = "\u4e0a\u5750\u9a91";
    /// <summary>
    /// Read through Instance on every access rather than stored, so a test never holds a reference
    /// from an earlier game.
    /// </summary>
    private static RidingGameComponent Component => RidingGameComponent.Instance;

    /// <summary>
    /// The human at (5,5) and the horse at (10,5) stand five cells apart on one row, so mounting
    /// needs a walk.
    /// </summary>
    private static (Map map, Pawn rider, Pawn horse) Setup()
    {
        var map = Host.NewGame();
        return (map, Host.Spawn(map, "Human", 5, 5), Host.Spawn(map, "Horse", 10, 5));
    }

    private static void Mount(Pawn rider, Pawn horse)
    {
        // First throws when no entry has exactly MountLabel, which is how a disabled entry differs
        // (see the occupied-mount test). The 200 ticks cover the five-cell walk and the mount-up.
        Host.RightClick(rider, horse.Position).First(o => o.Label == MountLabel).Chosen();
        Host.Ticks(200);
    }

    [Fact]
    public void Job5_BondOptionBondsAndRefusalIsMessaged()
    {
        var (map, rider, horse) = Setup();
        Host.RightClick(rider, horse.Position).First(o => o.Label == BondLabel).Chosen();
        Assert.Same(horse, Component.GetBondedMount(rider));

        var other = Host.Spawn(map, "Human", 6, 6);
        var mare = Host.Spawn(map, "Horse", 7, 6);
        // The option is built before a third human bonds the mare, so choosing it afterwards
        // checks that the choice re-tests the bond instead of relying on the state at menu time.
        var staleOption = Host.RightClick(other, mare.Position).First(o => o.Label == BondLabel);
        Component.TryBond(Host.Spawn(map, "Human", 8, 8), mare, out _);
        staleOption.Chosen();
        Assert.Null(Component.GetBondedMount(other));
        // NewGame cleared Messages.Shown, so exactly one RejectInput message must come from this
        // refusal.
        Assert.Single(Messages.Shown, m => m.type == MessageTypeDefOf.RejectInput);
        // The horse is already bonded to rider, so other is offered no bond entry for it.
        Assert.DoesNotContain(Host.RightClick(other, horse.Position), o => o.Label == BondLabel);
    }

    [Fact]
    public void Job6_UnbondGizmosOnRiderAndMount()
    {
        var (_, rider, horse) = Setup();
        Component.TryBond(rider, horse, out _);
        Host.Click(rider, "\u89e3\u9664\u7f81\u7ef1");
        Assert.Null(Component.GetBondedMount(rider));

        Component.TryBond(rider, horse, out _);
        // Unbonding from the mount's side uses a different gizmo label than the rider's.
        Host.Click(horse, "\u53d6\u6d88\u7f81\u7ef1");
        Assert.Null(Component.GetBondedRider(horse));
    }

    [Fact]
    public void Job7_MountUpWalksToMountAndStartsRide()
    {
        var (_, rider, horse) = Setup();
        Mount(rider, horse);
        Assert.Same(horse, Component.GetRideForRider(rider)?.Mount);
        // Once mounted, the rider stands on the mount's cell.
        Assert.Equal(horse.Position, rider.Position);
    }

    [Fact]
    public void Job7_OccupiedAndForeignBondedMountsShowDisabledEntriesWithReason()
    {
        var (map, rider, horse) = Setup();
        var owner = Host.Spawn(map, "Human", 12, 5);
        Component.TryBond(owner, horse, out _);
        // Exactly one mount entry exists; its label only starts with MountLabel, and the next two
        // assertions require it to be disabled and longer than the plain label.
        var entry = Host.RightClick(rider, horse.Position).Single(o => o.Label.StartsWith(MountLabel));
        Assert.True(entry.Disabled);
        Assert.NotEqual(MountLabel, entry.Label);

        // The owner can no longer use its hands: the mount may be used temporarily.
        owner.health.AddHediff(new HediffDef { defName = "Test_NoHands", stages = { new HediffStage { capMods = { new PawnCapacityModifier { capacity = PawnCapacityDefOf.Manipulation, offset = -1f } } } } });
        // Mount matches the exact label, so this also shows the entry is no longer in its disabled
        // form.
        Mount(rider, horse);
        Assert.Same(horse, Component.GetRideForRider(rider)?.Mount);
    }

    [Fact]
    public void Job8_DismountGizmoEndsRideBesideMount()
    {
        var (_, rider, horse) = Setup();
        Mount(rider, horse);
        Host.Click(rider, "\u4e0b\u9a6c");
        Host.Ticks(5);
        Assert.Null(Component.GetRideForRider(rider));
        // After dismounting, the rider stands within two cells of the horse but not on its cell.
        Assert.True(rider.Position.InHorDistOf(horse.Position, 2f));
        Assert.NotEqual(horse.Position, rider.Position);
    }

    [Fact]
    public void Job9_LeadOptionMakesMountFollowAndReleaseEndsIt()
    {
        var (_, rider, horse) = Setup();
        // The lead entry is matched by a label prefix, not by the whole label.
        Host.RightClick(rider, horse.Position).First(o => o.Label.StartsWith("\u7275\u5f15")).Chosen();
        Host.Ticks(200);
        Assert.Same(horse, Component.GetLeadForLeader(rider)?.Mount);

        rider.jobs.TryTakeOrderedJob(Verse.AI.JobMaker.MakeJob(JobDefOf.Goto, new IntVec3(25, 0, 20)));
        // An ordered Goto to (25,20) plus 600 ticks gives the led horse time to follow; it must
        // end within three cells of the rider.
        Host.Ticks(600);
        Assert.True(horse.Position.InHorDistOf(rider.Position, 3f));

        Host.Click(rider, "\u89e3\u9664\u7275\u5f15");
        Assert.Null(Component.GetLeadForLeader(rider));
    }

    [Fact]
    public void Job10_RecallSendsBondedMountAndRiderMountsOnArrival()
    {
        var (_, rider, horse) = Setup();
        Component.TryBond(rider, horse, out _);
        // The recall record exists as soon as the gizmo is pressed, and is cleared once the bonded
        // horse arrives and the ride begins within 300 ticks.
        Host.Click(rider, "\u5feb\u6377\u5750\u9a91");
        Assert.NotNull(Component.GetRecallForRider(rider));
        Host.Ticks(300);
        Assert.Null(Component.GetRecallForRider(rider));
        Assert.Same(horse, Component.GetRideForRider(rider)?.Mount);
    }
}
