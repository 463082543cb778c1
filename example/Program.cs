/*
 * The start: does the host game's part for one captured turret and no more. It loads the weapons
 * pack's defs, runs the add-on's startup classes as the game does, builds a map with a fortress
 * vehicle holding the turret named on the command line, and fires it at the cell given.
 * Usage: dotnet run --project example -- TURRET_DEF_NAME X Z
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using MobileFortress;
using MobileFortressCompat_UFHeavyIndustries;
using SRA;
using Vehicles;
using Verse;

if (args.Length != 3 || !int.TryParse(args[1], out int x) || !int.TryParse(args[2], out int z))
{
    Console.WriteLine("usage: dotnet run --project example -- TURRET_DEF_NAME X Z");
    return 1;
}

PackDefs.Load();
foreach (Type type in typeof(UFHeavyIndustriesCompatStartup).Assembly.GetTypes()
    .Where(t => t.IsDefined(typeof(StaticConstructorOnStartupAttribute), false)))
{
    RuntimeHelpers.RunClassConstructor(type.TypeHandle);
}

ThingDef turretDef = DefDatabase<ThingDef>.GetNamedSilentFail(args[0]);
IMobileFortressTurretCompatHandler handler = MobileFortressTurretCompatRegistry.GetHandler(turretDef);
if (handler == null)
{
    Console.WriteLine("no handler claims " + args[0]);
    return 1;
}

var map = new Map(50, 50);
var vehicle = (VehiclePawn)GenSpawn.Spawn(new ThingDef { defName = "MobileFortress", thingClass = typeof(VehiclePawn) }, new IntVec3(20, 0, 20), map, WipeMode.Vanish);
var fortress = new CompMobileFortressVehicle { Vehicle = vehicle, longinusControl = true };
ThingDef gunDef = turretDef.building.turretGunDef;
var stored = new StoredTurret { gunDef = gunDef, gunThing = new Thing { def = gunDef }, mountOffset = new IntVec3(1, 0, 2) };
var building = (Building)GenSpawn.Spawn(turretDef, new IntVec3(5, 0, 5), map, WipeMode.Vanish);

Console.WriteLine("handler: " + handler.Id);
Console.WriteLine("CanConvert: " + handler.CanConvert(building, out string reason) + (reason != null ? " (" + reason + ")" : ""));
handler.OnCaptured(building, stored);
if (handler is IMobileFortressTurretCompatTimingHandler timing)
{
    Console.WriteLine("TryGetCooldownTicks: " + timing.TryGetCooldownTicks(stored, fortress, gunDef.Verbs[0], out int ticks) + ", " + ticks + " ticks");
}

int before = map.things.Count;
bool fired = handler.TryFire(stored, fortress, new LocalTargetInfo(new IntVec3(x, 0, z)), gunDef.Verbs[0]);
Console.WriteLine("TryFire: " + fired);
foreach (Thing thing in map.things.Skip(before))
{
    if (thing is KT_Tachyon_LancesBeam beam)
    {
        Console.WriteLine("beam " + beam.def.defName + ": " + beam.strikeCells.Count + " cells struck toward " + beam.targetCell +
            ", damage " + beam.damageAmount + ", armour penetration " + beam.armorPenetration + ", burst " + beam.burstCount);
    }
    else if (thing is Projectile projectile)
    {
        Console.WriteLine("projectile " + projectile.def.defName + ": from " + projectile.origin + " toward " + projectile.usedTarget.Cell +
            ", hit flags " + projectile.HitFlags + ", Longinus registered " + MobileFortressLonginusUtility.RegisteredProjectiles.Contains(projectile));
    }
}

return 0;
