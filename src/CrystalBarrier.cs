/*
 * Builds a faceted crystal shell on a sphere and animates it growing, pulsing and breaking apart.
 * Build lays out three child meshes once: exterior facets, the same facets drawn from inside with
 * their own transparency, and a network of thin edge quads plus drifting shard triangles. Each
 * frame, Draw moves and recolors every facet from its precomputed normal, wave and seed, then
 * uploads all three meshes. Palette flags replace the default crimson colors, and when several are
 * set, the last check in Draw wins. DrawIce stores the collapse and stress values that the palette
 * variants read instead of the reveal timeline.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace ComputationalFacility
{
 internal sealed class CrystalBarrier : MonoBehaviour
 {
  const int Columns=36, Rows=18, Shards=72;
  Mesh facets,cracks; Material exterior,interior,edgeMaterial;
  MeshRenderer outsideRenderer,insideRenderer,edgeRenderer;
  Vector3[] rest,vertices,edgeVertices,normals; Color[] colors,innerColors,edgeColors;
  Mesh insideMesh;
  float[] wave,seed; float radius;
  bool cyan,ice,violet,gold,midnight;
  float iceCollapse,iceStress;

  internal static CrystalBarrier Create(
    Transform parent,float radius,bool cyan=false,bool ice=false,bool violet=false,
    bool gold=false,bool midnight=false)
  {
   var host=new GameObject("Black crystalline formation"); host.transform.SetParent(parent,false);
   var b=host.AddComponent<CrystalBarrier>(); b.radius=radius;
   b.midnight=midnight; b.gold=gold; b.violet=violet; b.cyan=cyan; b.ice=ice;
   try { b.Build(); } catch { UnityEngine.Object.Destroy(host); throw; }
   return b;
  }
  Mesh MakeMesh(string name,Material m,out MeshRenderer r)
  {
   var child=new GameObject(name); child.transform.SetParent(transform,false);
   var mesh=new Mesh{name=name}; mesh.MarkDynamic();
   child.AddComponent<MeshFilter>().sharedMesh=mesh;
   r=child.AddComponent<MeshRenderer>(); r.sharedMaterial=m; r.shadowCastingMode=ShadowCastingMode.Off; r.receiveShadows=false;
   return mesh;
  }
  /// <summary>
  /// Odd rows are shifted by 0.32 of a column so the facets stagger, and at y = 0 and y = Rows
  /// every x maps to the same pole point.
  /// </summary>
  Vector3 Point(int x,int y)
  {
   float a=Mathf.PI*y/Rows, b=Mathf.PI*2*(x+(y%2)*.32f)/Columns;
   return new Vector3(Mathf.Sin(a)*Mathf.Cos(b),Mathf.Cos(a),Mathf.Sin(a)*Mathf.Sin(b))*radius;
  }
  void Face(List<Vector3>list,Vector3 a,Vector3 b,Vector3 c)
  {
   // Near-zero-area triangles, such as those touching a pole where two corners coincide, are
   // dropped. The rest are wound so their cross product points away from the sphere's center.
   if (Vector3.Cross(b-a,c-a).sqrMagnitude<.0001f) return;
   if (Vector3.Dot(Vector3.Cross(b-a,c-a),a+b+c)<0) { var t=b;b=c;c=t; }
   list.Add(a);list.Add(b);list.Add(c);
  }
  void Build()
  {
   exterior=DomainVisual.CreateGlowMaterial();
   interior=DomainVisual.CreateGlowMaterial();
   edgeMaterial=DomainVisual.CreateGlowMaterial();
   exterior.name="Obsidian domain exterior";
   interior.name="Readable domain interior";
   foreach(var m in new[]{exterior,interior}){
    m.SetInt("_DstBlend",(int)BlendMode.OneMinusSrcAlpha);
    m.renderQueue=3110;
   }
   exterior.SetInt("_Cull",(int)CullMode.Back);
   interior.SetInt("_Cull",(int)CullMode.Front);
   edgeMaterial.renderQueue=3111;
   var triangles=new List<Vector3>();
   // Each grid cell gives two triangles. Pole triangles drop out in Face, so there are fewer than
   // 2 × 36 × 18 = 1296 facets.
   for(int y=0;y<Rows;y++)for(int x=0;x<Columns;x++){
    Face(triangles,Point(x,y),Point(x,y+1),Point(x+1,y));
    Face(triangles,Point(x+1,y),Point(x,y+1),Point(x+1,y+1));
   }
   // Each triangle owns its three vertices, so facets can move apart independently, and the index
   // list is simply 0 to n-1.
   rest=triangles.ToArray(); vertices=new Vector3[rest.Length];
   colors=new Color[rest.Length];innerColors=new Color[rest.Length];
   int faces=rest.Length/3; normals=new Vector3[faces]; wave=new float[faces]; seed=new float[faces];
   edgeVertices=new Vector3[faces*12+Shards*3];edgeColors=new Color[edgeVertices.Length];
   var order=new int[rest.Length];
   var edgeOrder=new int[faces*18+Shards*3];
   for(int i=0;i<rest.Length;i++)order[i]=i;
   for(int f=0;f<faces;f++){
    // The normal is the centroid direction. The seed follows a golden-ratio sequence in [0,1), and
    // wave grows from top to bottom. For example, an equator facet with seed 0.5 gets wave 0.43 +
    // 0.06 = 0.49.
    normals[f]=((rest[f*3]+rest[f*3+1]+rest[f*3+2])/3f).normalized;
    seed[f]=Mathf.Repeat(f*0.618034f,1f);
    wave[f]=Mathf.Clamp01((1-normals[f].y)*.43f+seed[f]*.12f);
    for(int e=0;e<3;e++){
     // Each facet edge becomes a quad of vertices a to a+3, split into two triangles. The shard
     // triangles are stored after all facet edges, in both the vertex and index arrays.
     int a=f*12+e*4;
     // Each facet takes 18 indices: 3 edges of 6.
     int t=f*18+e*6;
     edgeOrder[t]=a;edgeOrder[t+1]=a+2;edgeOrder[t+2]=a+1;edgeOrder[t+3]=a+1;edgeOrder[t+4]=a+2;edgeOrder[t+5]=a+3;
    }
   }
   for(int i=0;i<Shards*3;i++)edgeOrder[faces*18+i]=faces*12+i;
   facets=MakeMesh("Black exterior facets",exterior,out outsideRenderer);
   insideMesh=MakeMesh("Translucent interior facets",interior,out insideRenderer);
   cracks=MakeMesh("Crimson fracture network",edgeMaterial,out edgeRenderer);
   foreach(var m in new[]{facets,insideMesh}){m.vertices=rest;m.uv=new Vector2[rest.Length];m.triangles=order;
    // Bounds are fixed at 2.15 radius across instead of recalculated, leaving room for the outward
    // push that Draw applies later.
    m.bounds=new Bounds(Vector3.zero,Vector3.one*radius*2.15f);}
   cracks.vertices=edgeVertices;cracks.uv=new Vector2[edgeVertices.Length];
   cracks.triangles=edgeOrder;cracks.bounds=facets.bounds;
  }
  internal void DrawIce(float age,float opening,float fade,float collapse,float stress=0)
  {
   iceStress=stress; iceCollapse=collapse;
   Draw(age,opening,fade);
  }

  internal void ExteriorForCamera(bool visible)
  {
   // Draw sets outsideRenderer.enabled every frame, so this must run after Draw to take effect. It
   // can hide the exterior but cannot show it while the interior is hidden.
   if(outsideRenderer)outsideRenderer.enabled=visible && insideRenderer!=null && insideRenderer.enabled;
  }

  internal void Draw(float age,float opening,float fade)
  {
   // Palette variants follow the collapse value last passed to DrawIce, while the default and cyan
   // forms follow the reveal timeline. Once time reaches 1, all three renderers are disabled.
   float time=ice||violet||gold||midnight?iceCollapse:FormationTimeline.Reveal(age,opening);
   bool visible=time<1 && fade>.001f;
   outsideRenderer.enabled=insideRenderer.enabled=edgeRenderer.enabled=visible;
   if(!visible) return;
   // Material is emitted while the enclosure opens, then the crystal collapses.
   float crystal=FormationTimeline.Crystal(age,opening);
   float glow=Plugin.Clamp(Plugin.CrystalIntensity.Value,0f,1.5f);
   for(int f=0;f<normals.Length;f++){
    // A facet starts growing when crystal × 1.2 passes its wave and finishes 0.2 later, so growth
    // sweeps downward. Breakup starts sooner for low seeds.
    float expand=CastTimeline.Expansion(crystal*1.2f-wave[f],.2f);
    float breakup=CastTimeline.Expansion(time*1.22f-seed[f]*.2f,1);
    // Raising the cosine to the 12th power leaves narrow bright bands that travel across the wave
    // values as age advances.
    float emission=Mathf.Pow(Mathf.Max(0,Mathf.Cos(wave[f]*16-age*2.6f)),12);
    float alpha=(1-breakup)*fade;
    Vector3 n=normals[f];
    Vector3 center=(rest[f*3]+rest[f*3+1]+rest[f*3+2])/3f;
    // A fully broken facet shrinks 85% toward its centroid and moves out by up to 0.035 radius,
    // plus a small growth term.
    float push=expand*seed[f]*radius*.002f+breakup*breakup*radius*.035f;
    float shrink=1-breakup*.85f;
    float shade=.008f+seed[f]*.018f*expand;
    var color=new Color(shade*.65f+emission*.018f,shade*.2f,shade+emission*.025f,
      Plugin.Clamp(Plugin.BlackOpacity.Value,0,1)*alpha);
    if(cyan)color=new Color(shade*.12f,shade*.45f,shade+emission*.025f,color.a);
    if(ice){
     // Translucent ice shards with blue interior refraction, not a pale wall.
     color=Color.Lerp(new Color(.012f,.024f,.045f,.85f),
       new Color(.72f,.88f,1f,.17f),expand);
     color.a*=alpha;
    }
    if(violet){
     color=new Color(.012f+emission*.015f,.003f,.032f+emission*.04f,alpha*.92f);
    }
    if(gold){
     color=new Color(.018f,.009f,.012f,alpha*.97f);
    }
    if(midnight)color=new Color(.018f,.028f,.095f,alpha*.98f);
    // Inner alpha from config is capped at 0.45, then replaced for each palette that sets its own.
    Color innerColor=color; innerColor.a=Plugin.Clamp(Plugin.InnerOpacity.Value,0,.45f)*alpha;
    if(midnight)innerColor.a=alpha*.025f;
    if(gold)innerColor.a=alpha*.03f;
    if(violet)innerColor.a=alpha*.025f*Mathf.Max(1-CastTimeline.Expansion(age-opening*.35f,opening*.5f),
      CastTimeline.Expansion(time,.45f));
    if(ice)innerColor.a=Mathf.Lerp(.14f,.045f,expand)*alpha;
    for(int edge=0;edge<3;edge++){
     int i=f*3+edge;
     vertices[i]=center+(rest[i]-center)*shrink+n*push;
     colors[i]=color;
     innerColors[i]=innerColor;
    }
    float line=expand*(.22f+crystal*.4f+time*2+emission*.16f);
    var red=new Color(2.8f,.04f+time*.18f,.2f+time*.15f,line*alpha*glow);
    if(cyan)red=new Color(.08f,1.7f+time*.3f,2.8f,red.a);
    if(ice)red=new Color(.72f,1.05f,1.3f,expand*alpha*(.035f+time*.6f+iceStress*.85f+(age<opening?.16f:0)));
    if(violet)red=new Color(.7f,.13f,1.35f,alpha*expand*(.018f+emission*.12f+time*.4f+(age<opening?.16f:0))*Mathf.Max(1-CastTimeline.Expansion(age-opening*.35f,opening*.5f),CastTimeline.Expansion(time,.45f)));
    if(gold)red=new Color(1.5f,.72f,.08f,alpha*expand*(.13f+emission*.1f+time*.5f));
    if(midnight)red=new Color(.48f,.66f,1,alpha*expand*(.035f+emission*.025f+time*.12f));
    for(int e=0;e<3;e++){
     // Edge lines are scaled out by 1.0006 so they sit just above the facet, and their half-width
     // grows with time.
     var a=vertices[f*3+e]*1.0006f; var b=vertices[f*3+(e+1)%3]*1.0006f;
     var side=Vector3.Cross(n,b-a).normalized*radius*(.0004f+time*.00045f);
     int t=f*12+e*4;
     edgeVertices[t]=a-side; edgeVertices[t+1]=a+side;
     edgeVertices[t+2]=b-side; edgeVertices[t+3]=b+side;
     for(int k=0;k<4;k++)edgeColors[t+k]=red;
    }
   }
   for(int s=0;s<Shards;s++){
    // A stride of 17 spreads the shards across facets. The tangent falls back to right when the
    // normal is nearly vertical, because the cross product with up then vanishes.
    var n=normals[(s*17)%normals.Length];
    var tangent=Vector3.Cross(n,Vector3.up).normalized; if(tangent.sqrMagnitude<.1f) tangent=Vector3.right;
    // Each shard cycles its drift from 0 to 1 at 0.65 per second. Its alpha is scaled by
    // sin(drift·π), which is zero at both ends, so the jump from 1 back to 0 is not visible.
    float drift=Mathf.Repeat(age*.65f+s*0.618034f,1);
    var center=n*radius*(1.003f+drift*.025f)+Vector3.down*drift*drift;
    float size=radius*(.001f+(s%3)*.0006f);
    int t=normals.Length*12+s*3;
    edgeVertices[t]=center+Vector3.up*size*2; edgeVertices[t+1]=center-tangent*size; edgeVertices[t+2]=center+tangent*size;
    var shard=new Color(2,.02f,.2f,crystal*(1-time)*fade*Mathf.Sin(drift*3.1415927f)*.6f*glow);
    if(cyan)shard=new Color(.06f,1.4f,2,shard.a);
    if(violet)shard=new Color(.6f,.08f,1.3f,shard.a*.3f);
    if(gold)shard=new Color(1.5f,.65f,.06f,shard.a);
    if(midnight)shard=new Color(.5f,.7f,1,shard.a*.12f);
    edgeColors[t]=edgeColors[t+1]=edgeColors[t+2]=shard;
   }
   facets.vertices=vertices;facets.colors=colors;
   insideMesh.vertices=vertices;insideMesh.colors=innerColors;
   cracks.vertices=edgeVertices;cracks.colors=edgeColors;
  }

  void OnDestroy()
  {
   // Frees the meshes and materials that Build created for this component.
   if(facets)UnityEngine.Object.Destroy(facets);
   if(insideMesh)UnityEngine.Object.Destroy(insideMesh);
   if(cracks)UnityEngine.Object.Destroy(cracks);
   if(exterior)UnityEngine.Object.Destroy(exterior);
   if(interior)UnityEngine.Object.Destroy(interior);
   if(edgeMaterial)UnityEngine.Object.Destroy(edgeMaterial);
  }
 }
}
