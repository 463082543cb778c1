/*
 * Stand-in for the host game's Verse and Verse.Sound namespaces: only the members that the add-on
 * and the example call. The geometry (cells, lines, radii, bounds, angles) is computed for real;
 * spawning records the new thing on the map, and a played sound is printed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Verse
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class StaticConstructorOnStartupAttribute : Attribute
    {
    }

    public struct IntVec3
    {
        public int x;
        public int y;
        public int z;

        public IntVec3(int x, int y, int z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public bool IsValid => y >= 0;

        public bool InBounds(Map map) => x >= 0 && z >= 0 && x < map.Size.x && z < map.Size.z;

        public Vector3 ToVector3() => new Vector3(x, y, z);

        public Vector3 ToVector3Shifted() => new Vector3(x + 0.5f, y, z + 0.5f);

        public static IntVec3 operator +(IntVec3 a, IntVec3 b) => new IntVec3(a.x + b.x, a.y + b.y, a.z + b.z);

        public static IntVec3 operator -(IntVec3 a, IntVec3 b) => new IntVec3(a.x - b.x, a.y - b.y, a.z - b.z);

        public static bool operator ==(IntVec3 a, IntVec3 b) => a.x == b.x && a.y == b.y && a.z == b.z;

        public static bool operator !=(IntVec3 a, IntVec3 b) => !(a == b);

        public override bool Equals(object obj) => obj is IntVec3 other && this == other;

        public override int GetHashCode() => (x * 397 ^ y) * 397 ^ z;

        public override string ToString() => "(" + x + ", " + y + ", " + z + ")";
    }

    public static class Vector3Utility
    {
        public static IntVec3 ToIntVec3(this Vector3 v) => new IntVec3((int)Math.Floor(v.x), (int)Math.Floor(v.y), (int)Math.Floor(v.z));

        /// <summary>
        /// The angle in degrees on the ground plane from this point to the other, counter-clockwise
        /// from +x.
        /// </summary>
        public static float AngleToFlat(this Vector3 from, Vector3 to) => (float)(Math.Atan2(to.z - from.z, to.x - from.x) * 180.0 / Math.PI);

        /// <summary>
        /// Turns clockwise seen from above for a positive angle, so that an angle of 90 turns an
        /// offset laid out for a gun facing +z to one facing +x.
        /// </summary>
        public static Vector2 RotatedBy(this Vector2 v, float degrees)
        {
            double radians = degrees * Math.PI / 180.0;
            float cos = (float)Math.Cos(radians);
            float sin = (float)Math.Sin(radians);
            return new Vector2(v.x * cos + v.y * sin, v.y * cos - v.x * sin);
        }
    }

    public static class GenCollection
    {
        public static bool NullOrEmpty<T>(this ICollection<T> list) => list == null || list.Count == 0;
    }

    public struct ShootLine
    {
        private readonly IntVec3 source;
        private readonly IntVec3 dest;

        public ShootLine(IntVec3 source, IntVec3 dest)
        {
            this.source = source;
            this.dest = dest;
        }

        /// <summary>
        /// The cells of the straight line from source to destination, both included (Bresenham).
        /// </summary>
        public IEnumerable<IntVec3> Points()
        {
            int dx = Math.Abs(dest.x - source.x);
            int dz = Math.Abs(dest.z - source.z);
            int stepX = source.x < dest.x ? 1 : -1;
            int stepZ = source.z < dest.z ? 1 : -1;
            int error = dx - dz;
            int x = source.x;
            int z = source.z;
            while (true)
            {
                yield return new IntVec3(x, source.y, z);
                if (x == dest.x && z == dest.z)
                {
                    yield break;
                }

                int doubled = 2 * error;
                if (doubled > -dz)
                {
                    error -= dz;
                    x += stepX;
                }

                if (doubled < dx)
                {
                    error += dx;
                    z += stepZ;
                }
            }
        }
    }

    public static class GenRadial
    {
        public static IEnumerable<IntVec3> RadialCellsAround(IntVec3 center, float radius, bool useCenter)
        {
            // Yields cells in row-by-row grid order. The game walks a precomputed pattern sorted
            // by distance from the center, so code that takes the first or nearest cells can see a
            // different order here.
            int reach = (int)Math.Ceiling(radius);
            for (int dx = -reach; dx <= reach; dx++)
            {
                for (int dz = -reach; dz <= reach; dz++)
                {
                    if (dx * dx + dz * dz <= radius * radius && (useCenter || dx != 0 || dz != 0))
                    {
                        yield return new IntVec3(center.x + dx, center.y, center.z + dz);
                    }
                }
            }
        }
    }

    public enum AltitudeLayer
    {
        MoteOverhead = 31
    }

    public static class Altitudes
    {
        public static float AltitudeFor(this AltitudeLayer layer) => (int)layer * (1f / 26f);
    }

    public class Def
    {
        public string defName;
        public List<DefModExtension> modExtensions;

        public T GetModExtension<T>() where T : DefModExtension => modExtensions?.OfType<T>().FirstOrDefault();
    }

    public class DefModExtension
    {
    }

    public class DamageDef : Def
    {
    }

    public class SoundDef : Def
    {
    }

    public enum FillCategory
    {
        None,
        Partial,
        Full
    }

    public class ThingDef : Def
    {
        public Type thingClass = typeof(Thing);
        public BuildingProperties building;
        public List<VerbProperties> Verbs = new List<VerbProperties>();
        public List<Tool> tools;
        public FillCategory Fillage;
    }

    public class BuildingProperties
    {
        public ThingDef turretGunDef;
    }

    public class VerbProperties
    {
        public Type verbClass;
        public ThingDef defaultProjectile;
        public float warmupTime;
        public float range;
        public int burstShotCount = 1;
        public SoundDef soundCast;
    }

    public class Tool
    {
        public float power;
        public float armorPenetration = -1f;
    }

    public static class DefDatabase<T> where T : Def
    {
        private static readonly Dictionary<string, T> defs = new Dictionary<string, T>();

        public static void Add(T def) => defs[def.defName] = def;

        public static T GetNamedSilentFail(string defName) => defName != null && defs.TryGetValue(defName, out T def) ? def : null;
    }

    public class Thing
    {
        public ThingDef def;
        public Map Map;
        public IntVec3 Position;
        public bool Spawned;
        public bool Destroyed;
    }

    public class Building : Thing
    {
    }

    public class Map
    {
        public IntVec3 Size;
        public readonly List<Thing> things = new List<Thing>();

        public Map(int sizeX, int sizeZ)
        {
            Size = new IntVec3(sizeX, 1, sizeZ);
        }
    }

    public enum WipeMode
    {
        Vanish
    }

    public static class GenSpawn
    {
        /// <summary>
        /// Creates the def's thing class and places it on the map.
        /// </summary>
        public static Thing Spawn(ThingDef def, IntVec3 loc, Map map, WipeMode wipeMode)
        {
            // Unlike the game, whose GenSpawn runs the new thing's SpawnSetup and registers it
            // with the map, this stub ignores the wipe mode, checks no bounds and only appends the
            // thing to map.things.
            var thing = (Thing)Activator.CreateInstance(def.thingClass);
            thing.def = def;
            thing.Position = loc;
            thing.Map = map;
            thing.Spawned = true;
            map.things.Add(thing);
            return thing;
        }
    }

    [Flags]
    public enum ProjectileHitFlags
    {
        IntendedTarget = 1,
        NonTargetPawns = 2,
        NonTargetWorld = 4
    }

    public class Projectile : Thing
    {
        public Thing launcher;
        public Vector3 origin;
        public LocalTargetInfo usedTarget;
        public LocalTargetInfo intendedTarget;
        public ProjectileHitFlags HitFlags;
        public Thing equipment;
        public ThingDef equipmentDef;

        public void Launch(Thing launcher, Vector3 origin, LocalTargetInfo usedTarget, LocalTargetInfo intendedTarget, ProjectileHitFlags hitFlags, bool preventFriendlyFire, Thing equipment, ThingDef equipmentDef)
        {
            // Only records the arguments and drops preventFriendlyFire. The game's Launch also
            // sets up the flight toward the target, so here nothing moves or hits.
            this.launcher = launcher;
            this.origin = origin;
            this.usedTarget = usedTarget;
            this.intendedTarget = intendedTarget;
            HitFlags = hitFlags;
            this.equipment = equipment;
            this.equipmentDef = equipmentDef;
        }
    }

    public struct LocalTargetInfo
    {
        private readonly Thing thing;
        private readonly IntVec3 cell;

        public LocalTargetInfo(Thing thing)
        {
            this.thing = thing;
            // A null thing leaves the cell at (0, 0, 0), so the target still counts as valid. The
            // game stores an invalid cell here, which makes such a target invalid.
            cell = default(IntVec3);
        }

        public LocalTargetInfo(IntVec3 cell)
        {
            thing = null;
            this.cell = cell;
        }

        public bool IsValid => thing != null || cell.IsValid;

        public bool HasThing => thing != null;

        public Thing Thing => thing;

        public IntVec3 Cell => thing != null ? thing.Position : cell;

        public Vector3 CenterVector3 => Cell.ToVector3Shifted();
    }

    public struct TargetInfo
    {
        public readonly IntVec3 Cell;
        public readonly Map Map;

        public TargetInfo(IntVec3 cell, Map map, bool allowNullMap)
        {
            Cell = cell;
            Map = map;
        }
    }
}

namespace Verse.Sound
{
    public static class SoundStarter
    {
        /// <summary>
        /// Prints the sound's name and cell instead of playing audio as the game does.
        /// </summary>
        public static void PlayOneShot(this SoundDef soundDef, TargetInfo info) => Console.WriteLine("sound " + soundDef.defName + " played at " + info.Cell);
    }
}
