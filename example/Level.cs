/*
 * Builds the same fixed scene on every peer. Build must run first: it creates the objects, gives
 * each networked one a fixed hash (100 for the cruiser, 200 and up for cargo, 300 and up for
 * players), and, on the host only, spawns them all. Each player is owned by the peer whose id is
 * its index. Buy then spawns a store remote owned by a client. Grab hands each free remote to its
 * owner's player by indexing Players and Hands with that owner id, and Pose reports where the
 * cruiser and cargo are now.
 */
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace Example;

/// <summary>
/// The level that the game would load: flat ground, a landed ship, a cruiser with two loose cargo items
/// in its bed, and a player for each peer, player 0 at the origin facing +z and player 1 four metres to
/// its right facing +x. Every game builds the same level, so the objects match by their hashes.
/// </summary>
public sealed class Level
{
    public VehicleController Car;
    public GrabbableObject[] Cargo;
    public PlayerControllerB[] Players;
    /// <summary>
    /// Hands[i] is the hand point of Players[i]; Grab indexes this array with a player's
    /// actualClientId, which Build sets to the same i.
    /// </summary>
    public Transform[] Hands;
    public StartOfRound Round;

    /// <summary>
    /// With worldPositionStays false, the position is local to the parent, or a world position when
    /// the parent is null.
    /// </summary>
    public static GameObject Box(string name, Transform parent, Vector3 position, Vector3 size, string layer = "Default", bool trigger = false)
    {
        var g = new GameObject(name) { layer = LayerMask.NameToLayer(layer) };
        g.transform.SetParent(parent, false);
        g.transform.localPosition = position;
        var box = g.AddComponent<BoxCollider>();
        box.size = size; box.isTrigger = trigger;
        return g;
    }

    static T Networked<T>(GameObject g, uint hash) where T : Component
    {
        g.AddComponent<NetworkObject>().GlobalObjectIdHash = hash;
        return g.AddComponent<T>();
    }

    public static Level Build()
    {
        var level = new Level();
        // Centred at y -0.5 with a height of 1, the ground's top is at y 0, where the players
        // stand.
        Box("Ground", null, new Vector3(0, -.5f, 0), new Vector3(200, 1, 200), "Terrain");
        Box("Ship", null, new Vector3(-20, 2, -30), new Vector3(12, 4, 24), "Room");
        new GameObject("HUD").AddComponent<HUDManager>();
        level.Round = new GameObject("StartOfRound").AddComponent<StartOfRound>();
        level.Round.shipHasLanded = true; level.Round.inShipPhase = false;

        GameObject car = Box("Cruiser", null, new Vector3(-12, 0, -8), new Vector3(2.6f, 1.4f, 5.6f));
        // Raising the centre to 1.3 makes the body span y 0.6 to 2.0 above the cruiser's origin.
        car.GetComponent<BoxCollider>().center = new Vector3(0, 1.3f, 0);
        car.transform.localRotation = Quaternion.Euler(0, 30, 0);
        level.Car = Networked<VehicleController>(car, 100);
        level.Car.mainRigidbody = car.AddComponent<Rigidbody>();
        foreach (int x in new[] { -1, 1 }) foreach (int z in new[] { -1, 1 })
        {
            var wheel = new GameObject("Wheel").AddComponent<WheelCollider>();
            wheel.transform.SetParent(car.transform, false);
            wheel.transform.localPosition = new Vector3(1.1f * x, .6f, 1.8f * z);
            wheel.radius = .45f; wheel.suspensionDistance = .15f;
        }
        // The bounds trigger is 0.2 wider and longer than the body box and reaches from y 0 to
        // 2.4.
        level.Car.boundsCollider = Box("Bounds", car.transform, new Vector3(0, 1.2f, 0), new Vector3(2.8f, 2.4f, 5.8f), "Default", true).GetComponent<Collider>();
        level.Car.physicsRegion = new GameObject("PhysicsRegion").AddComponent<PlayerPhysicsRegion>();
        level.Car.physicsRegion.transform.SetParent(car.transform, false);
        // The drop trigger spans local x -1.1 to 1.1, y 1.9 to 2.9 and z -2.7 to -0.5, so both
        // cargo boxes at local (±0.5, 2.2, -1.6) start inside it.
        level.Car.physicsRegion.itemDropCollider = Box("ItemDrop", level.Car.physicsRegion.transform, new Vector3(0, 2.4f, -1.6f), new Vector3(2.2f, 1, 2.2f), "Default", true).GetComponent<Collider>();

        level.Cargo = new[] { -.5f, .5f }.Select((x, i) =>
        {
            // Cargo is not parented to the cruiser: TransformPoint turns the local offset into a
            // world point after the 30° yaw is set, and with a null parent Box uses that point as
            // is.
            GameObject item = Box("Cargo " + i, null, car.transform.TransformPoint(new Vector3(x, 2.2f, -1.6f)), new Vector3(.4f, .4f, .4f), "Props");
            var prop = Networked<PhysicsProp>(item, 200 + (uint)i);
            // Both fall positions get the placed position, so they agree with where the box
            // already is.
            prop.propBody = item.AddComponent<Rigidbody>(); prop.propBody.isKinematic = true;
            prop.targetFloorPosition = prop.startFallingPosition = item.transform.position;
            return (GrabbableObject)prop;
        }).ToArray();

        level.Players = Enumerable.Range(0, 2).Select(i =>
        {
            var player = Networked<PlayerControllerB>(new GameObject("Player " + i), 300 + (uint)i);
            player.transform.SetPositionAndRotation(new Vector3(4 * i, 0, 0), Quaternion.Euler(0, 90 * i, 0));
            player.actualClientId = (ulong)i; player.isPlayerControlled = true;
            return player;
        }).ToArray();
        level.Hands = level.Players.Select(p =>
        {
            var hand = new GameObject("Hand").transform;
            // For player 1, turned 90°, this local offset lands at world (4.4, 1.2, -0.3).
            hand.SetParent(p.transform, false); hand.localPosition = new Vector3(.3f, 1.2f, .4f);
            return hand;
        }).ToArray();
        level.Round.allPlayerScripts = level.Players;

        // The host spawns what the level holds; each player belongs to the peer with its id.
        if (NetworkManager.Singleton && NetworkManager.Singleton.IsServer)
        {
            // On a client these objects stay unspawned here.
            level.Car.NetworkObject.Spawn();
            foreach (GrabbableObject c in level.Cargo) c.NetworkObject.Spawn();
            foreach (PlayerControllerB p in level.Players) p.NetworkObject.SpawnWithOwnership(p.actualClientId);
        }
        return level;
    }

    /// <summary>The host buys the remote from the store at its price for a player, spawned as that player's.</summary>
    public static GrabbableObject Buy(ulong client)
    {
        // Single throws unless exactly one store item has this name.
        Item item = Terminal.buyableItemsList.Single(i => i.itemName == "Cruiser recall remote");
        GameObject remote = Object.Instantiate(item.spawnPrefab);
        remote.SetActive(true);
        // Ownership goes to the buyer, and Grab later uses that owner id to find the hand.
        remote.GetComponent<NetworkObject>().SpawnWithOwnership(client);
        EngineLoop.Print($"Player {client} bought the {item.itemName} for {item.creditsWorth} credits.");
        return remote.GetComponent<GrabbableObject>();
    }

    /// <summary>Puts every spawned remote that nobody holds into its owner's hand, as the game's grab does.</summary>
    public void Grab()
    {
        // Items on inactive objects and items without itemProperties are skipped, and a remote
        // already held is left alone, so calling Grab again changes nothing.
        foreach (GrabbableObject item in Object.FindObjectsOfType<GrabbableObject>().Where(i => i.NetworkObject.IsSpawned && !i.isHeld && i.itemProperties?.itemName == "Cruiser recall remote"))
        {
            // First throws if the owner id has no player, for example a third peer with id 2.
            PlayerControllerB player = Players.First(p => p.actualClientId == item.NetworkObject.OwnerClientId);
            // Only these fields are set; the item's transform is not moved or reparented here.
            item.isHeld = true; item.playerHeldBy = player; item.parentObject = Hands[player.actualClientId];
            player.currentlyHeldObjectServer = item;
        }
    }

    /// <summary>
    /// Right after Build, the yaw prints as 30.
    /// </summary>
    public string Pose() => $"cruiser at {Car.transform.position}, yaw {Car.transform.eulerAngles.y:F0}; cargo at "
        + string.Join(", ", Cargo.Select(c => c.transform.position));
}
