/*
 * Runs a cruiser recall on the host and mirrors it on clients through four named messages. A
 * client holding the remote item sends the item id to the server. The server checks the holder,
 * cooldown, ship state, occupants and cargo, and asks Placement for a spot. It then moves the
 * cruiser and its loose cargo through Apply and sends the encoded WarpPacket to every other
 * client, which applies it or queues it for up to five seconds until the objects spawn. Tick runs
 * each frame from a hidden runner object; it binds handlers to the current NetworkManager, retries
 * queued packets and expires warp protection, which the Harmony patches read to skip vehicle
 * collision reactions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
namespace CruiserRecall;
[BepInPlugin(Id,"Cruiser Recall",Version)]
[BepInDependency("evaisa.lethallib","1.2.0")]
public sealed class Plugin:BaseUnityPlugin
{
public const string Id="fenvalio.cruiserrecall";
public const string Version="0.2.1";
const string Request="fenvalio.cruiserrecall.request.v1";
const string Warp="fenvalio.cruiserrecall.warp.v1";
const string Feedback="fenvalio.cruiserrecall.feedback.v1";
const string ButtonSound="fenvalio.cruiserrecall.button-sound.v1";
internal static Plugin Instance;
/// <summary>
/// nextLocalUse limits this client's own presses to one per 0.1 s. revision numbers the host's
/// warps so clients can discard stale or repeated packets.
/// </summary>
NetworkManager network; float nextLocalUse; uint revision;
readonly RecallCooldown cooldown=new RecallCooldown();
/// <summary>
/// Highest revision applied per cruiser network id; Apply treats anything at or below it as already
/// done.
/// </summary>
readonly Dictionary<ulong,uint> applied=new Dictionary<ulong,uint>();
/// <summary>
/// Per-cruiser unscaled time until which the collision patches bypass the vehicle's handlers.
/// </summary>
readonly Dictionary<ulong,float> protectedUntil=new Dictionary<ulong,float>();
/// <summary>
/// Per-sender time before which another recall attempt is ignored.
/// </summary>
readonly Dictionary<ulong,float> nextAttempt=new Dictionary<ulong,float>();
/// <summary>
/// Decoded warps whose cruiser or cargo had not spawned yet, each with an unscaled-time deadline.
/// </summary>
readonly List<(WarpPacket packet,float deadline)> pending=new List<(WarpPacket packet,float deadline)>();
void Awake()
{
// The runner object is hidden and kept across scene loads, so Tick keeps running through level
// changes.
Instance=this; RecallAudio.Load(); RemoteItem.Register(); new Harmony(Id).PatchAll();
var runner=new GameObject("CruiserRecall.Runner"){hideFlags=HideFlags.HideAndDontSave};
DontDestroyOnLoad(runner); runner.AddComponent<Runner>();
Logger.LogInfo("Cruiser Recall "+Version+" loaded. Store price: 250 credits. Host and all clients required.");
}
internal void Tick()
{
var current=NetworkManager.Singleton;
// When the singleton changes or stops listening, handlers and all session state are dropped before
// any rebinding happens.
if(network!=current||(network&&!network.IsListening))Detach();
if(!current||!current.IsListening||current.CustomMessagingManager==null)return;
// A null network field means no handlers are bound yet; they are registered once for each
// NetworkManager.
if(!network)
{
network=current; var messages=current.CustomMessagingManager;
messages.RegisterNamedMessageHandler(ButtonSound,ReceiveButtonSound);
messages.RegisterNamedMessageHandler(Request,ReceiveRequest);
messages.RegisterNamedMessageHandler(Warp,ReceiveWarp);
messages.RegisterNamedMessageHandler(Feedback,ReceiveFeedback);
}
// Iterates over a copy because entries are removed inside the loop. After the deadline, a last
// Apply skips missing cargo; if the cruiser itself is still missing, the packet is dropped with a
// warning.
foreach(var entry in pending.ToArray())
{
if(Apply(entry.packet))pending.Remove(entry);
else if(Time.unscaledTime>entry.deadline)
{
pending.Remove(entry);
Logger.LogWarning(Apply(entry.packet,true)?"Cruiser recall applied without some cargo objects that never appeared on this client.":"Cruiser recall sync timed out waiting for the vehicle object.");
}
}
// Warping compares the time itself, so this pruning only keeps the dictionary from growing.
foreach(var id in protectedUntil.Where(p=>p.Value<Time.unscaledTime).Select(p=>p.Key).ToArray())protectedUntil.Remove(id);
}
void Detach()
{
if(network&&network.CustomMessagingManager!=null)
{
var messages=network.CustomMessagingManager;
messages.UnregisterNamedMessageHandler(ButtonSound);
messages.UnregisterNamedMessageHandler(Request);
messages.UnregisterNamedMessageHandler(Warp);
messages.UnregisterNamedMessageHandler(Feedback);
}
// applied must be cleared along with revision: a new host restarts numbering at 1, and an old
// entry with a higher revision would make Apply report that packet as already done.
network=null; nextLocalUse=0; cooldown.Reset(); revision=0;
pending.Clear(); applied.Clear(); protectedUntil.Clear(); nextAttempt.Clear();
}
internal void Activate(GrabbableObject item)
{
// Only the owner of an item held by its own local player goes further, so other clients running
// the same patch do nothing.
if(!item.IsOwner||!item.playerHeldBy||!item.playerHeldBy.IsOwner)return;
// The press sound plays before the throttle and before any server check; the server relays it to
// the other clients.
RecallAudio.PlayButton(item.transform.position);
if(!network||Time.unscaledTime<nextLocalUse)return;
nextLocalUse=Time.unscaledTime+.1f;
// On the host the request is executed directly instead of being sent as a message to itself.
if(network.IsServer){Execute(network.LocalClientId,item.NetworkObjectId);return;}
using var writer=new FastBufferWriter(8,Allocator.Temp);
writer.WriteValueSafe(item.NetworkObjectId);
network.CustomMessagingManager.SendNamedMessage(Request,NetworkManager.ServerClientId,writer,NetworkDelivery.ReliableSequenced);
}
void ReceiveRequest(ulong sender,FastBufferReader reader)
{
// Anything other than exactly the 8-byte item id that Activate writes is ignored.
if(!network||!network.IsServer||reader.Length-reader.Position!=8||!reader.TryBeginRead(8))return;
reader.ReadValueSafe(out ulong remote); Execute(sender,remote);
}
void Execute(ulong sender,ulong remote)
{
// Nothing but the item id is taken from the message. The sender must be connected and control a
// player, and the id must name a spawned object that carries RemoteMarker and that this player
// holds unpocketed as the current item.
if(!network||!network.IsServer||!network.ConnectedClients.ContainsKey(sender))return;
var round=StartOfRound.Instance;
PlayerControllerB player=round?round.allPlayerScripts.FirstOrDefault(p=>p&&p.actualClientId==sender&&p.isPlayerControlled):null;
if(!round||!player||!network.SpawnManager.SpawnedObjects.TryGetValue(remote,out var remoteObject)||!remoteObject||!remoteObject.GetComponent<RemoteMarker>())return;
var item=remoteObject.GetComponent<GrabbableObject>();
bool holding=item&&item.isHeld&&!item.isPocketed&&item.playerHeldBy==player&&player.currentlyHeldObjectServer==item;
if(!holding||player.isPlayerDead)return;
// The sound is broadcast once holding is confirmed, even if the recall is then refused for
// cooldown or position.
BroadcastButton(sender,item.transform.position);
var wait=cooldown.Remaining(Time.unscaledTime);
if(wait>0){Tell(sender,$"Cooldown: {wait}s remaining.");return;}
// alive is passed as true because death was already checked; moving covers leaving, travelling and
// the in-ship phase.
if(!RecallRules.CanUse(true,!player.isInsideFactory&&!player.isInHangarShipRoom,round.shipHasLanded,round.shipIsLeaving||round.travellingToNewLevel||round.inShipPhase,holding))
{Tell(sender,"Use outside while the ship is landed.");return;}
// The timestamp is set before the try, so attempts that fail placement or throw also count toward
// the one-second limit.
if(nextAttempt.TryGetValue(sender,out var next)&&Time.unscaledTime<next)return;
nextAttempt[sender]=Time.unscaledTime+1;
// Any exception from the search, encoding or Apply is logged and reported as a failed recall; the
// cooldown is not started.
try
{
// Takes the spawned, undestroyed vehicle nearest the requesting player by squared distance.
var car=FindObjectsOfType<VehicleController>().Where(c=>c&&c.NetworkObject&&c.NetworkObject.IsSpawned&&!c.carDestroyed)
.OrderBy(c=>(c.transform.position-player.transform.position).sqrMagnitude).FirstOrDefault();
if(!car){Tell(sender,"No cruiser available.");return;}
if(car.inDropshipAnimation){Tell(sender,"Wait for delivery.");return;}
if(car.magnetedToShip){Tell(sender,"Release the ship magnet first.");return;}
// The hull region is enlarged, more vertically than sideways, so players standing on or beside the
// cruiser count as aboard; their positions pass through RootMetres before the test.
var occupied=Placement.Hull(car); occupied.Expand(new Vector3(1,3,1));
if(car.currentDriver||car.currentPassenger||round.allPlayerScripts.Any(p=>p&&p.isPlayerControlled&&!p.isPlayerDead&&occupied.Contains(Placement.RootMetres(car.transform,p.transform.position))))
{Tell(sender,"Everyone must get off the cruiser.");return;}
var cargo=Placement.Cargo(car);
if(cargo.Count>WarpPacket.MaxCargo){Tell(sender,"Too much cargo.");return;}
if(!Placement.Find(car,player,cargo,out var position,out var yaw,out var reason,text=>Logger.LogInfo(text)))
{Tell(sender,RecallRules.PlacementMessage(reason));return;}
// revision is incremented here, before the encode and Apply checks below can throw.
var packet=new WarpPacket{Car=car.NetworkObjectId,Revision=++revision,X=position.x,Y=position.y,Z=position.z,Yaw=yaw};
var inverse=Quaternion.Inverse(car.transform.rotation);
// Cargo poses are stored relative to the cruiser's current transform, so Apply can rebuild them
// around the new position and yaw.
packet.Cargo=cargo.Select(c=>
{
var local=car.transform.InverseTransformPoint(c.transform.position); var rotation=inverse*c.transform.rotation;
return new CargoPose{Id=c.NetworkObjectId,X=local.x,Y=local.y,Z=local.z,Qx=rotation.x,Qy=rotation.y,Qz=rotation.z,Qw=rotation.w};
}).ToArray();
var bytes=packet.Encode();
// Round-tripping the bytes refuses a packet that TryDecode would reject before anything moves, so
// the host never applies a warp its clients would drop.
if(!WarpPacket.TryDecode(bytes,out _))throw new InvalidOperationException("Invalid vehicle/cargo transform; recall cancelled before movement.");
// The cooldown starts and clients get the packet only if the host's own Apply succeeded.
if(!Apply(packet))throw new InvalidOperationException("Existing cruiser/cargo became unavailable before recall.");
cooldown.Start(Time.unscaledTime);
foreach(var client in network.ConnectedClientsIds)
{
if(client==network.LocalClientId)continue;
using var writer=new FastBufferWriter(bytes.Length,Allocator.Temp);
writer.WriteBytesSafe(bytes,bytes.Length);
// Fragmented delivery lets the packet span several transport frames; clients accept at most 36900
// bytes.
network.CustomMessagingManager.SendNamedMessage(Warp,client,writer,NetworkDelivery.ReliableFragmentedSequenced);
}
Logger.LogInfo($"Client {sender} recalled cruiser {packet.Car} with {cargo.Count} loose cargo objects to {position}.");
Tell(sender,"Cruiser recalled.");
}
catch(Exception e){Logger.LogError("Cruiser recall failed: "+e);Tell(sender,"Recall failed.");}
}
void ReceiveWarp(ulong sender,FastBufferReader reader)
{
// Only clients accept warps, and only from the server.
if(!network||network.IsServer||sender!=NetworkManager.ServerClientId)return;
var size=reader.Length-reader.Position;
// Packets smaller than 36 or larger than 36900 bytes are dropped before decoding.
if(size<36||size>36900||!reader.TryBeginRead(size))return;
var bytes=new byte[size]; reader.ReadBytesSafe(ref bytes,size);
// Packets that decode but whose objects are not spawned yet are queued for five seconds and
// retried by Tick.
if(WarpPacket.TryDecode(bytes,out var packet)&&!Apply(packet))pending.Add((packet,Time.unscaledTime+5));
}
bool Apply(WarpPacket state,bool skipMissingCargo=false)
{
if(!network)return false;
// A revision at or below the last one applied to this cruiser returns true, so duplicates and late
// retries do nothing.
if(applied.TryGetValue(state.Car,out var done)&&done>=state.Revision)return true;
if(!network.SpawnManager.SpawnedObjects.TryGetValue(state.Car,out var carObject)||!carObject)return false;
var car=carObject.GetComponent<VehicleController>(); if(!car)return false;
var moves=new List<(GrabbableObject item,CargoPose pose,Vector3 floor,Vector3 falling)>();
// All cargo is resolved before anything moves. One missing item aborts the whole Apply unless
// skipMissingCargo is set.
foreach(var pose in state.Cargo)
{
GrabbableObject item=network.SpawnManager.SpawnedObjects.TryGetValue(pose.Id,out var cargoObject)&&cargoObject?cargoObject.GetComponent<GrabbableObject>():null;
if(!item){if(!skipMissingCargo)return false;continue;}
var parent=item.transform.parent;
// Floor and falling targets may be stored in parent space. They are converted to world space and
// then to cruiser-local space so they move with the cruiser.
var floor=parent?parent.TransformPoint(item.targetFloorPosition):item.targetFloorPosition;
var falling=parent?parent.TransformPoint(item.startFallingPosition):item.startFallingPosition;
moves.Add((item,pose,car.transform.InverseTransformPoint(floor),car.transform.InverseTransformPoint(falling)));
}
// Protection is set before the move so the patched collision handlers ignore contacts caused by
// the jump.
protectedUntil[state.Car]=Time.unscaledTime+.75f;
var position=new Vector3(state.X,state.Y,state.Z); var rotation=Quaternion.Euler(0,state.Yaw,0);
var body=car.mainRigidbody;
// The body's offset and rotation relative to the vehicle transform are taken before the move and
// reapplied after it, keeping the two aligned.
var bodyOffset=body?car.transform.InverseTransformPoint(body.transform.position):Vector3.zero;
var bodyRotation=body?Quaternion.Inverse(car.transform.rotation)*body.rotation:Quaternion.identity;
// turn maps the old orientation onto the new one. Going from yaw 90 to 0 turns velocity by -90
// about Y, so a cruiser rolling forward keeps rolling forward; kinematic bodies keep their
// velocities as they are.
var turn=rotation*Quaternion.Inverse(car.transform.rotation);
car.transform.SetPositionAndRotation(position,rotation);
car.syncedPosition=position; car.syncedRotation=rotation;
if(body)
{
RelocateBody(body,car.transform.TransformPoint(bodyOffset),rotation*bodyRotation);
if(!body.isKinematic){body.velocity=turn*body.velocity;body.angularVelocity=turn*body.angularVelocity;}
}
foreach(var move in moves)
{
var item=move.item;
// Items held by a player or enemy when Apply runs stay where they are.
if(item.isHeld||item.isHeldByEnemy)continue;
var itemPosition=car.transform.TransformPoint(new Vector3(move.pose.X,move.pose.Y,move.pose.Z));
// Stored rotations are relative to the cruiser, so they are composed with the new yaw.
var itemRotation=rotation*new Quaternion(move.pose.Qx,move.pose.Qy,move.pose.Qz,move.pose.Qw);
item.transform.SetPositionAndRotation(itemPosition,itemRotation);
RelocateBody(item.propBody,itemPosition,itemRotation);
var floor=car.transform.TransformPoint(move.floor); var falling=car.transform.TransformPoint(move.falling);
var parent=item.transform.parent;
item.targetFloorPosition=parent?parent.InverseTransformPoint(floor):floor;
item.startFallingPosition=parent?parent.InverseTransformPoint(falling):falling;
}
// Pushes the transform changes to physics at once, so queries later in this frame see the new
// positions.
Physics.SyncTransforms();
// The revision is recorded only after a full move.
applied[state.Car]=state.Revision;
RecallAudio.PlayTeleport(position);
return true;
}
static void RelocateBody(Rigidbody body,Vector3 position,Quaternion rotation)
{
if(!body)return; body.position=position; body.rotation=rotation;
}
/// <summary>
/// True during the 0.75 s window after Apply moved this cruiser.
/// </summary>
internal bool Warping(VehicleController car)
=>car&&protectedUntil.TryGetValue(car.NetworkObjectId,out var until)&&Time.unscaledTime<until;
void BroadcastButton(ulong sender,Vector3 position)
{
if(!network||!network.IsServer)return;
// The sender already heard the sound in Activate. The host plays it unless it is the sender, and
// the remaining clients receive a 12-byte position.
if(sender!=network.LocalClientId)RecallAudio.PlayButton(position);
foreach(var client in network.ConnectedClientsIds)
{
if(client==sender||client==network.LocalClientId)continue;
using var writer=new FastBufferWriter(12,Allocator.Temp);
writer.WriteValueSafe(position.x); writer.WriteValueSafe(position.y); writer.WriteValueSafe(position.z);
network.CustomMessagingManager.SendNamedMessage(ButtonSound,client,writer,NetworkDelivery.ReliableSequenced);
}
}
void ReceiveButtonSound(ulong sender,FastBufferReader reader)
{
// Accepts exactly 12 bytes from the server and plays them only if all three coordinates are
// finite.
if(!network||network.IsServer||sender!=NetworkManager.ServerClientId||reader.Length-reader.Position!=12||!reader.TryBeginRead(12))return;
reader.ReadValueSafe(out float x); reader.ReadValueSafe(out float y); reader.ReadValueSafe(out float z);
if(WarpPacket.Finite(x)&&WarpPacket.Finite(y)&&WarpPacket.Finite(z))RecallAudio.PlayButton(new Vector3(x,y,z));
}
void Tell(ulong client,string message)
{
// Cut to 200 characters (197 plus an ellipsis) so the string stays within the 512-byte writer.
if(message.Length>200)message=message.Substring(0,197)+"...";
if(!network)return;
// Feedback meant for the host goes straight to its HUD.
if(client==network.LocalClientId){Tip(message);return;}
using var writer=new FastBufferWriter(512,Allocator.Temp);
writer.WriteValueSafe(message,false);
network.CustomMessagingManager.SendNamedMessage(Feedback,client,writer,NetworkDelivery.ReliableSequenced);
}
void ReceiveFeedback(ulong sender,FastBufferReader reader)
{
// Payloads over 512 bytes, the size of the server's writer, are rejected.
if(!network||network.IsServer||sender!=NetworkManager.ServerClientId||reader.Length-reader.Position>512)return;
reader.ReadValueSafe(out string message,false); Tip(message);
}
static void Tip(string text)
{
// Does nothing when no HUD exists.
if(HUDManager.Instance)HUDManager.Instance.DisplayTip("Cruiser Recall",text,false,false,"LC_Tip1");
}
}
/// <summary>
/// For items with RemoteMarker, the original ItemActivate is skipped on both press and release, and
/// only the press calls Activate; other items run unchanged.
/// </summary>
[HarmonyPatch(typeof(GrabbableObject),nameof(GrabbableObject.ItemActivate))]
static class RemoteUsePatch{
[HarmonyPrefix]static bool Prefix(GrabbableObject __instance,bool buttonDown){
if(!__instance.GetComponent<RemoteMarker>())return true;
if(buttonDown)Plugin.Instance.Activate(__instance);return false;
}
}
/// <summary>
/// Inside a cruiser's warp window, its collision handler is skipped entirely.
/// </summary>
[HarmonyPatch(typeof(VehicleController),"OnCollisionEnter")]
static class WarpCollisionPatch{
[HarmonyPrefix]static bool Prefix(VehicleController __instance)=>!Plugin.Instance.Warping(__instance);
}
/// <summary>
/// During the warp window, obstacle reactions return false without running.
/// </summary>
[HarmonyPatch(typeof(VehicleController),"CarReactToObstacle")]
static class WarpObstaclePatch{
[HarmonyPrefix]static bool Prefix(VehicleController __instance,ref bool __result){if(!Plugin.Instance.Warping(__instance))return true;__result=false;return false;}
}
/// <summary>
/// Empty tag component; Execute and the use patch check for it to recognise the remote item.
/// </summary>
internal sealed class RemoteMarker:MonoBehaviour{}
/// <summary>
/// Lives on the hidden runner object and drives the plugin every frame.
/// </summary>
sealed class Runner:MonoBehaviour{void Update()=>Plugin.Instance.Tick();}
