/*
 * Xunit checks of loading: the plugin binds its config file and applies Harmony patches on load,
 * removes the patches on quit, and registers its hidden drone item with the content manager.
 */
using System.IO;
using System.Linq;
using ComputationalFacility;
using HarmonyLib;
using RoR2;
using RoR2.ContentManagement;
using Xunit;

namespace Tests
{
    public class LoadTests
    {
        /// <summary>
        /// Counts patched methods that carry at least one patch owned by the plugin's Harmony id.
        /// </summary>
        static int Patched() => Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains("obdeza.computationalfacility"));

        [Fact]
        public void LoadBindsSettingsAppliesPatchesAndQuitRemovesThem()
        {
            string text;
            using (var host = World.Fresh())
            {
                text = File.ReadAllText(World.ConfigPath);
                Assert.Equal(8, Patched());
                host.Quit();
                Assert.Equal(0, Patched());
            }
            foreach (var section in new[] { "[Cast]", "[Formation]", "[Visuals]", "[Audio]", "[Operator]" }) Assert.Contains(section, text);
            foreach (var key in new[] { "FreezeSeconds", "ExteriorOpacity", "ScreenDarkness", "Volume", "Radius", "SpawnInterval", "MaximumActiveDrones", "ActivationKey = T" })
                Assert.Contains(key + (key.Contains('=') ? "" : " = "), text);
            // A second host reads the edited file: Radius 500 comes back as 100, so the setting is
            // capped at 100, while Duration 12 is kept as written.
            File.WriteAllText(World.ConfigPath, text.Replace("Radius = 62.5", "Radius = 500").Replace("Duration = 30", "Duration = 12"));
            using (new Example.Host())
            {
                Assert.Equal(100f, FacilitySettings.Radius.Value);
                Assert.Equal(12f, FacilitySettings.Duration.Value);
            }
        }

        [Fact]
        public void ContentLoadGivesTheHiddenDroneItemAnIndex()
        {
            using var host = World.Fresh();
            Assert.True(FacilityContent.TemporaryDrone.hidden);
            Assert.NotEqual(ItemIndex.None, FacilityContent.TemporaryDrone.itemIndex);
            Assert.Contains(FacilityContent.TemporaryDrone, ContentManager.itemDefs);
        }
    }
}
