/*
 * Tests the four turret handlers that the add-on's startup class registers. Each test runs on a
 * fresh 50 by 50 map that has a fortress vehicle at (10, 0, 10) and the pack's defs loaded. Most
 * tests get a handler from the registry, check that it accepts a building of its turret, and fire
 * a turret mounted two cells north of the vehicle. They then inspect what landed in map.things:
 * beam cells, damage figures, projectile origins, targets and hit flags, or a refusal that spawns
 * nothing. Defs, handlers and Longinus registrations are static, so they carry over from one test
 * to the next.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using MobileFortress;
using MobileFortressCompat_UFHeavyIndustries;
using SRA;
using Vehicles;
using Verse;
using Xunit;

public class HandlerTests
{
    private const string Tachyon = "KT_Turret_Tachyon_Lances";
    private const string Offset = "SRA_Turret_OffsetAutocannon";

    /// <summary>
    /// xUnit builds a new instance for each fact, so every test gets its own map, and Spawned sees
    /// only that test's things.
    /// </summary>
    private readonly Map map = new Map(50, 50);
    private readonly CompMobileFortressVehicle fortress;

    public HandlerTests()
    {
        // Safe to repeat, because Load returns early once the tachyon turret def exists.
        PackDefs.Load();
        // A class constructor runs at most once per process, so the handlers are registered only
        // once however many tests run.
        RuntimeHelpers.RunClassConstructor(typeof(UFHeavyIndustriesCompatStartup).TypeHandle);
        var vehicle = (VehiclePawn)GenSpawn.Spawn(new ThingDef { thingClass = typeof(VehiclePawn) }, new IntVec3(10, 0, 10), map, WipeMode.Vanish);
        fortress = new CompMobileFortressVehicle { Vehicle = vehicle, longinusControl = true };
    }

    private static ThingDef Def(string defName) => DefDatabase<ThingDef>.GetNamedSilentFail(defName);

    /// <summary>
    /// The registry's handler for the turret, which must accept a building of it for conversion.
    /// </summary>
    private static IMobileFortressTurretCompatHandler Handler(string turretDefName)
    {
        IMobileFortressTurretCompatHandler handler = MobileFortressTurretCompatRegistry.GetHandler(Def(turretDefName));
        // If no handler claims the def, the call on null throws and the test fails there.
        Assert.True(handler.CanConvert(new Building { def = Def(turretDefName) }, out _));
        return handler;
    }

    /// <summary>
    /// Mounted two cells north of the vehicle, at (10, 0, 12).
    /// </summary>
    private static StoredTurret Stored(string turretDefName, int burstShotsLeft = 0) =>
        new StoredTurret { gunDef = Def(turretDefName).building.turretGunDef, mountOffset = new IntVec3(0, 0, 2), burstShotsLeft = burstShotsLeft };

    private static LocalTargetInfo Cell(int x, int z) => new LocalTargetInfo(new IntVec3(x, 0, z));

    private List<T> Spawned<T>() => map.things.OfType<T>().ToList();

    /// <summary>
    /// Fires straight north along x = 10 toward (10, 0, 30), and returns the newest beam, because
    /// things are appended in spawn order. A null props is passed through unchanged.
    /// </summary>
    private KT_Tachyon_LancesBeam Beam(VerbProperties_KT_Tachyon_Lances props, StoredTurret stored = null)
    {
        Assert.True(Handler(Tachyon).TryFire(stored ?? Stored(Tachyon), fortress, Cell(10, 30), props));
        return Spawned<KT_Tachyon_LancesBeam>().Last();
    }

    [Fact]
    public void TachyonLanceFiresABeamFromTheMountThroughTheTarget()
    {
        Assert.Equal("UFHeavyIndustries.TachyonLance", Handler(Tachyon).Id);
        KT_Tachyon_LancesBeam beam = Beam(null);
        Assert.Equal(new IntVec3(10, 0, 12), beam.Position);
        Assert.Contains(new IntVec3(10, 0, 30), beam.strikeCells);
        Assert.Same(fortress.Vehicle, beam.caster);
        // With null props the figures match the pack def: verb damage 60 and burst 3, with
        // penetration 0.9 from the gun's tool, since the verb's own value is left at -1.
        Assert.Equal(new[] { 60f, 0.9f, 3f }, new[] { beam.damageAmount, beam.armorPenetration, beam.burstCount });
    }

    [Fact]
    public void TachyonCooldownRaisesWarmupToOneSecondAndRefusesAZeroFactor()
    {
        var timing = (IMobileFortressTurretCompatTimingHandler)Handler(Tachyon);
        fortress.turretCooldownFactor = 1.5f;
        // A 0.4 s warmup is raised to 1 s, which is 60 ticks, then times the 1.5 factor gives 90.
        Assert.True(timing.TryGetCooldownTicks(null, fortress, new VerbProperties_KT_Tachyon_Lances { warmupTime = 0.4f }, out int ticks));
        Assert.Equal(90, ticks);
        // A verb that is not the tachyon type falls back to the stored gun's 3 s warmup: 180 ticks
        // × 1.5 = 270.
        Assert.True(timing.TryGetCooldownTicks(Stored(Tachyon), fortress, new VerbProperties(), out ticks));
        Assert.Equal(270, ticks);
        fortress.turretCooldownFactor = 0f;
        Assert.False(timing.TryGetCooldownTicks(Stored(Tachyon), fortress, null, out _));
    }

    [Fact]
    public void TachyonDamageAndPenetrationFallBackToTheToolThenDefaults()
    {
        // A damage of 0 counts as unset and takes the tool's power of 20; the verb's penetration
        // of -1 takes the tool's 0.9.
        KT_Tachyon_LancesBeam fromTool = Beam(new VerbProperties_KT_Tachyon_Lances { damageAmount = 0f });
        Assert.Equal(new[] { 20f, 0.9f }, new[] { fromTool.damageAmount, fromTool.armorPenetration });

        // An explicit penetration of 0 is kept, so only a negative value means unset.
        KT_Tachyon_LancesBeam zeroPenetration = Beam(new VerbProperties_KT_Tachyon_Lances { damageAmount = 5f, armorPenetration = 0f });
        Assert.Equal(new[] { 5f, 0f }, new[] { zeroPenetration.damageAmount, zeroPenetration.armorPenetration });

        // The gun has no tools and a zero mount offset, so the beam leaves from the vehicle's own
        // cell and falls back to damage 1 and penetration 0.
        var noTools = new StoredTurret { gunDef = new ThingDef() };
        KT_Tachyon_LancesBeam defaults = Beam(new VerbProperties_KT_Tachyon_Lances(), noTools);
        Assert.Equal(new[] { 1f, 0f }, new[] { defaults.damageAmount, defaults.armorPenetration });
    }

    [Fact]
    public void TachyonBeamCellsSpanTheWidthStopAtTheEdgeAndRefuseTheOrigin()
    {
        // A width of 3 spreads the cells over columns 8 to 12. A range of 100 passes the map's
        // edge, so the cells stop at the last row, z = 49.
        List<IntVec3> cells = Beam(new VerbProperties_KT_Tachyon_Lances { pathWidth = 3f, maxRange = 100f }).strikeCells;
        Assert.Equal(8, cells.Min(c => c.x));
        Assert.Equal(12, cells.Max(c => c.x));
        Assert.Equal(49, cells.Max(c => c.z));
        Assert.All(cells, c => Assert.True(c.InBounds(map)));

        // The target is the mount cell itself, so the shot is refused, and only the beam from the
        // first shot remains.
        Assert.False(Handler(Tachyon).TryFire(Stored(Tachyon), fortress, Cell(10, 12), null));
        Assert.Single(Spawned<KT_Tachyon_LancesBeam>());
    }

    [Fact]
    public void OffsetProjectileLeavesFromTheShiftedBarrel()
    {
        Assert.Equal("UFHeavyIndustries.SRAOffsetProjectile", Handler(Offset).Id);
        // A burst count of 1 selects the second offset (0.4, 0.6): the draw position (10.5, 12.5)
        // shifted by it gives (10.9, 13.1).
        Assert.True(Handler(Offset).TryFire(Stored(Offset, 1), fortress, Cell(10, 40), null));
        Projectile projectile = Assert.Single(Spawned<Projectile>());
        Assert.Equal(10.9f, projectile.origin.x, 0.001f);
        Assert.Equal(13.1f, projectile.origin.z, 0.001f);
        Assert.Equal(new IntVec3(10, 0, 40), projectile.usedTarget.Cell);
        // The registration list is static and shared by all tests, so only membership is checked,
        // not a count.
        Assert.Contains(projectile, MobileFortressLonginusUtility.RegisteredProjectiles);
    }

    /// <summary>
    /// Checks that the handler claims a verb class derived from the offset verb, not just the exact
    /// type.
    /// </summary>
    private sealed class SubclassedOffsetVerb : Verb_ShootWithOffset
    {
    }

    [Fact]
    public void OffsetHandlerClaimsOffsetVerbsButNotTheTachyonTurret()
    {
        ThingDef gun = Def(Offset).building.turretGunDef;
        var handler = (SRAOffsetProjectileCompatHandler)Handler(Offset);
        // Even a gun with offset verbs is not claimed under the tachyon turret's name.
        Assert.False(handler.CanHandle(new ThingDef { defName = Tachyon, building = new BuildingProperties { turretGunDef = gun } }));

        var subclassGun = new ThingDef { modExtensions = gun.modExtensions, Verbs = { new VerbProperties { verbClass = typeof(SubclassedOffsetVerb), defaultProjectile = gun.Verbs[0].defaultProjectile } } };
        Assert.True(handler.CanHandle(new ThingDef { defName = "Copy", building = new BuildingProperties { turretGunDef = subclassGun } }));
        // Without a verb class, the same gun is no longer claimed.
        subclassGun.Verbs[0].verbClass = null;
        Assert.False(handler.CanHandle(new ThingDef { defName = "Copy", building = new BuildingProperties { turretGunDef = subclassGun } }));
    }

    [Fact]
    public void OffsetHandlerPicksTheBarrelByBurstAndSparesWorldThingsBesideAPartialTarget()
    {
        Thing wall = GenSpawn.Spawn(new ThingDef { Fillage = FillCategory.Partial }, new IntVec3(10, 0, 40), map, WipeMode.Vanish);
        // A burst count of 2 wraps around to the first offset (-0.4, 0.6), which gives x = 10.1.
        Assert.True(Handler(Offset).TryFire(Stored(Offset, 2), fortress, new LocalTargetInfo(wall), null));
        Projectile projectile = Assert.Single(Spawned<Projectile>());
        Assert.Equal(10.1f, projectile.origin.x, 0.001f);
        // The flags leave out NonTargetWorld when the target is a partial-fill thing, unlike the
        // cell target in the cannon test.
        Assert.Equal(ProjectileHitFlags.IntendedTarget | ProjectileHitFlags.NonTargetPawns, projectile.HitFlags);
    }

    [Fact]
    public void ElectromagneticCannonLaunchesOneProjectileFromTheMount()
    {
        const string Cannon = "ECT_Turret_ElectromagneticCannon";
        Assert.Equal("UFHeavyIndustries.ECTElectromagneticCannon", Handler(Cannon).Id);
        Assert.True(Handler(Cannon).TryFire(Stored(Cannon), fortress, Cell(30, 12), null));
        Projectile projectile = Assert.Single(Spawned<Projectile>());
        // The projectile leaves from the mount's draw position itself, with no barrel offset.
        Assert.Equal(new[] { 10.5f, 12.5f }, new[] { projectile.origin.x, projectile.origin.z });
        Assert.Equal(new IntVec3(30, 0, 12), projectile.usedTarget.Cell);
        Assert.Equal(ProjectileHitFlags.IntendedTarget | ProjectileHitFlags.NonTargetPawns | ProjectileHitFlags.NonTargetWorld, projectile.HitFlags);

        // x = 60 lies off the 50-wide map, so the shot is refused and no second projectile
        // appears.
        Assert.False(Handler(Cannon).TryFire(Stored(Cannon), fortress, Cell(60, 12), null));
        Assert.Single(Spawned<Projectile>());
    }

    [Fact]
    public void TripletTurbolasersLaunchThreeProjectilesAtASpawnedThing()
    {
        const string Triplet = "HNGT_Turret_TripletTurbolasers";
        Assert.Equal("UFHeavyIndustries.HNGTTripletTurbolasers", Handler(Triplet).Id);
        Thing target = GenSpawn.Spawn(new ThingDef { Fillage = FillCategory.Full }, new IntVec3(8, 0, 40), map, WipeMode.Vanish);
        Assert.True(Handler(Triplet).TryFire(Stored(Triplet), fortress, new LocalTargetInfo(target), null));
        Assert.Equal(3, Spawned<Projectile>().Count(p => p.usedTarget.Thing == target));

        // A thing that was never spawned has no map and is refused, and so is a destroyed one; the
        // count stays at the first three.
        Assert.False(Handler(Triplet).TryFire(Stored(Triplet), fortress, new LocalTargetInfo(new Thing { def = target.def }), null));
        target.Destroyed = true;
        Assert.False(Handler(Triplet).TryFire(Stored(Triplet), fortress, new LocalTargetInfo(target), null));
        Assert.Equal(3, Spawned<Projectile>().Count);
    }
}
