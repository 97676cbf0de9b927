// Stand-in for the game (RimWorld's Verse map): cells, facings, targets, the map with its things
// and pawns, spawning, and the cell finders the mod calls. It is not the game; it keeps a plain
// grid so the mod's code can run outside the game.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using RimWorld;
using UnityEngine;
using Verse.AI;

namespace Verse
{
    /// <summary>
    /// Map keeps a list of things for each cell, made on first request by ThingsAt. The walkability
    /// checks and CellFinder read those lists, which block a cell only for a thing whose def is
    /// Impassable, or PassThroughOnly when standing is asked. CellFinder sorts the cells in its
    /// radius by distance, then x, then z, and picks among them with Rand, so a fixed Rand seed
    /// repeats the same picks.
    /// </summary>
    public struct IntVec3 : IEquatable<IntVec3>
    {
        public int x, y, z;
        public IntVec3(int x, int y, int z) { this.x = x; this.y = y; this.z = z; }
        public static IntVec3 Invalid => new IntVec3(-1000, -1000, -1000);
        public static IntVec3 Zero => new IntVec3(0, 0, 0);
        public static IntVec3 North => new IntVec3(0, 0, 1);
        public static IntVec3 South => new IntVec3(0, 0, -1);
        public static IntVec3 East => new IntVec3(1, 0, 0);
        public static IntVec3 West => new IntVec3(-1, 0, 0);
        public bool IsValid => y >= 0;
        public static IntVec3 operator +(IntVec3 a, IntVec3 b) => new IntVec3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static IntVec3 operator -(IntVec3 a, IntVec3 b) => new IntVec3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static bool operator ==(IntVec3 a, IntVec3 b) => a.x == b.x && a.y == b.y && a.z == b.z;
        public static bool operator !=(IntVec3 a, IntVec3 b) => !(a == b);
        public bool Equals(IntVec3 other) => this == other;
        public override bool Equals(object obj) => obj is IntVec3 other && this == other;
        public override int GetHashCode() => (x * 397) ^ (z * 7919) ^ y;
        public override string ToString() => $"({x}, {y}, {z})";

        public static IntVec3 FromString(string text)
        {
            var parts = text.Trim('(', ')', ' ').Split(',');
            return new IntVec3(int.Parse(parts[0], CultureInfo.InvariantCulture), int.Parse(parts[1], CultureInfo.InvariantCulture), int.Parse(parts[2], CultureInfo.InvariantCulture));
        }

        public float DistanceTo(IntVec3 other) => Mathf.Sqrt((x - other.x) * (x - other.x) + (z - other.z) * (z - other.z));
        public bool InHorDistOf(IntVec3 other, float maxDist) => (x - other.x) * (x - other.x) + (z - other.z) * (z - other.z) <= maxDist * maxDist;
        public Vector3 ToVector3Shifted() => new Vector3(x + 0.5f, y, z + 0.5f);
        public Vector3 ToVector3ShiftedWithAltitude(float altitude) => new Vector3(x + 0.5f, altitude, z + 0.5f);
    }

    public struct Rot4 : IEquatable<Rot4>
    {
        private readonly byte rotInt;
        public Rot4(int rot) { rotInt = (byte)(((rot % 4) + 4) % 4); }
        public static Rot4 North => new Rot4(0);
        public static Rot4 East => new Rot4(1);
        public static Rot4 South => new Rot4(2);
        public static Rot4 West => new Rot4(3);
        public int AsInt => rotInt;
        public float AsAngle => rotInt * 90f;
        public bool IsHorizontal => rotInt == 1 || rotInt == 3;
        public IntVec3 FacingCell => rotInt switch { 0 => IntVec3.North, 1 => IntVec3.East, 2 => IntVec3.South, _ => IntVec3.West };
        public static bool operator ==(Rot4 a, Rot4 b) => a.rotInt == b.rotInt;
        public static bool operator !=(Rot4 a, Rot4 b) => a.rotInt != b.rotInt;
        public bool Equals(Rot4 other) => this == other;
        public override bool Equals(object obj) => obj is Rot4 other && this == other;
        public override int GetHashCode() => rotInt;
        public override string ToString() => rotInt switch { 0 => "North", 1 => "East", 2 => "South", _ => "West" };
    }

    /// <summary>A target: a thing, or a cell when no thing is given.</summary>
    public struct LocalTargetInfo
    {
        private readonly Thing thing;
        private readonly IntVec3 cell;
        public LocalTargetInfo(Thing thing) { this.thing = thing; cell = IntVec3.Invalid; }
        public LocalTargetInfo(IntVec3 cell) { thing = null; this.cell = cell; }
        public static LocalTargetInfo Invalid => new LocalTargetInfo(IntVec3.Invalid);
        public Thing Thing => thing;
        public Pawn Pawn => thing as Pawn;
        public bool HasThing => thing != null;
        public bool IsValid => thing != null || cell.IsValid;
        public IntVec3 Cell => thing != null ? thing.Position : cell;
        public static implicit operator LocalTargetInfo(Thing thing) => new LocalTargetInfo(thing);
        public static implicit operator LocalTargetInfo(IntVec3 cell) => new LocalTargetInfo(cell);
        public override string ToString() => thing != null ? thing.LabelShort : cell.IsValid ? cell.ToString() : "Invalid";
    }

    public class Region { }

    public interface IIncidentTarget { int Tile { get; } }

    public class MapPawns
    {
        public readonly List<Pawn> AllPawns = new List<Pawn>();
        public List<Pawn> AllPawnsSpawned => AllPawns.Where(p => p.Spawned).ToList();
    }

    public class ListerThings
    {
        public readonly List<Thing> AllThings = new List<Thing>();
    }

    /// <summary>A square map of cells; each cell keeps the live list of the things spawned on it.</summary>
    public class Map : IIncidentTarget
    {
        public int Tile { get; set; }
        public readonly int Size;
        public readonly MapPawns mapPawns = new MapPawns();
        public readonly ListerThings listerThings = new ListerThings();
        public Map(int size) { Size = size; }

        private readonly Dictionary<IntVec3, List<Thing>> thingGrid = new Dictionary<IntVec3, List<Thing>>();

        public List<Thing> ThingsAt(IntVec3 cell) =>
            thingGrid.TryGetValue(cell, out var things) ? things : thingGrid[cell] = new List<Thing>();
    }

    public static class GridsUtility
    {
        public static bool InBounds(this IntVec3 c, Map map) => c.x >= 0 && c.z >= 0 && c.x < map.Size && c.z < map.Size;
        public static List<Thing> GetThingList(this IntVec3 c, Map map) => map.ThingsAt(c);
        public static Building_Door GetDoor(this IntVec3 c, Map map) => map.ThingsAt(c).OfType<Building_Door>().FirstOrDefault();

        public static bool Walkable(this IntVec3 c, Map map) =>
            c.InBounds(map) && !map.ThingsAt(c).Any(t => t.def?.passability == Traversability.Impassable);

        /// <summary>
        /// The pawn is ignored here, while the game's version checks the cell against that pawn's
        /// own pathing.
        /// </summary>
        public static bool WalkableBy(this IntVec3 c, Map map, Pawn pawn) => c.Walkable(map);

        public static bool Standable(this IntVec3 c, Map map) =>
            c.Walkable(map) && !map.ThingsAt(c).Any(t => t.def?.passability == Traversability.PassThroughOnly);
    }

    public static class GenSpawn
    {
        public static Thing Spawn(Thing thing, IntVec3 cell, Map map)
        {
            thing.SpawnSetup(map, cell);
            return thing;
        }
    }

    public static class GenSight
    {
        /// <summary>Every cell on the straight line from a to b, both ends included.</summary>
        public static List<IntVec3> BresenhamCellsBetween(IntVec3 a, IntVec3 b)
        {
            var cells = new List<IntVec3>();
            int dx = Math.Abs(b.x - a.x), dz = Math.Abs(b.z - a.z);
            int sx = a.x < b.x ? 1 : -1, sz = a.z < b.z ? 1 : -1;
            int err = dx - dz, x = a.x, z = a.z;
            while (true)
            {
                cells.Add(new IntVec3(x, a.y, z));
                if (x == b.x && z == b.z) break;
                var e2 = 2 * err;
                if (e2 > -dz) { err -= dz; x += sx; }
                if (e2 < dx) { err += dx; z += sz; }
            }
            return cells;
        }
    }

    public static class CellFinder
    {
        private static IEnumerable<IntVec3> CellsAround(IntVec3 root, Map map, float radius)
        {
            var r = (int)Math.Ceiling(radius);
            return Enumerable.Range(-r, 2 * r + 1).SelectMany(dx => Enumerable.Range(-r, 2 * r + 1).Select(dz => root + new IntVec3(dx, 0, dz)))
                .Where(c => c.InBounds(map) && c.InHorDistOf(root, radius))
                .OrderBy(c => c.DistanceTo(root)).ThenBy(c => c.x).ThenBy(c => c.z);
        }

        public static bool TryFindRandomReachableNearbyCell(IntVec3 root, Map map, float radius, TraverseParms traverseParms,
            Predicate<IntVec3> cellValidator, Predicate<Region> regionValidator, out IntVec3 result)
        {
            // traverseParms and regionValidator are ignored here, so any standable cell in the
            // radius counts even if walls cut it off, while the game's version only takes cells
            // the pawn can reach, searching by regions.
            var candidates = CellsAround(root, map, radius).Where(c => c != root && c.Standable(map) && (cellValidator == null || cellValidator(c))).ToList();
            result = candidates.Count == 0 ? IntVec3.Invalid : candidates[Rand.Range(0, candidates.Count)];
            return candidates.Count > 0;
        }

        public static IntVec3 RandomSpawnCellForPawnNear(IntVec3 root, Map map, int firstTryWithRadius = 4)
        {
            var free = CellsAround(root, map, firstTryWithRadius).Where(c => c.Standable(map) && !map.ThingsAt(c).OfType<Pawn>().Any()).ToList();
            return free.Count == 0 ? root : free[Rand.Range(0, free.Count)];
        }
    }
}
