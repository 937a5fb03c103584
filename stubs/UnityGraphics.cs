// Stand-in for Unity's rendering types (UnityEngine, UnityEngine.Rendering): meshes, materials,
// shaders, textures, renderers, lights, cameras, command buffers, asset bundles and IMGUI. Nothing
// is drawn: each keeps what it is given, so that a host can show it.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum FilterMode { Point, Bilinear }
    public enum RenderTextureFormat { ARGB32 = 0, Default = 7, DefaultHDR = 9 }
    public enum RenderingPath { Forward = 1, DeferredShading = 3 }
    [Flags] public enum DepthTextureMode { None = 0, Depth = 1 }
    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }
    public enum TextAnchor { UpperLeft, MiddleCenter = 4 }
    public enum FontStyle { Normal, Bold }

    public class Texture : Object { }
    public sealed class Texture2D : Texture
    {
        static Texture2D white, black;
        public static Texture2D whiteTexture => white ? white : white = new Texture2D { name = "UnityWhite" };
        public static Texture2D blackTexture => black ? black : black = new Texture2D { name = "UnityBlack" };
    }
    public sealed class RenderTexture : Texture
    {
        public int antiAliasing { get; set; } = 1;
    }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        internal static readonly Dictionary<int, string> names = new Dictionary<int, string>();
        internal readonly string[] properties;
        /// <summary>A shader the game has loaded, with the properties it declares.</summary>
        public Shader(string name, params string[] properties) { this.name = name; this.properties = properties; }
        /// <summary>
        /// Always true in this stub, whereas Unity reports false when the shader cannot run on the
        /// current graphics hardware.
        /// </summary>
        public bool isSupported => true;
        public static int PropertyToID(string name)
        {
            if (!ids.TryGetValue(name, out var id)) { ids[name] = id = ids.Count + 1; names[id] = name; }
            return id;
        }
    }

    public sealed class Material : Object
    {
        readonly Dictionary<string, object> values = new Dictionary<string, object>();
        readonly HashSet<string> keywords = new HashSet<string>();
        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            renderQueue = source.renderQueue;
            foreach (var pair in source.values) values[pair.Key] = pair.Value;
            keywords.UnionWith(source.keywords);
        }
        public bool HasProperty(string property) => shader && shader.properties.Contains(property);
        public void SetInt(string property, int value) => values[property] = value;
        public void SetFloat(string property, float value) => values[property] = value;
        public void SetColor(string property, Color value) => values[property] = value;
        public void SetTexture(string property, Texture value) => values[property] = value;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
    }

    public sealed class Mesh : Object
    {
        Vector3[] points = new Vector3[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public Color[] colors { get; set; } = new Color[0];
        public int[] triangles { get; set; } = new int[0];
        public Bounds bounds { get; set; }
        public Vector3[] vertices { get => points; set => points = value; }
        public int vertexCount => points.Length;
        /// <summary>
        /// An empty body here; in Unity it marks the mesh for frequent updates.
        /// </summary>
        public void MarkDynamic() { }
        public void Clear() { points = new Vector3[0]; uv = new Vector2[0]; colors = new Color[0]; triangles = new int[0]; }
        public void SetVertices(List<Vector3> list) => points = list.ToArray();
        public void SetColors(List<Color> list) => colors = list.ToArray();
        /// <summary>
        /// The channel is ignored, so every call replaces uv; in Unity channel 1 and above fill the
        /// further UV sets.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> list) => uv = list.ToArray();
        /// <summary>
        /// The submesh index is ignored and the list replaces all triangles, whereas Unity sets
        /// only the given submesh's triangles.
        /// </summary>
        public void SetTriangles(List<int> list, int submesh, bool calculateBounds)
        {
            triangles = list.ToArray();
            if (calculateBounds) RecalculateBounds();
        }
        public void RecalculateBounds()
        {
            if (points.Length == 0) { bounds = default; return; }
            Vector3 min = points[0], max = points[0];
            foreach (var p in points)
            {
                min = new Vector3(Math.Min(min.x, p.x), Math.Min(min.y, p.y), Math.Min(min.z, p.z));
                max = new Vector3(Math.Max(max.x, p.x), Math.Max(max.y, p.y), Math.Max(max.z, p.z));
            }
            bounds = new Bounds((min + max) * .5f, max - min);
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public Material[] sharedMaterials = new Material[0];
        public Material sharedMaterial { get => sharedMaterials.FirstOrDefault(); set => sharedMaterials = new[] { value }; }
        public ShadowCastingMode shadowCastingMode { get; set; }
        public bool receiveShadows { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; }
        public ReflectionProbeUsage reflectionProbeUsage { get; set; }
        /// <summary>The world box around the mesh's bounds.</summary>
        public Bounds bounds
        {
            get
            {
                // Only a MeshFilter's mesh is read, so a particle, line or billboard renderer, or
                // one with no filter, gets a zero-size box at the transform's position, whereas
                // Unity computes those renderers' bounds from their own data.
                var mesh = GetComponent<MeshFilter>()?.sharedMesh;
                var local = mesh ? mesh.bounds : default;
                Vector3 min = Vector3.one * float.MaxValue, max = Vector3.one * float.MinValue;
                for (int i = 0; i < 8; i++)
                {
                    var p = transform.TransformPoint(local.center + Vector3.Scale(local.extents, new Vector3(i % 2 * 2 - 1, i / 2 % 2 * 2 - 1, i / 4 * 2 - 1)));
                    min = new Vector3(Math.Min(min.x, p.x), Math.Min(min.y, p.y), Math.Min(min.z, p.z));
                    max = new Vector3(Math.Max(max.x, p.x), Math.Max(max.y, p.y), Math.Max(max.z, p.z));
                }
                return new Bounds((min + max) * .5f, max - min);
            }
        }
    }
    public sealed class MeshRenderer : Renderer { }
    public sealed class BillboardRenderer : Renderer { }
    public sealed class ParticleSystemRenderer : Renderer { }
    public sealed class LineRenderer : Renderer { }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; }
        public Color color { get; set; } = Color.white;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; }
        public float intensity { get; set; } = 1f;
    }

    public sealed class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera camera);
        public static CameraCallback onPreCull;
        internal static readonly List<Camera> allCameras = new List<Camera>();
        readonly List<(CameraEvent, CommandBuffer)> buffers = new List<(CameraEvent, CommandBuffer)>();
        /// <summary>
        /// Unity's main is the first enabled camera tagged MainCamera; this stub ignores tags and
        /// takes the first active, enabled camera in allCameras order.
        /// </summary>
        public static Camera main => allCameras.FirstOrDefault(c => c.isActiveAndEnabled);
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = .1f;
        public float farClipPlane { get; set; } = 1000f;
        public int cullingMask { get; set; } = -1;
        /// <summary>
        /// Always false here; Unity gives true while the camera renders in stereo.
        /// </summary>
        public bool stereoEnabled => false;
        public bool orthographic { get; set; }
        public bool allowMSAA { get; set; } = true;
        public bool allowHDR { get; set; } = true;
        public RenderTexture targetTexture { get; set; }
        /// <summary>
        /// Settable here, while Unity's property is read-only and reports the path the camera
        /// actually uses.
        /// </summary>
        public RenderingPath actualRenderingPath { get; set; } = RenderingPath.Forward;
        public DepthTextureMode depthTextureMode { get; set; }
        /// <summary>
        /// Uses the screen size even when targetTexture is set, whereas Unity then uses the
        /// texture's size.
        /// </summary>
        public int scaledPixelWidth => Screen.width;
        public int scaledPixelHeight => Screen.height;
        internal override void OnEnabled() { allCameras.Add(this); }
        internal override void OnDisabled() { allCameras.Remove(this); }
        /// <summary>
        /// The ray starts at the camera's position and is always perspective, whereas Unity starts
        /// it on the near plane and uses parallel rays for an orthographic camera.
        /// </summary>
        public Ray ViewportPointToRay(Vector3 point)
        {
            var tan = Mathf.Sin(fieldOfView * Mathf.Deg2Rad * .5f) / Mathf.Cos(fieldOfView * Mathf.Deg2Rad * .5f);
            var aspect = (float)scaledPixelWidth / scaledPixelHeight;
            var local = new Vector3((point.x * 2 - 1) * tan * aspect, (point.y * 2 - 1) * tan, 1f);
            return new Ray(transform.position, transform.rotation * local);
        }
        public void AddCommandBuffer(CameraEvent evt, CommandBuffer buffer) => buffers.Add((evt, buffer));
        public void RemoveCommandBuffer(CameraEvent evt, CommandBuffer buffer) => buffers.Remove((evt, buffer));
        public CommandBuffer[] GetCommandBuffers(CameraEvent evt) => buffers.Where(b => b.Item1 == evt).Select(b => b.Item2).ToArray();
    }

    public static class QualitySettings
    {
        public static int antiAliasing { get; set; }
    }

    public static class SystemInfo
    {
        /// <summary>Direct3D11, as on the game's usual device; a host may set another.</summary>
        public static GraphicsDeviceType graphicsDeviceType { get; set; } = GraphicsDeviceType.Direct3D11;
    }

    /// <summary>A bundle's bytes are read as lines, each the name of a shader it holds.</summary>
    public sealed class AssetBundle : Object
    {
        string[] assets;
        public static AssetBundle LoadFromMemory(byte[] binary)
        {
            var lines = System.Text.Encoding.UTF8.GetString(binary).Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToArray();
            return lines.Length == 0 ? null : new AssetBundle { assets = lines };
        }
        /// <summary>
        /// Only shaders are found, built with no declared properties so HasProperty is false for
        /// them; Unity loads any asset type stored in the bundle.
        /// </summary>
        public T LoadAsset<T>(string asset) where T : Object =>
            typeof(T) == typeof(Shader) && assets.Contains(asset) ? (T)(Object)new Shader(asset) : null;
        /// <summary>
        /// The flag is ignored; in Unity true also destroys the assets loaded from the bundle.
        /// </summary>
        public void Unload(bool unloadAllLoadedObjects) => Dispose();
    }

    public sealed class GUIStyle
    {
        public GUIStyle() { }
        public GUIStyle(GUIStyle other) { alignment = other.alignment; fontSize = other.fontSize; fontStyle = other.fontStyle; }
        public TextAnchor alignment { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
    }

    public sealed class GUISkin
    {
        public GUIStyle label { get; } = new GUIStyle();
    }

    public static class GUI
    {
        static List<string> drawing = new List<string>();
        /// <summary>The text of each box and label drawn in the last frame.</summary>
        public static IReadOnlyList<string> lastFrame { get; private set; } = new List<string>();
        public static GUISkin skin { get; } = new GUISkin();
        public static Color color { get; set; } = Color.white;
        internal static void Begin() { drawing = new List<string>(); }
        internal static void End() { lastFrame = drawing; }
        /// <summary>
        /// Only the text is recorded; position, style and GUI.color change nothing, unlike Unity,
        /// which draws the box or label.
        /// </summary>
        public static void Box(Rect position, string text) => drawing.Add(text);
        public static void Label(Rect position, string text) => drawing.Add(text);
        public static void Label(Rect position, string text, GUIStyle style) => drawing.Add(text);
        /// <summary>
        /// An empty body here; Unity draws the texture into the rectangle.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image) { }
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Direct3D11 = 2, Null = 4, Vulkan = 21 }
    public enum BlendMode { Zero = 0, One = 1, SrcAlpha = 5, OneMinusSrcAlpha = 10 }
    public enum CullMode { Off = 0, Front = 1, Back = 2 }
    public enum ShadowCastingMode { Off, On }
    public enum LightProbeUsage { Off, BlendProbes }
    public enum ReflectionProbeUsage { Off, BlendProbes }
    public enum CameraEvent { BeforeForwardAlpha = 6, BeforeImageEffects = 12 }
    public enum BuiltinRenderTextureType { CameraTarget = 2 }

    public struct RenderTargetIdentifier
    {
        readonly string label;
        RenderTargetIdentifier(string label) { this.label = label; }
        public static implicit operator RenderTargetIdentifier(BuiltinRenderTextureType type) => new RenderTargetIdentifier(type.ToString());
        public static implicit operator RenderTargetIdentifier(int id) =>
            new RenderTargetIdentifier(Shader.names.TryGetValue(id, out var name) ? name : "#" + id);
        public static implicit operator RenderTargetIdentifier(Texture texture) => new RenderTargetIdentifier(texture.name);
        public override string ToString() => label;
    }

    /// <summary>Records each command as a line of text.</summary>
    public sealed class CommandBuffer
    {
        public string name { get; set; } = "";
        public List<string> commands { get; } = new List<string>();
        static string Name(int id) => ((RenderTargetIdentifier)id).ToString();
        public void Clear() => commands.Clear();
        /// <summary>
        /// Only empties the list, so the buffer stays usable; Unity frees the buffer's native
        /// resources.
        /// </summary>
        public void Release() => commands.Clear();
        /// <summary>
        /// The depth bits and filter mode are ignored, while Unity allocates the texture with them.
        /// </summary>
        public void GetTemporaryRT(int id, int width, int height, int depth, FilterMode filter, RenderTextureFormat format) =>
            commands.Add("GetTemporaryRT " + Name(id) + " " + width + "x" + height + " " + format);
        public void ReleaseTemporaryRT(int id) => commands.Add("ReleaseTemporaryRT " + Name(id));
        public void SetRenderTarget(RenderTargetIdentifier color) => commands.Add("SetRenderTarget " + color);
        public void SetRenderTarget(RenderTargetIdentifier color, RenderTargetIdentifier depth) => commands.Add("SetRenderTarget " + color + " depth " + depth);
        /// <summary>
        /// Both flags are ignored, so the line is the same whichever of depth and colour Unity
        /// would clear.
        /// </summary>
        public void ClearRenderTarget(bool clearDepth, bool clearColor, Color backgroundColor) => commands.Add("ClearRenderTarget " + backgroundColor);
        /// <summary>
        /// The shader pass is ignored and not recorded; Unity draws with only that pass.
        /// </summary>
        public void DrawRenderer(Renderer renderer, Material material, int submeshIndex, int shaderPass) =>
            commands.Add("DrawRenderer " + renderer.name + " with " + material.shader.name + " submesh " + submeshIndex);
        public void SetGlobalTexture(int id, RenderTargetIdentifier value) => commands.Add("SetGlobalTexture " + Name(id) + " = " + value);
        public void SetGlobalVector(string property, Vector4 value) => commands.Add("SetGlobalVector " + property + " = " + value);
        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier destination, string pass) =>
            commands.Add("Blit " + source + " -> " + destination + " (" + pass + ")");
    }
}
