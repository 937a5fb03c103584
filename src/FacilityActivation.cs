/*
 * Supplies timing curves for the facility's formation, searches terrain for a flat, in-bounds spot
 * for large machinery and sizes its foundation block, and defines the network message that carries
 * a domain's state. Placement and message handling are independent: TryPlace returns a foot point
 * relative to the domain center, which Foundation then fills down to ground level.
 */
using RoR2;
using System;
using UnityEngine;
using UnityEngine.Networking;
namespace ComputationalFacility
{
internal static class FormationTimeline
{
/// <summary>
/// Gives the crystals an expansion window at most 1.8 s long that ends at the opening time. With
/// opening 3 the age is shifted by 1.2 over a 1.8 s span, while an opening of 1 starts at age 0
/// with a 1 s span.
/// </summary>
internal static float Crystal(float age,float opening)=>CastTimeline.Expansion(age-Math.Max(0,opening-1.8f),Math.Min(opening,1.8f));
/// <summary>
/// Starts the reveal 0.75 s before the opening completes and passes a span of 1; with opening 2 the
/// curve is given age minus 1.25.
/// </summary>
internal static float Reveal(float age,float opening)=>CastTimeline.Expansion(age-opening+.75f,1);
}
/// <summary>Places large machinery on real terrain and reports the support each visual should draw.</summary>
internal static class MachineryGrounding
{
/// <summary>
/// Each candidate footprint is sampled on a 3×3 grid of corners, edge midpoints and center, rotated
/// by rotation. A candidate is rejected if any sample lies outside 96% of the radius horizontally,
/// misses world geometry, or lands on a slope whose normal.y is below 0.7. The foot is returned
/// relative to center, and false leaves foot zero and foundation 0.
/// </summary>
internal static bool TryPlace(Vector3 center,Vector3 preferred,Quaternion rotation,float width,float depth,float height,float radius,out Vector3 foot,out float foundation)
{
foot=default;foundation=0;
Vector3 back=new Vector3(-preferred.x,0,-preferred.z).normalized;
// If preferred has no horizontal component, normalizing gives a zero vector, so +x is used as the
// fallback direction.
if(back.sqrMagnitude<.5f)back=new Vector3(1,0,0);
Vector3 side=new Vector3(-back.z,0,back.x);
// The step is 0.8 of the larger footprint side, so width 4 and depth 2 give 3.2.
float step=Mathf.Max(width,depth)*.8f;
// Preferred, nearby neighbor, far neighbor, lateral neighbor, wide lateral, and both diagonals.
for(int attempt=0;attempt<9;attempt++)
{
Vector3 offset=attempt==0?Vector3.zero:attempt==1?back*step:attempt==2?back*step*2:attempt==3?side*step:attempt==4?side*-step:attempt==5?side*step*2:attempt==6?side*-step*2:attempt==7?(back+side)*step:(back-side)*step;
Vector3 local=new Vector3(preferred.x+offset.x,0,preferred.z+offset.z);
float low=float.MaxValue,high=float.MinValue,radial=0;bool clear=true;
// The inner break only leaves the z loop; the clear condition on the x loop stops the remaining
// rows.
for(int x=-1;x<=1&&clear;x++)for(int z=-1;z<=1;z++)
{
Vector3 corner=local+rotation*new Vector3(x*width*.5f,0,z*depth*.5f);
float horizontal=corner.x*corner.x+corner.z*corner.z;
if(horizontal>radius*radius*.96f*.96f){clear=false;break;}
radial=Mathf.Max(radial,horizontal);
// Rays start one radius above the sample and travel two radii, so they cover heights within one
// radius of center.
if(!Physics.Raycast(center+corner+Vector3.up*radius,Vector3.down,out RaycastHit hit,radius*2,LayerIndex.world.mask,QueryTriggerInteraction.Ignore)||hit.normal.y<.7f){clear=false;break;}
float surface=hit.point.y-center.y;low=Mathf.Min(low,surface);high=Mathf.Max(high,surface);
}
// The allowed height spread is min(3.5, 0.8 × the smaller side); width 4 and depth 2 give a limit
// of 1.6.
if(!clear||high-low>Mathf.Min(3.5f,Mathf.Min(width,depth)*.8f))continue;
float top=high+.03f,ground=low-.18f,machineryTop=top+height;
float furthest=Mathf.Max(Mathf.Abs(ground),Mathf.Abs(machineryTop));
// Combines the widest squared horizontal reach with the lowest and highest vertical extents, so
// both the footing and the machinery top stay within 98% of the sphere.
if(radial+furthest*furthest>radius*radius*.98f*.98f)continue;
foot=new Vector3(local.x,top,local.z);foundation=top-ground;return true;
}return false;
}
/// <summary>
/// The box is centered half the foundation below the foot, and its extra 0.02 height overlaps the
/// machinery base.
/// </summary>
internal static void Foundation(RealmMesh mesh,Vector3 foot,Quaternion rotation,float width,float depth,float foundation,Color color)=>mesh.Box(foot+Vector3.down*(foundation*.5f),new Vector3(width,foundation+.02f,depth),rotation,color);
}
/// <summary>
/// Field order in Serialize must exactly match the read order in Deserialize; Collapse is written
/// and read last.
/// </summary>
public sealed class DomainMessage:MessageBase
{
public NetworkInstanceId Body;
public Vector3 Center;
public float Radius,Duration,Freeze,Expansion,AttackMultiplier,MoveMultiplier;
public uint CastId;
public float Age,EnemyMove,EnemyAttack,TickInterval;
public bool Ended,DestroyProjectiles;
public float Collapse;
public override void Serialize(NetworkWriter writer)
{
writer.Write(Body);writer.Write(Center);writer.Write(Radius);writer.Write(Duration);writer.Write(Freeze);writer.Write(Expansion);writer.Write(AttackMultiplier);writer.Write(MoveMultiplier);writer.Write(CastId);writer.Write(Age);writer.Write(EnemyMove);writer.Write(EnemyAttack);writer.Write(TickInterval);writer.Write(Ended);writer.Write(DestroyProjectiles);
writer.Write(Collapse);
}
public override void Deserialize(NetworkReader reader){Body=reader.ReadNetworkId();Center=reader.ReadVector3();Radius=reader.ReadSingle();Duration=reader.ReadSingle();Freeze=reader.ReadSingle();Expansion=reader.ReadSingle();AttackMultiplier=reader.ReadSingle();MoveMultiplier=reader.ReadSingle();CastId=reader.ReadUInt32();Age=reader.ReadSingle();EnemyMove=reader.ReadSingle();EnemyAttack=reader.ReadSingle();TickInterval=reader.ReadSingle();Ended=reader.ReadBoolean();DestroyProjectiles=reader.ReadBoolean();
Collapse=reader.ReadSingle();}
}
}
