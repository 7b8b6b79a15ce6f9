/*
 * Finds a spot in front of a player where a vehicle's hull and the cargo it carries can be set
 * down, and keeps marked held items upright while carried. A Harmony postfix on
 * GrabbableObject.LateUpdate rewrites the pose of held items that have a RemoteMarker component.
 * Placement.Hull measures the vehicle's physical colliders in root-relative metres. Find grows
 * that box by the cargo items passed to it, then tries six candidate centres along the player's
 * facing, probing the ground on a 3x3 grid and testing clearance, hazards and nearby players. It
 * returns the first accepted root position with the player's yaw, or else the last rejection
 * reason.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace CruiserRecall {
 /// <summary>
 /// Qw defaults to 1, so a pose whose rotation fields are never set is the identity quaternion
 /// rather than an all-zero one.
 /// </summary>
 internal sealed class CargoPose  { internal ulong Id; internal float X,Y,Z,Qx,Qy,Qz,Qw=1; }
 [HarmonyPatch(typeof(GrabbableObject), "LateUpdate")]
 internal static class CarryPose {
  private static readonly Vector3 Grip = new Vector3(0, 0, -.1f);

  /// <summary>
  /// Runs after the game's own held-item placement each frame. It acts only on items that have a
  /// RemoteMarker, are held in hand rather than pocketed, and have both a holder and a parent
  /// transform.
  /// </summary>
  [HarmonyPostfix] private static void AfterHeldPlacement(GrabbableObject __instance) {
   if (!__instance.GetComponent<RemoteMarker>() || !__instance.isHeld || __instance.isPocketed ||
     !__instance.playerHeldBy || !__instance.parentObject) return;
   Transform t = __instance.transform;
   Vector3 f = -__instance.playerHeldBy.transform.forward; f.y = 0;
   // The item's local z axis points straight up and its local y axis points opposite the holder's
   // facing; zeroing y keeps that axis horizontal.
   t.rotation = Quaternion.LookRotation(Vector3.up, f.normalized);
   // TransformVector applies the item's rotation and scale. With Grip at -0.1 on local z, which
   // now points world up, the item sits 0.1 scaled units above the parent point.
   t.position = __instance.parentObject.position - t.TransformVector(Grip);
  }
 }

 internal static class Placement {
  /// <summary>
  /// Builds an axis-aligned box from the vehicle's physical colliders, in the root's rotation frame
  /// and in world-scale metres. Wheels add only their lowest reach, so the box spans from tyre
  /// contact up to the body.
  /// </summary>
  internal static Bounds Hull(VehicleController car) {
   Bounds r = new Bounds(); bool any = false;
   foreach (Collider c in PhysicalBody(car)) {
    if (c is WheelCollider w) {
     Vector3 centre = RootMetres(car.transform, w.transform.TransformPoint(w.center));
     // Lowest point the wheel can reach: radius plus full suspension travel, scaled by the wheel's
     // world y scale.
     Vector3 lower = centre - Vector3.up * ((w.radius + w.suspensionDistance) * Mathf.Abs(w.transform.lossyScale.y));
     Include(ref r, ref any, lower);
    } else Encapsulate(car.transform, c, ref r, ref any);
   }
   // Falls back to boundsCollider only when no physical collider added a point.
   if (!any) {
    if (!car.boundsCollider) throw new InvalidOperationException("Cruiser bounds collider is unavailable.");
    Encapsulate(car.transform, car.boundsCollider, ref r, ref any);
   }
   // Rejects boxes wider or taller than 15 or longer than 20. It also rejects boxes with a squared
   // diagonal under 1, meaning a diagonal shorter than 1 m.
   if (r.size.x > 15 || r.size.y > 15 || r.size.z > 20 || r.size.sqrMagnitude < 1f)
    throw new InvalidOperationException("Unsupported cruiser dimensions.");
   return r;
  }
  /// <summary>
  /// Rotation is undone but scale is not, so results stay in world metres along the root's axes.
  /// </summary>
  internal static Vector3 RootMetres(Transform root, Vector3 world) { return Quaternion.Inverse(root.rotation) * (world - root.position); }
  /// <summary>
  /// The first point seeds a zero-size box, so the default empty Bounds at the origin never ends up
  /// in the result.
  /// </summary>
  private static void Include(ref Bounds b, ref bool any, Vector3 point) {
   if (!any) { b = new Bounds(point, Vector3.zero); any = true; } else b.Encapsulate(point);
  }
  /// <summary>
  /// Adds the eight corners of the collider's bounds. Box and mesh colliders use local bounds moved
  /// through their own transform, which keeps rotated parts tight. Other colliders use the
  /// world-space AABB, whose corners are already world points.
  /// </summary>
  private static void Encapsulate(Transform root, Collider c, ref Bounds b, ref bool any) {
   Bounds local; Transform source;
   switch (c) {
    case BoxCollider box: local = new Bounds(box.center, box.size); source = box.transform; break;
    case MeshCollider mesh when mesh.sharedMesh: local = mesh.sharedMesh.bounds; source = mesh.transform; break;
    default: local = c.bounds; source = null; break;
   }
   foreach (int x in new[] { -1, 1 }) foreach (int y in new[] { -1, 1 }) foreach (int z in new[] { -1, 1 }) {
    Vector3 p = local.center + Vector3.Scale(local.extents, new Vector3(x, y, z));
    Include(ref b, ref any, RootMetres(root, source ? source.TransformPoint(p) : p));
   }
  }
  /// <summary>
  /// True when RecallRules.DetectionOnlyName accepts the name of the collider, any of its
  /// ancestors, or its layer.
  /// </summary>
  private static bool DetectionOnly(Collider collider) {
   for (Transform t = collider.transform; t; t = t.parent)
    if (RecallRules.DetectionOnlyName(t.name)) return true;
   return RecallRules.DetectionOnlyName(LayerMask.LayerToName(collider.gameObject.layer));
  }
  /// <summary>
  /// Colliders that move with the main rigidbody and take part in collisions: enabled, not
  /// triggers, not detection-only and not inside a grabbable item.
  /// </summary>
  private static Collider[] PhysicalBody(VehicleController car) {
   return car.GetComponentsInChildren<Collider>().Where(c => c.enabled && !c.isTrigger && !DetectionOnly(c)
    && !c.GetComponentInParent<GrabbableObject>() && c.attachedRigidbody == car.mainRigidbody).ToArray();
  }
  /// <summary>
  /// An obstacle counts only if it is active, solid and not detection-only. At least one body
  /// collider must also be allowed to hit it under both the layer matrix and the per-pair ignore
  /// settings.
  /// </summary>
  private static bool CanStopCar(Collider obstacle, Collider[] body) {
   if (!obstacle || !obstacle.enabled || !obstacle.gameObject.activeInHierarchy || obstacle.isTrigger
    || DetectionOnly(obstacle)) return false;
   foreach (Collider c in body)
    if (!Physics.GetIgnoreLayerCollision(c.gameObject.layer, obstacle.gameObject.layer)
     && !Physics.GetIgnoreCollision(c, obstacle)) return true;
   return false;
  }
  /// <summary>
  /// Uses the physics region's item drop collider when there is one, otherwise boundsCollider.
  /// </summary>
  internal static bool InVehicle(VehicleController car, Vector3 world) {
   PlayerPhysicsRegion region = car.physicsRegion;
   Collider c = region && region.itemDropCollider ? region.itemDropCollider : car.boundsCollider;
   if (!c) return false;
   if (c is BoxCollider box) {
    // The test runs in the box's local space, so the box's rotation and scale are honoured and the
    // 0.03 tolerance is in local units.
    Vector3 p = box.transform.InverseTransformPoint(world) - box.center, half = box.size * .5f;
    return Mathf.Abs(p.x) <= half.x + .03f && Mathf.Abs(p.y) <= half.y + .03f && Mathf.Abs(p.z) <= half.z + .03f;
   }
   // For other shapes, a point is inside when ClosestPoint returns a point within 0.05 m of it
   // (0.05 squared is 0.0025).
   return c.enabled && c.gameObject.activeInHierarchy && (c.ClosestPoint(world) - world).sqrMagnitude < .0025f;
  }
  /// <summary>
  /// Searches inactive objects too. It keeps spawned items not held by a player or an enemy that
  /// are either parented under the vehicle or lie within its drop volume.
  /// </summary>
  internal static List<GrabbableObject> Cargo(VehicleController car) {
   return UnityEngine.Object.FindObjectsOfType<GrabbableObject>(true).Where(item => item && item.NetworkObject &&
    item.NetworkObject.IsSpawned && !item.isHeld && !item.isHeldByEnemy &&
    (item.transform.IsChildOf(car.transform) || InVehicle(car, item.transform.position))).ToList();
  }
  /// <summary>
  /// True for colliders of the vehicle itself or of its cargo, which placement must not treat as
  /// ground or as obstacles.
  /// </summary>
  private static bool Own(Collider c, VehicleController car, HashSet<Transform> cargo) {
   return c.transform.IsChildOf(car.transform) || c.GetComponentInParent<VehicleController>() == car
    || c.GetComponentInParent<GrabbableObject>() is GrabbableObject item && cargo.Contains(item.transform);
  }
  /// <summary>
  /// Matches type-name substrings, ignoring case, on any behaviour of the collider or its parents,
  /// inactive ones included.
  /// </summary>
  private static bool Dangerous(Collider c) {
   foreach (MonoBehaviour b in c.GetComponentsInParent<MonoBehaviour>(true)) {
    if (!b) continue;
    string n = b.GetType().Name;
    if (n.IndexOf("Quicksand", StringComparison.OrdinalIgnoreCase) >= 0
     || n.IndexOf("WaterTrigger", StringComparison.OrdinalIgnoreCase) >= 0
     || n.IndexOf("KillLocalPlayer", StringComparison.OrdinalIgnoreCase) >= 0
     || n.IndexOf("DamagePlayer", StringComparison.OrdinalIgnoreCase) >= 0
     || n.IndexOf("Landmine", StringComparison.OrdinalIgnoreCase) >= 0
     || n.IndexOf("Turret", StringComparison.OrdinalIgnoreCase) >= 0) return true;
   }
   return false;
  }
  /// <summary>
  /// On success, target is the vehicle root position and yaw is the player's current heading. On
  /// failure, failure holds the reason for the last rejection.
  /// </summary>
  internal static bool Find(VehicleController car, PlayerControllerB player, List<GrabbableObject> items,
   out Vector3 target, out float yaw, out string failure, Action<string> log) {
   target = default; yaw = player.transform.eulerAngles.y; failure = "no valid ground";
   Quaternion rotation = Quaternion.Euler(0, yaw, 0); Bounds b = Hull(car);
   // Merges each solid cargo collider's corners into the hull box. Setting any to true each time
   // makes the existing hull grow instead of being reset.
   foreach (GrabbableObject item in items) foreach (Collider c in item.GetComponentsInChildren<Collider>())
    if (c.enabled && !c.isTrigger && c.gameObject.activeInHierarchy && !DetectionOnly(c)) {
     bool any = true; Encapsulate(car.transform, c, ref b, ref any);
    }
   log(string.Format("Placement: player={0}, cruiserScale={1}, hullCentreMetres={2}, hullSizeMetres={3}, cargo={4}.",
     player.transform.position, car.transform.lossyScale, b.center, b.size, items.Count));
   // Same size limits as Hull, now applied to hull plus cargo.
   if (b.size.x > 15 || b.size.z > 20 || b.size.y > 15) {
    failure = "cargo extends too far beyond the vehicle";
    return false;
   }
   var cargo = new HashSet<Transform>(items.Select(grabbableObject => grabbableObject.transform));
   Collider[] body = PhysicalBody(car);
   if (body.Length == 0) { failure = "cruiser has no active physical colliders"; return false; }
   Vector3 extents = b.extents;
   int mask = LayerMask.GetMask("Default", "Room", "Colliders", "Terrain");
   // A hidden trigger box on layer 2, parked far below the level, serves only as the shape for
   // ComputePenetration. Its own position does not matter because the query passes the pose
   // explicitly.
   var query = new GameObject("Cruiser Recall placement query") { hideFlags = HideFlags.HideAndDontSave };
   query.layer = 2; query.transform.position = new Vector3(0, -10000, 0);
   var bodyBox = query.AddComponent<BoxCollider>(); bodyBox.isTrigger = true;
   try {
    for (int attempt = 0; attempt < 6; attempt++) {
     // RecallRules.CentreDistance sets how far ahead of the player each attempt's hull centre
     // lies.
     Vector3 centre = player.transform.position + rotation * Vector3.forward
      * RecallRules.CentreDistance(extents.z, attempt);
     float min = float.PositiveInfinity, max = float.NegativeInfinity; string groundFailure = "";
     // Nine samples: the centre, the edge midpoints and the corners of the hull footprint, turned
     // to the player's yaw.
     foreach (int sx in new[] { -1, 0, 1 }) foreach (int sz in new[] { -1, 0, 1 }) {
      Vector3 s = centre + rotation * new Vector3(sx * extents.x, 0, sz * extents.z);
      float start = 4;
      // Looks for a ceiling up to 4 m above the sample, casting from 1.5 m up over a length of 2.5
      // m.
      RaycastHit[] above = Physics.RaycastAll(s + Vector3.up * 1.5f, Vector3.up, 2.5f, mask,
       QueryTriggerInteraction.Ignore).Where(h => !Own(h.collider, car, cargo) && CanStopCar(h.collider, body))
       .OrderBy(h => h.distance).ToArray();
      // Starts the ground ray 5 cm below that ceiling. For example, a ceiling hit 1.0 m along the
      // probe gives a start of 2.45; with no ceiling the start stays 4.
      if (above.Length > 0) start = 1.5f + above[0].distance - .05f;
      // Casts down from the start height to 8 m below the sample, and does not treat players,
      // items or vehicles as ground.
      RaycastHit[] hits = Physics.RaycastAll(s + Vector3.up * start, Vector3.down, start + 8,
       mask, QueryTriggerInteraction.Ignore).Where(h => !Own(h.collider, car, cargo)
       && CanStopCar(h.collider, body) && !h.collider.GetComponentInParent<PlayerControllerB>()
       && !h.collider.GetComponentInParent<GrabbableObject>()
       && !h.collider.GetComponentInParent<VehicleController>()).OrderBy(h => h.distance).ToArray();
      // A failing sample is recorded and skipped. Any failure rejects the whole candidate once all
      // nine samples are tried, reporting the last failure.
      if (hits.Length == 0) { groundFailure = string.Format("missing ground at sample {0},{1}", sx, sz); continue; }
      RaycastHit hit = hits[0];
      if (!RecallRules.SlopeAllowed(hit.normal.y)) {
       groundFailure = string.Format("ground too steep: {0}, normalY={1:F2}",
        Describe(hit.collider), hit.normal.y);
       continue;
      }
      if (Dangerous(hit.collider)) { groundFailure = "hazardous ground: " + Describe(hit.collider); continue; }
      // min and max collect the ground heights of the nine samples.
      min = Mathf.Min(min, hit.point.y); max = Mathf.Max(max, hit.point.y);
     }
     if (groundFailure.Length > 0) {
      failure = groundFailure;
      log(string.Format("Placement candidate {0} rejected: {1}.", attempt + 1, failure));
      continue;
     }
     if (!RecallRules.Supported(min, max, player.transform.position.y)) {
      failure = "terrain height varies too much";
      log(string.Format("Placement candidate {0} rejected: {1}; min={2:F2}, max={3:F2}, playerY={4:F2}.",
       attempt + 1, failure, min, max, player.transform.position.y));
      continue;
     }
     // Shifts the root so the hull's horizontal centre, not the root pivot, lands on the candidate
     // centre.
     Vector3 root = centre - rotation * new Vector3(b.center.x, 0, b.center.z);
     // Puts the hull bottom SpawnLift above the highest sample. For example, max 10 and a hull
     // min.y of -0.6 give root.y 10.6 plus SpawnLift.
     root.y = max - b.min.y + RecallRules.SpawnLift;
     // The clearance box pads the hull by 0.08 m sideways and 0.02 m vertically. bodyBox is sized
     // to match so penetration depths refer to the same shape.
     Vector3 boxCentre = root + rotation * b.center; Vector3 clearHalf = new Vector3(extents.x + .08f,
      extents.y + .02f, extents.z + .08f);
     bodyBox.size = clearHalf * 2;
     Collider hazard = null; float hazardDepth = 0;
     // Triggers are collected here, but CanStopCar drops them, leaving only solid colliders the
     // body could hit. The first one whose penetration RecallRules.PenetrationBlocks accepts
     // rejects the candidate.
     foreach (Collider c in Physics.OverlapBox(boxCentre, clearHalf, rotation, ~0, QueryTriggerInteraction.Collide))
      if (c != bodyBox && !Own(c, car, cargo) && CanStopCar(c, body)
       && RecallRules.PenetrationBlocks(Physics.ComputePenetration(bodyBox, boxCentre, rotation, c, c.transform.position,
        c.transform.rotation, out _, out float depth), depth)) { hazard = c;
       hazardDepth = depth; break; }
     if (hazard) {
      failure = "landing space intersects " + hazard.name;
      log(string.Format("Placement candidate {0} rejected: {1}, penetration={2:F3}m, centre={3}, half={4}.",
       attempt + 1, Describe(hazard), hazardDepth, boxCentre, clearHalf));
      continue;
     }
     // A second volume reaches from the top of the clearance box down to 0.25 m below the lowest
     // ground sample and includes triggers. This lets hazard volumes under the landing be caught.
     float top = boxCentre.y + clearHalf.y, bottom = min - .25f;
     Vector3 volumeCentre = new Vector3(boxCentre.x, (top + bottom) * .5f, boxCentre.z);
     Vector3 volumeHalf = new Vector3(clearHalf.x, (top - bottom) * .5f, clearHalf.z);
     Collider danger = Physics.OverlapBox(volumeCentre, volumeHalf, rotation, ~0, QueryTriggerInteraction.Collide)
      .FirstOrDefault(c => c != bodyBox && c.enabled && !Own(c, car, cargo) && Dangerous(c));
     if (danger) {
      failure = "hazard: " + danger.name;
      log(string.Format("Placement candidate {0} rejected: hazard {1}.", attempt + 1, Describe(danger)));
      continue;
     }
     // Rejects the spot if a live, controlled player is within the clearance footprint plus 0.5 m
     // and within 2 m beyond its vertical half-height.
     PlayerControllerB occupant = StartOfRound.Instance.allPlayerScripts.FirstOrDefault(p => p
      && p.isPlayerControlled && !p.isPlayerDead && NearBox(p.transform.position, boxCentre,
       rotation, clearHalf));
     if (occupant) {
      failure = "a player is in the landing area";
      log(string.Format("Placement candidate {0} rejected: player {1} at {2}.",
       attempt + 1, occupant.actualClientId, occupant.transform.position));
      continue;
     }
     log(string.Format("Placement candidate {0} accepted: root={1}, ground={2:F2}..{3:F2}, hullSizeMetres={4}.",
      attempt + 1, root, min, max, b.size));
     target = root;
     return true;
    }
    // All six candidates were rejected, and failure holds the last reason.
    return false;
   } finally { bodyBox.enabled = false; UnityEngine.Object.Destroy(query); }
  }
  /// <summary>
  /// Collider name with up to three ancestor names in front, plus its type, layer and trigger flag,
  /// for log lines.
  /// </summary>
  private static string Describe(Collider c) {
   string name = c.name; Transform p = c.transform.parent;
   for (int i = 0; p && i < 3; i++, p = p.parent) name = p.name + "/" + name;
   return string.Format("{0} ({1}, layer={2}, trigger={3})", name, c.GetType().Name,
    LayerMask.LayerToName(c.gameObject.layer), c.isTrigger);
  }
  /// <summary>
  /// Tests the point in the box's rotated frame.
  /// </summary>
  private static bool NearBox(Vector3 point, Vector3 centre, Quaternion rotation, Vector3 half) {
   Vector3 p = Quaternion.Inverse(rotation) * (point - centre);
   return Mathf.Abs(p.x) < half.x + .5f && Mathf.Abs(p.z) < half.z + .5f && Mathf.Abs(p.y) < half.y + 2;
  }
 }
}
