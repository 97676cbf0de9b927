// Test helper: plays the host's part once per run (loads the mod folder as the game does), then
// starts a fresh game with a map for each test, and spawns pawns made by the host's generator.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Riding;
using RimWorld;
using Verse;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Riding.Tests;

public static class Host
{
    private static bool booted;

    public static string ModFolder
    {
        get
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "About", "About.xml"))) dir = dir.Parent;
            return dir.FullName;
        }
    }

    public static void Boot()
    {
        if (booted) return;
        booted = true;
        Log.Quiet = true;
        LoadedModManager.ConfigFolder = Path.Combine(Path.GetTempPath(), "RidingTests-" + Guid.NewGuid().ToString("N"));
        LoadedModManager.LoadMod(ModFolder, typeof(RidingMod).Assembly);
    }

    /// <summary>A new game with one square map, initialised as the game does.</summary>
    public static Map NewGame(int size = 40)
    {
        Boot();
        Log.Lines.Clear();
        Messages.Shown.Clear();
        Find.Selector.SelectedPawns.Clear();
        var game = new Verse.Game();
        var map = game.AddMap(size);
        game.FinalizeInit();
        return map;
    }

    public static Pawn Spawn(Map map, string kind, int x, int z, Faction faction = null)
    {
        var pawn = PawnGenerator.GeneratePawn(DefDatabase<PawnKindDef>.GetNamed(kind), faction ?? Faction.OfPlayer);
        if (pawn.training != null) pawn.training.Train(TrainableDefOf.Tameness, null, true);
        GenSpawn.Spawn(pawn, new IntVec3(x, 0, z), map);
        return pawn;
    }

    public static void Ticks(int count) => Find.TickManager.DoTicks(count);

    /// <summary>The entries of the right-click menu for the selected pawn at a cell.</summary>
    public static List<FloatMenuOption> RightClick(Pawn selected, IntVec3 cell)
    {
        var pawns = new List<Pawn> { selected };
        var click = cell.ToVector3Shifted();
        return FloatMenuMakerMap.GetOptions(pawns, click, new FloatMenuContext(pawns, click, selected.Map));
    }

    public static Command Gizmo(Pawn pawn, string label) =>
        pawn.GetGizmos().OfType<Command>().FirstOrDefault(c => c.defaultLabel == label);

    public static void Click(Pawn pawn, string label) => Gizmo(pawn, label).ProcessInput(UnityEngine.Event.current);
}
