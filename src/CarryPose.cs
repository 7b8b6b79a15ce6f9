/*
 * Re-poses a held item that has a RemoteMarker after each LateUpdate, unless it is pocketed or
 * lacks a holder or parent. The item's forward axis points straight up, and its up axis points
 * along the holder's flattened backward direction. It is then shifted so that its local Grip point
 * lands on the parent transform.
 */
using HarmonyLib;
using UnityEngine;

namespace CruiserRecall
{
    [HarmonyPatch(typeof(GrabbableObject), "LateUpdate")]
    internal static class CarryPose
    {
        private static readonly Vector3 Grip = new Vector3(0, 0.0f, -0.10f);
        [HarmonyPostfix]
        private static void AfterHeldPlacement(GrabbableObject __instance)
        {
            if (!__instance.GetComponent<RemoteMarker>() || !__instance.isHeld || __instance.isPocketed || !__instance.playerHeldBy || !__instance.parentObject) return;
            Transform model = __instance.transform;
            var forward = -__instance.playerHeldBy.transform.forward; forward.y = 0;
            model.rotation = Quaternion.LookRotation(Vector3.up, forward.normalized);
            // TransformVector applies the item's rotation and scale, so at unit scale the origin
            // sits 0.10 m above the parent.
            model.position = __instance.parentObject.position - model.TransformVector(Grip);
        }
    }
}
