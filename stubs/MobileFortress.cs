/*
 * Small working replacement for the mobile fortress add-on: the turret handler interfaces, the
 * registry that the handlers join, the stored turret and the fortress comp, with only the members
 * that the add-on and the example call.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Vehicles;
using Verse;

namespace MobileFortress
{
    public interface IMobileFortressTurretCompatHandler
    {
        string Id { get; }

        bool CanHandle(ThingDef turretDef);

        bool CanConvert(Building building, out string reason);

        void OnCaptured(Building building, StoredTurret storedTurret);

        bool TryFire(StoredTurret storedTurret, CompMobileFortressVehicle fortress, LocalTargetInfo target, VerbProperties verbProps);
    }

    public interface IMobileFortressTurretCompatTimingHandler
    {
        bool TryGetCooldownTicks(StoredTurret storedTurret, CompMobileFortressVehicle fortress, VerbProperties verbProps, out int cooldownTicks);
    }

    public static class MobileFortressTurretCompatRegistry
    {
        private static readonly List<IMobileFortressTurretCompatHandler> handlers = new List<IMobileFortressTurretCompatHandler>();

        public static void Register(IMobileFortressTurretCompatHandler handler) => handlers.Add(handler);

        /// <summary>
        /// The first registered handler that can handle the turret def, or null.
        /// </summary>
        public static IMobileFortressTurretCompatHandler GetHandler(ThingDef turretDef) => handlers.Find(h => h.CanHandle(turretDef));

        public static void DebugLog(string message) => Console.WriteLine("[MobileFortress] " + message);
    }

    public class StoredTurret
    {
        public ThingDef gunDef;
        public Thing gunThing;
        public int burstShotsLeft;
        public IntVec3 mountOffset;

        public IntVec3 GetWorldMountCell(VehiclePawn vehicle) => vehicle.Position + mountOffset;

        public Vector3 GetWorldMountDrawPos(VehiclePawn vehicle) => GetWorldMountCell(vehicle).ToVector3Shifted();
    }

    public class CompMobileFortressVehicle
    {
        public VehiclePawn Vehicle;
        public float turretCooldownFactor = 1f;
        public bool longinusControl;

        public float TotalTurretCooldownFactor() => turretCooldownFactor;

        public bool HasLonginusControl() => longinusControl;
    }

    public static class MobileFortressModificationUtility
    {
        /// <summary>
        /// A finite factor of 0 or more passes; NaN or infinity gives 1, a negative factor 0.
        /// </summary>
        public static float SanitizeNonNegativeFactor(float factor)
        {
            if (float.IsNaN(factor) || float.IsInfinity(factor))
            {
                return 1f;
            }

            return factor < 0f ? 0f : factor;
        }
    }

    public static class MobileFortressLonginusUtility
    {
        public static readonly List<Projectile> RegisteredProjectiles = new List<Projectile>();

        public static void RegisterProjectile(Projectile projectile) => RegisteredProjectiles.Add(projectile);
    }
}
