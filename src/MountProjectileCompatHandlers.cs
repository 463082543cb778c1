/*
 * Defines the electromagnetic cannon and triplet turbolaser handlers. Both fire the stored gun's
 * projectile straight from the turret's mount, without barrel offsets: the cannon one projectile
 * per call, the triplet one for each of its three barrels. They share the offset handler's target
 * check, hit flags and Longinus registration, log each refusal and return false rather than throw.
 */
using System.Linq;
using MobileFortress;
using UnityEngine;
using Verse;
using Verse.Sound;

namespace MobileFortressCompat_UFHeavyIndustries
{
    /// <summary>
    /// Handles the electromagnetic cannon turret, one projectile per call.
    /// </summary>
    public sealed class ECTElectromagneticCannonCompatHandler : MountProjectileCompatHandler
    {
        private const string TurretDefName = "ECT_Turret_ElectromagneticCannon";

        public ECTElectromagneticCannonCompatHandler()
            : base(TurretDefName, 1)
        {
        }

        public override string Id => "UFHeavyIndustries.ECTElectromagneticCannon";
    }

    /// <summary>
    /// Handles the triplet turbolaser turret, three projectiles per call.
    /// </summary>
    public sealed class HNGTTripletTurbolasersCompatHandler : MountProjectileCompatHandler
    {
        private const string TurretDefName = "HNGT_Turret_TripletTurbolasers";

        public HNGTTripletTurbolasersCompatHandler()
            : base(TurretDefName, 3)
        {
        }

        public override string Id => "UFHeavyIndustries.HNGTTripletTurbolasers";
    }

    /// <summary>
    /// Matches one turret by exact def name and fires a fixed number of projectiles from its mount.
    /// </summary>
    public abstract class MountProjectileCompatHandler : IMobileFortressTurretCompatHandler
    {
        private readonly string turretDefName;
        private readonly int projectilesPerShot;

        protected MountProjectileCompatHandler(string turretDefName, int projectilesPerShot)
        {
            this.turretDefName = turretDefName;
            this.projectilesPerShot = projectilesPerShot;
        }

        public abstract string Id { get; }

        public bool CanHandle(ThingDef turretDef)
        {
            return turretDef != null && turretDef.defName == turretDefName;
        }

        public bool CanConvert(Building building, out string reason)
        {
            reason = null;
            return building != null && CanHandle(building.def);
        }

        public void OnCaptured(Building building, StoredTurret storedTurret)
        {
        }

        /// <summary>
        /// Checks the stored turret, vehicle and target, then map, verb, target placement and
        /// origin, in the offset handler's order. The passed verb is used when it fires a
        /// projectile; otherwise the gun def's first verb that does.
        /// </summary>
        public bool TryFire(
            StoredTurret storedTurret,
            CompMobileFortressVehicle fortress,
            LocalTargetInfo target,
            VerbProperties verbProps)
        {
            if (storedTurret == null || fortress?.Vehicle == null || !target.IsValid)
            {
                MobileFortressTurretCompatRegistry.DebugLog(Id + " TryFire stop: invalid stored/vehicle/target");
                return false;
            }

            Vehicles.VehiclePawn vehicle = fortress.Vehicle;
            Map map = vehicle.Map;
            if (map == null)
            {
                MobileFortressTurretCompatRegistry.DebugLog(Id + " TryFire stop: map null");
                return false;
            }

            VerbProperties effectiveVerb = verbProps?.defaultProjectile != null
                ? verbProps
                : storedTurret.gunDef?.Verbs?.FirstOrDefault(verb => verb?.defaultProjectile != null);
            if (effectiveVerb == null)
            {
                MobileFortressTurretCompatRegistry.DebugLog(Id + " TryFire stop: no projectile verb on " + storedTurret.gunDef?.defName);
                return false;
            }

            if (!SRAOffsetProjectileCompatHandler.IsTargetOnMap(target, map))
            {
                MobileFortressTurretCompatRegistry.DebugLog(Id + " TryFire stop: target not on map " + target.Cell);
                return false;
            }

            IntVec3 originCell = storedTurret.GetWorldMountCell(vehicle);
            if (!originCell.IsValid || !originCell.InBounds(map))
            {
                originCell = vehicle.Position;
            }

            if (!originCell.IsValid || !originCell.InBounds(map))
            {
                MobileFortressTurretCompatRegistry.DebugLog(Id + " TryFire stop: origin invalid " + originCell);
                return false;
            }

            Vector3 shotDrawPos = storedTurret.GetWorldMountDrawPos(vehicle);
            shotDrawPos.y = AltitudeLayer.MoteOverhead.AltitudeFor();

            for (int i = 0; i < projectilesPerShot; i++)
            {
                Projectile projectile = GenSpawn.Spawn(effectiveVerb.defaultProjectile, originCell, map, WipeMode.Vanish) as Projectile;
                if (projectile == null)
                {
                    MobileFortressTurretCompatRegistry.DebugLog(Id + " TryFire stop: not a projectile " + effectiveVerb.defaultProjectile.defName);
                    return false;
                }

                SRAOffsetProjectileCompatHandler.LaunchProjectile(projectile, storedTurret, fortress, shotDrawPos, target);
            }

            SoundDef castSound = effectiveVerb.soundCast;
            if (castSound != null)
            {
                castSound.PlayOneShot(new TargetInfo(originCell, map, false));
            }

            return true;
        }
    }
}
