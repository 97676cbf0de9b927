/*
 * Exercises the riding rule functions directly with fixed inputs: bond permission, mount
 * qualification, forced dismount, charge range and hit limits, cluster charge, raid cavalry share,
 * job classification, movement log throttling, whitelist filtering, status text and rider
 * attachment offsets. Each test calls one static function and compares its result with an expected
 * value. Where several checks could fire at once, the rows fix which check wins, so these tests
 * pin the order of checks as well as their results.
 */
using Riding.Debug;
using Riding.Game;
using Riding.Rendering;
using Riding.Rules;
using Riding.Settings;
using Riding.UI;
using Xunit;

namespace Riding.Tests;

public class RulesTests
{
    /// <summary>
    /// The rows fix the order of checks. An unbonded mount is allowed outright. A bonded mount is
    /// allowed for its owner. A non-owner gets temporary use when the owner's manipulation is zero.
    /// Otherwise use is refused as bonded to another owner.
    /// </summary>
    [Theory]
    [InlineData(false, false, false, true, false, "UnbondedMount")]
    [InlineData(true, true, false, true, false, "Owner")]
    [InlineData(true, false, true, true, true, "OwnerManipulationZero")]
    [InlineData(true, false, false, false, false, "BondedToAnotherOwner")]
    public void BondPermissionChecksRunInOrder(bool mountHasBond, bool ownedByRider, bool ownerManipulationZero, bool allowed, bool temporary, string reason)
    {
        // The first snapshot argument is false in every row, so its effect is not exercised here.
        var result = BondPermissionService.EvaluateUse(new BondUseSnapshot(false, mountHasBond, ownedByRider, ownerManipulationZero));
        Assert.Equal(new BondPermissionResult(allowed, temporary, reason), result);
    }

    /// <summary>
    /// The second row shows that the downed flag alone gives the same reason as the first flag
    /// being false. With the basics met, 1 of 3 steps gives the tameness reason while 3 of 3 gives
    /// OK, so tameness is checked only after the basics.
    /// </summary>
    [Theory]
    [InlineData(true, true, true, true, false, false, 3, 3, "OK")]
    [InlineData(true, true, true, true, false, true, 3, 3, "TargetNotQualifiedMount")]
    [InlineData(false, true, true, true, false, false, 3, 3, "TargetNotQualifiedMount")]
    [InlineData(true, true, true, true, false, false, 1, 3, "MountTamenessTooLow")]
    public void MountQualificationReasonChecksBasicsBeforeTameness(bool player, bool animal, bool training, bool rideable, bool dead, bool downed, int steps, int total, string reason)
    {
        Assert.Equal(reason, RidingRuntime.ResolveMountQualificationReason(player, animal, training, rideable, dead, downed, steps, total));
    }

    [Fact]
    public void ForcedDismountReasonPrefersMostSerious()
    {
        // Each row has the first flag set. Adding the second flag yields MountDowned and adding
        // the third yields MountDead, so the later, more serious flags take precedence.
        Assert.Equal(ForceDismountReason.MountDead, AutoDismountPolicy.GetForcedReason(true, true, true));
        Assert.Equal(ForceDismountReason.MountDowned, AutoDismountPolicy.GetForcedReason(true, true, false));
        Assert.Equal(ForceDismountReason.ManipulationZero, AutoDismountPolicy.GetForcedReason(true, false, false));
        Assert.Equal(ForceDismountReason.None, AutoDismountPolicy.GetForcedReason(false, false, false));
    }

    /// <summary>
    /// Both ends of the range are accepted: 20 and 100 pass, while 19.9 and 100.1 fail. Without a
    /// melee weapon even 50, inside the range, is refused.
    /// </summary>
    [Theory]
    [InlineData(true, 19.9f, false)]
    [InlineData(true, 20f, true)]
    [InlineData(true, 100f, true)]
    [InlineData(true, 100.1f, false)]
    [InlineData(false, 50f, false)]
    public void ChargeRangeIsInclusiveAndNeedsMeleeWeapon(bool melee, float distance, bool expected)
    {
        Assert.Equal(expected, MountedChargeService.CanCharge(melee, distance));
    }

    [Fact]
    public void ChargeHitLimitGrowsWithClusterUpToCap()
    {
        // Without the cluster flag the limit is 3 even with a count of 5. With the flag, a count
        // of 2 gives 5, and a count of 20 is held at the cap of 10.
        Assert.Equal(3, MountedChargeService.ResolveChargeHitLimit(false, 5));
        Assert.Equal(5, MountedChargeService.ResolveChargeHitLimit(true, 2));
        Assert.Equal(10, MountedChargeService.ResolveChargeHitLimit(true, 20));
    }

    [Fact]
    public void ClusterChargeNeedsFourOnBothCounts()
    {
        // The pair 6 and 3 fails because the second count is below four. The pair 4 and 4 is the
        // smallest passing pair shown.
        Assert.False(MountedFormationCombatService.ShouldApplyCavalryCharge(6, 3));
        Assert.True(MountedFormationCombatService.ShouldApplyCavalryCharge(4, 4));
    }

    /// <summary>
    /// Ten raiders allow 3 mounted, zero allow zero, and a single raider still allows 1 rather than
    /// rounding down to zero.
    /// </summary>
    [Theory]
    [InlineData(0, 0)]
    [InlineData(1, 1)]
    [InlineData(10, 3)]
    public void RaidMountsAtMostThreeTenthsOfRaiders(int raiders, int mounted)
    {
        Assert.Equal(mounted, MountedRaidCavalryService.ResolveMaxMountedRaiders(raiders));
    }

    /// <summary>
    /// GotoAttack classifies as Move rather than Attack, so the move match is tried before the
    /// attack match. A whitespace name falls through to Other.
    /// </summary>
    [Theory]
    [InlineData("Goto", OrderedJobKind.Move)]
    [InlineData("GotoAttack", OrderedJobKind.Move)]
    [InlineData("AttackMelee", OrderedJobKind.Attack)]
    [InlineData("HaulToCell", OrderedJobKind.Haul)]
    [InlineData(" ", OrderedJobKind.Other)]
    public void JobClassificationOrder(string defName, OrderedJobKind kind)
    {
        Assert.Equal(kind, MountedJobClassifier.ClassifyJobDefName(defName));
    }

    /// <summary>
    /// When disabled, nothing logs even after 2000 ticks. A drafted, non-diverged rider stays quiet
    /// at 100 ticks since the last log but logs at 120. An undrafted rider logs after 30 ticks.
    /// Divergence logs just one tick later.
    /// </summary>
    [Theory]
    [InlineData(false, 2000, 0, false, true, false)]
    [InlineData(true, 1100, 1000, true, false, false)]
    [InlineData(true, 1120, 1000, true, false, true)]
    [InlineData(true, 1030, 1000, false, false, true)]
    [InlineData(true, 1001, 1000, true, true, true)]
    public void MovementLogThrottle(bool enabled, int tick, int last, bool drafted, bool diverged, bool expected)
    {
        Assert.Equal(expected, RidingLogger.ShouldLogRideMovement(enabled, tick, last, drafted, diverged));
    }

    [Fact]
    public void WhitelistCandidatesExcludeItemsBuildingsAndNamedExclusions()
    {
        // Setting only the sixth flag excludes the candidate, and the name KiiroFox is excluded
        // even with the accepted flags of the first call.
        Assert.True(WhitelistCandidateService.ShouldIncludeCandidate(true, true, false, false, false, false, "Horse"));
        Assert.False(WhitelistCandidateService.ShouldIncludeCandidate(true, true, false, false, false, true, "Horse"));
        Assert.False(WhitelistCandidateService.ShouldIncludeCandidate(true, true, false, false, false, false, "KiiroFox"));
    }

    [Fact]
    public void StatusLinesSkipMissingPartsAndTrimEnd()
    {
        // The null first part and the whitespace third part produce no line. The true flag appends
        // the temporary-use line, and no trailing newline is left. All-empty input yields an empty
        // string.
        Assert.Equal("当前骑乘：马\n临时使用中（主人失去操控能力）".Replace("\n", System.Environment.NewLine),
            RidingStatusFormatter.BuildRiderStatus(new RidingStatusSnapshot(null, "马", " ", true)));
        Assert.Equal("", RidingStatusFormatter.BuildRiderStatus(new RidingStatusSnapshot(null, null, null, false)));
    }

    [Fact]
    public void AttachmentUsesFacingOffsetAndFallsBackToGeneralWhenOverrideFacingDisabled()
    {
        var baseline = new AttachmentBaseline("Horse", 1f, 2f, 2f, 1);
        var general = new AttachmentTuning { EastEnabled = true, EastHorizontal = 0.3f, EastLayer = 0.1f, Forward = 0.5f };
        // With the override flag false, the general tuning supplies the east horizontal 0.3.
        // Forward is a baseline-derived 0.56 plus the general Forward of 0.5, height comes out as
        // 0.44, and Source reports General.
        var result = AttachmentCalculator.Calculate(baseline, general, new AttachmentTuning(), false);
        Assert.Equal(0.3f, result.Horizontal);
        Assert.Equal(0.56f + 0.5f, result.Forward, 3);
        Assert.Equal(0.44f, result.Height, 3);
        Assert.Equal("General", result.Source);

        // With the override flag true but the override's east facing disabled, horizontal still
        // comes from the general 0.3. Forward takes the override's 1 on top of 0.56, and Source
        // reports AnimalOverride.
        var fallback = AttachmentCalculator.Calculate(baseline, general, new AttachmentTuning { Forward = 1f, EastEnabled = false }, true);
        Assert.Equal(0.3f, fallback.Horizontal);
        Assert.Equal(0.56f + 1f, fallback.Forward, 3);
        Assert.Equal("AnimalOverride", fallback.Source);
    }
}
