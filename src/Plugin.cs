/*
 * Hosts the mod inside BepInEx: on load it binds user settings into static entries that the rest
 * of the mod reads, passes the config to FacilitySystem, then applies every Harmony patch in its
 * own assembly. Each frame, Unity's Update is forwarded to FacilitySystem.Update. On destroy, the
 * systems are shut down before the patches are removed and DomainVisual is cleared.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace ComputationalFacility
{
    [BepInPlugin("obdeza.computationalfacility", "Computational Facility", "1.0.0")]
    [BepInIncompatibility("local.survivordomains")]
    [BepInDependency("local.alienskies", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        internal static ManualLogSource Log;
        /// <summary>
        /// Static, so other types read settings without a Plugin instance; each entry's Value
        /// reflects the current config.
        /// </summary>
        internal static ConfigEntry<float> FreezeSeconds, ExpansionSeconds, CollapseSeconds;
        internal static ConfigEntry<float> BlackOpacity, InnerOpacity, CrystalIntensity, ScreenDarkness;
        internal static ConfigEntry<float> VisualIntensity, SoundVolume;
        internal static ConfigEntry<bool> CameraShake, SoundEnabled;
        private Harmony patches;

        void Awake()
        {
            // Set first so Log is already usable by anything called later in Awake.
            Log = Logger;
            FreezeSeconds = Config.Bind("Cast", "FreezeSeconds", 0.5f,
                "Opening initiation, included in ExpansionSeconds.");
            ExpansionSeconds = Config.Bind("Cast", "ExpansionSeconds", 4f,
                "Total opening seconds, including initiation.");
            CollapseSeconds = Config.Bind("Cast", "CollapseSeconds", 2f,
                "Cosmetic collapse after drones and gameplay expire.");
            BlackOpacity = Config.Bind("Formation", "ExteriorOpacity", 1f,
                "Black exterior opacity, 0 to 1.");
            InnerOpacity = Config.Bind("Formation", "InteriorOpacity", .18f,
                "Inside shell opacity, capped at .45.");
            CrystalIntensity = Config.Bind("Formation", "CrystalIntensity", 1f,
                "Cyan fracture brightness, 0 to 1.5.");
            ScreenDarkness = Config.Bind("Visuals", "ScreenDarkness", .18f,
                "Local screen darkening.");
            VisualIntensity = Config.Bind("Visuals", "Intensity", 1f,
                "Cosmetic intensity, 0 to 1.5.");
            CameraShake = Config.Bind("Visuals", "CameraShake", true,
                "Brief opening camera shake.");
            SoundEnabled = Config.Bind("Audio", "Enabled", true,
                "Play native positional sound effects.");
            SoundVolume = Config.Bind("Audio", "Volume", 0.7f,
                "Sound gain relative to game SFX volume, 0 to 1.");
            // Runs only after every Bind, so all the static entries are assigned by then.
            FacilitySystem.Initialize(Config);
            patches = new Harmony("obdeza.computationalfacility");
            // Scans this plugin's assembly for Harmony patch classes and applies them under the id
            // above.
            patches.PatchAll(typeof(Plugin).Assembly);
            Log.LogInfo("Computational Facility 1.0.0 ready: Operator only. Deal damage to charge, then press T.");
        }
        void Update() { FacilitySystem.Update(); }
        void OnDestroy()
        {
            FacilitySystem.Shutdown();
            FacilityProjection.Release();
            FacilityScenery.Shutdown();
            // Null when Awake stopped before creating the Harmony instance; UnpatchSelf removes
            // only the patches owned by that id.
            if (patches != null) patches.UnpatchSelf();
            DomainVisual.Clear();
        }
        /// <summary>
        /// Thin wrapper over Mathf.Clamp; for example, Clamp(2, 0, 1.5) returns 1.5.
        /// </summary>
        internal static float Clamp(float value, float min, float max)
        { return Mathf.Clamp(value, min, max); }
    }
}
