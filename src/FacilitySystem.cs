/*
 * Wires the mod into the game. It binds the settings, registers content, gives each body with a
 * DroneTechController an OperatorDomain, and turns server-side enemy damage into domain charge. It
 * also carries three custom network messages. Clients ask the server to activate, and the server
 * checks each request against the sender's own body. The server pushes state and cue messages to
 * every connection and applies them locally. Update must be polled so handler registration follows
 * the current server and client.
 */
using BepInEx.Configuration;
using RoR2;
using RoR2.ContentManagement;
using UnityEngine;
using UnityEngine.Networking;
namespace ComputationalFacility {
 /// <summary>
 /// Deserialize reads fields in the same order Serialize writes them; changing one side alone
 /// misreads every later field.
 /// </summary>
 public sealed class FacilityState : MessageBase { public DomainMessage Cast=new DomainMessage(); public float Charge,Height,Speed; public int Count; public override void Serialize(NetworkWriter w){Cast.Serialize(w);w.Write(Charge);w.Write(Height);w.Write(Speed);w.Write(Count);} public override void Deserialize(NetworkReader r){Cast.Deserialize(r);Charge=r.ReadSingle();Height=r.ReadSingle();Speed=r.ReadSingle();Count=r.ReadInt32();}}
 public sealed class FacilityCue : MessageBase { public NetworkInstanceId Body; public uint CastId,Sequence; public Vector3 Point; public override void Serialize(NetworkWriter w){w.Write(Body);w.Write(CastId);w.Write(Sequence);w.Write(Point);} public override void Deserialize(NetworkReader r){Body=r.ReadNetworkId();CastId=r.ReadUInt32();Sequence=r.ReadUInt32();Point=r.ReadVector3();}}
 public sealed class FacilityCharge:MonoBehaviour { internal float Fraction; }
 internal static class FacilitySystem {
  internal static void Initialize(ConfigFile config){FacilitySettings.Bind(config);ContentManager.collectContentPackProviders+=FacilityContent.Register;CharacterBody.onBodyStartGlobal+=Attach;GlobalEventManager.onServerDamageDealt+=Damage;}
  static void Attach(CharacterBody body){if(body&&body.GetComponent<DroneTechController>()&&!body.GetComponent<OperatorDomain>())body.gameObject.AddComponent<OperatorDomain>();}
  /// <summary>
  /// Only non-rejected server hits between hostile teams count. An attacker without a domain
  /// credits its minion owner's body, so drones charge their operator.
  /// </summary>
  static void Damage(DamageReport report){if(!NetworkServer.active||report==null||!report.attackerBody||report.damageInfo==null||report.damageInfo.rejected||!TeamManager.IsTeamEnemy(report.attackerTeamIndex,report.victimTeamIndex))return;var owner=report.attackerBody.GetComponent<OperatorDomain>();if(!owner&&report.attackerBody.master&&report.attackerBody.master.minionOwnership){var m=report.attackerBody.master.minionOwnership.ownerMaster;var b=m?m.GetBody():null;if(b)owner=b.GetComponent<OperatorDomain>();}
   // Charge is capped at the victim's health before the hit: 500 damage to an enemy at 120 health
   // adds 120.
   if(owner)owner.AddCharge(Mathf.Min(report.damageDealt,report.combinedHealthBeforeDamage));}
  /// <summary>
  /// The flag clears when the server stops, so the next server session registers the handler again.
  /// </summary>
  internal static void Update(){if(NetworkServer.active&&!serverRegistered){NetworkServer.RegisterHandler(RequestId,ReceiveRequest);serverRegistered=true;}
   if(!NetworkServer.active)serverRegistered=false;
   // State and cue handlers move whenever the singleton's client changes, and are first removed
   // from the old client.
   var c=NetworkManager.singleton?NetworkManager.singleton.client:null;if(c!=client){if(client!=null){client.UnregisterHandler(StateId);client.UnregisterHandler(CueId);}client=c;if(client!=null){client.RegisterHandler(StateId,ReceiveState);client.RegisterHandler(CueId,ReceiveCue);}}}
  internal static void Request(CharacterBody body){if(NetworkServer.active)body.GetComponent<OperatorDomain>().ActivateServer();else if(client!=null)client.Send(RequestId,new DomainMessage{Body=body.netId});}
  /// <summary>
  /// A request activates only the body owned by the sending connection's user, matched by network
  /// id.
  /// </summary>
  static void ReceiveRequest(NetworkMessage message){var request=message.ReadMessage<DomainMessage>();foreach(var user in NetworkUser.readOnlyInstancesList)if(user&&user.connectionToClient==message.conn&&user.master){var body=user.master.GetBody();if(body&&body.netId==request.Body){var owner=body.GetComponent<OperatorDomain>();if(owner)owner.ActivateServer();return;}}}
  /// <summary>
  /// Attach runs first, so a qualifying body that lacks a domain gets one before the message is
  /// applied.
  /// </summary>
  static OperatorDomain Find(NetworkInstanceId id){var o=ClientScene.FindLocalObject(id);if(!o)return null;Attach(o.GetComponent<CharacterBody>());return o.GetComponent<OperatorDomain>();}
  static void ReceiveState(NetworkMessage message){var s=message.ReadMessage<FacilityState>();var d=Find(s.Cast.Body);if(d)d.Show(s);}
  static void ReceiveCue(NetworkMessage message){var c=message.ReadMessage<FacilityCue>();var d=Find(c.Body);if(d)d.Cue(c);}
  internal static void Broadcast(OperatorDomain owner,FacilityState data){NetworkServer.SendToAll(StateId,data);owner.Show(data);}
  internal static void BroadcastCue(OperatorDomain owner,FacilityCue cue){NetworkServer.SendToAll(CueId,cue);owner.Cue(cue);}
  internal static void Shutdown(){ContentManager.collectContentPackProviders-=FacilityContent.Register;CharacterBody.onBodyStartGlobal-=Attach;GlobalEventManager.onServerDamageDealt-=Damage;
   // Removes every live domain at once after the events are unhooked.
   foreach(var o in UnityEngine.Object.FindObjectsOfType<OperatorDomain>())UnityEngine.Object.DestroyImmediate(o);
   if(serverRegistered)NetworkServer.UnregisterHandler(RequestId);serverRegistered=false;if(client!=null){client.UnregisterHandler(StateId);client.UnregisterHandler(CueId);client=null;}}
  /// <summary>
  /// Message ids must match on server and clients.
  /// </summary>
  const short RequestId=28220,StateId=28221,CueId=28222;static bool serverRegistered;static NetworkClient client;
 }
}
