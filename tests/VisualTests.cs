using System.Linq;
using ComputationalFacility;
using RoR2;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace Tests
{
    public class VisualTests
    {
        const string Domain = "Computational Facility - stationary domain";

        /// <summary>
        /// Volume is the stub's last value set for the sound's emitter, or 1 when none was set, so
        /// 0.315 shows the cue was given a volume.
        /// </summary>
        static string[] Sounds() => AkSoundEngine.Playing.Select(s => s.Name + " " + s.Volume.ToString("F3")).ToArray();

        /// <summary>
        /// Inactive children are searched too; Single fails the test if the named renderer is
        /// missing or appears twice.
        /// </summary>
        static MeshRenderer Part(string name) => World.Root(Domain).GetComponentsInChildren<MeshRenderer>(true).Single(r => r.name == name);

        [Fact]
        public void ACastBuildsTheDomainShowsTheTitleAndHologramsAndFreesItAll()
        {
            using var host = World.Fresh();
            // With a 2-second duration the checks fall at 1, 4.2 and 8.2 seconds: during
            // expansion, after the title is gone, and after teardown.
            FacilitySettings.Duration.Value = 2f;
            host.Cast();
            host.Wait(1f);
            var parts = World.Root(Domain).GetComponentsInChildren<Transform>(true).Select(t => t.name).ToArray();
            foreach (var part in new[] { "Persistent black domain enclosure", "Black exterior facets", "Crimson fracture network", "Local crimson domain atmosphere",
                "Subtle domain red illumination", "Dark navy computational chamber", "Facility graphite server chassis", "Facility cyan rack faces and assembly gantry",
                "Orthogonal overhead data buses", "Terrain sampled circuit traces", "Digital drift and activation wave", "Batched drone holograms" })
                Assert.Contains(part, parts);
            Assert.Contains("COMPUTATIONAL FACILITY", GUI.lastFrame.ToArray());
            Assert.True(Part("Facility graphite server chassis").GetComponent<MeshFilter>().sharedMesh.vertexCount > 0);
            // At 1 second the hologram mesh exists but is still empty; by 4.2 seconds it has
            // vertices.
            Assert.Equal(0, Part("Batched drone holograms").GetComponent<MeshFilter>().sharedMesh.vertexCount);
            host.Wait(3.2f);
            Assert.DoesNotContain("COMPUTATIONAL FACILITY", GUI.lastFrame.ToArray());
            Assert.True(Part("Batched drone holograms").GetComponent<MeshFilter>().sharedMesh.vertexCount > 0);
            host.Wait(4f);
            Assert.Null(World.Root(Domain));
            // Meshes and materials named after the parts, the black sphere or Obsidian must be
            // destroyed as well, not only the objects.
            Assert.DoesNotContain(Resources.FindObjectsOfTypeAll<Mesh>(), m => parts.Contains(m.name) || m.name == "Closed outward-facing black sphere");
            Assert.DoesNotContain(Resources.FindObjectsOfTypeAll<Material>(), m => parts.Contains(m.name) || m.name.StartsWith("Obsidian"));
        }

        [Fact]
        public void RacksStandOnlyOnEvenGroundInsideTheDomain()
        {
            using var host = World.Fresh();
            var turn = Quaternion.Euler(0f, 22.5f, 0f);
            Assert.True(MachineryGrounding.TryPlace(Vector3.zero, new Vector3(-15.55f, 0f, -37.53f), turn, 6f, 3.6f, 20.25f, 62.5f, out var foot, out _));
            // On even ground the foot keeps its x and z and sits .03 above ground level 0.
            Assert.Equal(new Vector3(-15.55f, .03f, -37.53f), foot);
            Assert.True(MachineryGrounding.TryPlace(Vector3.zero, new Vector3(15.55f, 0f, 37.53f), turn, 6f, 3.6f, 20.25f, 62.5f, out foot, out _));
            // The mirrored point is still accepted, but its foot is moved away from the requested
            // spot.
            Assert.NotEqual(new Vector3(15.55f, .03f, 37.53f), foot);
            // The point at 70 on x is the only one farther than 62.5 from the centre, and the only
            // one refused.
            Assert.False(MachineryGrounding.TryPlace(Vector3.zero, new Vector3(70f, 0f, 0f), turn, 6f, 3.6f, 20.25f, 62.5f, out _, out _));
        }

        [Fact]
        public void CuesPlayInOrderAtTheSetVolumeAndFadeOnCollapse()
        {
            using (var host = World.Fresh())
            {
                FacilitySettings.Duration.Value = 2f;
                host.Cast();
                host.Wait(.5f);
                // Half a second in, the rumble and the energy loop play in that order, each at its
                // own volume.
                Assert.Equal(new[] { "Play_majorConstruct_spawn_rumble 0.315", "Play_env_ship_pulsing_energy_loop 0.091" }, Sounds());
                host.Wait(3.7f);
                // Sorted by name, so the check does not depend on the order in which these four
                // started.
                Assert.Equal(new[] { "Play_bellBody_impact 0.140", "Play_char_glass_death 0.315", "Play_env_ship_pulsing_energy_loop 0.091", "Play_golem_spawn 0.315" }, Sounds().OrderBy(n => n));
                host.Wait(2.5f);
                // Skip(1) drops the oldest sound still playing; the two after it are the collapse
                // cues, whose volumes must have faded into the .01 to .3 range.
                Assert.Equal(new[] { "Play_lunar_wisp_attack1_windDown", "Play_char_glass_death" }, AkSoundEngine.Playing.Skip(1).Select(s => s.Name));
                Assert.All(AkSoundEngine.Playing.Skip(1), s => Assert.InRange(s.Volume, .01f, .3f));
                host.Wait(2f);
                Assert.Empty(AkSoundEngine.Playing);
            }
            using (var host = World.Fresh())
            {
                Plugin.SoundEnabled.Value = false;
                host.Cast();
                host.Wait(5f);
                Assert.Empty(AkSoundEngine.Playing);
            }
        }

        [Fact]
        public void TheSceneCameraDrawsTheHallOverTheSceneryAndCopiesTheFog()
        {
            using var host = World.Fresh();
            FacilitySettings.Duration.Value = 3f;
            var pickup = new GameObject("Pickup");
            pickup.transform.position = new Vector3(0f, 0f, 6f);
            // The pickup and a part parented to the operator get renderers with the environment
            // material below, yet the hall must not draw them.
            pickup.AddComponent<GenericPickupController>();
            var part = new GameObject("Operator part");
            part.transform.SetParent(host.Operator.transform, false);
            foreach (var go in new[] { pickup, part })
            {
                go.AddComponent<MeshFilter>().sharedMesh = new Mesh { bounds = new Bounds(Vector3.zero, Vector3.one) };
                go.AddComponent<MeshRenderer>().sharedMaterial = new Material(host.Game.Environment);
            }
            host.Cast();
            host.Wait(5f);
            var hall = host.Camera.GetCommandBuffers(CameraEvent.BeforeForwardAlpha).Single();
            Assert.Equal("Computational Facility machine hall and circuit surfaces", hall.name);
            // Only the Block and Ground renderers are drawn; the text from " with" on is cut off
            // so material details do not matter.
            Assert.Equal(new[] { "DrawRenderer Block", "DrawRenderer Ground" },
                hall.commands.Where(c => c.StartsWith("DrawRenderer")).Select(c => c.Substring(0, c.IndexOf(" with"))).OrderBy(c => c));
            Assert.Contains("Blit _FacilitySource -> CameraTarget (assets/survivordomains/facilityprojection.shader pass 0)", hall.commands);
            var post = host.Camera.GetCommandBuffers(CameraEvent.BeforeImageEffects).Single();
            Assert.Equal(new[] { "Blit CameraTarget -> CameraTarget (copy)" }, post.commands);
            Assert.False(Part("Dark navy computational chamber").enabled);
            host.Wait(5f);
            Assert.Empty(host.Camera.GetCommandBuffers(CameraEvent.BeforeForwardAlpha));
            // After the cast the hall buffer is removed and the post blit changes from a plain
            // copy to ramp fog.
            Assert.Equal(new[] { "Blit CameraTarget -> CameraTarget (ramp fog 1)" }, post.commands);
        }

        [Fact]
        public void WithoutTheProjectionTheChamberIsDrawnAndTheFogKept()
        {
            // On Vulkan the test expects no hall buffer; graphicsDeviceType is static, so finally
            // sets it back to Direct3D11 for other tests.
            SystemInfo.graphicsDeviceType = GraphicsDeviceType.Vulkan;
            try
            {
                using var host = World.Fresh();
                host.Cast();
                host.Wait(5f);
                Assert.Empty(host.Camera.GetCommandBuffers(CameraEvent.BeforeForwardAlpha));
                Assert.True(Part("Dark navy computational chamber").enabled);
                Assert.StartsWith("Blit CameraTarget -> CameraTarget (ramp fog", host.Camera.GetCommandBuffers(CameraEvent.BeforeImageEffects).Single().commands.Single());
            }
            finally { SystemInfo.graphicsDeviceType = GraphicsDeviceType.Direct3D11; }
        }
    }
}
