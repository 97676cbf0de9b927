/*
 * Runs the riding mod inside a game host and checks it through its visible effects: settings
 * window controls, whitelist editing, saved global defaults, rider drawing and the lead rope,
 * inspect text, and debug logging. Draw renders the settings window once, reacting to one click or
 * slide chosen by label, and records the labels and boxes drawn, so tests read the window's state
 * from that record. Settings data is read through the current game component, so each test starts
 * a game, through Host.NewGame or Ride, before touching Data.
 */
using System.IO;
using System.Linq;
using Riding.Game;
using RimWorld;
using UnityEngine;
using Verse;
using Xunit;

namespace Riding.Tests;

public class SettingsAndDrawingTests
{
    private static RidingMod Mod => LoadedModManager.GetMod<RidingMod>();
    /// <summary>
    /// Resolves through the current game component instance, so it reflects whichever game
    /// Host.NewGame created most recently.
    /// </summary>
    private static Riding.Settings.RidingSettingsData Data => RidingGameComponent.Instance.SettingsData;

    /// <summary>
    /// Clears the previous frame's record so asserts see only this frame. SlideLabel is reset
    /// afterwards so later frames do not move the same slider again.
    /// </summary>
    private static void Draw(string click = null, string slide = null, float to = 0f)
    {
        Widgets.Drawn.Clear();
        Widgets.Boxes.Clear();
        Widgets.ClickLabel = click;
        Widgets.SlideLabel = slide;
        Widgets.SlideTo = to;
        Mod.DoSettingsWindowContents(new Rect(0f, 0f, 800f, 600f));
        Widgets.SlideLabel = null;
    }

    /// <summary>
    /// The horse spawns one cell east of the rider, at (6,5), and the ride starts immediately.
    /// </summary>
    private static (Map map, Pawn rider, Pawn horse) Ride()
    {
        var map = Host.NewGame();
        var rider = Host.Spawn(map, "Human", 5, 5);
        var horse = Host.Spawn(map, "Horse", 6, 5);
        RidingGameComponent.Instance.StartRide(rider, horse);
        return (map, rider, horse);
    }

    [Fact]
    public void Job2_MountsTabControlsChangeSettings()
    {
        Host.NewGame();
        Draw("启用调试日志");
        Assert.True(Data.EnableDebugLogging);
        Draw(slide: "玩家冲锋伤害系数", to: 1.5f);
        Assert.Equal(1.5f, Data.PlayerChargeDamageMassFactor);
        // Clicking R returns the factor from 1.5 to 0.5, which shows 0.5 is that slider's reset
        // value.
        Draw("R");
        Assert.Equal(0.5f, Data.PlayerChargeDamageMassFactor);
        Draw(slide: "朝上横向", to: 2f);
        Assert.Equal(2f, Data.GetSelectedAnimalTuning().NorthHorizontal);
        Assert.Contains("形象预览", Widgets.Drawn);
        Assert.NotEmpty(Widgets.Boxes);
        // Resetting to the initial preset must undo the north horizontal set to 2 a few frames
        // earlier.
        Draw("重置为初始方案");
        Assert.NotEqual(2f, Data.GetSelectedAnimalTuning().NorthHorizontal);
    }

    [Fact]
    public void Job3_WhitelistTabAddsAndRemovesAnimalAndDecidesRiding()
    {
        var map = Host.NewGame();
        var rider = Host.Spawn(map, "Human", 5, 5);
        var cat = Host.Spawn(map, "Cat", 6, 5);
        // Before whitelisting, a cat does not qualify as a mount.
        Assert.False(RidingRuntime.IsQualifiedMount(cat));

        // The tab click takes effect in one frame, and the tab's content is drawn and recorded
        // only in the next.
        Draw("白名单设置");
        Draw();
        Assert.Contains("无", Widgets.Drawn);
        // The picker button is the label drawn right after the whitelist heading. Clicking it
        // opens a float menu, read as the last window on the stack.
        var picker = Widgets.Drawn[Widgets.Drawn.IndexOf("骑乘白名单") + 1];
        Draw(picker);
        var menu = (FloatMenu)Find.WindowStack.Windows.Last();
        menu.options.First(o => o.Label.Contains("(Cat)")).Chosen();
        Draw("加入白名单");
        Assert.Contains("Cat", Data.RideableWhitelistDefNames);
        Assert.True(RidingRuntime.IsQualifiedMount(cat));
        // Once whitelisted, right-clicking the cat's cell as the rider offers the option with this
        // label.
        Assert.Contains(Host.RightClick(rider, cat.Position), o => o.Label == "\u4e0a\u5750\u9a91");

        // Selects the Cat entry from the labels drawn after the current-whitelist heading, so
        // removal acts on the listed entry.
        Draw(Widgets.Drawn.Skip(Widgets.Drawn.IndexOf("当前白名单")).First(l => l.Contains("(Cat)")));
        Draw("移出白名单");
        Assert.DoesNotContain("Cat", Data.RideableWhitelistDefNames);
    }

    [Fact]
    public void Job4_GlobalSettingsPersistAndNewGameCopiesThem()
    {
        Host.Boot();
        RidingMod.Settings.GlobalDefaults.EnemyChargeDamageMassFactor = 1.25f;
        RidingMod.Settings.Write();
        // Changing the in-memory value after writing means the reloaded 1.25 can only have come
        // from the file.
        RidingMod.Settings.GlobalDefaults.EnemyChargeDamageMassFactor = 0.25f;
        var reloaded = LoadedModManager.ReadModSettings<RidingSettings>(Mod.Content.PackageId, nameof(RidingMod));
        Assert.Equal(1.25f, reloaded.GlobalDefaults.EnemyChargeDamageMassFactor);

        // A file written before animalOverrideFormatVersion existed gets its overrides upgraded.
        RidingMod.Settings.GlobalDefaults.AnimalOverrides["Horse"] = new Riding.Settings.AttachmentTuning { EastHorizontal = -0.5f };
        RidingMod.Settings.Write();
        RidingMod.Settings.GlobalDefaults.AnimalOverrides.Remove("Horse");
        var path = Path.Combine(LoadedModManager.ConfigFolder, $"Mod_{Mod.Content.PackageId}_{nameof(RidingMod)}.xml");
        File.WriteAllText(path, System.Text.RegularExpressions.Regex.Replace(File.ReadAllText(path), "<animalOverrideFormatVersion>.*?</animalOverrideFormatVersion>", ""));
        var horse = LoadedModManager.ReadModSettings<RidingSettings>(Mod.Content.PackageId, nameof(RidingMod)).GlobalDefaults.AnimalOverrides["Horse"];
        // Only EastHorizontal was set, and it survives as -0.5. The other three values appear only
        // because the reload upgraded an override lacking the version element.
        Assert.Equal((-0.5f, -0.85f, 0.7f, -1.4f), (horse.EastHorizontal, horse.EastForward, horse.WestHorizontal, horse.SouthForward));

        RidingMod.Settings.GlobalDefaults.EnemyChargeDamageMassFactor = 1.75f;
        Host.NewGame();
        Assert.Equal(1.75f, Data.EnemyChargeDamageMassFactor);
        // Puts back the value set earlier in this test after the new game has copied 1.75.
        RidingMod.Settings.GlobalDefaults.EnemyChargeDamageMassFactor = 0.25f;
    }

    [Fact]
    public void Job16_RiderDrawnOnMountAtTunedOffsetAndRopeFromMount()
    {
        var (map, rider, horse) = Ride();
        var renderer = rider.Drawer.renderer;
        // The first render captures a baseline location and shows the rider takes the horse's
        // rotation.
        renderer.RenderPawnAt(rider.DrawPos);
        var before = renderer.LastDrawLoc;
        Assert.Equal(horse.Rotation, renderer.LastRotation);

        Data.SelectedAnimalDefName = "Horse";
        // The tuning is edited as a clone and applied through SetSelectedAnimalTuning, which is
        // what the renderer then picks up.
        var tuning = Data.GetSelectedAnimalTuning().Clone();
        tuning.NorthEnabled = true;
        tuning.NorthHorizontal += 1f;
        Data.SetSelectedAnimalTuning(tuning);
        renderer.RenderPawnAt(rider.DrawPos);
        Assert.NotEqual(before, renderer.LastDrawLoc);

        // Seat height lifts the rider on screen (z) and leaves its draw order (y) alone.
        var seated = renderer.LastDrawLoc;
        tuning.Height += 0.5f;
        Data.SetSelectedAnimalTuning(tuning);
        renderer.RenderPawnAt(rider.DrawPos);
        Assert.Equal(seated.y, renderer.LastDrawLoc.y, 4);
        Assert.Equal(seated.z + 0.5f, renderer.LastDrawLoc.z, 4);

        var walker = Host.Spawn(map, "Human", 15, 15);
        var dog = Host.Spawn(map, "Horse", 16, 15);
        // Here the horse is led rather than ridden. Exactly one rope line is drawn from it, ending
        // at the walker's draw position.
        RidingGameComponent.Instance.StartLead(walker, dog);
        GenDraw.Lines.Clear();
        dog.roping.RopingDraw();
        Assert.Equal(walker.DrawPos, GenDraw.Lines.Single().b);
    }

    [Fact]
    public void Job17_InspectTextShowsRideAndBondOnBothPawns()
    {
        var (map, rider, horse) = Ride();
        // With the bond in place and its owner riding, both pawns name the ride and the rider, and
        // no temporary-use text appears.
        RidingGameComponent.Instance.TryBond(rider, horse, out _);
        Assert.Contains("当前骑乘", rider.GetInspectString());
        Assert.Contains(rider.LabelShort, horse.GetInspectString());
        Assert.DoesNotContain("临时使用中", rider.GetInspectString());

        // The owner loses its hands, so another colonist rides the bonded mount only temporarily.
        RidingGameComponent.Instance.EndRide(rider);
        // The hediff removes manipulation from the former rider, so another colonist's ride on the
        // bonded horse counts as temporary, and both pawns show it.
        rider.health.AddHediff(new HediffDef { defName = "Test_NoHands", stages = { new HediffStage { capMods = { new PawnCapacityModifier { capacity = PawnCapacityDefOf.Manipulation, offset = -1f } } } } });
        var other = Host.Spawn(map, "Human", 7, 5);
        RidingGameComponent.Instance.StartRide(other, horse);
        Assert.Contains("临时使用中", other.GetInspectString());
        Assert.Contains("临时使用中", horse.GetInspectString());
    }

    [Fact]
    public void Job19_DebugLoggingOnlyWhenEnabled()
    {
        var (_, rider, horse) = Ride();
        // With logging off, starting a ride writes nothing to the log.
        Assert.Empty(Log.Lines);

        Data.EnableDebugLogging = true;
        Data.EnableMovementDebugLogging = true;
        // The ride is ended and restarted so the start event happens with logging on, and one tick
        // then produces a movement line.
        RidingGameComponent.Instance.EndRide(rider);
        RidingGameComponent.Instance.StartRide(rider, horse);
        Host.Ticks(1);
        Assert.Contains(Log.Lines, l => l.Contains("RideStart"));
        Assert.Contains(Log.Lines, l => l.Contains("RideTick"));
    }
}
