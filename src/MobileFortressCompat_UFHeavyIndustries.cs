/*
 * Registers four turret handlers with the mobile fortress turret registry when the game starts,
 * and defines two of them. The tachyon lance handler finds the stored gun's lance verb properties,
 * builds a band of cells from the turret's mount cell out along the line toward the target, then
 * spawns and starts a beam over those cells. It also derives the turret's cooldown from that
 * verb's warmup time and the fortress cooldown factor. The offset projectile handler resolves a
 * verb of the offset-shooting class and its offset extension from the stored gun def. It then
 * launches one projectile per call from a barrel position shifted by that offset and rotated
 * toward the target. Both handlers fall back from the turret's mount cell to the vehicle's own
 * position, and both fail by returning false rather than throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MobileFortress;
using SRA;
using Verse;
using Verse.Sound;
using Vehicles;
using UnityEngine;

namespace MobileFortressCompat_UFHeavyIndustries
{
    /// <summary>
    /// The attribute makes RimWorld run the static constructor once during startup, after defs are
    /// loaded, so the handlers are registered before any vehicle tries to fire a captured turret.
    /// </summary>
    [StaticConstructorOnStartup]
    public static class UFHeavyIndustriesCompatStartup
    {
        static UFHeavyIndustriesCompatStartup()
        {
            MobileFortressTurretCompatRegistry.Register(
                new TachyonLanceCompatHandler());

            MobileFortressTurretCompatRegistry.Register(
                new SRAOffsetProjectileCompatHandler());

            MobileFortressTurretCompatRegistry.Register(
                new ECTElectromagneticCannonCompatHandler());

            MobileFortressTurretCompatRegistry.Register(
                new HNGTTripletTurbolasersCompatHandler());
        }
    }

    /// <summary>
    /// Handles only the tachyon lance turret, firing it as a sweeping beam instead of a projectile
    /// and supplying its own cooldown through the timing interface.
    /// </summary>
    public sealed class TachyonLanceCompatHandler : IMobileFortressTurretCompatHandler, IMobileFortressTurretCompatTimingHandler
    {
        private const string TurretDefName = "KT_Turret_Tachyon_Lances";
        /// <summary>
        /// Used when the verb properties leave beamDefName null or empty.
        /// </summary>
        private const string DefaultBeamDefName = "KT_Tachyon_LancesBeam";

        public string Id => "UFHeavyIndustries.TachyonLance";

        /// <summary>
        /// Matches by exact def name only, so a subclass or a renamed copy of the turret def is not
        /// handled.
        /// </summary>
        public bool CanHandle(ThingDef turretDef)
        {
            return turretDef != null && turretDef.defName == TurretDefName;
        }

        /// <summary>
        /// The reason stays null even when conversion is refused.
        /// </summary>
        public bool CanConvert(Building building, out string reason)
        {
            reason = null;
            return building != null && CanHandle(building.def);
        }

        public void OnCaptured(Building building, StoredTurret storedTurret)
        {
            // 現段階では特に追加処理なし
        }

        /// <summary>
        /// Cooldown is warmup seconds, at least 1, times 60 ticks per second times the sanitized
        /// fortress factor. For example, warmup 3 and factor 1.5 give 3*60*1.5 = 270 ticks, and
        /// warmup 0.4 at factor 1 is raised to 1 second, giving 60 ticks. A result of 0, such as
        /// from a zero factor, returns false.
        /// </summary>
        public bool TryGetCooldownTicks(
            StoredTurret storedTurret,
            CompMobileFortressVehicle fortress,
            VerbProperties verbProps,
            out int cooldownTicks)
        {
            cooldownTicks = 0;

            var props = verbProps as VerbProperties_KT_Tachyon_Lances;
            if (props == null)
            {
                try
                {
                    // Falls back to the first lance verb on the stored gun def when the passed
                    // properties are another type; any exception is swallowed and treated as no
                    // match.
                    props = storedTurret?.gunDef?.Verbs?.OfType<VerbProperties_KT_Tachyon_Lances>().FirstOrDefault();
                }
                catch
                {
                }
            }

            if (props == null)
            {
                return false;
            }

            float baseSec = Mathf.Max(1f, props.warmupTime);
            // A missing fortress counts as a neutral factor of 1.
            float factor = fortress?.TotalTurretCooldownFactor() ?? 1f;
            factor = MobileFortressModificationUtility.SanitizeNonNegativeFactor(factor);

            cooldownTicks = Mathf.RoundToInt(baseSec * 60f * factor);
            return cooldownTicks > 0;
        }

        /// <summary>
        /// Runs validation in a fixed order: stored turret, vehicle and target, then map, verb
        /// properties, origin cell, target cell, affected cells and beam def. Each failure logs its
        /// reason and returns false before anything is spawned. On success a beam is spawned,
        /// configured, started and the cast sound played.
        /// </summary>
        public bool TryFire(
            StoredTurret storedTurret,
            CompMobileFortressVehicle fortress,
            LocalTargetInfo target,
            VerbProperties verbProps)
        {
            MobileFortress.MobileFortressTurretCompatRegistry.DebugLog(
                "UF Tachyon TryFire enter. stored=" + (storedTurret != null) +
                " vehicle=" + (fortress?.Vehicle != null) +
                " target=" + target.IsValid +
                " props=" + (verbProps != null ? verbProps.GetType().FullName : "null"));

            if (storedTurret == null || fortress?.Vehicle == null || !target.IsValid)
            {
                MobileFortress.MobileFortressTurretCompatRegistry.DebugLog("UF Tachyon TryFire stop: invalid stored/vehicle/target");
                return false;
            }

            Vehicles.VehiclePawn vehicle = fortress.Vehicle;
            Map map = vehicle.Map;
            if (map == null)
            {
                MobileFortress.MobileFortressTurretCompatRegistry.DebugLog("UF Tachyon TryFire stop: map null");
                return false;
            }

            var props = verbProps as SRA.VerbProperties_KT_Tachyon_Lances;
            if (props == null)
            {
                try
                {
                    props = storedTurret.gunDef?.Verbs?.OfType<SRA.VerbProperties_KT_Tachyon_Lances>().FirstOrDefault();
                }
                catch
                {
                }
            }

            if (props == null)
            {
                MobileFortress.MobileFortressTurretCompatRegistry.DebugLog(
                    "UF Tachyon TryFire stop: props null. gun=" +
                    storedTurret.gunDef?.defName +
                    " verbs=" +
                    (storedTurret.gunDef?.Verbs != null ? storedTurret.gunDef.Verbs.Count.ToString() : "null"));
                return false;
            }

            // The mount cell is preferred so the beam starts at the turret's place on the vehicle;
            // the vehicle's position is the fallback when that cell is invalid or off the map.
            IntVec3 originCell = storedTurret.GetWorldMountCell(vehicle);
            if (!originCell.IsValid || !originCell.InBounds(map))
            {
                originCell = vehicle.Position;
            }

            if (!originCell.IsValid || !originCell.InBounds(map))
            {
                MobileFortress.MobileFortressTurretCompatRegistry.DebugLog("UF Tachyon TryFire stop: origin invalid " + originCell);
                return false;
            }

            IntVec3 targetCell = target.Cell;
            if (!targetCell.IsValid || !targetCell.InBounds(map))
            {
                MobileFortress.MobileFortressTurretCompatRegistry.DebugLog("UF Tachyon TryFire stop: target cell invalid " + targetCell);
                return false;
            }

            // A target on the origin cell would give a zero direction, so it is rejected here
            // before any cells are computed.
            if (targetCell == originCell)
            {
                MobileFortress.MobileFortressTurretCompatRegistry.DebugLog("UF Tachyon TryFire stop: target equals origin " + targetCell);
                return false;
            }

            List<IntVec3> affected = AffectedCells(originCell, targetCell, map, props);
            if (affected.NullOrEmpty())
            {
                MobileFortress.MobileFortressTurretCompatRegistry.DebugLog("UF Tachyon TryFire stop: affected cells empty origin=" + originCell + " target=" + targetCell);
                return false;
            }

            string beamDefName = string.IsNullOrEmpty(props.beamDefName) ? DefaultBeamDefName : props.beamDefName;
            ThingDef beamDef = DefDatabase<ThingDef>.GetNamedSilentFail(beamDefName);
            if (beamDef == null)
            {
                MobileFortress.MobileFortressTurretCompatRegistry.DebugLog("UF Tachyon TryFire stop: beamDef not found " + beamDefName);
                return false;
            }

            // Vanish wipe mode lets the beam spawn on a cell already holding other things without
            // displacing or destroying them.
            Thing spawned = GenSpawn.Spawn(beamDef, originCell, map, WipeMode.Vanish);
            var beam = spawned as KT_Tachyon_LancesBeam;
            if (beam == null)
            {
                MobileFortress.MobileFortressTurretCompatRegistry.DebugLog("UF Tachyon TryFire stop: spawned beam wrong type " + (spawned != null ? spawned.GetType().FullName : "null"));
                return false;
            }

            // The caster is the vehicle, since the captured turret exists only as stored data; the
            // weapon def comes from the stored gun.
            beam.caster = vehicle;
            beam.targetCell = targetCell;
            beam.damageAmount = DamageAmount(storedTurret, props);
            beam.armorPenetration = ArmorPenetration(storedTurret, props);
            beam.pathWidth = props.pathWidth;
            beam.weaponDef = storedTurret.gunDef;
            beam.damageDef = props.damageDef;

            // A burst count of zero or less is raised to one, so every successful fire strikes at
            // least once.
            int burstCount = Math.Max(1, props.burstShotCount);
            beam.StartStrike(affected, 0, burstCount);

            SoundDef castSound = props.soundCast;
            if (castSound != null)
            {
                castSound.PlayOneShot(new TargetInfo(originCell, map, false));
            }

            MobileFortress.MobileFortressTurretCompatRegistry.DebugLog(
                "UF Tachyon TryFire success: beam spawned origin=" + originCell +
                " target=" + targetCell +
                " cells=" + affected.Count +
                " damage=" + beam.damageAmount +
                " beamDef=" + beamDefName);

            return true;
        }

        /// <summary>
        /// Walks the shot line and adds every in-bounds cell within the effective width of each
        /// line point, keeping each cell once in order of first appearance. The walk stops at the
        /// first line point that falls off the map.
        /// </summary>
        private static List<IntVec3> AffectedCells(
            IntVec3 originCell,
            IntVec3 targetCell,
            Map map,
            VerbProperties_KT_Tachyon_Lances props)
        {
            var result = new List<IntVec3>();

            // Normalizing a zero vector yields zero, which the following check catches.
            Vector3 direction = (targetCell - originCell).ToVector3().normalized;
            if (direction.sqrMagnitude < 0.0001f)
            {
                return result;
            }

            // maxRange wins when positive; otherwise range is used, with a floor of 1.
            float maxRange = props.maxRange > 0f ? props.maxRange : Math.Max(1f, props.range);
            // The width is narrowed by half a cell but never below 0.5. For example, pathWidth 3
            // gives radius 2.5, and pathWidth 0.8 gives 0.5.
            float effectiveWidth = Math.Max(0.5f, props.pathWidth - 0.5f);

            // The line runs the full range along the direction rather than stopping at the target
            // cell, so the beam passes through and beyond the target.
            IntVec3 lineEnd = TargetPosition(originCell, direction, map, maxRange);
            var shootLine = new ShootLine(originCell, lineEnd);

            foreach (IntVec3 pointCell in shootLine.Points())
            {
                if (!pointCell.InBounds(map))
                {
                    break;
                }

                foreach (IntVec3 c in GenRadial.RadialCellsAround(pointCell, effectiveWidth, true))
                {
                    if (c.InBounds(map) && !result.Contains(c))
                    {
                        result.Add(c);
                    }
                }
            }

            return result;
        }


        /// <summary>
        /// Steps outward one cell length at a time and returns the first point off the map. When
        /// every step stays in bounds, it returns the point at full range. For example, origin
        /// (10,0,10) aiming along +z with range 30 on a map 35 cells deep gives (10,0,35) at step
        /// 25. Without that map limit it would give (10,0,40).
        /// </summary>
        private static IntVec3 TargetPosition(IntVec3 originCell, Vector3 direction, Map map, float maxRange)
        {
            for (float i = 0f; i < maxRange; i += 1f)
            {
                IntVec3 current = (originCell.ToVector3() + direction * i).ToIntVec3();
                if (!current.InBounds(map))
                {
                    return current;
                }
            }

            return (originCell.ToVector3() + direction * maxRange).ToIntVec3();
        }

        /// <summary>
        /// Precedence: a positive damage value from the verb properties, then a positive power on
        /// the gun's first tool, then 1.
        /// </summary>
        private static float DamageAmount(StoredTurret turret, VerbProperties_KT_Tachyon_Lances props)
        {
            if (props.damageAmount > 0f)
            {
                return props.damageAmount;
            }

            try
            {
                var tool = turret?.gunDef?.tools?.FirstOrDefault();
                if (tool != null && tool.power > 0f)
                {
                    return tool.power;
                }
            }
            catch
            {
            }

            return 1f;
        }

        /// <summary>
        /// Unlike damage, a value of exactly 0 counts as set here, so 0 on the verb properties is
        /// used as-is. Only a negative value falls through, first to the tool and then to 0.
        /// </summary>
        private static float ArmorPenetration(StoredTurret turret, VerbProperties_KT_Tachyon_Lances props)
        {
            if (props.armorPenetration >= 0f)
            {
                return props.armorPenetration;
            }

            try
            {
                var tool = turret?.gunDef?.tools?.FirstOrDefault();
                if (tool != null && tool.armorPenetration >= 0f)
                {
                    return tool.armorPenetration;
                }
            }
            catch
            {
            }

            return 0f;
        }
    }

    /// <summary>
    /// Claims any turret whose gun def has a non-empty offset extension and at least one projectile
    /// verb of the offset-shooting verb class or a subclass.
    /// </summary>
    public sealed class SRAOffsetProjectileCompatHandler : IMobileFortressTurretCompatHandler
    {
        // Tachyon は beam 専用なので、この projectile 系ハンドラから外す
        private const string TachyonTurretDefName = "KT_Turret_Tachyon_Lances";

        public string Id => "UFHeavyIndustries.SRAOffsetProjectile";

        public bool CanHandle(ThingDef turretDef)
        {
            if (turretDef == null)
            {
                return false;
            }

            if (turretDef.defName == TachyonTurretDefName)
            {
                return false;
            }

            // Only turret defs that name a gun def can qualify; the extension and verbs are read
            // from that gun def, not from the turret building.
            ThingDef gunDef = turretDef.building?.turretGunDef;
            if (gunDef == null)
            {
                return false;
            }

            ModExtension_ShootWithOffset extension = null;
            try
            {
                extension = gunDef.GetModExtension<ModExtension_ShootWithOffset>();
            }
            catch
            {
            }

            if (extension == null || extension.offsets.NullOrEmpty())
            {
                return false;
            }

            try
            {
                if (gunDef.Verbs.NullOrEmpty())
                {
                    return false;
                }

                for (int i = 0; i < gunDef.Verbs.Count; i++)
                {
                    VerbProperties verb = gunDef.Verbs[i];
                    if (verb == null || verb.defaultProjectile == null)
                    {
                        continue;
                    }

                    Type verbClass = verb.verbClass;
                    // Subclasses of the offset verb are accepted as well as the class itself.
                    if (verbClass == typeof(Verb_ShootWithOffset) ||
                        (verbClass != null && typeof(Verb_ShootWithOffset).IsAssignableFrom(verbClass)))
                    {
                        return true;
                    }
                }
            }
            catch
            {
            }

            return false;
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
        /// Launches a single projectile per call. Returns false when the target, map, verb,
        /// extension or origin can't be resolved.
        /// </summary>
        public bool TryFire(
            StoredTurret storedTurret,
            CompMobileFortressVehicle fortress,
            LocalTargetInfo target,
            VerbProperties verbProps)
        {
            if (storedTurret == null || fortress?.Vehicle == null || !target.IsValid)
            {
                return false;
            }

            Vehicles.VehiclePawn vehicle = fortress.Vehicle;
            Map map = vehicle.Map;
            if (map == null)
            {
                return false;
            }

            // The passed verb is used only if it fires a projectile and is an offset verb;
            // otherwise the gun def's first such verb is used.
            VerbProperties effectiveVerb = verbProps;
            if (effectiveVerb == null || effectiveVerb.defaultProjectile == null || !IsSRAOffsetVerb(effectiveVerb))
            {
                effectiveVerb = FindOffsetVerb(storedTurret.gunDef);
            }

            if (effectiveVerb == null || effectiveVerb.defaultProjectile == null)
            {
                return false;
            }

            ModExtension_ShootWithOffset extension = null;
            try
            {
                extension = storedTurret.gunDef?.GetModExtension<ModExtension_ShootWithOffset>();
            }
            catch
            {
            }

            if (extension == null || extension.offsets.NullOrEmpty())
            {
                return false;
            }

            if (!IsTargetOnMap(target, map))
            {
                return false;
            }

            IntVec3 originCell = storedTurret.GetWorldMountCell(vehicle);
            if (!originCell.IsValid || !originCell.InBounds(map))
            {
                originCell = vehicle.Position;
            }

            if (!originCell.IsValid || !originCell.InBounds(map))
            {
                return false;
            }

            // The draw position starts at the mount, is shifted to the barrel, then raised to the
            // overhead mote altitude for the launch origin.
            Vector3 baseDrawPos = storedTurret.GetWorldMountDrawPos(vehicle);
            Vector3 shotDrawPos = ApplySRAOffset(baseDrawPos, storedTurret, target, extension);
            shotDrawPos.y = AltitudeLayer.MoteOverhead.AltitudeFor();

            // The projectile is spawned on the origin cell but launched from the offset draw
            // position.
            Projectile projectile = GenSpawn.Spawn(effectiveVerb.defaultProjectile, originCell, map, WipeMode.Vanish) as Projectile;
            if (projectile == null)
            {
                return false;
            }

            LaunchProjectile(projectile, storedTurret, fortress, shotDrawPos, target);

            SoundDef castSound = effectiveVerb.soundCast;
            if (castSound != null)
            {
                castSound.PlayOneShot(new TargetInfo(originCell, map, false));
            }

            return true;
        }

        /// <summary>
        /// A thing target must still be spawned on the vehicle's map, while a cell target only
        /// needs to lie inside the map.
        /// </summary>
        internal static bool IsTargetOnMap(LocalTargetInfo target, Map map)
        {
            if (target.HasThing)
            {
                Thing targetThing = target.Thing;
                if (targetThing == null || targetThing.Destroyed || !targetThing.Spawned || targetThing.Map != map)
                {
                    return false;
                }
            }
            else
            {
                if (!target.Cell.IsValid || !target.Cell.InBounds(map))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Registers the projectile with Longinus where the fortress has that control, then
        /// launches it from the vehicle with the stored gun as its equipment.
        /// </summary>
        internal static void LaunchProjectile(
            Projectile projectile,
            StoredTurret storedTurret,
            CompMobileFortressVehicle fortress,
            Vector3 shotDrawPos,
            LocalTargetInfo target)
        {
            Vehicles.VehiclePawn vehicle = fortress.Vehicle;

            // An exception while checking the Longinus control counts as not having it, so the
            // shot still fires, just without registration.
            bool hasLonginus = false;
            try
            {
                hasLonginus = fortress.HasLonginusControl();
            }
            catch
            {
            }

            if (hasLonginus)
            {
                MobileFortressLonginusUtility.RegisterProjectile(projectile);
            }

            // Pawns that were not targeted can always be hit. Other world things can be hit only
            // when aiming at a cell or at a thing with full fillage; a partly filled target such
            // as a low wall leaves that flag off.
            ProjectileHitFlags hitFlags = ProjectileHitFlags.IntendedTarget;
            if (!target.HasThing || (target.Thing != null && target.Thing.def.Fillage == FillCategory.Full))
            {
                hitFlags |= ProjectileHitFlags.NonTargetWorld;
            }
            hitFlags |= ProjectileHitFlags.NonTargetPawns;

            projectile.Launch(
                vehicle,
                shotDrawPos,
                target,
                target,
                hitFlags,
                false,
                storedTurret.gunThing,
                storedTurret.gunDef);
        }

        /// <summary>
        /// Returns the first gun verb that fires a projectile and is an offset verb, or null when
        /// none exists or reading the verbs throws.
        /// </summary>
        private static VerbProperties FindOffsetVerb(ThingDef gunDef)
        {
            try
            {
                if (gunDef == null || gunDef.Verbs.NullOrEmpty())
                {
                    return null;
                }

                for (int i = 0; i < gunDef.Verbs.Count; i++)
                {
                    VerbProperties verb = gunDef.Verbs[i];
                    if (verb == null || verb.defaultProjectile == null)
                    {
                        continue;
                    }

                    if (IsSRAOffsetVerb(verb))
                    {
                        return verb;
                    }
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// A null verb or verb class yields false.
        /// </summary>
        private static bool IsSRAOffsetVerb(VerbProperties props)
        {
            try
            {
                Type verbClass = props?.verbClass;
                return verbClass == typeof(Verb_ShootWithOffset) ||
                       (verbClass != null && typeof(Verb_ShootWithOffset).IsAssignableFrom(verbClass));
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Chooses the offset by the turret's remaining burst shots, so each shot of a burst can
        /// leave from a different barrel. A null turret or a negative count reads as 0.
        /// </summary>
        private static Vector3 ApplySRAOffset(
            Vector3 originalDrawPos,
            StoredTurret storedTurret,
            LocalTargetInfo target,
            ModExtension_ShootWithOffset extension)
        {
            if (extension == null || extension.offsets.NullOrEmpty())
            {
                return originalDrawPos;
            }

            int burstShotsLeft = Math.Max(0, storedTurret?.burstShotsLeft ?? 0);
            Vector2 offset = extension.GetOffsetFor(burstShotsLeft);
            if (offset == Vector2.zero)
            {
                return originalDrawPos;
            }

            // The angle from the mount toward the target turns the offset with the gun's facing.
            // The rotated vector is then added on the ground plane, x to x and y to z, leaving
            // height unchanged.
            float angle = -target.CenterVector3.AngleToFlat(originalDrawPos) - 90f;
            Vector2 rotated = offset.RotatedBy(angle);
            return originalDrawPos + new Vector3(rotated.x, 0f, rotated.y);
        }
    }
}
