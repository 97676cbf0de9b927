// Stand-in for the game (RimWorld's own layer): [DefOf] binding and the core defs the mod names,
// stats, factions, the draft, training, needs and memories, messages, pawn generation, raids, the
// map's float menu, and plain drawing helpers. It is not the game; each part does the plain work
// its callers need, so the mod's code can run outside the game.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using RimWorld;
using UnityEngine;
using Verse;
using Verse.AI;

// The mod imports these namespaces without calling into them; one plain type makes each exist.
namespace Verse.AI.Group { public class Lord { } }
namespace Verse.Sound { public static class SoundStarter { } }

namespace RimWorld.Planet
{
    public static class CaravanRideableUtility
    {
        public static bool IsCaravanRideable(this ThingDef def) => def?.race?.rideable == true;
        public static bool IsCaravanRideable(this Pawn pawn) => IsCaravanRideable(pawn?.def);
    }
}

namespace Verse
{
    public enum AltitudeLayer { MetaOverlays }

    public static class Altitudes
    {
        /// <summary>
        /// Every layer gets the same altitude of 10 here, whereas the game returns a separate
        /// height for each altitude layer.
        /// </summary>
        public static float AltitudeFor(AltitudeLayer layer) => 10f;
    }

    public static class ShaderDatabase
    {
        public static readonly Shader MetaOverlay = new Shader { name = "MetaOverlay" };
    }

    public static class SolidColorMaterials
    {
        public static Material NewSolidColorMaterial(Color color, Shader shader) => new Material { color = color, name = shader?.name };
    }

    /// <summary>Draws nothing; keeps the lines drawn since the list was last cleared.</summary>
    public static class GenDraw
    {
        public static readonly List<(Vector3 a, Vector3 b)> Lines = new List<(Vector3, Vector3)>();
        public static void DrawLineBetween(Vector3 a, Vector3 b, float altitude, Material mat = null, float lineWidth = 0.2f) => Lines.Add((a, b));
    }

    /// <summary>Draws nothing; keeps the cells rendered since the list was last cleared.</summary>
    public static class CellRenderer
    {
        public static readonly List<IntVec3> Cells = new List<IntVec3>();
        public static void RenderCell(IntVec3 c, Material mat) => Cells.Add(c);
    }
}

namespace Verse
{
    public class HediffCompProperties_Disappears : HediffCompProperties
    {
        /// <summary>
        /// Here this is one fixed tick count; in the game the property is a range, and each hediff
        /// draws its own count from it.
        /// </summary>
        public int disappearsAfterTicks;
        public HediffCompProperties_Disappears() { compClass = typeof(HediffComp_Disappears); }
    }

    /// <summary>Removes its hediff once it has lasted disappearsAfterTicks.</summary>
    public class HediffComp_Disappears : HediffComp
    {
        public int ticksElapsed;
        public int TicksLeft => ((HediffCompProperties_Disappears)props).disappearsAfterTicks - ticksElapsed;
        public override bool CompShouldRemove => TicksLeft <= 0;
        public override void CompPostTick() => ticksElapsed++;
        public void ResetElapsedTicks() => ticksElapsed = 0;
    }
}

namespace RimWorld
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefOfAttribute : Attribute { }

    public static class DefOfHelper
    {
        /// <summary>Fills each static field of every [DefOf] class with the def of the field's name.</summary>
        public static void RebindAllDefOfs()
        {
            foreach (var type in GenTypes.AllTypes.Where(t => t.IsDefined(typeof(DefOfAttribute), false)))
            {
                foreach (var field in type.GetFields(BindingFlags.Public | BindingFlags.Static))
                {
                    var def = DirectXmlLoader.FindDef(field.FieldType, field.Name);
                    if (def == null) Log.Error($"Failed to find {field.FieldType.Name} named {field.Name} for {type.Name}.");
                    field.SetValue(null, def);
                }
            }
        }
    }

    /// <summary>The game's own defs that the mod and the host name, made in code.</summary>
    public static class CoreDefs
    {
        public static void Create()
        {
            foreach (var (name, value) in new[] { ("Mass", 60f), ("MoveSpeed", 4.6f), ("AimingDelayFactor", 1f), ("IncomingDamageFactor", 1f),
                ("MeleeCooldownFactor", 1f), ("MeleeDamageFactor", 1f), ("MeleeHitChance", 1f), ("ShootingAccuracyPawn", 1f) })
            {
                DirectXmlLoader.AddDef(new StatDef { defName = name, defaultBaseValue = value });
            }
            DirectXmlLoader.AddDef(new PawnCapacityDef { defName = "Moving" });
            DirectXmlLoader.AddDef(new PawnCapacityDef { defName = "Manipulation" });
            DirectXmlLoader.AddDef(new DamageDef { defName = "Crush" });
            DirectXmlLoader.AddDef(new DamageDef { defName = "Blunt" });
            DirectXmlLoader.AddDef(new MessageTypeDef { defName = "RejectInput" });
            DirectXmlLoader.AddDef(new MessageTypeDef { defName = "PositiveEvent" });
            DirectXmlLoader.AddDef(new TrainableDef { defName = "Tameness", steps = 3 });
            DirectXmlLoader.AddDef(new JobDef { defName = "Goto", driverClass = typeof(JobDriver_Goto), reportString = "正在前往。" });
            DirectXmlLoader.AddDef(new JobDef { defName = "FollowRoper", driverClass = typeof(JobDriver_FollowRoper), reportString = "正在跟随。" });
            DirectXmlLoader.AddDef(new JobDef { defName = "AttackMelee", driverClass = typeof(JobDriver_AttackMelee), reportString = "正在近战攻击TargetA。" });
            DirectXmlLoader.AddDef(new JobDef { defName = "Wait_Combat", driverClass = typeof(JobDriver_Wait), reportString = "正在待命。" });
            var mass = DefDatabase<StatDef>.GetNamed("Mass");
            var speed = DefDatabase<StatDef>.GetNamed("MoveSpeed");
            var human = new ThingDef { defName = "Human", label = "人类", category = ThingCategory.Pawn, race = new RaceProperties { humanlike = true } };
            var horse = new ThingDef
            {
                defName = "Horse", label = "马", category = ThingCategory.Pawn, race = new RaceProperties { animal = true, rideable = true, baseBodySize = 2.4f },
                statBases = new List<StatModifier> { new StatModifier { stat = mass, value = 250f }, new StatModifier { stat = speed, value = 6f } },
            };
            var cat = new ThingDef { defName = "Cat", label = "猫", category = ThingCategory.Pawn, race = new RaceProperties { animal = true, baseBodySize = 0.3f } };
            foreach (var race in new[] { human, horse, cat })
            {
                race.race.thingDef = race;
                DirectXmlLoader.AddDef(race);
                DirectXmlLoader.AddDef(new PawnKindDef { defName = race.defName, label = race.label, race = race, combatPower = 40f });
            }
            DirectXmlLoader.AddDef(new ThingDef
            {
                defName = "MeleeWeapon_LongSword", label = "长剑", category = ThingCategory.Item, equipmentType = EquipmentType.Primary,
                Verbs = new List<VerbProperties> { new VerbProperties { meleeAttack = true } },
            });
            DirectXmlLoader.AddDef(new ThingDef
            {
                defName = "Gun_Revolver", label = "左轮手枪", category = ThingCategory.Item, equipmentType = EquipmentType.Primary,
                Verbs = new List<VerbProperties> { new VerbProperties() },
            });
        }
    }

    [DefOf] public static class JobDefOf { public static JobDef Goto, FollowRoper, AttackMelee, Wait_Combat; }
    [DefOf] public static class DamageDefOf { public static DamageDef Crush, Blunt; }
    [DefOf] public static class PawnCapacityDefOf { public static PawnCapacityDef Moving, Manipulation; }
    [DefOf] public static class MessageTypeDefOf { public static MessageTypeDef RejectInput, PositiveEvent; }
    [DefOf] public static class TrainableDefOf { public static TrainableDef Tameness; }
    [DefOf] public static class StatDefOf { public static StatDef Mass, MoveSpeed; }

    public class StatDef : Def
    {
        public float defaultBaseValue = 1f;
    }

    public class StatModifier
    {
        public StatDef stat;
        public float value;
    }

    public static class StatExtension
    {
        /// <summary>The def's base value plus the offsets of the pawn's hediffs, times their factors.</summary>
        public static float GetStatValue(this Thing thing, StatDef stat, bool applyPostProcess = true, int cacheStaleAfterTicks = -1)
        {
            // applyPostProcess and cacheStaleAfterTicks are ignored and nothing is cached; the
            // game runs the stat's own worker, which also counts gear and other sources, not only
            // the def and hediff stages.
            var value = thing.def?.GetStatValueAbstract(stat) ?? stat.defaultBaseValue;
            var stages = (thing as Pawn)?.health?.hediffSet.hediffs.Select(h => h.CurStage).Where(s => s != null).ToList() ?? new List<HediffStage>();
            value += stages.SelectMany(s => s.statOffsets).Where(m => m.stat == stat).Sum(m => m.value);
            foreach (var factor in stages.SelectMany(s => s.statFactors).Where(m => m.stat == stat)) value *= factor.value;
            return value;
        }
    }

    public enum QualityCategory { Awful, Poor, Normal, Good, Excellent, Masterwork, Legendary }

    [Flags]
    public enum DevelopmentalStage { None = 0, Newborn = 1, Baby = 2, Child = 4, Adult = 8 }

    /// <summary>A faction; the player's and any hostile one are enemies of each other.</summary>
    public class Faction : ILoadReferenceable
    {
        public string Name;
        public bool isPlayer;
        public bool hostileToPlayer;
        public static Faction OfPlayer => Find.FactionManager.OfPlayer;
        public bool IsPlayer => isPlayer;
        public bool HostileTo(Faction other) => other != null && other != this && (IsPlayer ? other.hostileToPlayer : hostileToPlayer && other.IsPlayer);
        public string GetUniqueLoadID() => "Faction_" + Name;
        public override string ToString() => Name;
    }

    public class FactionManager
    {
        public readonly List<Faction> AllFactions = new List<Faction> { new Faction { Name = "玩家", isPlayer = true }, new Faction { Name = "海盗", hostileToPlayer = true } };
        public Faction OfPlayer => AllFactions[0];
        public Faction FirstHostile => AllFactions.First(f => f.hostileToPlayer);
    }

    public static class GenHostility
    {
        public static bool HostileTo(this Thing a, Thing b) => a?.Faction != null && a.Faction.HostileTo(b?.Faction);
    }

    public class Pawn_DraftController
    {
        public readonly Pawn pawn;
        public Pawn_DraftController(Pawn pawn) { this.pawn = pawn; }
        public bool Drafted { get; set; }
    }

    public class TrainableDef : Def
    {
        public int steps = 1;
    }

    /// <summary>A value per def, the default where none was set.</summary>
    public class DefMap<D, V> where D : Def
    {
        private readonly Dictionary<D, V> values = new Dictionary<D, V>();
        public V this[D def]
        {
            get => values.TryGetValue(def, out var value) ? value : default;
            set => values[def] = value;
        }
    }

    public class Pawn_TrainingTracker
    {
        private readonly Pawn pawn;
        private readonly DefMap<TrainableDef, int> steps = new DefMap<TrainableDef, int>();
        private readonly DefMap<TrainableDef, bool> wantedTrainables = new DefMap<TrainableDef, bool>();
        public Pawn_TrainingTracker(Pawn pawn) { this.pawn = pawn; }
        /// <summary>
        /// Sets only the given trainable; the game's version also changes the trainables related to
        /// it.
        /// </summary>
        public void SetWantedRecursive(TrainableDef td, bool checkOn) => wantedTrainables[td] = checkOn;

        /// <summary>One training step, or every step when complete.</summary>
        public void Train(TrainableDef td, Pawn trainer, bool complete = false) =>
            steps[td] = complete ? td.steps : Math.Min(td.steps, steps[td] + 1);
    }

    public class Pawn_PlayerSettings
    {
        public Pawn Master;
    }

    public class ThoughtStage
    {
        public string label;
        public string description;
        public float baseMoodEffect;
    }

    public class ThoughtDef : Def
    {
        public Type thoughtClass = typeof(Thought_Memory);
        public float durationDays = 1f;
        public int stackLimit = 1;
        public List<ThoughtStage> stages = new List<ThoughtStage>();
    }

    public class Thought_Memory
    {
        public ThoughtDef def;
        public int age;
    }

    public class MemoryThoughtHandler
    {
        public readonly List<Thought_Memory> Memories = new List<Thought_Memory>();

        /// <summary>Adds the memory; at the def's stack limit the oldest one is renewed instead.</summary>
        public void TryGainMemory(ThoughtDef def, Pawn otherPawn = null)
        {
            // otherPawn is ignored, so memories about different pawns are not kept apart; the game
            // stores that pawn on the memory.
            var same = Memories.Where(m => m.def == def).ToList();
            if (same.Count >= def.stackLimit) same.OrderByDescending(m => m.age).First().age = 0;
            else Memories.Add((Thought_Memory)Activator.CreateInstance(def.thoughtClass ?? typeof(Thought_Memory)) is var m ? Init(m, def) : null);
        }

        private static Thought_Memory Init(Thought_Memory memory, ThoughtDef def)
        {
            memory.def = def;
            return memory;
        }
    }

    public class ThoughtHandler { public readonly MemoryThoughtHandler memories = new MemoryThoughtHandler(); }
    public class Need_Mood { public readonly ThoughtHandler thoughts = new ThoughtHandler(); }
    public class Pawn_NeedsTracker { public Need_Mood mood = new Need_Mood(); }

    public class MessageTypeDef : Def { }

    public static class Messages
    {
        public static readonly List<(string text, MessageTypeDef type)> Shown = new List<(string, MessageTypeDef)>();
        /// <summary>
        /// lookTargets is dropped and historical is not used; the game shows the text on screen
        /// with a link to the targets.
        /// </summary>
        public static void Message(string text, LocalTargetInfo lookTargets, MessageTypeDef def, bool historical = true) => Message(text, def, historical);

        public static void Message(string text, MessageTypeDef def, bool historical = true)
        {
            Shown.Add((text, def));
            Log.Message($"[{def}] {text}");
        }
    }

    public enum PawnGenerationContext { NonPlayer, PlayerStarter }

    /// <summary>Keeps the kind, faction, tile and developmental stage; the game's many other
    /// generation options are accepted in order and not used here.</summary>
    public class PawnGenerationRequest
    {
        public PawnKindDef KindDef;
        public Faction Faction;
        public int Tile;
        public DevelopmentalStage DevelopmentalStages = DevelopmentalStage.Adult;

        public PawnGenerationRequest(PawnKindDef kind, Faction faction = null, PawnGenerationContext context = PawnGenerationContext.NonPlayer, int tile = -1, params object[] options)
        {
            KindDef = kind;
            Faction = faction;
            Tile = tile;
            foreach (var stage in options.OfType<DevelopmentalStage>()) DevelopmentalStages = stage;
        }
    }

    /// <summary>Makes a pawn of the kind with the trackers its race has: people get a draft, needs
    /// and equipment; animals get training and player settings.</summary>
    public static class PawnGenerator
    {
        public static Pawn GeneratePawn(PawnKindDef kind, Faction faction = null) => GeneratePawn(new PawnGenerationRequest(kind, faction));

        public static Pawn GeneratePawn(PawnGenerationRequest request)
        {
            var pawn = new Pawn { def = request.KindDef.race, kindDef = request.KindDef };
            pawn.SetFaction(request.Faction);
            pawn.health = new Pawn_HealthTracker(pawn);
            pawn.jobs = new Pawn_JobTracker(pawn);
            pawn.pather = new Pawn_PathFollower(pawn);
            pawn.roping = new Pawn_RopeTracker(pawn);
            pawn.ageTracker = new Pawn_AgeTracker(pawn);
            pawn.Drawer = new Pawn_DrawTracker(pawn);
            pawn.equipment = new Pawn_EquipmentTracker(pawn);
            if (pawn.RaceProps.Humanlike)
            {
                pawn.drafter = new Pawn_DraftController(pawn);
                pawn.needs = new Pawn_NeedsTracker();
                pawn.apparel = new Pawn_ApparelTracker();
            }
            else
            {
                pawn.training = new Pawn_TrainingTracker(pawn);
                pawn.playerSettings = new Pawn_PlayerSettings();
            }
            return pawn;
        }
    }

    public class IncidentParms
    {
        public IIncidentTarget target;
        public Faction faction;
        public float points;
    }

    public class IncidentWorker_Raid
    {
        /// <summary>Makes the raid's people, one of the faction per 40 points (at least one), each
        /// with a sword, and has them arrive at the middle of the map's south edge.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TryGenerateRaidInfo(IncidentParms parms, out List<Pawn> pawns, bool debugTest = false)
        {
            var kind = DefDatabase<PawnKindDef>.GetNamed("Human");
            var map = (Map)parms.target;
            // One raider per 40 points, rounded down but never fewer than one: 100 points give two
            // and 30 give one. Unlike the game, which draws the group from the faction's pawn
            // group makers, every raider here is a human with a long sword, and debugTest is
            // ignored.
            var count = Math.Max(1, (int)(parms.points / kind.combatPower));
            pawns = Enumerable.Range(0, count).Select(_ => PawnGenerator.GeneratePawn(kind, parms.faction)).ToList();
            foreach (var pawn in pawns)
            {
                pawn.equipment.AddEquipment(new ThingWithComps { def = DefDatabase<ThingDef>.GetNamed("MeleeWeapon_LongSword") });
                GenSpawn.Spawn(pawn, CellFinder.RandomSpawnCellForPawnNear(new IntVec3(map.Size / 2, 0, 1), map), map);
            }
            return true;
        }
    }

    public class FloatMenuContext
    {
        public readonly List<Pawn> allSelectedPawns;
        public readonly IntVec3 ClickedCell;
        public readonly Map map;

        public FloatMenuContext(List<Pawn> selectedPawns, Vector3 clickPosition, Map map)
        {
            allSelectedPawns = selectedPawns;
            ClickedCell = new IntVec3((int)Math.Floor(clickPosition.x), 0, (int)Math.Floor(clickPosition.z));
            this.map = map;
        }

        public bool IsMultiselect => allSelectedPawns.Count > 1;
        public Pawn FirstSelectedPawn => allSelectedPawns.FirstOrDefault();
        public IEnumerable<Pawn> ClickedPawns => ClickedCell.GetThingList(map).OfType<Pawn>();
    }

    public static class FloatMenuMakerMap
    {
        /// <summary>The game's own entries for a right click; the stand-in offers "go here".</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static List<FloatMenuOption> GetOptions(List<Pawn> selectedPawns, Vector3 clickPos, FloatMenuContext context)
        {
            var options = new List<FloatMenuOption>();
            // Only the "go here" entry is offered, and only for a standable cell; the game's menu
            // also gathers entries from its other option sources.
            if (context.FirstSelectedPawn != null && context.ClickedCell.Standable(context.map))
            {
                options.Add(new FloatMenuOption("前往这里", () => context.FirstSelectedPawn.jobs.TryTakeOrderedJob(JobMaker.MakeJob(JobDefOf.Goto, context.ClickedCell))));
            }
            return options;
        }
    }

    public class TargetingParameters
    {
        public bool canTargetLocations;
        public bool canTargetPawns = true;
        public bool canTargetBuildings = true;
        public bool mapObjectTargetsMustBeAutoAttackable = true;
    }
}
