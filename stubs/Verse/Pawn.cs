// Stand-in for the game (RimWorld's things and pawns): things on the map, pawns with their race,
// health and hediffs, equipment, rope, drawing and the trackers the mod reads. It is not the game;
// each part does the plain work its callers need, so the mod's code can run outside the game.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using RimWorld;
using UnityEngine;
using Verse.AI;

namespace Verse
{
    /// <summary>
    /// Things and pawns are modelled in a small way. Spawning adds a thing to its map's cell list
    /// and to the map's thing or pawn list. Hediff capacity offsets can down a pawn once it has no
    /// movement left. Damage cuts hit points until the thing is destroyed or the pawn dies.
    /// Renderer and verb calls only record the position and facing they are given.
    /// </summary>
    public enum ThingCategory { None, Pawn, Item, Building, Plant }
    public enum Traversability { Standable, PassThroughOnly, Impassable }
    public enum EquipmentType { None, Primary }
    public enum DestroyMode { Vanish, KillFinalize }

    public class ThingDef : Def
    {
        public Type thingClass = typeof(Thing);
        public ThingCategory category;
        public RaceProperties race;
        public Traversability passability;
        public EquipmentType equipmentType;
        public List<VerbProperties> Verbs = new List<VerbProperties>();
        public List<StatModifier> statBases = new List<StatModifier>();
        public bool IsWeapon => equipmentType == EquipmentType.Primary;
        public bool IsMeleeWeapon => IsWeapon && Verbs.All(v => v.IsMeleeAttack);
        public float GetStatValueAbstract(StatDef stat) => statBases.FirstOrDefault(s => s.stat == stat)?.value ?? stat.defaultBaseValue;
    }

    public class RaceProperties
    {
        public bool animal;
        public bool humanlike;
        public bool mechanoid;
        /// <summary>Whether caravans may ride this race.</summary>
        public bool rideable;
        public float baseBodySize = 1f;
        public ThingDef thingDef;
        public bool Animal => animal;
        public bool Humanlike => humanlike;
        public bool IsMechanoid => mechanoid;
        public PawnKindDef AnyPawnKind => DefDatabase<PawnKindDef>.AllDefs.FirstOrDefault(k => k.race?.race == this);
    }

    public class PawnKindDef : Def
    {
        public ThingDef race;
        public float combatPower;
        public List<PawnKindLifeStage> lifeStages = new List<PawnKindLifeStage> { new PawnKindLifeStage() };
    }

    public class PawnKindLifeStage
    {
        public GraphicData bodyGraphicData = new GraphicData();
    }

    public class GraphicData
    {
        public Vector2 drawSize = Vector2.one;
    }

    public class VerbProperties
    {
        public bool meleeAttack;
        public bool IsMeleeAttack => meleeAttack;
    }

    public class Verb
    {
        public VerbProperties verbProps;
        public Thing caster;
        public Pawn CasterPawn => caster as Pawn;
    }

    public class Verb_LaunchProjectile : Verb
    {
        /// <summary>Fires from the caster's drawn position; the shot's origin is kept for reading.</summary>
        public Vector3 lastShotOrigin;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual bool TryCastShot()
        {
            // Only the origin is recorded and true returned; no projectile is created, whereas the
            // game's TryCastShot launches one.
            lastShotOrigin = CasterPawn?.Drawer?.tweener?.TweenedPos ?? caster.Position.ToVector3Shifted();
            return true;
        }
    }

    public class Thing : ILoadReferenceable
    {
        private static int nextId = 1;
        public ThingDef def;
        public int thingIDNumber = nextId++;
        public int HitPoints = 100;
        private Faction faction;
        private IntVec3 position = IntVec3.Invalid;
        public Map Map { get; private set; }
        public bool Destroyed { get; private set; }
        public bool Spawned => Map != null;
        public virtual Faction Faction => faction;
        public void SetFaction(Faction newFaction) => faction = newFaction;
        public virtual string LabelShort => def?.label ?? def?.defName ?? GetType().Name;
        public Rot4 Rotation { get; set; }

        public virtual IntVec3 Position
        {
            get => position;
            set { Map?.ThingsAt(position).Remove(this); position = value; Map?.ThingsAt(value).Add(this); }
        }

        public IntVec3 PositionHeld => position;
        public virtual Vector3 DrawPos => position.ToVector3Shifted();
        public string GetUniqueLoadID() => "Thing_" + thingIDNumber;

        public virtual void SpawnSetup(Map map, IntVec3 cell)
        {
            Map?.ThingsAt(position).Remove(this);
            position = cell;
            Map = map;
            map.ThingsAt(cell).Add(this);
            if (this is Pawn pawn) { if (!map.mapPawns.AllPawns.Contains(pawn)) map.mapPawns.AllPawns.Add(pawn); }
            else if (!map.listerThings.AllThings.Contains(this)) map.listerThings.AllThings.Add(this);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void DeSpawn(DestroyMode mode = DestroyMode.Vanish)
        {
            if (Map == null) return;
            Map.ThingsAt(position).Remove(this);
            Map.listerThings.AllThings.Remove(this);
            Map = null;
        }

        public virtual void Destroy(DestroyMode mode = DestroyMode.Vanish)
        {
            DeSpawn(mode);
            Destroyed = true;
        }

        public virtual void TakeDamage(DamageInfo dinfo)
        {
            HitPoints -= Mathf.RoundToInt(dinfo.Amount);
            if (HitPoints <= 0) Destroy(DestroyMode.KillFinalize);
        }

        public override string ToString() => LabelShort;
    }

    public class ThingWithComps : Thing
    {
        public CompEquippable equippable;
    }

    public class CompEquippable
    {
        public List<Verb> AllVerbs = new List<Verb>();
    }

    public class Building : ThingWithComps { }

    public class Building_Door : Building
    {
        public bool open;
        public bool Open => open;
    }

    public class Blueprint : Thing { }
    public class Frame : Thing { }
    public class Corpse : ThingWithComps { }

    public class BodyPartRecord { }

    public class DamageDef : Def { }

    public struct DamageInfo
    {
        public enum SourceCategory { ThingOrUnknown, Collapse }
        public DamageDef Def;
        public float Amount;
        public float ArmorPenetrationInt;
        public float Angle;
        public Thing Instigator;
        public ThingDef Weapon;

        /// <summary>
        /// Only def, amount, armor penetration, angle, instigator and weapon are kept; hit part,
        /// category, intended target and the other arguments are ignored, while the game's
        /// DamageInfo stores them.
        /// </summary>
        public DamageInfo(DamageDef def, float amount, float armorPenetration = 0f, float angle = -1f, Thing instigator = null,
            BodyPartRecord hitPart = null, ThingDef weapon = null, SourceCategory category = SourceCategory.ThingOrUnknown,
            Thing intendedTarget = null, bool instigatorGuilty = true, bool spawnFilth = true,
            QualityCategory weaponQuality = QualityCategory.Normal, bool checkForJobOverride = true)
        {
            Def = def;
            Amount = amount;
            ArmorPenetrationInt = armorPenetration;
            Angle = angle;
            Instigator = instigator;
            Weapon = weapon;
        }
    }

    public class HediffStage
    {
        public float painOffset;
        public List<StatModifier> statFactors = new List<StatModifier>();
        public List<StatModifier> statOffsets = new List<StatModifier>();
        public List<PawnCapacityModifier> capMods = new List<PawnCapacityModifier>();
    }

    public class PawnCapacityModifier
    {
        public PawnCapacityDef capacity;
        public float offset;
    }

    public class PawnCapacityDef : Def { }

    public class HediffCompProperties
    {
        public Type compClass;
    }

    public class HediffDef : Def
    {
        public Type hediffClass = typeof(Hediff);
        public bool isBad = true;
        public List<HediffStage> stages = new List<HediffStage>();
        public List<HediffCompProperties> comps = new List<HediffCompProperties>();
    }

    public class Hediff
    {
        public HediffDef def;
        public Pawn pawn;
        /// <summary>
        /// This always gives the first stage; the game picks the stage from the hediff's severity.
        /// </summary>
        public HediffStage CurStage => def.stages.FirstOrDefault();
        public virtual string LabelInBrackets => null;
        public virtual string TipStringExtra => null;
        public virtual bool ShouldRemove => false;
        public virtual void PostAdd() { }
        public virtual void Tick() { }
    }

    public abstract class HediffComp
    {
        public HediffWithComps parent;
        public HediffCompProperties props;
        public virtual bool CompShouldRemove => false;
        public virtual void CompPostTick() { }
    }

    public class HediffWithComps : Hediff
    {
        public List<HediffComp> comps = new List<HediffComp>();
        public override string TipStringExtra => null;
        public override bool ShouldRemove => comps.Any(c => c.CompShouldRemove);

        public override void PostAdd()
        {
            foreach (var props in def.comps)
            {
                var comp = (HediffComp)Activator.CreateInstance(props.compClass);
                comp.parent = this;
                comp.props = props;
                comps.Add(comp);
            }
        }

        public override void Tick()
        {
            foreach (var comp in comps) comp.CompPostTick();
        }
    }

    public static class HediffUtility
    {
        public static T TryGetComp<T>(this Hediff hediff) where T : HediffComp =>
            (hediff as HediffWithComps)?.comps.OfType<T>().FirstOrDefault();
    }

    public class HediffSet
    {
        public readonly List<Hediff> hediffs = new List<Hediff>();
        public Hediff GetFirstHediffOfDef(HediffDef def) => hediffs.FirstOrDefault(h => h.def == def);
    }

    /// <summary>Capacity levels start at 1 and take the capMods offsets of the pawn's hediffs.</summary>
    public class PawnCapacitiesHandler
    {
        private readonly Pawn pawn;
        public PawnCapacitiesHandler(Pawn pawn) { this.pawn = pawn; }

        /// <summary>
        /// Body part health and the other capacity factors play no part here, unlike the game,
        /// where they shape the level before hediff offsets apply.
        /// </summary>
        public float GetLevel(PawnCapacityDef capacity) =>
            Mathf.Max(0f, 1f + pawn.health.hediffSet.hediffs.Where(h => h.CurStage != null)
                .SelectMany(h => h.CurStage.capMods).Where(m => m.capacity == capacity).Sum(m => m.offset));
    }

    public class Pawn_HealthTracker
    {
        private readonly Pawn pawn;
        public readonly HediffSet hediffSet = new HediffSet();
        public readonly PawnCapacitiesHandler capacities;
        public bool Downed { get; private set; }
        public bool Dead { get; private set; }

        public Pawn_HealthTracker(Pawn pawn)
        {
            this.pawn = pawn;
            capacities = new PawnCapacitiesHandler(pawn);
        }

        public Hediff AddHediff(HediffDef def)
        {
            var hediff = (Hediff)Activator.CreateInstance(def.hediffClass ?? typeof(Hediff));
            hediff.def = def;
            hediff.pawn = pawn;
            hediffSet.hediffs.Add(hediff);
            hediff.PostAdd();
            Notify_HediffChanged(hediff);
            return hediff;
        }

        public void RemoveHediff(Hediff hediff)
        {
            hediffSet.hediffs.Remove(hediff);
            Notify_HediffChanged(hediff);
        }

        /// <summary>Downs the pawn once it can no longer move.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Notify_HediffChanged(Hediff hediff)
        {
            // Only the Moving capacity is checked, and Downed is never cleared again; the game
            // also downs a pawn for pain shock or lost consciousness and lets it recover.
            if (!Downed && !Dead && capacities.GetLevel(PawnCapacityDefOf.Moving) <= 0f)
            {
                Downed = true;
                pawn.Notify_Downed();
            }
        }

        public void SetDead() => Dead = true;

        public void HealthTick()
        {
            foreach (var hediff in hediffSet.hediffs.ToList())
            {
                hediff.Tick();
                if (hediff.ShouldRemove) RemoveHediff(hediff);
            }
        }
    }

    public class Pawn_EquipmentTracker
    {
        private readonly Pawn pawn;
        private ThingWithComps primary;
        public Pawn_EquipmentTracker(Pawn pawn) { this.pawn = pawn; }
        public ThingWithComps Primary => primary;
        public CompEquippable PrimaryEq => primary?.equippable;

        public void AddEquipment(ThingWithComps eq)
        {
            primary = eq;
            Notify_EquipmentAdded(eq);
        }

        public void Remove(ThingWithComps eq)
        {
            if (primary != eq) return;
            primary = null;
            Notify_EquipmentRemoved(eq);
        }

        public bool TryDropEquipment(ThingWithComps eq, out ThingWithComps resultingEq, IntVec3 pos, bool forbid = true)
        {
            resultingEq = null;
            if (primary != eq || pawn.Map == null) return false;
            Remove(eq);
            GenSpawn.Spawn(eq, pos, pawn.Map);
            resultingEq = eq;
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Notify_EquipmentAdded(ThingWithComps eq)
        {
            foreach (var verb in eq.equippable?.AllVerbs ?? new List<Verb>()) verb.caster = pawn;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Notify_EquipmentRemoved(ThingWithComps eq) { }
    }

    public class Apparel : ThingWithComps { }

    public class Pawn_ApparelTracker
    {
        public readonly List<Apparel> WornApparel = new List<Apparel>();
    }

    /// <summary>Which pawn this one is roped to; RopingDraw draws the rope toward it.</summary>
    public class Pawn_RopeTracker
    {
        private readonly Pawn pawn;
        private LocalTargetInfo ropedTo = LocalTargetInfo.Invalid;
        private readonly List<Pawn> ropees = new List<Pawn>();
        public Pawn_RopeTracker(Pawn pawn) { this.pawn = pawn; }
        public Pawn RopedByPawn => ropedTo.Thing as Pawn;
        public List<Pawn> Ropees => ropees;

        public void RopePawn(Pawn ropee)
        {
            ropees.Add(ropee);
            ropee.roping.ropedTo = pawn;
        }

        public void DropRope(Pawn ropee)
        {
            ropees.Remove(ropee);
            ropee.roping.ropedTo = LocalTargetInfo.Invalid;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RopingDraw()
        {
            if (!ropedTo.IsValid || !pawn.Spawned) return;
            var end = ropedTo.HasThing ? ropedTo.Thing.DrawPos : ropedTo.Cell.ToVector3Shifted();
            GenDraw.DrawLineBetween(pawn.DrawPos, end, Altitudes.AltitudeFor(AltitudeLayer.MetaOverlays), null, 0.2f);
        }
    }

    public class PawnTweener
    {
        private readonly Pawn pawn;
        private Vector3 tweenedPos;
        public PawnTweener(Pawn pawn) { this.pawn = pawn; }
        public Vector3 TweenedPos => tweenedPos;
        public void ResetTweenedPosToRoot() => tweenedPos = pawn.Position.ToVector3Shifted();
    }

    public enum PawnRenderFlags { None }
    public enum PawnPosture { Standing, LayingOnGroundNormal }
    public enum DrawPhase { EnsureInitialized, ParallelPreDraw, Draw }

    /// <summary>No real drawing: each call keeps the position and facing it would draw at.</summary>
    public class PawnRenderer
    {
        private readonly Pawn pawn;
        public Vector3 LastDrawLoc;
        public Rot4 LastRotation;
        public PawnRenderer(Pawn pawn) { this.pawn = pawn; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RenderPawnAt(Vector3 drawLoc, Rot4? rotOverride = null, bool neverAimWeapon = false)
        {
            LastDrawLoc = drawLoc;
            LastRotation = rotOverride ?? pawn.Rotation;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DynamicDrawPhaseAt(DrawPhase phase, Vector3 drawLoc, Rot4? rotOverride = null, bool neverAimWeapon = false)
        {
            LastDrawLoc = drawLoc;
            LastRotation = rotOverride ?? pawn.Rotation;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ParallelGetPreRenderResults(Vector3 drawLoc, Rot4? rotOverride = null, bool neverAimWeapon = false, bool disableCache = false)
        {
            LastDrawLoc = drawLoc;
            LastRotation = rotOverride ?? pawn.Rotation;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Vector3 GetBodyPos(Vector3 drawLoc, PawnPosture posture, out bool showBody)
        {
            showBody = true;
            return drawLoc;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float BodyAngle(PawnRenderFlags flags) => pawn.Downed ? 90f : 0f;
    }

    public class Pawn_DrawTracker
    {
        public readonly PawnTweener tweener;
        public readonly PawnRenderer renderer;
        public Pawn_DrawTracker(Pawn pawn)
        {
            tweener = new PawnTweener(pawn);
            renderer = new PawnRenderer(pawn);
        }
        public Vector3 DrawPos => tweener.TweenedPos;
    }

    public class Pawn_AgeTracker
    {
        private readonly Pawn pawn;
        public Pawn_AgeTracker(Pawn pawn) { this.pawn = pawn; }
        /// <summary>
        /// This always gives the last life stage; the game picks the stage that matches the pawn's
        /// current age.
        /// </summary>
        public PawnKindLifeStage CurKindLifeStage => pawn.kindDef?.lifeStages.LastOrDefault();
    }

    public class Pawn_MindState
    {
        public Thing enemyTarget;
    }

    public class StunHandler
    {
        public int StunTicksLeft;
        public Thing LastInstigator;
        public bool Stunned => StunTicksLeft > 0;
        public void StunFor(int ticks, Thing instigator)
        {
            StunTicksLeft = Mathf.Max(StunTicksLeft, ticks);
            LastInstigator = instigator;
        }
    }

    public class Pawn_StanceTracker
    {
        public readonly StunHandler stunner = new StunHandler();
    }

    public class Pawn : ThingWithComps
    {
        public PawnKindDef kindDef;
        public string Name;
        public Pawn_HealthTracker health;
        public Pawn_JobTracker jobs;
        public Pawn_PathFollower pather;
        public Pawn_DraftController drafter;
        public Pawn_EquipmentTracker equipment;
        public Pawn_ApparelTracker apparel;
        public Pawn_RopeTracker roping;
        public Pawn_TrainingTracker training;
        public Pawn_NeedsTracker needs;
        public Pawn_MindState mindState = new Pawn_MindState();
        public Pawn_StanceTracker stances = new Pawn_StanceTracker();
        public Pawn_PlayerSettings playerSettings;
        public Pawn_AgeTracker ageTracker;
        public Pawn_DrawTracker Drawer;

        public RaceProperties RaceProps => def?.race;
        public float BodySize => RaceProps?.baseBodySize ?? 1f;
        public bool Dead => health.Dead;
        public bool Downed => health.Downed;
        public override string LabelShort => Name ?? base.LabelShort;
        /// <summary>
        /// Requiring the pawn not to be downed goes beyond the game, where a downed colonist still
        /// counts as player-controlled.
        /// </summary>
        public bool IsColonistPlayerControlled => Spawned && Faction != null && Faction.IsPlayer && RaceProps?.Humanlike == true && !Dead && !Downed;
        public override Vector3 DrawPos => Drawer.DrawPos;

        public override void SpawnSetup(Map map, IntVec3 cell)
        {
            base.SpawnSetup(map, cell);
            Drawer.tweener.ResetTweenedPosToRoot();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void DeSpawn(DestroyMode mode = DestroyMode.Vanish)
        {
            pather?.StopDead();
            base.DeSpawn(mode);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Kill(DamageInfo? dinfo, Hediff exactCulprit = null)
        {
            // No corpse is made and the pawn is only despawned; the game's Kill spawns a corpse
            // that holds the pawn.
            jobs?.EndCurrentJob(JobCondition.Errored, false);
            health.SetDead();
            DeSpawn(DestroyMode.KillFinalize);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Notify_Downed()
        {
            jobs?.EndCurrentJob(JobCondition.InterruptForced, false);
        }

        public void Notify_Teleported(bool endCurrentJob = true, bool resetTweenedPos = true)
        {
            if (resetTweenedPos) Drawer.tweener.ResetTweenedPosToRoot();
            if (endCurrentJob) jobs?.EndCurrentJob(JobCondition.InterruptForced);
        }

        /// <summary>Damage past the pawn's hit points (100 to start) kills it.</summary>
        public override void TakeDamage(DamageInfo dinfo)
        {
            // Damage lowers HitPoints directly; in the game, damage to a pawn becomes injury
            // hediffs on body parts rather than a hit-point loss.
            HitPoints -= Mathf.RoundToInt(dinfo.Amount);
            if (HitPoints <= 0 && !Dead) Kill(dinfo);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual IEnumerable<Gizmo> GetGizmos()
        {
            if (drafter != null)
            {
                yield return new Command_Action { defaultLabel = "征召", action = () => drafter.Drafted = !drafter.Drafted };
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual string GetInspectString() => jobs?.curDriver?.GetReport() ?? "";

        /// <summary>One tick: stun, path, job and health.</summary>
        public void Tick()
        {
            // While stunned, the whole tick returns early, so hediffs do not tick either; the game
            // keeps ticking health during a stun.
            if (stances.stunner.StunTicksLeft > 0)
            {
                stances.stunner.StunTicksLeft--;
                return;
            }
            pather?.PatherTick();
            jobs?.JobTrackerTick();
            health.HealthTick();
        }
    }
}
