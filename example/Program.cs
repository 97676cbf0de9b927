// The host's part only: load the mod folder as the game does, start a game with a colonist and a
// horse, then act as the player (bond, mount up, order a move, dismount) and print what the mod did.
using System;
using System.IO;
using System.Linq;
using Riding;
using Riding.Game;
using RimWorld;
using UnityEngine;
using Verse;

// Climbs from the build output folder until it reaches a folder that holds About/About.xml, and
// treats that folder as the mod root to load.
var folder = new DirectoryInfo(AppContext.BaseDirectory);
while (!File.Exists(Path.Combine(folder.FullName, "About", "About.xml"))) folder = folder.Parent;
Log.Quiet = true;
LoadedModManager.LoadMod(folder.FullName, typeof(RidingMod).Assembly);

var game = new Verse.Game();
var map = game.AddMap(30);
game.FinalizeInit();
var colonist = PawnGenerator.GeneratePawn(DefDatabase<PawnKindDef>.GetNamed("Human"), Faction.OfPlayer);
colonist.Name = "Alice";
var horse = PawnGenerator.GeneratePawn(DefDatabase<PawnKindDef>.GetNamed("Horse"), Faction.OfPlayer);
// Passing true completes every Tameness step at once rather than adding a single step.
horse.training.Train(TrainableDefOf.Tameness, null, true);
GenSpawn.Spawn(colonist, new IntVec3(5, 0, 5), map);
GenSpawn.Spawn(horse, new IntVec3(10, 0, 5), map);

// Prints both positions, the colonist's bonded mount and the mount she is riding, with "-" where
// either is missing, then her inspect string with every line indented by two spaces.
void Show(string step)
{
    var component = RidingGameComponent.Instance;
    Console.WriteLine($"{step}: Alice at {colonist.Position}, horse at {horse.Position}; bonded mount: {component.GetBondedMount(colonist)?.LabelShort ?? "-"}, riding: {component.GetRideForRider(colonist)?.Mount?.LabelShort ?? "-"}");
    var inspect = colonist.GetInspectString();
    if (!string.IsNullOrEmpty(inspect)) Console.WriteLine("  " + inspect.Replace("\n", "\n  "));
}

// Builds the right-click menu for the colonist alone on the given cell, lists the labels of every
// option, then picks the one with the exact label; First throws if no option matches.
void RightClick(IntVec3 cell, string label)
{
    var selected = new System.Collections.Generic.List<Pawn> { colonist };
    var click = cell.ToVector3Shifted();
    var options = FloatMenuMakerMap.GetOptions(selected, click, new FloatMenuContext(selected, click, map));
    Console.WriteLine($"Right-click {cell}: {string.Join(" | ", options.Select(o => o.Label))}");
    options.First(o => o.Label == label).Chosen();
}

Show("Start");
RightClick(horse.Position, "\u7f81\u7ef1\u5750\u9a91");
Show("Bond");
RightClick(horse.Position, "上坐骑");
// Gives the mount-up job 300 ticks to run before the state is printed.
Find.TickManager.DoTicks(300);
Show("Mount up");
RightClick(new IntVec3(20, 0, 15), "前往这里");
// Gives the ordered walk 600 ticks, enough for several cells at either pawn's speed.
Find.TickManager.DoTicks(600);
Show("Move");
var dismount = colonist.GetGizmos().OfType<Command>().First(g => g.defaultLabel == "下马");
dismount.ProcessInput(Event.current);
Find.TickManager.DoTicks(60);
Show("Dismount");
// Every message sent through Messages is kept in Shown, so this replays them all in order.
foreach (var line in Messages.Shown) Console.WriteLine($"Message: {line.text}");
