/*
 * Renders one stationary domain from a DomainMessage. Create sets up the object, builds the
 * meshes, registers it in a shared live list and hooks Camera.onPreCull. Update runs the
 * lifecycle: scale during expansion, collapse after Duration, self-destruction after Collapse, and
 * rebuilding line meshes at most every 0.04 s. ForCamera chooses which live domain surrounds a
 * camera, Materialize queues short reconstruction effects, and OnDestroy unhooks everything and
 * releases shared projection state.
 */
using RoR2;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
namespace ComputationalFacility
{
public sealed class FacilityVisual:MonoBehaviour
{
/// <summary>
/// Shared by all instances; ForCamera scans it, and OnDestroy releases FacilityProjection once it
/// empties.
/// </summary>
static readonly List<FacilityVisual> live=new List<FacilityVisual>();
/// <summary>
/// A closing value of -1 means no collapse has begun, and retry throttles failed Build attempts.
/// </summary>
Vector3 view=Vector3.forward;float started,nextFrame,retry,closing=-1;DomainMessage data;
FacilityArchitecture architecture;
BlackEnclosure enclosure;CrystalBarrier crystals;DomainAtmosphere atmosphere;FacilityAudio audio;RealmMesh chamber,grid,floor,pulses,motes;
Transform effectsRoot;bool built,shook;GUIStyle title;
readonly List<Reconstruction> reconstructing=new List<Reconstruction>();
readonly List<Vector3> groundPoints=new List<Vector3>();
readonly List<Vector3> groundNormals=new List<Vector3>();
struct Reconstruction{internal Vector3 Point;internal float Start;}
internal float RealmAge=>Mathf.Max(0,Time.time-started);
internal float RealmOpening=>data.Freeze+data.Expansion;
internal float RealmRadius=>data.Radius;
/// <summary>
/// Returns 0 before collapse; the 0.01 floor avoids dividing by a zero Collapse.
/// </summary>
internal float CollapseProgress=>closing<0?0:Mathf.Clamp01((Time.time-closing)/Mathf.Max(.01f,data.Collapse));
internal float VisualWeight(Camera camera)
{
// The separation fade is driven by distance as a fraction of the radius, starting at 0.9 with a
// 0.09 span.
float separated=1-CastTimeline.Expansion(Vector3.Distance(camera.transform.position,transform.position)/RealmRadius-.9f,.09f);
return Mathf.Clamp01(Plugin.VisualIntensity.Value)*Fade*FormationTimeline.Reveal(RealmAge,RealmOpening)*separated;
}
internal static FacilityVisual ForCamera(Camera camera)
{
FacilityVisual selected=null;float selectedDistance=float.MaxValue;
foreach(FacilityVisual visual in live)
{
if(!visual||!visual.built||!visual.isActiveAndEnabled||visual.Fade<=0)continue;
// Uses the current expanded radius, so a camera is only matched once the sphere has grown around
// it; squared distances avoid square roots.
float radius=visual.RealmRadius*CastTimeline.Expansion(visual.RealmAge-visual.data.Freeze,visual.data.Expansion);
float distance=(camera.transform.position-visual.transform.position).sqrMagnitude;
if(distance<radius*radius&&distance<selectedDistance){selectedDistance=distance;selected=visual;}
}
// Side effect: the chosen visual remembers this camera's forward vector, which Update uses to
// orient vertical hologram lines.
if(selected)selected.view=camera.transform.forward;
return selected;
}
internal static FacilityVisual Create(DomainMessage data)
{
GameObject root=new GameObject("Computational Facility - stationary domain");
root.transform.position=data.Center;
FacilityVisual visual=root.AddComponent<FacilityVisual>();
// Age back-dates the start, so late receivers join mid-timeline.
visual.data=data;visual.started=Time.time-data.Age;
try
{
visual.audio=FacilityAudio.Create(root.transform,data.Age,data.Freeze+data.Expansion,data.Collapse);
visual.Build();
}
catch
{
Destroy(root);
throw;
}
live.Add(visual);
Camera.onPreCull+=visual.BeforeCamera;
return visual;
}
void Build()
{
// Retries at most every 0.5 s.
if(built||Time.time<retry)return;retry=Time.time+.5f;
// The glow material is only a readiness check and is destroyed immediately; if it is unavailable,
// Update retries Build.
Material source=DomainVisual.CreateGlowMaterial();if(!source)return;Destroy(source);
enclosure=BlackEnclosure.Create(transform,data.Radius);crystals=CrystalBarrier.Create(transform,data.Radius,true,false,false,false,false);
atmosphere=DomainAtmosphere.Create(transform,data.Radius,true);
atmosphere.ConfigureMidnight();
// Front-face culling shows the sphere's inner surface to viewers inside it.
chamber=new RealmMesh(transform,"Dark navy computational chamber",false,2985);chamber.Material.SetInt("_Cull",(int)CullMode.Front);
for(int y=0;y<16;y++)for(int x=0;x<48;x++)
{
Vector3 a=Sphere(x,y,48,16),b=Sphere(x+1,y,48,16),c=Sphere(x,y+1,48,16),d=Sphere(x+1,y+1,48,16);
Color shade=new Color(0.004f,.011f+.005f*Mathf.Sin(y),.032f,.98f);
chamber.Triangle(a,b,c,shade);chamber.Triangle(b,d,c,shade);
}
chamber.Upload(data.Radius);
grid=new RealmMesh(transform,"Orthogonal overhead data buses",true,3105);floor=new RealmMesh(transform,"Terrain sampled circuit traces",true,3100);
motes=new RealmMesh(transform,"Digital drift and activation wave",true,3106);
GameObject effects=new GameObject("World scale drone reconstruction");effects.transform.SetParent(transform,false);effectsRoot=effects.transform;
pulses=new RealmMesh(effectsRoot,"Batched drone holograms",true,3115);
for(int i=0;i<96;i++)
{
// The golden-angle spiral with sqrt spacing covers the disk of radius 0.92 evenly; rays start at
// half-radius height.
float angle=i*2.399963f,radius=data.Radius*Mathf.Sqrt((i+.5f)/96f)*.92f;
Vector3 point=data.Center+new Vector3(Mathf.Cos(angle)*radius,data.Radius*.5f,Mathf.Sin(angle)*radius);
// Hits are kept relative to center and lifted 0.06 along the normal to sit above the surface.
if(Physics.Raycast(point,Vector3.down,out var hit,data.Radius,LayerIndex.world.mask,QueryTriggerInteraction.Ignore)&&(hit.point-data.Center).sqrMagnitude<data.Radius*data.Radius){groundPoints.Add(hit.point-data.Center+hit.normal*.06f);groundNormals.Add(hit.normal);}
}
// Built is set only after every part exists, so Update and BeforeCamera skip a partial build.
architecture=new FacilityArchitecture(transform,data.Radius);built=true;
}
Vector3 Sphere(float x,float y,int columns,int rows)
{
// Latitude 0 is the top pole, and 0.996 keeps the shell just inside the radius.
float lat=Mathf.PI*y/rows,lon=2*Mathf.PI*x/columns;
return new Vector3(Mathf.Sin(lat)*Mathf.Cos(lon),Mathf.Cos(lat),Mathf.Sin(lat)*Mathf.Sin(lon))*data.Radius*.996f;
}
float Fade=>closing<0?1:1-CastTimeline.Expansion(Time.time-closing,data.Collapse);
internal void BeginCollapse()
{
// Repeated calls are ignored; pending reconstructions are dropped.
if(closing>=0)return;closing=Time.time;reconstructing.Clear();if(audio)audio.Collapse();
}
internal void Materialize(Vector3 point)
{
// At most 12 concurrent effects are kept, and none start during collapse.
if(closing>=0||reconstructing.Count>=12)return;
reconstructing.Add(new Reconstruction{Point=point-data.Center,Start=Time.time});if(audio)audio.Materialize(point);
}
void BeforeCamera(Camera camera)
{
// Only the camera named "Scene Camera" is handled.
if(!built||!camera||camera.name!="Scene Camera")return;
float age=Time.time-started;
if(atmosphere)atmosphere.BeforeCamera(camera,Fade,age<data.Freeze,FormationTimeline.Reveal(age,data.Freeze+data.Expansion),0);
// Shakes once, within 0.3 s after the opening completes, for a camera inside the radius; shook is
// set even when shaking is disabled.
if(!shook&&age>=data.Freeze+data.Expansion&&age<data.Freeze+data.Expansion+.3f)
{
ShakeEmitter shake;
if((camera.transform.position-data.Center).sqrMagnitude<data.Radius*data.Radius){shook=true;
if(Plugin.CameraShake.Value){shake=gameObject.AddComponent<ShakeEmitter>();shake.duration=.3f;shake.radius=data.Radius;shake.wave=new Wave{amplitude=.2f,frequency=18,cycleOffset=0};shake.amplitudeTimeDecay=true;}
}
}
}
void Update()
{
if(!Run.instance){Destroy(gameObject);return;}
float age=Time.time-started;float fullOpening=data.Freeze+data.Expansion;
// Collapse starts at opening plus Duration, and the object is destroyed Collapse seconds later.
if(age>=fullOpening+data.Duration)BeginCollapse();
if(closing>=0&&Time.time-closing>=data.Collapse){Destroy(gameObject);return;}
Build();if(!built||Time.time<nextFrame)return;nextFrame=Time.time+.04f;
float fade=Fade,reveal=FormationTimeline.Reveal(age,fullOpening);
float scale=Mathf.Max(.025f,CastTimeline.Expansion(age-data.Freeze,data.Expansion));
// The inverse scale keeps reconstruction effects at world size; a scale of 0.5 gives effectsRoot
// 2.
transform.localScale=Vector3.one*scale;effectsRoot.localScale=Vector3.one/scale;
enclosure.Draw(fade);crystals.Draw(age,fullOpening,fade);
// The chamber is hidden when FacilityProjection is supported.
chamber.Alpha(FacilityProjection.Supported?0:reveal*fade,false);
architecture.Update(age,fullOpening,fade,Plugin.Clamp(Plugin.VisualIntensity.Value,0,1.5f),view);
grid.Clear();floor.Clear();motes.Clear();pulses.Clear();
Color bus=new Color(.03f,.8f,1.25f,.25f*fade*reveal);
for(int lane=-2;lane<=2;lane++)
{
// Five lanes are laid each way at 0.53 radius height, spanning ±0.45 radius and spaced 0.13 radius
// apart.
float height=data.Radius*.53f,half=data.Radius*.45f,offset=lane*data.Radius*.13f;
grid.Line(new Vector3(-half,height,offset),new Vector3(half,height,offset),.07f,bus,Vector3.up);
grid.Line(new Vector3(offset,height,-half),new Vector3(offset,height,half),.07f,bus,Vector3.up);
// Each packet crosses its lane about every 8.3 s and is clipped at the lane end.
float packet=Mathf.Repeat(age*.12f+lane*.2f,1)*half*2-half;
grid.Line(new Vector3(packet,height,offset),new Vector3(Mathf.Min(half,packet+2),height,offset),.15f,new Color(.25f,1.6f,2,.65f*fade*reveal),Vector3.up);
}
for(int i=0;i<groundPoints.Count;i++)
{
Vector3 point=groundPoints[i],normal=groundNormals[i];
Vector3 tangent=Vector3.Cross(normal,Vector3.forward).normalized,bitangent=Vector3.Cross(tangent,normal).normalized;
float pulse=.55f+.45f*Mathf.Sin(age*.6f+i*.7f);
Color trace=new Color(.03f,.5f,1,.22f*reveal*fade*pulse);
floor.Line(point-tangent*.8f,point+tangent*.8f,.04f,trace,normal);
floor.Line(point+tangent*.8f,point+tangent*.8f+bitangent*.5f,.04f,trace,normal);
}
for(int i=0;i<48;i++)
{
// Motes rise at 0.5 units/s and wrap within 0.65 radius; any outside 0.96 radius are skipped.
float angle=i*2.399963f,radius=data.Radius*(.25f+.65f*Mathf.Repeat(i*.618f,1)),rise=Mathf.Repeat(age*.5f+i*3.71f,data.Radius*.65f);
Vector3 mote=new Vector3(Mathf.Cos(angle)*radius,rise,Mathf.Sin(angle)*radius);
if(mote.magnitude>data.Radius*.96f)continue;
motes.Line(mote,mote+Vector3.up*.25f,.025f,new Color(.12f,.9f,1.4f,reveal*fade*.35f),Vector3.forward);
}
// The ground ring is wider and brighter until the opening completes.
Ring(motes,Vector3.up*.25f,data.Radius,age<fullOpening?.4f:.06f,new Color(.08f,1.5f,2,fade*(age<fullOpening?.8f:.16f)),Vector3.up);
if(closing>=0)
{
// Reaches 1.1 when collapse ends; 72 points on a spherical spiral drift outward by 1.2×distance
// and drop by 2×distance².
float distance=(Time.time-closing)*1.1f/data.Collapse;
for(int corner=0;corner<72;corner++)
{
float y=1-2f*(corner+.5f)/72,angle=corner*2.399963f,ground=Mathf.Sqrt(1-y*y);
Vector3 direction=new Vector3(Mathf.Cos(angle)*ground,y,Mathf.Sin(angle)*ground);
Vector3 point=direction*(data.Radius+distance*1.2f)+Vector3.down*distance*distance*2f;
motes.Line(point,point+Vector3.up*(.3f+distance*.4f),.08f,new Color(.08f,1.4f,2,fade),direction);
}
}
// Iterates backward so RemoveAt is safe. Opacity is full until 0.3 s, then fades to 0 at 0.85 s:
// at 0.575 s, (0.85−0.575)/0.55 = 0.5.
for(int i=reconstructing.Count-1;i>=0;i--)
{
Reconstruction work=reconstructing[i];float elapsed=Time.time-work.Start;
if(elapsed>.85f){reconstructing.RemoveAt(i);continue;}
float opacity=Mathf.Clamp01((.85f-elapsed)/.55f)*fade;
Ring(pulses,work.Point-Vector3.up*.6f,.5f+Mathf.Min(elapsed/.3f,1)*1.1f,.055f,new Color(.03f,1.7f,2.5f,opacity),Vector3.up);
// During the first 0.3 s, four corner posts at ±0.95 raise their anchors. After that, a ring
// expands from radius 1 to 3.2 by 0.85 s.
if(elapsed<.3f)
{
for(int side=0;side<4;side++)
{
float x=side<2?-1:1,z=side%2==0?-1:1;
Vector3 node=work.Point+new Vector3(x*.95f,-.6f,z*.95f);
Color trace=new Color(.22f,1.5f,2.1f,opacity*.8f);
pulses.Line(node,node+Vector3.up*1.9f,.04f,trace,view);pulses.Line(node,node+new Vector3(-x*.35f,0,0),.055f,trace,Vector3.up);pulses.Line(node,node+new Vector3(0,0,-z*.35f),.055f,trace,Vector3.up);
Vector3 anchor=node+Vector3.up*(elapsed/.3f*1.8f);
pulses.Line(anchor,anchor+new Vector3(-x*1.9f,0,0),.035f,trace,Vector3.up);
}
for(int corner=0;corner<8;corner++)
{
float angle=corner*Mathf.PI/4+elapsed*3;
Vector3 dot=work.Point+new Vector3(Mathf.Cos(angle),-.6f,Mathf.Sin(angle))*.9f;
pulses.Line(dot,dot+Vector3.up*elapsed/.3f*1.8f,.045f,new Color(.05f,1.1f,2,opacity),(dot-work.Point).normalized);
}
Ring(pulses,work.Point+Vector3.up*(elapsed/.3f*1.6f-.6f),1,.08f,new Color(.5f,2,2.6f,opacity),Vector3.up);
}
else Ring(pulses,work.Point,1+(elapsed-.3f)*4,.045f,new Color(.4f,1.5f,2,opacity*.6f),Vector3.up);
}
grid.Upload(data.Radius);floor.Upload(data.Radius);motes.Upload(data.Radius);pulses.Upload(data.Radius);
}
/// <summary>
/// Draws 64 segments of π/32 each, a full circle in the XZ plane.
/// </summary>
static void Ring(RealmMesh mesh,Vector3 center,float radius,float width,Color color,Vector3 normal)
{
for(int i=0;i<64;i++)
{
float a=i*Mathf.PI/32,b=(i+1)*Mathf.PI/32;
mesh.Line(center+new Vector3(Mathf.Cos(a),0,Mathf.Sin(a))*radius,center+new Vector3(Mathf.Cos(b),0,Mathf.Sin(b))*radius,width,color,normal);
}
}
void OnGUI()
{
// The title shows only during the opening, when not collapsing and not in batch mode, for a main
// camera inside the radius.
if(data==null||closing>=0||Time.time-started>data.Freeze+data.Expansion||Application.isBatchMode)return;
Camera camera=Camera.main;
if(!camera||(camera.transform.position-data.Center).sqrMagnitude>data.Radius*data.Radius)return;
Color old=GUI.color;GUI.color=new Color(.2f,.9f,1,Fade);
if(title==null)title=new GUIStyle(GUI.skin.label){alignment=TextAnchor.MiddleCenter,fontSize=26,fontStyle=FontStyle.Bold};
GUI.Label(new Rect(0,Screen.height*.23f,Screen.width,40),"COMPUTATIONAL FACILITY",title);GUI.color=old;
}
void OnDestroy()
{
// Unhooks the camera callback and releases projection ownership, and releases projection globally
// once no visuals remain.
Camera.onPreCull-=BeforeCamera;live.Remove(this);FacilityProjection.ReleaseOwner(this);if(live.Count==0)FacilityProjection.Release();
if(architecture!=null)architecture.Dispose();
foreach(RealmMesh mesh in new[]{chamber,grid,floor,pulses,motes})if(mesh!=null)mesh.Dispose();
reconstructing.Clear();
}
}
}
