/*
 * Starts one game and checks that the mod booted: at least fifteen Harmony patches owned by
 * RidingBootstrap.HarmonyId, including StartJob and GetOptions, plus settings, the game component
 * and the charge texture.
 */
using System.Linq;
using HarmonyLib;
using Riding.Game;
using Verse;
using Xunit;

namespace Riding.Tests;

public class BootTests
{
    [Fact]
    public void Job1_BootAppliesPatchesAndGameHoldsComponent()
    {
        Host.NewGame();
        var patched = Harmony.GetAllPatchedMethods().Where(m => Harmony.GetPatchInfo(m).Owners.Contains(RidingBootstrap.HarmonyId)).ToList();
        Assert.Contains(patched, m => m.Name == "StartJob");
        Assert.Contains(patched, m => m.Name == "GetOptions");
        Assert.True(patched.Count >= 15);
        Assert.NotNull(RidingMod.Settings);
        Assert.NotNull(RidingGameComponent.Instance);
        Assert.NotNull(UI.RidingCommandTex.Charge);
    }
}
