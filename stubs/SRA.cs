/*
 * Small working replacement for the weapons pack: the verb properties, beam, offset extension and
 * offset verb that the add-on reads, and the defs the pack would load for its four turrets.
 */
using System.Collections.Generic;
using UnityEngine;
using Verse;

namespace SRA
{
    public class VerbProperties_KT_Tachyon_Lances : VerbProperties
    {
        public string beamDefName;
        public float maxRange;
        public float pathWidth = 1f;
        public float damageAmount;
        /// <summary>
        /// Negative means unset.
        /// </summary>
        public float armorPenetration = -1f;
        public DamageDef damageDef;
    }

    public class KT_Tachyon_LancesBeam : Thing
    {
        public Thing caster;
        public IntVec3 targetCell;
        public float damageAmount;
        public float armorPenetration;
        public float pathWidth;
        public ThingDef weaponDef;
        public DamageDef damageDef;
        public List<IntVec3> strikeCells;
        public int strikeStart;
        public int burstCount;

        public void StartStrike(List<IntVec3> cells, int start, int burstCount)
        {
            strikeCells = cells;
            strikeStart = start;
            this.burstCount = burstCount;
        }
    }

    public class ModExtension_ShootWithOffset : DefModExtension
    {
        public List<Vector2> offsets;

        public Vector2 GetOffsetFor(int index) => offsets[index % offsets.Count];
    }

    public class Verb_ShootWithOffset
    {
    }

    public static class PackDefs
    {
        /// <summary>
        /// Adds the pack's turrets, guns, projectiles and beam to DefDatabase, once.
        /// </summary>
        public static void Load()
        {
            if (DefDatabase<ThingDef>.GetNamedSilentFail("KT_Turret_Tachyon_Lances") != null)
            {
                return;
            }

            DefDatabase<ThingDef>.Add(new ThingDef { defName = "KT_Tachyon_LancesBeam", thingClass = typeof(KT_Tachyon_LancesBeam) });
            Turret("KT_Turret_Tachyon_Lances", new VerbProperties_KT_Tachyon_Lances
            {
                warmupTime = 3f,
                range = 45f,
                pathWidth = 1.5f,
                damageAmount = 60f,
                burstShotCount = 3,
                damageDef = new DamageDef { defName = "KT_TachyonBurn" }
            }).tools = new List<Tool> { new Tool { power = 20f, armorPenetration = 0.9f } };

            Turret("SRA_Turret_OffsetAutocannon", new VerbProperties { verbClass = typeof(Verb_ShootWithOffset), defaultProjectile = Projectile("SRA_Bullet_Autocannon") })
                .modExtensions = new List<DefModExtension> { new ModExtension_ShootWithOffset { offsets = new List<Vector2> { new Vector2(-0.4f, 0.6f), new Vector2(0.4f, 0.6f) } } };
            Turret("ECT_Turret_ElectromagneticCannon", new VerbProperties { defaultProjectile = Projectile("ECT_Bullet_ElectromagneticCannon") });
            Turret("HNGT_Turret_TripletTurbolasers", new VerbProperties { defaultProjectile = Projectile("HNGT_Bullet_Turbolaser") });
        }

        /// <summary>
        /// Adds a turret building and its gun, which fires the verb; returns the gun.
        /// </summary>
        private static ThingDef Turret(string defName, VerbProperties verb)
        {
            verb.soundCast = new SoundDef { defName = defName + "_Shot" };
            var gun = new ThingDef { defName = "Gun_" + defName, Verbs = { verb } };
            DefDatabase<ThingDef>.Add(gun);
            DefDatabase<ThingDef>.Add(new ThingDef { defName = defName, thingClass = typeof(Building), building = new BuildingProperties { turretGunDef = gun }, Fillage = FillCategory.Partial });
            return gun;
        }

        private static ThingDef Projectile(string defName)
        {
            var def = new ThingDef { defName = defName, thingClass = typeof(Projectile) };
            DefDatabase<ThingDef>.Add(def);
            return def;
        }
    }
}
