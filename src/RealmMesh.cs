/*
 * Builds a dynamic mesh on a child GameObject from vertex, color, UV and index lists that callers
 * fill between Clear and Upload. Primitives such as triangles, quads, lines, fading trails and
 * shaded boxes each append their own vertices, while Point and Face let callers share vertices by
 * index. After upload, colors can be replaced through Colors and RefreshColors, and Alpha fades
 * the whole renderer through material properties.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
namespace ComputationalFacility
{
    internal sealed class RealmMesh
    {
        internal readonly Mesh Mesh; internal readonly Material Material; internal readonly MeshRenderer Renderer;
        internal readonly Transform Transform;
        internal readonly List<Vector3> Vertices = new List<Vector3>(12000);
        internal readonly List<Color> Colors = new List<Color>(12000);
        private readonly List<Vector2> uv = new List<Vector2>(12000);
        private readonly List<int> indices = new List<int>(18000);
        /// <summary>
        /// The child keeps its local transform under parent, and queue sets the material's render
        /// queue.
        /// </summary>
        internal RealmMesh(Transform parent, string name, bool additive, int queue)
        {
            GameObject owner = new GameObject(name); owner.transform.SetParent(parent, false); Transform = owner.transform;
            // Destination blend One is additive and OneMinusSrcAlpha is the standard alpha blend.
            Material = DomainVisual.CreateGlowMaterial(); Material.name = name; Material.SetInt("_DstBlend", (int)(additive ? BlendMode.One : BlendMode.OneMinusSrcAlpha)); Material.renderQueue = queue;
            // Flagged dynamic because the geometry is rebuilt and uploaded repeatedly.
            Mesh = new Mesh { name = name }; Mesh.MarkDynamic();
            owner.AddComponent<MeshFilter>().sharedMesh = Mesh; Renderer = owner.AddComponent<MeshRenderer>(); Renderer.sharedMaterial = Material;
            Renderer.shadowCastingMode = ShadowCastingMode.Off; Renderer.receiveShadows = false;
            Renderer.lightProbeUsage = LightProbeUsage.Off; Renderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
        }
        internal void Clear() { Vertices.Clear(); Colors.Clear(); uv.Clear(); indices.Clear(); }
        /// <summary>
        /// Returns the new vertex's index for use with Face.
        /// </summary>
        internal int Point(Vector3 p, Color c) { int i = Vertices.Count; AddVertex(p, c, Vector2.one * .5f); return i; }
        internal void Face(int a, int b, int c) { indices.Add(a); indices.Add(b); indices.Add(c); }
        /// <summary>
        /// Only valid while Colors has the same count as the uploaded vertices, so change entries
        /// in place rather than adding or removing them.
        /// </summary>
        internal void RefreshColors() { Mesh.SetColors(Colors); }
        private void AddVertex(Vector3 p, Color c, Vector2 tex) { Vertices.Add(p); Colors.Add(c); uv.Add(tex); }
        internal void Triangle(Vector3 a, Vector3 b, Vector3 c, Color color)
        { int index = Vertices.Count; AddVertex(a, color, Vector2.one * .5f); AddVertex(b, color, Vector2.one * .5f); AddVertex(c, color, Vector2.one * .5f); indices.Add(index); indices.Add(index + 1); indices.Add(index + 2); }
        internal void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Color color)
        { int i = Vertices.Count; AddVertex(a, color, new Vector2(0f, 0f)); AddVertex(b, color, new Vector2(1f, 0f)); AddVertex(c, color, new Vector2(1f, 1f)); AddVertex(d, color, new Vector2(0f, 1f));
            indices.Add(i); indices.Add(i + 1); indices.Add(i + 2); indices.Add(i); indices.Add(i + 2); indices.Add(i + 3); }
        /// <summary>
        /// The quad's width runs along the cross product of the segment and facing. If they are
        /// parallel or the segment has zero length, it falls back to world right; e.g. width 0.2
        /// offsets each side by 0.1.
        /// </summary>
        internal void Line(Vector3 a, Vector3 b, float width, Color color, Vector3 facing)
        { Vector3 side = Vector3.Cross(b - a, facing).normalized * width * .5f;
            if (side.sqrMagnitude < .000001f) side = Vector3.right * width * .5f; Quad(a - side, a + side, b + side, b - side, color); }
        internal void GradientQuad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Color ca, Color cb, Color cc, Color cd)
        { int i = Vertices.Count; AddVertex(a, ca, new Vector2(0, 0)); AddVertex(b, cb, new Vector2(1, 0)); AddVertex(c, cc, new Vector2(1, 1)); AddVertex(d, cd, new Vector2(0, 1));
            Face(i, i + 1, i + 2); Face(i, i + 2, i + 3); }
        /// <summary>
        /// Fades from full color at the tip to zero alpha at the tail, and narrows to 30% of the
        /// width at the tail.
        /// </summary>
        internal void Trail(Vector3 tip, Vector3 tail, float width, Color color, Vector3 facing)
        { Vector3 s = Vector3.Cross(tail - tip, facing).normalized * width * .5f; if (s.sqrMagnitude < .000001f) s = Vector3.right * width * .5f;
            Color clear = color; clear.a = 0;
            GradientQuad(tip - s, tip + s, tail + s * .3f, tail - s * .3f, color, color, clear, clear); }
        /// <summary>
        /// Six quads, each tinted by a multiplier; the top face's factors above 1 make it brighter
        /// than the base color.
        /// </summary>
        internal void Box(Vector3 p, Vector3 size, Quaternion rotation, Color color)
        { Vector3 x = rotation * Vector3.right * size.x * .5f, y = rotation * Vector3.up * size.y * .5f, z = rotation * Vector3.forward * size.z * .5f;
            Quad(p - x - y - z, p + x - y - z, p + x + y - z, p - x + y - z, color); Quad(p + x - y + z, p - x - y + z, p - x + y + z, p + x + y + z, color * new Color(.65f, .65f, .8f));
            Quad(p - x - y + z, p - x - y - z, p - x + y - z, p - x + y + z, color * new Color(.55f, .55f, .7f));
            Quad(p + x - y - z, p + x - y + z, p + x + y + z, p + x + y - z, color * new Color(.85f, .65f, .75f));
            Quad(p - x + y - z, p + x + y - z, p + x + y + z, p - x + y + z, color * new Color(1.6f, 1.2f, 1.4f));
            Quad(p - x - y + z, p + x - y + z, p + x - y - z, p - x - y - z, color); }
        /// <summary>
        /// Bounds are a fixed cube of side 2.1 * radius centred on the local origin, e.g. 21 units
        /// for radius 10, rather than being computed from the vertices.
        /// </summary>
        internal void Upload(float radius)
        { Mesh.Clear(); Mesh.SetVertices(Vertices); Mesh.SetColors(Colors); Mesh.SetUVs(0, uv); Mesh.SetTriangles(indices, 0, false); Mesh.bounds = new Bounds(Vector3.zero, Vector3.one * radius * 2.1f); }
        /// <summary>
        /// Below 0.001 alpha the renderer is switched off; depth writes happen only when requested
        /// and alpha is at least 0.999.
        /// </summary>
        internal void Alpha(float alpha, bool depth)
        { Renderer.enabled = alpha > .001f; Color color = new Color(1f, 1f, 1f, alpha);
            if (Material.HasProperty("_Color")) Material.SetColor("_Color", color);
            if (Material.HasProperty("_TintColor")) Material.SetColor("_TintColor", color);
            Material.SetInt("_ZWrite", depth && alpha >= .999f ? 1 : 0); }
        /// <summary>
        /// Destroys only the mesh and material; the child GameObject is left to its parent.
        /// </summary>
        internal void Dispose() { Object.Destroy(Mesh); Object.Destroy(Material); }
    }
}
