/*
 * Finds a landing position for a vehicle in front of a player. Hull measures the vehicle's
 * physical colliders as a box in root-relative metres. Find enlarges that box with the cargo's
 * colliders, then tries six candidate centres along the player's yaw. Each candidate is
 * ray-sampled for ground, slope, hazards and height spread, then checked for clearance with a
 * temporary trigger box and for nearby players. Cargo selects the unheld spawned items that are
 * parented to the vehicle or inside its drop volume.
 */
using GameNetcodeStuff;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace CruiserRecall
{
    internal static class Placement
    {
        /// <summary>
        /// Wheels add only their lowest point; other colliders add eight corners. If no physical
        /// collider qualifies, boundsCollider is used, and oversized or near-empty results throw.
        /// </summary>
        internal static Bounds Hull(VehicleController car)
        {
            Bounds bounds = new Bounds();bool initialized = false;
            foreach(Collider collider in PhysicalBody(car))
            {
                if(collider is WheelCollider wheel)
                    {Vector3 t=RootMetres(car.transform,wheel.transform.TransformPoint(wheel.center));
                    Include(ref bounds,ref initialized,t-Vector3.up*((wheel.radius+wheel.suspensionDistance)*Mathf.Abs(wheel.transform.lossyScale.y)));continue;}
                Encapsulate(car.transform,collider,ref bounds,ref initialized);
            }
            if(!initialized) {if(!car.boundsCollider)throw new InvalidOperationException("Cruiser bounds collider is unavailable.");Encapsulate(car.transform,car.boundsCollider,ref bounds,ref initialized);}
            // Rejects a box larger than 15 on x or y or 20 on z, or one whose size has a squared
            // length under 1.
            if(bounds.size.x>15||bounds.size.y>15||bounds.size.z>20||bounds.size.sqrMagnitude<1f)throw new InvalidOperationException("Unsupported cruiser dimensions.");return bounds;
        }
        /// <summary>
        /// Undoes the root's position and rotation but not its scale. Example: a root at (10,0,0)
        /// with yaw 90 maps world (10,0,1) to (-1,0,0).
        /// </summary>
        internal static Vector3 RootMetres(Transform root,Vector3 world)=>Quaternion.Inverse(root.rotation)*(world-root.position);
        /// <summary>
        /// The flag makes the first point seed a zero-size box, so the default origin never leaks
        /// into the bounds.
        /// </summary>
        private static void Include(ref Bounds bounds,ref bool initialized,Vector3 point){if(!initialized){bounds=new Bounds(point,Vector3.zero);initialized=true;}else bounds.Encapsulate(point);}
        private static void Encapsulate(Transform root,Collider c,ref Bounds bounds,ref bool initialized)
        {
            // Box and mesh colliders use their local shape, so the corners follow the collider's
            // rotation. Other colliders fall back to the world-aligned c.bounds, with a null
            // localRoot marking those corners as already in world space.
            Bounds local;Transform localRoot;if(c is BoxCollider box){local=new Bounds(box.center,box.size);localRoot=box.transform;}
            else if(c is MeshCollider mesh&&mesh.sharedMesh){local=mesh.sharedMesh.bounds;localRoot=mesh.transform;}
            else {local=c.bounds;localRoot=null;}
            // Visits all eight sign combinations of the extents, which gives every corner of the
            // box.
            foreach(int x in new[]{-1,1})foreach(int y in new[]{-1,1})foreach(int z in new[]{-1,1})
            {Vector3 p=local.center+Vector3.Scale(local.extents,new Vector3(x,y,z));Include(ref bounds,ref initialized,RootMetres(root,localRoot?localRoot.TransformPoint(p):p));}
        }
        private static bool DetectionOnly(Collider collider)
        {
            // Checks the collider's own name and every ancestor's name, then its layer name.
            for(Transform t=collider.transform;t;t=t.parent)if(RecallRules.DetectionOnlyName(t.name))return true;
            return RecallRules.DetectionOnlyName(LayerMask.LayerToName(collider.gameObject.layer));
        }
        private static Collider[] PhysicalBody(VehicleController car)
        {
            // Keeps only enabled, solid colliders driven by the main rigidbody, and excludes
            // anything under an item.
            return car.GetComponentsInChildren<Collider>().Where(c=>c.enabled&&!c.isTrigger
                &&!DetectionOnly(c)&&!c.GetComponentInParent<GrabbableObject>()
                &&c.attachedRigidbody==car.mainRigidbody).ToArray();
        }
        /// <summary>
        /// True once any body part is ignored by neither the layer matrix nor a per-pair ignore
        /// with the obstacle.
        /// </summary>
        private static bool CanStopCar(Collider obstacle,Collider[] body)
        {
            if(!obstacle||!obstacle.enabled||!obstacle.gameObject.activeInHierarchy||obstacle.isTrigger||DetectionOnly(obstacle))return false;
            foreach(Collider part in body)
            {
                int layer=part.gameObject.layer;
                if(!Physics.GetIgnoreLayerCollision(layer,obstacle.gameObject.layer)&&!Physics.GetIgnoreCollision(part,obstacle))return true;
            }
            return false;
        }
        internal static bool InVehicle(VehicleController car,Vector3 world)
        {
            // Prefers the physics region's item drop collider over the bounds collider.
            Collider box=car.physicsRegion&&car.physicsRegion.itemDropCollider?car.physicsRegion.itemDropCollider:car.boundsCollider;
            if(!box)return false;
            if(box is BoxCollider b)
            {
                // The test runs in collider-local units, since InverseTransformPoint includes
                // scale, and allows a 0.03 tolerance on each axis.
                Vector3 local=b.transform.InverseTransformPoint(world)-b.center,half=b.size*0.5f;
                return Mathf.Abs(local.x)<=half.x+0.03f&&Mathf.Abs(local.y)<=half.y+0.03f&&Mathf.Abs(local.z)<=half.z+0.03f;
            }
            // 0.0025 is 0.05 squared, so the point must lie within 0.05 m of the collider.
            return box.enabled&&box.gameObject.activeInHierarchy&&(box.ClosestPoint(world)-world).sqrMagnitude<0.0025f;
        }
        internal static List<GrabbableObject> Cargo(VehicleController car)
        {
            // Includes inactive objects and skips anything held by a player or an enemy.
            return UnityEngine.Object.FindObjectsOfType<GrabbableObject>(true).Where(item=>item&&item.NetworkObject&&item.NetworkObject.IsSpawned && !item.isHeld && !item.isHeldByEnemy && (item.transform.IsChildOf(car.transform) || InVehicle(car,item.transform.position))).ToList();
        }
        /// <summary>
        /// A collider counts as the vehicle's own when it sits in the vehicle hierarchy or under
        /// one of the cargo items.
        /// </summary>
        private static bool Own(Collider c,VehicleController car,HashSet<Transform> cargo){if(c.transform.IsChildOf(car.transform)||c.GetComponentInParent<VehicleController>()==car)return true;
            var item=c.GetComponentInParent<GrabbableObject>();return item!=null&&cargo.Contains(item.transform);}
        private static bool Dangerous(Collider c)
        {
            // Searches the collider and its ancestors, inactive components included, and matches
            // type names by case-insensitive substring.
            foreach(var behaviour in c.GetComponentsInParent<MonoBehaviour>(true))
            {
                if(!behaviour)continue;string name=behaviour.GetType().Name;
                if(new[]{"Quicksand","WaterTrigger","KillLocalPlayer","DamagePlayer","Landmine","Turret"}.Any(k=>name.IndexOf(k,StringComparison.OrdinalIgnoreCase)>=0))return true;
            }
            return false;}
        internal static bool Find(VehicleController car,PlayerControllerB player,List<GrabbableObject> items,out Vector3 target,out float yaw,out string failure,Action<string> log)
        {
            // The yaw is the player's current yaw, returned unchanged. target keeps its default
            // unless a candidate is accepted.
            target=default;yaw=player.transform.eulerAngles.y;failure="no valid ground";Quaternion rotation=Quaternion.Euler(0f,yaw,0f);Bounds hull=Hull(car);
            foreach(var item in items)foreach(var collider in item.GetComponentsInChildren<Collider>())
                {
                    if(collider.enabled&&!collider.isTrigger&&collider.gameObject.activeInHierarchy&&!DetectionOnly(collider))
                    {
                        // Starting with initialized true makes each cargo corner extend the
                        // existing hull rather than replace it.
                        bool initialized=true;
                        Encapsulate(car.transform,collider,ref hull,ref initialized);
                    }
                }
            log($"Placement: player={player.transform.position}, cruiserScale={car.transform.lossyScale}, hullCentreMetres={hull.center}, hullSizeMetres={hull.size}, cargo={items.Count}.");
            // Cargo can push the hull past the same limits Hull enforces, so they are checked
            // again.
            if(hull.size.x>15||hull.size.z>20||hull.size.y>15){failure="cargo extends too far beyond the vehicle";return false;}var cargo=new HashSet<Transform>(items.Select(i=>i.transform));
            Collider[] body=PhysicalBody(car);
            if(body.Length==0){failure="cruiser has no active physical colliders";return false;}
            Vector3 e=hull.extents;int mask=LayerMask.GetMask("Default","Room","Colliders","Terrain");
            // The helper object sits on Unity's built-in Ignore Raycast layer, far below the map.
            // Its trigger box only supplies a shape for ComputePenetration.
            GameObject queryObject=new GameObject("Cruiser Recall placement query");queryObject.hideFlags=HideFlags.HideAndDontSave;queryObject.layer=2;queryObject.transform.position=new Vector3(0,-10000,0);
            BoxCollider clearQuery=queryObject.AddComponent<BoxCollider>();clearQuery.isTrigger=true;
            // The finally block disables and destroys the helper object whether a candidate is
            // accepted, rejected or throws.
            try
            {
            for(int candidate=0;candidate<6;candidate++)
            {
                // CentreDistance sets how far ahead each candidate lies, from the hull's
                // half-length and the candidate index.
                Vector3 centre=player.transform.position+rotation*Vector3.forward*RecallRules.CentreDistance(e.z,candidate);float lo=float.PositiveInfinity,hi=float.NegativeInfinity;string reason="";
                // Nine samples cover the footprint's corners, edge midpoints and centre, rotated
                // to the player's yaw. Each ray starts 4 m up and travels 12 m down.
                foreach(int x in new[]{-1,0,1})foreach(int z in new[]{-1,0,1})
                {
                    RaycastHit[] wanted=Physics.RaycastAll(centre+rotation*new Vector3(x*e.x,0,z*e.z)+Vector3.up*4,Vector3.down,12,mask,QueryTriggerInteraction.Ignore)
                        .Where(h=>!Own(h.collider,car,cargo) && CanStopCar(h.collider,body) && !h.collider.GetComponentInParent<PlayerControllerB>() && !h.collider.GetComponentInParent<GrabbableObject>() && !h.collider.GetComponentInParent<VehicleController>())
                        .OrderBy(h=>h.distance).ToArray();
                    // A later failing sample overwrites an earlier reason. lo and hi take only the
                    // heights of accepted samples.
                    if(wanted.Length==0) reason=$"missing ground at sample {x},{z}";
                    else
                    {
                        RaycastHit h=wanted[0];
                        if(!RecallRules.SlopeAllowed(h.normal.y)) reason=$"ground too steep: {Describe(h.collider)}, normalY={h.normal.y:F2}";
                        else if(Dangerous(h.collider)) reason=$"hazardous ground: {Describe(h.collider)}";
                        else {lo=Mathf.Min(lo,h.point.y);hi=Mathf.Max(hi,h.point.y);}
                    }
                }
                if(reason.Length>0){failure=reason;log($"Placement candidate {candidate+1} rejected: {failure}.");continue;}
                if(!RecallRules.Supported(lo,hi,player.transform.position.y)){failure="terrain height varies too much";log($"Placement candidate {candidate+1} rejected: {failure}; min={lo:F2}, max={hi:F2}, playerY={player.transform.position.y:F2}.");continue;}
                // Centres the hull over the candidate horizontally and rests its bottom on the
                // highest ground point. Example: hi=2 and hull.min.y=-0.5 give root.y = 2.5 +
                // SpawnLift.
                Vector3 root=centre-rotation*new Vector3(hull.center.x,0,hull.center.z);root.y=hi-hull.min.y+RecallRules.SpawnLift;
                // The clearance box is padded 0.08 m horizontally and 0.02 m vertically, and the
                // query collider is sized to match.
                Vector3 boxCentre=root+rotation*hull.center,clearHalf=new Vector3(e.x+0.08f,e.y+0.02f,e.z+0.08f);clearQuery.size=clearHalf*2f;
                Collider blocking=null;float blockingDepth=0f;
                // Triggers are collected here but discarded by CanStopCar, as are the helper
                // itself and the vehicle's own parts.
                foreach(var boxHit in Physics.OverlapBox(boxCentre,clearHalf,rotation,~0,QueryTriggerInteraction.Collide))
                {
                    if(boxHit==clearQuery || Own(boxHit,car,cargo) || !CanStopCar(boxHit,body)) continue;
                    if(RecallRules.PenetrationBlocks(Physics.ComputePenetration(clearQuery,boxCentre,rotation,boxHit,boxHit.transform.position,boxHit.transform.rotation,out _,out float depth),depth))
                    {blocking=boxHit;blockingDepth=depth;break;}
                }
                if(blocking)
                {
                    failure="landing space intersects "+blocking.name;
                    log($"Placement candidate {candidate+1} rejected: {Describe(blocking)}, penetration={blockingDepth:F3}m, centre={boxCentre}, half={clearHalf}.");
                    continue;
                }
                // Any living, controlled player within half+0.5 m horizontally and half.y+2 m
                // vertically blocks the candidate.
                if(StartOfRound.Instance.allPlayerScripts.FirstOrDefault(p=>p&&p.isPlayerControlled&&!p.isPlayerDead&&NearBox(p.transform.position,boxCentre,rotation,clearHalf))is PlayerControllerB occupant)
                {
                    failure="a player is in the landing area";
                    log($"Placement candidate {candidate+1} rejected: player {occupant.actualClientId} at {occupant.transform.position}.");
                    continue;
                }
                target=root;log($"Placement candidate {candidate+1} accepted: root={root}, ground={lo:F2}..{hi:F2}, hullSizeMetres={hull.size}.");return true;
            }
            // All six candidates were rejected, and failure holds the last reason.
            return false;
            }
            finally {clearQuery.enabled=false;UnityEngine.Object.Destroy(queryObject);}
        }
        private static string Describe(Collider c)
        {
            // Prefixes the collider name with at most three ancestor names for logging.
            string path=c.name;Transform parent=c.transform.parent;for(int i=0;parent&&i<3;i++,parent=parent.parent)path=parent.name+"/"+path;
            return $"{path} ({c.GetType().Name}, layer={LayerMask.LayerToName(c.gameObject.layer)}, trigger={c.isTrigger})";
        }
        private static bool NearBox(Vector3 point,Vector3 centre,Quaternion rotation,Vector3 half)
        {Vector3 local=Quaternion.Inverse(rotation)*(point-centre);return Mathf.Abs(local.x)<half.x+0.5f&&Mathf.Abs(local.z)<half.z+0.5f&&Mathf.Abs(local.y)<half.y+2f;}
    }
}
