// Stand-in for the post-processing stack (UnityEngine.Rendering.PostProcessing) and the game's ramp
// fog effect: volumes, profiles, settings, the camera's layer and its render context. The layer
// records its passes into a command buffer on its camera instead of drawing them.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace UnityEngine.Rendering.PostProcessing
{
    public class ParameterOverride<T>
    {
        public T value;
        public bool overrideState;
        public void Override(T x) { overrideState = true; value = x; }
    }
    public sealed class FloatParameter : ParameterOverride<float> { }
    public sealed class BoolParameter : ParameterOverride<bool> { }
    public sealed class ColorParameter : ParameterOverride<Color> { }

    public class PostProcessEffectSettings : ScriptableObject
    {
        public BoolParameter enabled = new BoolParameter { value = true };
        public bool active = true;
    }

    public sealed class ColorGrading : PostProcessEffectSettings
    {
        public FloatParameter postExposure = new FloatParameter(), saturation = new FloatParameter(), contrast = new FloatParameter();
        public ColorParameter colorFilter = new ColorParameter { value = Color.white };
    }

    public sealed class RampFog : PostProcessEffectSettings
    {
        public FloatParameter fogIntensity = new FloatParameter { value = 1f }, fogHeightIntensity = new FloatParameter { value = 1f };
    }

    public sealed class PostProcessProfile : ScriptableObject
    {
        public List<PostProcessEffectSettings> settings = new List<PostProcessEffectSettings>();
        /// <summary>
        /// A second effect of the same type is added, unlike the post-processing stack, which
        /// throws when the profile already holds one.
        /// </summary>
        public T AddSettings<T>() where T : PostProcessEffectSettings, new()
        {
            var effect = CreateInstance<T>();
            settings.Add(effect);
            return effect;
        }
        public T GetSetting<T>() where T : PostProcessEffectSettings => settings.OfType<T>().FirstOrDefault();
    }

    public sealed class PostProcessVolume : MonoBehaviour
    {
        internal static readonly List<PostProcessVolume> all = new List<PostProcessVolume>();
        public bool isGlobal = true;
        public float priority, blendDistance, weight = 1f;
        public PostProcessProfile sharedProfile;
        void OnEnable() { all.Add(this); }
        void OnDisable() { all.Remove(this); }
        /// <summary>
        /// Only a SphereCollider counts here. The post-processing stack measures the distance to
        /// any collider on the volume.
        /// </summary>
        internal bool Reaches(Vector3 point)
        {
            if (isGlobal) return true;
            var zone = GetComponent<SphereCollider>();
            return zone && zone.Distance(point) <= blendDistance;
        }
    }

    public sealed class PropertySheet
    {
        internal Shader shader;
    }

    public sealed class PropertySheetFactory
    {
        readonly Dictionary<Shader, PropertySheet> sheets = new Dictionary<Shader, PropertySheet>();
        public PropertySheet Get(Shader shader)
        {
            if (!sheets.TryGetValue(shader, out var sheet)) sheets[shader] = sheet = new PropertySheet { shader = shader };
            return sheet;
        }
        public void Release() => sheets.Clear();
    }

    public sealed class PostProcessRenderContext
    {
        public Camera camera { get; set; }
        public CommandBuffer command { get; set; }
        public RenderTargetIdentifier source { get; set; }
        public RenderTargetIdentifier destination { get; set; }
    }

    public static class RuntimeUtilities
    {
        /// <summary>
        /// A labelled Blit is recorded instead of a fullscreen triangle being drawn. The clear,
        /// viewport, depth and sheet settings do not change what is recorded.
        /// </summary>
        public static void BlitFullscreenTriangle(this CommandBuffer cmd, RenderTargetIdentifier source, RenderTargetIdentifier destination, bool clear = false, Rect? viewport = null) =>
            cmd.Blit(source, destination, "copy");
        public static void BlitFullscreenTriangle(this CommandBuffer cmd, RenderTargetIdentifier source, RenderTargetIdentifier destination, RenderTargetIdentifier depth, PropertySheet propertySheet, int pass, bool clear = false, Rect? viewport = null) =>
            cmd.Blit(source, destination, propertySheet.shader.name + " pass " + pass);
    }

    public abstract class PostProcessEffectRenderer<T> where T : PostProcessEffectSettings
    {
        public T settings;
        public abstract void Render(PostProcessRenderContext context);
    }

    public sealed class RampFogRenderer : PostProcessEffectRenderer<RampFog>
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Render(PostProcessRenderContext context) =>
            context.command.Blit(context.source, context.destination, "ramp fog " + settings.fogIntensity.value);
    }

    /// <summary>Renders each active ramp fog of the volumes that reach its camera.</summary>
    public sealed class PostProcessLayer : MonoBehaviour
    {
        public LayerMask volumeLayer;
        readonly CommandBuffer commands = new CommandBuffer { name = "Post-processing" };
        public DepthTextureMode cameraDepthFlags { get; private set; }
        void OnEnable() { GetComponent<Camera>().AddCommandBuffer(CameraEvent.BeforeImageEffects, commands); }
        void OnDisable() { GetComponent<Camera>().RemoveCommandBuffer(CameraEvent.BeforeImageEffects, commands); }
        /// <summary>The settings are read anew each frame here, so there is nothing to drop.</summary>
        public void OnVolumeSettingsChanged() { }
        [MethodImpl(MethodImplOptions.NoInlining)]
        void OnPreCull() => commands.Clear();
        internal void Render()
        {
            var camera = GetComponent<Camera>();
            var context = new PostProcessRenderContext { camera = camera, command = commands, source = BuiltinRenderTextureType.CameraTarget, destination = BuiltinRenderTextureType.CameraTarget };
            // The volumes are blended into one setting; the one of highest priority stands for it.
            var fog = PostProcessVolume.all.Where(v => v.isActiveAndEnabled && v.weight > 0f && v.sharedProfile &&
                    (volumeLayer.value & (1 << v.gameObject.layer)) != 0 && v.Reaches(camera.transform.position))
                .OrderByDescending(v => v.priority).Select(v => v.sharedProfile.GetSetting<RampFog>())
                .FirstOrDefault(f => f && f.active && f.enabled.value);
            if (fog) new RampFogRenderer { settings = fog }.Render(context);
        }
    }
}
