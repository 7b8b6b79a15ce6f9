/*
 * Lets a player holding the recall item ask the host to move the nearest spawned, undestroyed
 * cruiser and its loose cargo to a spot chosen by Placement.Find, then mirrors that move on every
 * client. A client sends the held item's network id as a named message. The host checks the
 * player, cooldown, ship state, occupants and cargo count, applies the warp itself, then sends an
 * encoded WarpPacket to the other clients. Clients apply it at once or queue it for five seconds
 * until its objects have spawned, and a per-car revision stops older packets from applying again.
 * Feedback text and button sounds use their own messages, and RecallAudio builds its clips from
 * embedded PCM resources.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
namespace CruiserRecall {
 [BepInPlugin(Id,"Cruiser Recall",Version)]
 [BepInDependency("evaisa.lethallib","1.2.0")]
 public sealed class Plugin:BaseUnityPlugin{
  public const string Id="fenvalio.cruiserrecall";
  public const string Version="0.1.0";
  /// <summary>
  /// Handlers fire only for peers that register the same names, so every peer needs this plugin
  /// with the same names.
  /// </summary>
  const string Request=Id+".request.v1";
  const string Warp=Id+".warp.v1";
  const string Feedback=Id+".feedback.v1";
  const string ButtonSound=Id+".button-sound.v1";
  internal static Plugin Instance;
  readonly RecallCooldown cooldown=new RecallCooldown();
  NetworkManager network;
  /// <summary>
  /// Highest revision applied per car network id; Apply treats any packet at or below it as already
  /// done.
  /// </summary>
  Dictionary<ulong,uint> applied=new Dictionary<ulong,uint>();
  /// <summary>
  /// Per car, the unscaled time until which Warping reports true; each Apply sets it 0.75s ahead,
  /// and Update prunes expired entries.
  /// </summary>
  Dictionary<ulong,float> protectedUntil=new Dictionary<ulong,float>();
  /// <summary>
  /// Received packets whose car or cargo objects had not spawned yet, each with a deadline five
  /// seconds after arrival.
  /// </summary>
  List<(WarpPacket State,float Deadline)> pending=new List<(WarpPacket,float)>();
  float nextLocalUse;
  uint revision;
  void Awake(){Instance=this;RecallAudio.Load();RemoteItem.Register();new Harmony(Id).PatchAll();
   Logger.LogInfo("Cruiser Recall "+Version+" loaded. Store price: 250 credits. Host and all clients required.");
  }
  void Update(){
   // Handlers belong to one NetworkManager, so a replaced or stopped manager clears all session
   // state before a new one is registered.
   var c=NetworkManager.Singleton;if(network!=c||network&&!network.IsListening)Detach();
   if(!c||!c.IsListening||c.CustomMessagingManager==null)return;
   if(!network){network=c;
    c.CustomMessagingManager.RegisterNamedMessageHandler(ButtonSound,ReceiveButtonSound);
    c.CustomMessagingManager.RegisterNamedMessageHandler(Request,ReceiveRequest);
    c.CustomMessagingManager.RegisterNamedMessageHandler(Warp,ReceiveWarp);
    c.CustomMessagingManager.RegisterNamedMessageHandler(Feedback,ReceiveFeedback);
   }
   // Iterates a copy because entries are removed inside the loop; each queued packet is retried
   // every frame until it applies or its deadline passes.
   foreach(var w in pending.ToArray()) if(Apply(w.State))pending.Remove(w);
    else if(Time.unscaledTime>w.Deadline){pending.Remove(w);Logger.LogWarning("Cruiser recall sync timed out waiting for existing vehicle/cargo objects.");}
   foreach(var k in protectedUntil.Where(p=>p.Value<Time.unscaledTime).Select(p=>p.Key).ToArray())protectedUntil.Remove(k);
  }
  void Detach(){
   if(network&&network.CustomMessagingManager!=null){
    network.CustomMessagingManager.UnregisterNamedMessageHandler(ButtonSound);
    network.CustomMessagingManager.UnregisterNamedMessageHandler(Request);
    network.CustomMessagingManager.UnregisterNamedMessageHandler(Warp);
    network.CustomMessagingManager.UnregisterNamedMessageHandler(Feedback);
   }
   // Clearing revision and applied means numbering restarts at 1 under a new host.
   network=null;nextLocalUse=0f;cooldown.Reset();revision=0U;pending.Clear();applied.Clear();protectedUntil.Clear();
  }
  internal void Activate(GrabbableObject item){
   // Only the local owner of the item, while a player it owns holds it, can trigger a recall.
   if(!item.IsOwner||!item.playerHeldBy||!item.playerHeldBy.IsOwner)return;
   RecallAudio.PlayButton(item.transform.position);
   // The press sound plays even when throttled. Presses at t=3.00 and t=3.05 both click, but only
   // the first sends a request.
   if(!network||Time.unscaledTime<nextLocalUse)return;nextLocalUse=Time.unscaledTime+.1f;
   var id=item.NetworkObjectId;
   // The host runs Execute directly; a client sends the 8-byte id reliably to the server.
   if(network.IsServer)Execute(network.LocalClientId,id);
   else using(var w=new FastBufferWriter(8,Allocator.Temp)){w.WriteValueSafe(id);network.CustomMessagingManager.SendNamedMessage(Request,NetworkManager.ServerClientId,w,NetworkDelivery.ReliableSequenced);}
  }
  void ReceiveRequest(ulong sender,FastBufferReader reader){
   // Anything but exactly 8 remaining bytes is dropped.
   if(!network||!network.IsServer||reader.Length-reader.Position!=8||!reader.TryBeginRead(8))return;
   reader.ReadValueSafe(out ulong remote);
   Execute(sender,remote);
  }
  void Execute(ulong sender,ulong remote){
   if(!network||!network.IsServer||!network.ConnectedClients.ContainsKey(sender))return;
   var round=StartOfRound.Instance;
   var player=round?round.allPlayerScripts.FirstOrDefault(p=>p&&p.actualClientId==sender&&p.isPlayerControlled):null;
   // The id must name a spawned object that carries RemoteMarker.
   if(!round||!player||!network.SpawnManager.SpawnedObjects.TryGetValue(remote,out NetworkObject no)||!no||!no.GetComponent<RemoteMarker>())return;
   // The item must be in the sender's hand, not pocketed, and be the server's record of what that
   // player holds.
   var item=no.GetComponent<GrabbableObject>();bool heldByPlayer=item&&item.isHeld&&!item.isPocketed&&item.playerHeldBy==player&&player.currentlyHeldObjectServer==item;
   if(!heldByPlayer||player.isPlayerDead)return;
   // Everyone hears the press before cooldown or rule checks, so refused presses still click.
   BroadcastButton(sender,item.transform.position);
   int wait=cooldown.Remaining(Time.unscaledTime);if(wait>0){Tell(sender,$"Cooldown: {wait}s remaining.");return;}
   if(!RecallRules.CanUse(true,!player.isInsideFactory&&!player.isInHangarShipRoom,round.shipHasLanded,round.shipIsLeaving||round.travellingToNewLevel||round.inShipPhase,heldByPlayer)){
    Tell(sender,"Use outside while the ship is landed.");return;
   }
   try{
    // Picks the live cruiser with the smallest squared distance to the requesting player.
    var car=UnityEngine.Object.FindObjectsOfType<VehicleController>().Where(c=>c&&c.NetworkObject&&c.NetworkObject.IsSpawned&&!c.carDestroyed)
     .OrderBy(c=>(c.transform.position-player.transform.position).sqrMagnitude).FirstOrDefault();
    if(!car){Tell(sender,"No cruiser available.");return;}
    if(car.inDropshipAnimation){Tell(sender,"Wait for delivery.");return;}
    if(car.magnetedToShip){Tell(sender,"Release the ship magnet first.");return;}
    // Bounds.Expand grows the total size, so this adds 0.5 on each horizontal side and 1.5 above
    // and below.
    var occupiedBounds=Placement.Hull(car);occupiedBounds.Expand(new Vector3(1,3,1));
    // Player positions go through RootMetres before the Contains test, so points and hull share
    // one space.
    if(car.currentDriver||car.currentPassenger||round.allPlayerScripts.Any(p=>p&&p.isPlayerControlled&&!p.isPlayerDead&&occupiedBounds.Contains(Placement.RootMetres(car.transform,p.transform.position)))){Tell(sender,"Everyone must get off the cruiser.");return;}
    var cargo=Placement.Cargo(car);
    if(cargo.Count>WarpPacket.MaxCargo){Tell(sender,"Too much cargo.");return;}
    if(!Placement.Find(car,player,cargo,out Vector3 target,out float yaw,out string code,m=>Logger.LogInfo(m))){
     Tell(sender,RecallRules.PlacementMessage(code));return;}
    var packet=new WarpPacket{Car=car.NetworkObjectId,Revision=++revision,X=target.x,Y=target.y,Z=target.z,Yaw=yaw};
    var invert=Quaternion.Inverse(car.transform.rotation);
    // Each cargo pose is stored relative to the car. Apply rebuilds it from the car's new
    // transform, so cargo keeps its place in the bed.
    packet.Cargo=cargo.Select(c=>{var local=car.transform.InverseTransformPoint(c.transform.position);var relative=invert*c.transform.rotation;
     return new CargoPose{Id=c.NetworkObjectId,X=local.x,Y=local.y,Z=local.z,Qx=relative.x,Qy=relative.y,Qz=relative.z,Qw=relative.w};}).ToArray();
    // Round-tripping the encoding before anything moves means an unencodable transform lands in
    // the catch, which logs and reports failure.
    var data=packet.Encode();if(!WarpPacket.TryDecode(data,out _))throw new InvalidOperationException("Invalid vehicle/cargo transform; recall cancelled before movement.");
    // The host moves its own copy first, and the cooldown starts only after that succeeds.
    if(!Apply(packet))throw new InvalidOperationException("Existing cruiser/cargo became unavailable before recall.");
    cooldown.Start(Time.unscaledTime);
    // The host is skipped because it has already applied the packet. Fragmented delivery lets
    // large cargo lists exceed one message.
    foreach(var client in network.ConnectedClientsIds)if(client!=network.LocalClientId)
     using(var w=new FastBufferWriter(data.Length,Allocator.Temp)){w.WriteBytesSafe(data,data.Length);
      network.CustomMessagingManager.SendNamedMessage(Warp,client,w,NetworkDelivery.ReliableFragmentedSequenced);}
    Logger.LogInfo($"Client {sender} recalled cruiser {packet.Car} with {cargo.Count} loose cargo objects to {target}.");
    Tell(sender,"Cruiser recalled.");
   }catch(Exception e){Logger.LogError("Cruiser recall failed: "+e);Tell(sender,"Recall failed.");}
  }
  void ReceiveWarp(ulong sender,FastBufferReader reader){
   // Warps are accepted only on clients and only from the server.
   if(!network||network.IsServer||sender!=NetworkManager.ServerClientId)return;
   int len=reader.Length-reader.Position;if(len<36||len>36900||!reader.TryBeginRead(len))return;
   var data=new byte[len];reader.ReadBytesSafe(ref data,len,0);
   if(!WarpPacket.TryDecode(data,out WarpPacket state))return;
   // A packet whose objects are not spawned yet waits up to five seconds in pending.
   if(!Apply(state))pending.Add((state,Time.unscaledTime+5));
  }
  /// <summary>
  /// Every lookup happens before anything moves, so false leaves the scene untouched and a later
  /// retry can apply the whole packet. True also covers packets already applied.
  /// </summary>
  bool Apply(WarpPacket state){
   if(!network)return false;
   if(applied.TryGetValue(state.Car,out uint seen)&&seen>=state.Revision)return true;
   if(!network.SpawnManager.SpawnedObjects.TryGetValue(state.Car,out NetworkObject no)||!no)return false;
   if(!no.TryGetComponent(out VehicleController v))return false;
   var cargo=new List<(GrabbableObject Item,CargoPose Pose,Vector3 FloorOffset,Vector3 FallOffset)>();
   foreach(var p in state.Cargo){
    if(!network.SpawnManager.SpawnedObjects.TryGetValue(p.Id,out NetworkObject o)||!o)return false;
    var item=o.GetComponent<GrabbableObject>();if(!item)return false;
    var parent=item.transform.parent;
    // Floor and fall targets may be parent-local; they are turned into world space and then into
    // car-local offsets so they follow the car.
    var floor=parent?parent.TransformPoint(item.targetFloorPosition):item.targetFloorPosition;
    var fall=parent?parent.TransformPoint(item.startFallingPosition):item.startFallingPosition;
    cargo.Add((item,p,v.transform.InverseTransformPoint(floor),v.transform.InverseTransformPoint(fall)));}
   // Protection starts before the move.
   protectedUntil[state.Car]=Time.unscaledTime+.75f;
   var position=new Vector3(state.X,state.Y,state.Z);var rotation=Quaternion.Euler(0,state.Yaw,0);
   var mainBody=v.mainRigidbody;
   // The main body's offset and rotation relative to the car are taken before the transform moves,
   // then reapplied so the body stays aligned with it.
   var mainOffset=mainBody?v.transform.InverseTransformPoint(mainBody.transform.position):Vector3.zero;
   var mainRelative=mainBody?Quaternion.Inverse(v.transform.rotation)*mainBody.rotation:Quaternion.identity;
   v.transform.SetPositionAndRotation(position,rotation);
   v.syncedPosition=position;v.syncedRotation=rotation;
   if(mainBody)RelocateBody(mainBody,v.transform.TransformPoint(mainOffset),rotation*mainRelative);
   // Items picked up since the packet was built keep their place.
   foreach(var (item,p,floorOffset,fallOffset) in cargo){if(item.isHeld||item.isHeldByEnemy)continue;
    var itemPosition=v.transform.TransformPoint(new Vector3(p.X,p.Y,p.Z));
    var itemRotation=rotation*new Quaternion(p.Qx,p.Qy,p.Qz,p.Qw);
    item.transform.SetPositionAndRotation(itemPosition,itemRotation);
    RelocateBody(item.propBody,itemPosition,itemRotation);
    var floor=v.transform.TransformPoint(floorOffset);
    var fall=v.transform.TransformPoint(fallOffset);
    var parent=item.transform.parent;item.targetFloorPosition=parent?parent.InverseTransformPoint(floor):floor;
    item.startFallingPosition=parent?parent.InverseTransformPoint(fall):fall;}
   // SyncTransforms makes physics see the new transforms at once. Recording the revision blocks
   // duplicates.
   Physics.SyncTransforms();applied[state.Car]=state.Revision;RecallAudio.PlayTeleport(position);return true;
  }
  static void RelocateBody(Rigidbody body,Vector3 position,Quaternion rotation){
   if(!body)return;
   // The body is placed directly; a missing body is skipped.
   body.position=position;body.rotation=rotation;
  }
  internal bool Warping(VehicleController car){return car&&protectedUntil.TryGetValue(car.NetworkObjectId,out float until)&&Time.unscaledTime<until;}
  void BroadcastButton(ulong sender,Vector3 position){
   if(!network||!network.IsServer)return;
   // The sender already heard its own click in Activate, so the host plays it only for other
   // senders.
   if(sender!=network.LocalClientId)RecallAudio.PlayButton(position);
   foreach(var client in network.ConnectedClientsIds)if(client!=sender&&client!=network.LocalClientId)
    using(var w=new FastBufferWriter(sizeof(float)*3,Allocator.Temp)){
     w.WriteValueSafe(position.x);w.WriteValueSafe(position.y);w.WriteValueSafe(position.z);
     network.CustomMessagingManager.SendNamedMessage(ButtonSound,client,w,NetworkDelivery.ReliableSequenced);}
  }
  void ReceiveButtonSound(ulong sender,FastBufferReader reader){
   // Requires exactly three floats from the server.
   if(!network||network.IsServer||sender!=NetworkManager.ServerClientId||reader.Length-reader.Position!=3*sizeof(float)||!reader.TryBeginRead(3*sizeof(float)))return;
   float x,y,z;reader.ReadValueSafe(out x);reader.ReadValueSafe(out y);reader.ReadValueSafe(out z);
   // Non-finite coordinates are ignored rather than played.
   if(WarpPacket.Finite(x)&&WarpPacket.Finite(y)&&WarpPacket.Finite(z))RecallAudio.PlayButton(new Vector3(x,y,z));
  }
  void Tell(ulong client,string message){
   // 197 characters plus "..." gives at most 200.
   if(message.Length>200)message=message.Substring(0,197)+"...";
   if(!network)return;
   if(client==network.LocalClientId){Tip(message);return;}
   // 200 two-byte characters take 400 bytes, which leaves room in the 512-byte buffer for the
   // length prefix.
   using(var w=new FastBufferWriter(512,Allocator.Temp)){w.WriteValueSafe(message,oneByteChars:false);network.CustomMessagingManager.SendNamedMessage(Feedback,client,w,NetworkDelivery.ReliableSequenced);}
  }
  void ReceiveFeedback(ulong sender,FastBufferReader reader){
   // Payloads over 512 bytes are dropped.
   if(!network||network.IsServer||sender!=NetworkManager.ServerClientId||reader.Length-reader.Position>512)return;
   reader.ReadValueSafe(out string message,oneByteChars:false);Tip(message);
  }
  /// <summary>
  /// Nothing shows when no HUD exists.
  /// </summary>
  static void Tip(string text){if(HUDManager.Instance)HUDManager.Instance.DisplayTip("Cruiser Recall",text,false,false,"LC_Tip1");}
 }

 internal static class RecallAudio{
  static AudioClip button,teleport;
  internal static void Load(){
   button=LoadClip("buttonpress");
   teleport=LoadClip("teleport");
  }
  static AudioClip LoadClip(string name){
   // Resources are named CruiserRecall.<name>.pcm inside this assembly.
   using var s=typeof(Plugin).Assembly.GetManifestResourceStream("CruiserRecall."+name+".pcm");
   using var memory=new MemoryStream();s.CopyTo(memory);
   var samples=AudioSamples.Decode(memory.ToArray());
   // The clip length is the decoded sample count, in one channel.
   var clip=AudioClip.Create("Cruiser Recall "+name,samples.Length,1,24000,false);
   // SetData failing throws, so Awake stops at this point.
   if(!clip.SetData(samples,0))throw new InvalidOperationException("Cannot initialize "+name+" audio.");
   return clip;
  }
  internal static void PlayButton(Vector3 position){Play(button,position,10f);}
  internal static void PlayTeleport(Vector3 position){Play(teleport,position,35f);}
  static void Play(AudioClip clip,Vector3 position,float range){
   if(!clip)return;
   // Each play uses its own temporary speaker at the position, so overlapping sounds don't cut
   // each other off.
   var speaker=new GameObject("Cruiser Recall sound"){transform={position=position}};var source=speaker.AddComponent<AudioSource>();
   // Fully 3D and linear: full volume within 1 metre, silent beyond range.
   source.playOnAwake=false;source.spatialBlend=1;source.rolloffMode=AudioRolloffMode.Linear;source.minDistance=1;source.maxDistance=range;
   source.dopplerLevel=0;source.clip=clip;source.volume=1f;source.Play();
   // The speaker is destroyed 0.1s after the clip ends.
   UnityEngine.Object.Destroy(speaker,clip.length+.1f);
  }
 }
}
