/*
 * Binds the mod's tunable values in the "Operator" config section: floats for size, timing, charge
 * and lift, an integer drone cap, and an activation key. Other code reads the static entries, so
 * they stay null until Bind has run.
 */
using BepInEx.Configuration;
using UnityEngine;
namespace ComputationalFacility {
    internal static class FacilitySettings {
        internal static ConfigEntry<float> Radius, Duration, Interval, Charge, LiftHeight, LiftSpeed;
        internal static ConfigEntry<int> Cap;
        internal static ConfigEntry<KeyCode> Key;
        /// <summary>
        /// FacilitySystem.Initialize calls this before it hooks any game event, so the entries are
        /// set before they are read.
        /// </summary>
        internal static void Bind(ConfigFile config) {
            Radius=Float(config,"Radius",62.5f,10,100,"Stationary spherical domain radius in meters.");
            Duration=Float(config,"Duration",30,1,60,"Active seconds after the opening sequence. 30 doubles the original 15-second domain.");
            Interval=Float(config,"SpawnInterval",4f/3f,.2f,5,"Seconds between drone materializations. 1.333333 seconds gives 25% fewer spawns per second than the previous 1-second interval; no catch-up batches.");
            Charge=Float(config,"DamageToCharge",100,1,10000,"Level-scaled base damage multiples. Own and owned-drone damage charge while inactive.");
            LiftHeight=Float(config,"SuspensionHeight",5,1,12,"Target clearance above nearby terrain for movable grounded enemies.");
            LiftSpeed=Float(config,"LiftSpeed",2,.25f,5,"Maximum upward drift speed. Bosses use half speed and height; immovable and flying enemies retain native movement.");
            // The per-cast drone cap defaults to 30 and is limited to 1 through 60.
            Cap=config.Bind("Operator","MaximumActiveDrones",30,new ConfigDescription("Per-cast cap; one pending materialization counts toward the cap.",new AcceptableValueRange<int>(1,60)));
            Key=config.Bind("Operator","ActivationKey",KeyCode.T,"Extra charged ability. Normal skills remain available.");
        }
        /// <summary>
        /// Each float setting goes through this helper, so all share the "Operator" section and
        /// carry an acceptable range that BepInEx clamps to.
        /// </summary>
        static ConfigEntry<float> Float(ConfigFile c,string key,float value,float min,float max,string description)=>c.Bind("Operator",key,value,new ConfigDescription(description,new AcceptableValueRange<float>(min,max)));
    }
}
