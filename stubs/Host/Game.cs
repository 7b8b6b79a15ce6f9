// Stand-in for the game's own classes that the plugin uses (GrabbableObject, PlayerControllerB,
// StartOfRound, VehicleController, HUDManager, the terminal's store, ...): their members, plain.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public ulong actualClientId;
        public bool isPlayerControlled, isPlayerDead, isInsideFactory, isInHangarShipRoom;
        public GrabbableObject currentlyHeldObjectServer;
    }
}

public class Item : ScriptableObject
{
    public string itemName = "";
    public int itemId, creditsWorth, highestSalePercentage;
    public float weight = 1, verticalOffset;
    public GameObject spawnPrefab;
    public bool isScrap, canBeGrabbedBeforeGameStart, disallowUtilitySlot, twoHanded, twoHandedAnimation, requiresBattery,
        syncGrabFunction, syncDiscardFunction, allowDroppingAheadOfPlayer;
    public string throwAnim, pocketAnim, useAnim, grabAnim;
    public string[] toolTips;
    public List<ItemGroup> spawnPositionTypes;
    public Mesh[] meshVariants;
    public Material[] materialVariants;
    public AudioClip[] clinkAudios;
    public Vector3 positionOffset, rotationOffset, restingRotation;
    public Sprite itemIcon;
}

public class ItemGroup : ScriptableObject { }

public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public bool grabbable, grabbableToEnemies, isHeld, isPocketed, isHeldByEnemy;
    public PlayerControllerB playerHeldBy;
    public Transform parentObject;
    public Vector3 targetFloorPosition, startFallingPosition, originalScale;
    public Rigidbody propBody;
    public MeshRenderer mainObjectRenderer;
    public Collider[] propColliders;
    public float useCooldown;

    /// <summary>Called when the holder uses the item. A plain item does nothing.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void ItemActivate(bool used, bool buttonDown = true) { }

    /// <summary>Keeps a held item on the anchor it is parented to.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void LateUpdate()
    {
        if (isHeld && parentObject) transform.SetPositionAndRotation(parentObject.position, parentObject.rotation);
    }
}

public class PhysicsProp : GrabbableObject { }

public class PlayerPhysicsRegion : MonoBehaviour { public Collider itemDropCollider; }

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance { get; private set; }
    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];
    public bool shipHasLanded, shipIsLeaving, travellingToNewLevel, inShipPhase = true;
    void Awake() => Instance = this;
}

public class HUDManager : NetworkBehaviour
{
    public static HUDManager Instance { get; private set; }
    void Awake() => Instance = this;
    public void DisplayTip(string headerText, string bodyText, bool isWarning = false, bool useSave = false, string prefsKey = "LC_Tip1")
        => EngineLoop.Print($"tip \"{headerText}\": {bodyText}");
}

/// <summary>The ship's terminal. Its store sells the items of this list, each at its creditsWorth.</summary>
public class Terminal : NetworkBehaviour
{
    public static readonly List<Item> buyableItemsList = new List<Item>();
}

public class VehicleController : NetworkBehaviour
{
    public bool carDestroyed, inDropshipAnimation, magnetedToShip;
    public int carHP = 30;
    public PlayerControllerB currentDriver, currentPassenger;
    public Rigidbody mainRigidbody;
    public Collider boundsCollider;
    public PlayerPhysicsRegion physicsRegion;
    public Vector3 syncedPosition;
    public Quaternion syncedRotation;

    /// <summary>A crash costs the car a hit point.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void OnCollisionEnter(Collision collision) => carHP--;

    /// <summary>Hitting an obstacle costs the car a hit point; true when the car reacted.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CarReactToObstacle(Vector3 velocity, Vector3 position, Vector3 impulse)
    {
        carHP--;
        return true;
    }
}
