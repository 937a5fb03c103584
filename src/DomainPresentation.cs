/*
 * Builds the visual and audio layers of a domain effect around an owner transform.
 * DomainAtmosphere is a local post-processing volume with a trigger sphere, its own colour-grading
 * and ramp-fog profile, and a point light. A Configure call may switch it to a themed look, and
 * BeforeCamera must then be called each frame with the caller's weight, reveal and pulse to drive
 * exposure, saturation and light. DomainVisual lazily builds one shared additive glow material and
 * hands out copies. FacilityArchitecture fills three RealmMesh layers with server racks, gantries
 * and animated signal lines, and FacilityAudio plays AkSoundEngine cues on four positional
 * emitters timed from the cast's age.
 */
using RoR2;
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;

namespace ComputationalFacility
{
    public sealed class DomainAtmosphere : MonoBehaviour
    {
        Transform owner;
        PostProcessVolume volume;
        PostProcessProfile profile;
        Light ambient;
        /// <summary>
        /// Set after the first BeforeCamera, so the diagnostic line is logged once per instance.
        /// </summary>
        bool reported;
        /// <summary>
        /// Theme flags set by the Configure methods. BeforeCamera checks them in the order ice,
        /// midnight, tactical, garden, casino, violet, and none is ever cleared, so if several are
        /// set the last one checked wins.
        /// </summary>
        bool ice;
        bool violet = false;
        bool casino = false;
        bool garden = false;
        bool midnight = false;
        bool tactical;
        ColorGrading grade;
        /// <summary>
        /// The exposure the theme starts from. BeforeCamera offsets from it every frame instead of
        /// building on the live value.
        /// </summary>
        float baseExposure;
        internal bool CameraSupported { get; private set; }
        /// <summary>
        /// Makes a child of owner on the postProcess layer holding a trigger sphere of the given
        /// radius, a local volume with its own profile, and a point light four units up. Volume
        /// weight and light intensity start at 0, so nothing shows until BeforeCamera sets them.
        /// With cyan the look is a fixed blue filter at exposure -1; otherwise exposure follows
        /// ScreenDarkness.
        /// </summary>
        internal static DomainAtmosphere Create(Transform owner, float radius, bool cyan)
        {
            var go = new GameObject("Local crimson domain atmosphere");
            go.transform.SetParent(owner, false);
            go.layer = LayerIndex.postProcess.intVal;
            var value = go.AddComponent<DomainAtmosphere>();
            value.owner = owner;
            var zone = go.AddComponent<SphereCollider>();
            zone.isTrigger = true;
            zone.radius = radius;
            value.volume = go.AddComponent<PostProcessVolume>();
            // A non-global volume applies through the trigger collider on the same object: full
            // weight inside the sphere, fading out over 4 units beyond it.
            value.volume.isGlobal = false;
            value.volume.priority = 100f;
            value.volume.blendDistance = 4f;
            value.volume.weight = 0f;
            value.profile = ScriptableObject.CreateInstance<PostProcessProfile>();
            value.profile.name = "Endless Arrow Rain local grade";
            var grade = value.profile.AddSettings<ColorGrading>();
            value.grade = grade;
            var fog = value.profile.AddSettings<RampFog>();
            fog.enabled.Override(true);
            grade.enabled.Override(true);
            // A ScreenDarkness of .18 maps to -.55, .36 or more clamps to -1.1, and 0 or less
            // gives 0.
            grade.postExposure.Override(-0.55f * Plugin.Clamp(Plugin.ScreenDarkness.Value / 0.18f, 0f, 2f));
            // Read back after the override so BeforeCamera can offset from it.
            value.baseExposure = grade.postExposure.value;
            grade.saturation.Override(-24f);
            grade.contrast.Override(10f);
            grade.colorFilter.Override(new Color(1f, .96f, 1f));
            if (cyan) {
                grade.colorFilter.Override(new Color(.5f, .8f, 1f));
                grade.postExposure.Override(-1f);
                value.baseExposure = -1f;
            }
            value.volume.sharedProfile = value.profile;
            var lightObject = new GameObject("Subtle domain red illumination");
            lightObject.transform.SetParent(go.transform, false);
            lightObject.transform.localPosition = Vector3.up * 4f;
            value.ambient = lightObject.AddComponent<Light>();
            value.ambient.type = LightType.Point;
            value.ambient.color = new Color(1f, .015f, .065f);
            if (cyan) {
                value.ambient.color = new Color(.04f, .7f, 1f);
            }
            // The light reaches exactly the domain radius and casts no shadows.
            value.ambient.range = radius;
            value.ambient.shadows = LightShadows.None;
            value.ambient.intensity = 0f;
            return value;
        }
        /// <summary>
        /// Each Configure method sets one theme flag and replaces the base exposure, contrast,
        /// colour filter and light colour. Every theme except ice also zeroes the ramp fog. They
        /// use the profile and light made in Create, so they are only valid after it.
        /// </summary>
        internal void ConfigureTactical()
        {
            tactical = true;
            var fog = profile.GetSetting<RampFog>();
            fog.fogIntensity.Override(0f);
            fog.fogHeightIntensity.Override(0f);
            baseExposure = -.12f;
            grade.postExposure.Override(baseExposure);
            grade.contrast.Override(14f);
            grade.colorFilter.Override(new Color(.72f, .86f, 1f));
            ambient.color = new Color(.15f, .55f, 1f);
        }
        internal void ConfigureMidnight()
        {
            midnight = true;
            var fog = profile.GetSetting<RampFog>();
            fog.fogIntensity.Override(0f);
            fog.fogHeightIntensity.Override(0f);
            baseExposure = -.10f;
            grade.postExposure.Override(baseExposure);
            grade.contrast.Override(2f);
            grade.colorFilter.Override(new Color(.78f, .86f, 1f));
            ambient.color = new Color(.48f, .66f, 1f);
        }
        internal void ConfigureGarden()
        {
            garden = true;
            var fog = profile.GetSetting<RampFog>();
            fog.fogIntensity.Override(0f);
            fog.fogHeightIntensity.Override(0f);
            baseExposure = .12f;
            grade.postExposure.Override(baseExposure);
            grade.contrast.Override(-4f);
            grade.colorFilter.Override(new Color(1f, .98f, .87f));
            ambient.color = new Color(1f, .82f, .43f);
        }
        internal void ConfigureCasino()
        {
            casino = true;
            var fog = profile.GetSetting<RampFog>();
            fog.fogIntensity.Override(0f);
            fog.fogHeightIntensity.Override(0f);
            baseExposure = .1f;
            grade.postExposure.Override(baseExposure);
            grade.contrast.Override(4f);
            grade.colorFilter.Override(new Color(1f, .92f, .85f));
            ambient.color = new Color(1f, .38f, .055f);
        }
        internal void ConfigureVoid()
        {
            var fog = profile.GetSetting<RampFog>();
            fog.fogIntensity.Override(0f);
            fog.fogHeightIntensity.Override(0f);
            violet = true;
            baseExposure = -.12f;
            grade.postExposure.Override(baseExposure);
            grade.saturation.Override(-12f);
            grade.contrast.Override(8f);
            grade.colorFilter.Override(new Color(.94f, .94f, 1f));
            ambient.color = new Color(.35f, .12f, .8f);
        }
        /// <summary>
        /// Ice leaves the ramp fog as it is, unlike the other themes.
        /// </summary>
        internal void ConfigureIce()
        {
            ice = true;
            baseExposure = .16f;
            grade.postExposure.Override(baseExposure);
            grade.saturation.Override(-48f);
            grade.contrast.Override(-6f);
            grade.colorFilter.Override(new Color(.9f, .96f, 1f));
            ambient.color = new Color(.65f, .85f, 1f);
        }
        /// <summary>
        /// Called per camera each frame. It checks whether that camera's PostProcessLayer can see
        /// local volumes, moves this object onto a layer the camera renders, and rescales the
        /// trigger. It then writes weight, exposure, saturation and light intensity from the
        /// caller's weight, reveal and pulse.
        /// </summary>
        internal void BeforeCamera(Camera camera, float weight, bool gathering, float reveal, float pulse)
        {
            var layer = camera.GetComponent<PostProcessLayer>();
            // A missing or disabled layer, or one with an empty volume mask, leaves
            // CameraSupported false and the object's layer unchanged.
            CameraSupported = layer && layer.enabled && layer.volumeLayer.value != 0;
            if (CameraSupported && (layer.volumeLayer.value & (1 << gameObject.layer)) == 0)
            {
                // Moves to the lowest layer in the camera's mask: a mask of 0x300 puts the object
                // on layer 8.
                for (var index = 0; index < 32; index++)
                {
                    if ((layer.volumeLayer.value & (1 << index)) != 0)
                    {
                        gameObject.layer = index;
                        break;
                    }
                }
            }
            // Compensate for the owner's scale so the trigger sphere keeps at least
            // an 8 unit radius.
            var ownerScale = Mathf.Max(0.025f, owner.transform.localScale.x);
            // Example: radius 16 needs a world scale of .5. With owner scale .25 the local scale
            // becomes max(.25, .5) / .25 = 2, so the world scale is .5 and the world radius is 8.
            // With owner scale 1 the local scale stays 1. The .025 floor keeps the division away
            // from zero.
            var needed = Mathf.Min(1f, 8f / GetComponent<SphereCollider>().radius);
            transform.localScale = Vector3.one * Mathf.Max(ownerScale, needed) / ownerScale;
            volume.weight = weight;
            // Default look: reveal 0 darkens by .35 below the base, and each unit of pulse
            // brightens by .12. Saturation rises from -32 at reveal 0 to -24 at reveal 1.
            grade.postExposure.value = baseExposure - .35f * (1f - reveal) + pulse * .12f;
            grade.saturation.value = Mathf.Lerp(-32f, -24f, reveal);
            // Example: reveal 1, pulse 0, weight 1 and VisualIntensity 1 give .28. VisualIntensity
            // is clamped to 0..1.5.
            ambient.intensity = (.08f + .2f * reveal + pulse * .22f) * weight * Plugin.Clamp(Plugin.VisualIntensity.Value, 0f, 1.5f);
            // The theme branches overwrite the default values just written, and their light
            // intensity ignores VisualIntensity.
            if (ice)
            {
                grade.postExposure.value = baseExposure + pulse * .12f;
                grade.saturation.value = -48f;
                ambient.intensity = .14f * weight;
            }
            if (midnight)
            {
                grade.postExposure.value = baseExposure - (1f - reveal) * .2f;
                grade.saturation.value = -12f;
                ambient.intensity = .3f * weight;
            }
            if (tactical)
            {
                grade.postExposure.value = baseExposure - (1f-reveal)*.15f + pulse*.08f;
                grade.saturation.value = Mathf.Lerp(-60f, -38f, reveal);
                ambient.intensity = .16f * weight;
            }
            if (garden)
            {
                grade.postExposure.value = baseExposure + pulse * .1f;
                grade.saturation.value = 4f;
                ambient.intensity = .25f * weight;
            }
            if (casino)
            {
                grade.postExposure.value = baseExposure - (1f - reveal) * .18f;
                grade.saturation.value = -8f;
                ambient.intensity = .24f * weight;
            }
            if (violet)
            {
                grade.postExposure.value = baseExposure - (1f - reveal) * .5f;
                grade.saturation.value = Mathf.Lerp(-65f, -12f, reveal);
                ambient.intensity = .08f * weight;
            }
            if (!reported)
            {
                reported = true;
                Plugin.Log.LogInfo("Domain atmosphere: local post-processing=" + CameraSupported + " layer=" + gameObject.layer + "; no global lighting/fog writes.");
            }
        }
        /// <summary>
        /// The profile and each setting added to it were created in Create with CreateInstance and
        /// AddSettings, so they are destroyed here together with the component.
        /// </summary>
        void OnDestroy()
        {
            if (profile)
            {
                foreach (var setting in profile.settings)
                {
                    if (setting)
                    {
                        Destroy(setting);
                    }
                }
                Destroy(profile);
            }
        }
    }
    static class DomainVisual
    {
        /// <summary>
        /// One shared template, built on first request and kept until Clear; callers receive copies
        /// of it.
        /// </summary>
        static Material glowTemplate;
        static bool EnsureMaterial()
        {
            if (glowTemplate)
            {
                return true;
            }
            // Shaders are tried in this order, and the first name found among the loaded shaders
            // that the device supports wins.
            var names = new[] { "Particles/Standard Unlit", "Legacy Shaders/Particles/Additive", "Particles/Additive", "Sprites/Default" };
            var shaders = Resources.FindObjectsOfTypeAll<Shader>();
            Shader selected = null;
            foreach (var wanted in names)
            {
                foreach (var candidate in shaders)
                {
                    if (candidate && candidate.name == wanted && candidate.isSupported)
                    {
                        selected = candidate;
                        break;
                    }
                }
                if (selected)
                {
                    break;
                }
            }
            // With no match the template stays null, so CreateGlowMaterial returns null now and
            // the search runs again on the next call.
            if (!selected)
            {
                return false;
            }
            glowTemplate = new Material(selected);
            glowTemplate.name = "Computational Facility Glow";
            // Queue 3100 lies inside Unity's transparent range, which starts at 3000.
            glowTemplate.renderQueue = 3100;
            // Each property is set only if the chosen shader has it, because the candidates expose
            // different properties.
            if (glowTemplate.HasProperty("_MainTex"))
            {
                glowTemplate.SetTexture("_MainTex", Texture2D.whiteTexture);
            }
            if (glowTemplate.HasProperty("_Color"))
            {
                glowTemplate.SetColor("_Color", Color.white);
            }
            if (glowTemplate.HasProperty("_TintColor"))
            {
                glowTemplate.SetColor("_TintColor", Color.white);
            }
            if (glowTemplate.HasProperty("_Mode"))
            {
                glowTemplate.SetFloat("_Mode", 4f);
            }
            if (glowTemplate.HasProperty("_ColorMode"))
            {
                glowTemplate.SetFloat("_ColorMode", 0f);
            }
            // SrcAlpha then One blending adds colour on top of the scene. With no depth writes and
            // no culling, both faces and overlapping glows show.
            glowTemplate.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
            glowTemplate.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.One);
            glowTemplate.SetInt("_ZWrite", 0);
            glowTemplate.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
            glowTemplate.DisableKeyword("_ALPHATEST_ON");
            glowTemplate.DisableKeyword("_ALPHAPREMULTIPLY_ON");
            glowTemplate.DisableKeyword("_ALPHAMODULATE_ON");
            glowTemplate.DisableKeyword("SOFTPARTICLES_ON");
            glowTemplate.DisableKeyword("FADING_ON");
            // Only the alpha-blend keyword stays enabled; the other alpha, soft-particle and
            // fading variants are switched off.
            glowTemplate.EnableKeyword("_ALPHABLEND_ON");
            Plugin.Log.LogInfo("Domain visual shader resolved: " + selected.name + " supported=" + selected.isSupported);
            return true;
        }
        internal static Material CreateGlowMaterial()
        {
            // Each caller gets its own copy to tint and destroy. A null result means no supported
            // shader was found.
            return EnsureMaterial() ? new Material(glowTemplate) : null;
        }
        /// <summary>
        /// Destroys only the template; copies already handed out stay valid.
        /// </summary>
        internal static void Clear()
        {
            if (glowTemplate)
            {
                UnityEngine.Object.Destroy(glowTemplate);
            }
            glowTemplate = null;
        }
    }
    internal sealed class FacilityArchitecture
    {
        /// <summary>
        /// Three mesh layers created with render queues 3020, 3102 and 3107. Frames and panels are
        /// built once, while signals are cleared and rebuilt on every Update.
        /// </summary>
        RealmMesh frames;
        RealmMesh panels;
        RealmMesh signals;
        readonly float radius;
        /// <summary>
        /// All sizes are in units of radius / 62.5: a radius of 62.5 gives 1, and a radius of 125
        /// doubles every box.
        /// </summary>
        readonly float unit;
        /// <summary>
        /// Per-rack position and rotation kept for Update. grounded marks which of the eight racks
        /// were actually placed.
        /// </summary>
        readonly Vector3[] racks = new Vector3[8];
        readonly Quaternion[] rotations = new Quaternion[8];
        readonly bool[] grounded = new bool[8];
        internal FacilityArchitecture(Transform parent, float radius)
        {
            this.radius = radius;
            unit = radius / 62.5f;
            // If any step throws, the meshes already made are disposed and the exception is
            // rethrown.
            try
            {
            frames = new RealmMesh(parent, "Facility graphite server chassis", false, 3020);
            panels = new RealmMesh(parent, "Facility cyan rack faces and assembly gantry", true, 3102);
            signals = new RealmMesh(parent, "Facility bounded data traffic", true, 3107);
            // Eight detailed server towers.
            for (int index = 0; index < 8; index++)
            {
                // Racks sit halfway between the axes, 45 degrees apart, at .65 of the radius. For
                // index 0 the angle is .3927 rad, with sin .383 and cos .924, so at radius 62.5
                // the rack stands at (15.5, 0, 37.5) turned 22.5 degrees.
                var angle = (index + .5f) * Mathf.PI / 4f;
                var desired = new Vector3(Mathf.Sin(angle) * radius * .65f, 0f, Mathf.Cos(angle) * radius * .65f);
                var orientation = Quaternion.Euler(0f, angle * 180f / Mathf.PI, 0f);
                // MachineryGrounding decides whether the rack's footprint can stand near the
                // desired spot. A failed rack is skipped here and in Update, and its grounded
                // entry stays false.
                if (!MachineryGrounding.TryPlace(parent.position, desired, orientation, 6f * unit, 3.6f * unit, 20.25f * unit, radius, out var placed, out var lift))
                {
                    continue;
                }
                desired = placed;
                grounded[index] = true;
                racks[index] = desired;
                rotations[index] = orientation;
                // Fills the lift gap under the rack with a foundation in the chassis colour.
                MachineryGrounding.Foundation(frames, desired, orientation, 6f * unit, 3.6f * unit, lift,
                    new Color(.026f, .052f, .076f, .9f));
                Rack(desired, rotations[index]);
            }
            // Four sides of rails, module slots and gantries around the centre.
            var steel = new Color(.035f, .07f, .095f, .9f);
            var lit = new Color(.07f, .8f, 1.3f, .65f);
            for (int face = 0; face < 4; face++)
            {
                var rotation = Quaternion.Euler(0f, face * 90f, 0f);
                // Three rails per side, at heights 25, 27 and 29 units and nine units out from the
                // centre. Each rail carries seven module slots spaced 2.5 units apart, from -7.5
                // to 7.5.
                for (int level = 0; level < 3; level++)
                {
                    var p = new Vector3(0f, 25f + level * 2f, 9f) * unit;
                    frames.Box(rotation * p, new Vector3(20f, .65f, 1.4f) * unit, rotation, steel);
                    panels.Box(rotation * (p + new Vector3(0f, -.36f, -.35f) * unit), new Vector3(18f, .07f, .12f) * unit, rotation, lit);
                    for (int slot = 0; slot < 7; slot++)
                    {
                        var local = p + new Vector3((slot - 3) * 2.5f, .6f, 0f) * unit;
                        frames.Box(rotation * local, new Vector3(1.2f, .55f, .7f) * unit, rotation, steel);
                        panels.Box((rotation * local) + Vector3.up * .31f * unit, new Vector3(.85f, .035f, .3f) * unit, rotation, lit);
                    }
                }
                // A corner post at (9, 27, 9) and a beam running from 10 to 36 units out at height
                // 29, both turned to their face.
                frames.Box(rotation * (new Vector3(9f, 27f, 9f)) * unit, new Vector3(.8f, 7f, .8f) * unit, rotation, steel);
                frames.Box(rotation * (new Vector3(0f, 29f, 23f)) * unit, new Vector3(1f, .55f, 26f) * unit, rotation, steel);
                panels.Box(rotation * (new Vector3(0f, 28.7f, 23f)) * unit, new Vector3(.1f, .07f, 26f) * unit, rotation, lit);
            }
            // Signals are not uploaded here; Update uploads them after redrawing.
            frames.Upload(radius);
            panels.Upload(radius);
            // Every layer starts fully transparent until Update computes the expansion.
            frames.Alpha(0f, false);
            panels.Alpha(0f, false);
            signals.Alpha(0f, false);
            }
            catch
            {
                Dispose();
                throw;
            }
        }
        /// <summary>
        /// Builds one rack at c, turned by q: two side posts with lit edge strips, a top plate at
        /// 20 units, a footplate, and twelve modules from height 1.6 to 17.88 in steps of 1.48.
        /// Each module has three long and three short LED bars plus one orange indicator on each
        /// face, so one rack adds 16 boxes to frames and 170 to panels.
        /// </summary>
        void Rack(Vector3 c, Quaternion q)
        {
            var steel = new Color(.026f, .052f, .076f, .9f);
            var lit = new Color(.045f, .72f, 1.15f, .6f);
            for (int side = -1; side <= 1; side += 2)
            {
                frames.Box(c + q * (new Vector3(side * 2.6f, 10f, 0f) * unit), new Vector3(.45f, 20f, 2.8f)*unit, q, steel);
                panels.Box(c + q * (new Vector3(side * 2.66f, 10f, -1.45f) * unit), new Vector3(.07f, 19f, .09f) * unit, q, lit);
            }
            // Top plate, footplate and twelve modules with lights on both faces.
            frames.Box(c + (Vector3.up * 20f * unit), new Vector3(5.6f, .5f, 3f) * unit, q, steel);
            frames.Box(c + Vector3.up * .4f * unit, new Vector3(6f, .8f, 3.6f) * unit, q, steel);
            for (int module = 0; module < 12; module++)
            {
                var height = 1.6f + module * 1.48f;
                frames.Box(c + q * (new Vector3(0f, height, 0f) * unit), new Vector3(4.7f, 1.15f, 2.3f) * unit, q, steel);
                for (int side = -1; side <= 1; side += 2)
                {
                    for (int led = 0; led < 3; led++)
                    {
                        panels.Box(c + q * (new Vector3(-1.5f + led * 1.4f, height, side * 1.17f) * unit), new Vector3(.92f, .06f, .025f) * unit, q, lit);
                        panels.Box(c + q * (new Vector3(-1.5f + led * 1.4f, height - .25f, side * 1.17f) * unit), new Vector3(.38f, .035f, .025f) * unit, q, lit);
                    }
                    panels.Box(c + q * (new Vector3(2f, height, side * 1.17f) * unit), new Vector3(.09f, .23f, .025f) * unit, q, new Color(.9f, .48f, .1f, .55f));
                }
            }
        }
        /// <summary>
        /// Fades every layer by an expansion that starts at .35 of opening and lasts half of
        /// opening (at least .1), multiplied by fade. Panels and signals are further scaled by
        /// intensity. It then redraws every signal line facing view and uploads them.
        /// </summary>
        internal void Update(float age, float opening, float fade, float intensity, Vector3 view)
        {
            // Example: opening 2 passes age - .7 and a span of 1 to CastTimeline.Expansion.
            var expand = CastTimeline.Expansion(age - opening * .35f, Mathf.Max(.1f, opening * .5f));
            var alpha = expand * fade;
            frames.Alpha(alpha, false);
            panels.Alpha(alpha * intensity, false);
            signals.Alpha(alpha * intensity, false);
            signals.Clear();
            for (int index = 0; index < 8; index++)
            {
                if (!grounded[index])
                {
                    continue;
                }
                var center = racks[index];
                var q = rotations[index];
                for (int signal = 0; signal < 4; signal++)
                {
                    // Four pulses per rack climb 17 units up the rack's front edge, a quarter
                    // cycle apart, repeating every 1 / .19 ≈ 5.3 seconds. The index term keeps the
                    // racks out of step.
                    var travel = (age * .19f + signal * .25f + index * .113f) % 1f;
                    var start = center + q * (new Vector3(-2.7f, 1f + travel * 17f, -1.5f) * unit);
                    signals.Line(start, start + Vector3.up * 1.1f * unit, .10f * unit, new Color(.25f, 1.5f, 2f, .7f), view);
                }
                // One packet per rack travels from the rack top to the point 29 units above the
                // centre every 1 / .11 ≈ 9.1 seconds. The Min keeps the segment's end from passing
                // that point.
                var up = (age * .11f + index * .137f) % 1f;
                var top = center + (Vector3.up * 20f * unit);
                var ingest = new Vector3(0f, 29f * unit, 0f);
                signals.Line(Vector3.Lerp(top, ingest, up), Vector3.Lerp(top, ingest, Mathf.Min(1f, up + .035f)), .12f * unit, new Color(.18f, 1.4f, 1.8f, .55f), view);
            }
            // Traffic along each side of the square.
            for (int face = 0; face < 4; face++)
            {
                var q = Quaternion.Euler(0f, face * 90f, 0f);
                // Each side's traffic line bobs between 21.2 and 23.8 units high.
                var travel = 22.5f + Mathf.Sin(age * .65f + face * .7f) * 1.3f;
                var start = q * (new Vector3(-7f, travel, 7f) * unit);
                var end = q * (new Vector3(7f, travel, 7f) * unit);
                signals.Line(start, end, .055f * unit, new Color(.1f, .9f, 1.4f, .48f), view);
                signals.Line(start, start + Vector3.up * 1.3f * unit, .06f * unit, new Color(.2f, 1.1f, 1.8f, .5f), view);
            }
            signals.Upload(radius);
        }
        /// <summary>
        /// Null-conditional, because a failed constructor may have made only some of the meshes.
        /// </summary>
        internal void Dispose()
        {
            frames?.Dispose();
            panels?.Dispose();
            signals?.Dispose();
        }
    }
    sealed class FacilityAudio : MonoBehaviour
    {
        // Four positional sources.
        readonly GameObject[] emitters = new GameObject[4];
        /// <summary>
        /// Playing ID per slot, with 0 meaning nothing is playing. Slot 0 carries the rumble, awake
        /// and wind-down cues, slot 1 the loop, slot 2 the glass cues and slot 3 the impact.
        /// </summary>
        readonly uint[] playing = new uint[4];
        float start;
        float opening;
        float collapse;
        /// <summary>
        /// Stays -1 until Collapse records the time; Gain and Update test it to tell the two phases
        /// apart.
        /// </summary>
        float closing = -1f;
        /// <summary>
        /// Marks cues that have fired or been skipped; each is set once and never reset.
        /// </summary>
        bool awakeCue;
        bool crystalCue;
        bool loop;
        /// <summary>
        /// Back-dates start by age, so a component created mid-cast keeps the cast's clock. Cues
        /// whose time has already passed are marked as fired and never play. Example: age 5 with
        /// opening 3 skips both cues, and the rumble plays only when age is under .3.
        /// </summary>
        internal static FacilityAudio Create(Transform parent, float age, float opening, float collapse)
        {
            var root = new GameObject("Computational Facility positional audio");
            root.transform.SetParent(parent, false);
            var value = root.AddComponent<FacilityAudio>();
            value.start = Time.time - age;
            value.opening = opening;
            value.collapse = collapse;
            value.awakeCue = age >= opening;
            value.crystalCue = age >= opening - 1f;
            for (int index = 0; index < 4; index++)
            {
                var emitter = new GameObject("Facility voice " + index);
                emitter.transform.SetParent(root.transform, false);
                emitter.AddComponent<AkGameObj>();
                value.emitters[index] = emitter;
            }
            if (age < .3f)
            {
                value.Play(0, "Play_majorConstruct_spawn_rumble");
            }
            return value;
        }
        /// <summary>
        /// Gain is the clamped SoundVolume times the slot's role times the retreat factor. Example:
        /// SoundVolume .8 on slot 0 gives .36 before collapse. After Collapse, retreat falls as the
        /// expansion over collapse seconds rises.
        /// </summary>
        float Gain(int slot)
        {
            var user = Plugin.Clamp(Plugin.SoundVolume.Value, 0f, 1f);
            var role = slot == 1 ? .13f : slot == 3 ? .2f : .45f;
            var retreat = closing < 0f ? 1f : 1f - CastTimeline.Expansion(Time.time - closing, collapse);
            return user * role * retreat;
        }
        /// <summary>
        /// Does nothing when sound is off or the engine is not initialized. Any sound already in
        /// the slot is stopped with an 80 ms fade, each active listener gets the slot's gain, and
        /// the new playing ID replaces the old one.
        /// </summary>
        void Play(int slot, string name)
        {
            if (!Plugin.SoundEnabled.Value || !AkSoundEngine.IsInitialized())
            {
                return;
            }
            if (playing[slot] != 0)
            {
                AkSoundEngine.StopPlayingID(playing[slot], 80);
            }
            foreach (var listener in AkAudioListener.DefaultListeners.ListenerList)
            {
                if (listener && listener.isActiveAndEnabled)
                {
                    AkSoundEngine.SetGameObjectOutputBusVolume(emitters[slot], listener.gameObject, Gain(slot));
                }
            }
            playing[slot] = RoR2.Util.PlaySound(name, emitters[slot]);
        }
        internal void Materialize(Vector3 position)
        {
            // Moves the impact emitter first, so the cue sounds at the given position.
            emitters[3].transform.position = position;
            Play(3, "Play_bellBody_impact");
        }
        internal void Collapse()
        {
            // Only the first call acts; later calls return at once.
            if (closing >= 0f)
            {
                return;
            }
            closing = Time.time;
            // The loop fades out over 250 ms and its slot is cleared.
            if (playing[1] != 0)
            {
                AkSoundEngine.StopPlayingID(playing[1], 250);
                playing[1] = 0;
            }
            Play(0, "Play_lunar_wisp_attack1_windDown");
            Play(2, "Play_char_glass_death");
        }
        void Update()
        {
            // With sound off, every slot is stopped each frame. Stop clears loop, so the loop
            // starts again once sound is back on.
            if (!Plugin.SoundEnabled.Value)
            {
                Stop();
                return;
            }
            if (!AkSoundEngine.IsInitialized())
            {
                return;
            }
            var age = Time.time - start;
            // Before collapse, the loop starts once, the glass cue fires one second before opening
            // and the awake cue fires at opening.
            if (closing < 0f)
            {
                if (!loop)
                {
                    loop = true;
                    Play(1, "Play_env_ship_pulsing_energy_loop");
                }
                if (!crystalCue && age >= opening - 1f)
                {
                    crystalCue = true;
                    Play(2, "Play_char_glass_death");
                }
                if (!awakeCue && age >= opening)
                {
                    awakeCue = true;
                    Play(0, "Play_golem_spawn");
                }
            }
            // Gains are reapplied every frame for every active listener, which carries SoundVolume
            // changes and the post-collapse retreat into the playing sounds.
            foreach (var listener in AkAudioListener.DefaultListeners.ListenerList)
            {
                if (listener && listener.isActiveAndEnabled)
                {
                    for (int slot = 0; slot < 4; slot++)
                    {
                        AkSoundEngine.SetGameObjectOutputBusVolume(emitters[slot], listener.gameObject, Gain(slot));
                    }
                }
            }
        }
        /// <summary>
        /// Stops every slot at once, with no fade, and clears its ID.
        /// </summary>
        void Stop()
        {
            for (int index = 0; index < 4; index++)
            {
                if (playing[index] != 0)
                {
                    AkSoundEngine.StopPlayingID(playing[index], 0);
                    playing[index] = 0;
                }
            }
            loop = false;
        }
        /// <summary>
        /// Disabling or destroying the component silences all of its slots.
        /// </summary>
        void OnDisable()
        {
            Stop();
        }
    }
}
