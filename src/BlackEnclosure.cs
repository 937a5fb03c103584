/*
 * Builds a sphere mesh slightly larger than the given radius and fades it in as a uniform black
 * shell. Create attaches the component to a new child object and builds the mesh and material
 * once. Draw is then called each frame with a fade value and rewrites every vertex alpha from the
 * configured black opacity. The shell stays transparent without depth writes until it is fully
 * opaque.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace ComputationalFacility
{
 internal sealed class BlackEnclosure : MonoBehaviour
 {
   Mesh mesh;
   Material material;
   MeshRenderer renderer;
   Color[] colors;
   bool depthWriting;

   internal static BlackEnclosure Create(Transform parent, float radius)
   {
     var host = new GameObject("Persistent black domain enclosure");
     host.transform.SetParent(parent, false);
     var surface = host.AddComponent<BlackEnclosure>();
     // If building fails, the half-made host is destroyed before the exception is rethrown, so the
     // caller never receives a partial enclosure.
     try { surface.Build(radius); }
     catch { UnityEngine.Object.Destroy(host); throw; }
     return surface;
   }

   void Build(float radius)
   {
     material = DomainVisual.CreateGlowMaterial();
     material.name = "Opaque black domain exterior";
     material.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha);
     material.SetInt("_DstBlend", (int)BlendMode.OneMinusSrcAlpha);
     material.SetInt("_Cull", (int)CullMode.Back);
     material.SetInt("_ZWrite", 0);
     material.renderQueue = 3120;
     const int Columns = 128;
     const int Rows = 64;
     // The 128 by 64 latitude-longitude grid repeats its seam column and includes both pole rows:
     // 129 × 65 = 8385 vertices and 64 × 128 × 2 = 16384 triangles.
     var vertices = new Vector3[(Columns + 1) * (Rows + 1)];
     var uv = new Vector2[vertices.Length];
     colors = new Color[vertices.Length];
     var triangles = new int[Rows * Columns * 6];
     int t = 0;
     for (int y = 0; y <= Rows; y++)
       for (int x = 0; x <= Columns; x++)
       {
         int i = y * (Columns + 1) + x;
         float a = Mathf.PI * y / Rows, b = Mathf.PI * 2f * x / Columns;
         vertices[i] = new Vector3(
           Mathf.Sin(a)*Mathf.Cos(b), Mathf.Cos(a), Mathf.Sin(a)*Mathf.Sin(b)) * (radius * 1.001f);
         colors[i] = new Color(0,0,0,0);
         // The last row and column only close their neighbours' quads and start none of their own.
         if (y==Rows || x==Columns) continue;
         int n=i + Columns+1;
         triangles[t++]=i;   triangles[t++]=i+1; triangles[t++]=n;
         triangles[t++]=i+1; triangles[t++]=n+1; triangles[t++]=n;
       }
     mesh = new Mesh();
     mesh.name = "Closed outward-facing black sphere";
     mesh.vertices = vertices; mesh.uv = uv; mesh.colors = colors; mesh.triangles = triangles;
     mesh.RecalculateBounds();
     gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
     renderer = gameObject.AddComponent<MeshRenderer>();
     renderer.sharedMaterial = material; renderer.shadowCastingMode = ShadowCastingMode.Off; renderer.receiveShadows=false;
   }

   internal void Draw(float fade)
   {
     float alpha = Mathf.Clamp01(Plugin.BlackOpacity.Value) * Mathf.Clamp01(fade);
     renderer.enabled = alpha > 0.0001f;
     bool opaque = alpha >= 0.9999f;
     // depthWriting caches the current mode, so the material changes only when alpha crosses the
     // opaque threshold. For example, opacity 0.8 and fade 0.5 give alpha 0.4, which stays in
     // queue 3120 without depth writes.
     if (depthWriting != opaque) { depthWriting=opaque; material.SetInt("_ZWrite", opaque?1:0); material.renderQueue = opaque?2990:3120; }
     for (int i=0;i<colors.Length;i++) colors[i]=new Color(0,0,0,alpha);
     mesh.colors = colors;
   }

   void OnDestroy()
   {
     if (mesh) UnityEngine.Object.Destroy(mesh);
     if (material) UnityEngine.Object.Destroy(material);
   }
 }
}
