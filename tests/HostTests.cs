/*
 * Drives the plugin as host after World.Load. It first checks what loading registers: the store
 * item, its prefab, the Harmony patches and the four message handlers. It then presses a held
 * remote and checks the recall, the cooldown, each refusal tip, how requests from a joined peer
 * are screened, and the short time after a warp when crashes are ignored. WithRemote gives a level
 * where the remote has been bought and grabbed. Press presses it, steps two frames and returns the
 * printed text, so the tests check tips and sounds as strings.
 */
using System;
using System.Linq;
using System.Reflection;
using CruiserRecall;
using Example;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using Xunit;

public class HostTests
{
    const string Id = "fenvalio.cruiserrecall.";
    /// <summary>
    /// The handlers present after loading must be exactly these four message names.
    /// </summary>
    static readonly string[] Messages = { Id + "request.v1", Id + "warp.v1", Id + "feedback.v1", Id + "button-sound.v1" };

    static Level WithRemote()
    {
        Level level = World.Load();
        Level.Buy(0); level.Grab(); Game.Step(1);
        return level;
    }

    static string Press() => World.Printed(() => { Game.Press(); Game.Step(2); });

    [Fact]
    public void LoadRegistersTheRemoteInTheStoreAndPatchesTheGame()
    {
        World.Load();
        Item item = Terminal.buyableItemsList.Single(i => i.itemName == "Cruiser recall remote");
        Assert.Equal(250, item.creditsWorth);
        Assert.Equal(16, item.itemIcon.texture.width);
        // The expected hash is 32-bit FNV-1a of the prefab's id string: start from the offset
        // basis, xor in each char, then multiply by the FNV prime, wrapping in uint. The prefab's
        // GlobalObjectIdHash must equal it, so the hash is fixed by that string.
        uint hash = 2166136261;
        foreach (char c in Id + "Remote.v1") { hash ^= c; hash *= 16777619; }
        GameObject prefab = item.spawnPrefab;
        Assert.Equal(hash, prefab.GetComponent<NetworkObject>().GlobalObjectIdHash);
        Assert.Same(item, prefab.GetComponent<PhysicsProp>().itemProperties);
        Assert.NotNull(prefab.GetComponent<RemoteMarker>());
        Assert.True(prefab.GetComponent<Rigidbody>().isKinematic);
        // The model must have five mesh renderers, inactive ones counted, under a single collider.
        Assert.Equal(5, prefab.transform.GetComponentsInChildren<MeshRenderer>(true).Length);
        Assert.Single(prefab.transform.GetComponentsInChildren<Collider>(true));
        // Each of these four game methods must list the plugin's Harmony id among the owners of
        // its patches.
        foreach (MethodBase patched in new[] { typeof(GrabbableObject).GetMethod("ItemActivate"), typeof(GrabbableObject).GetMethod("LateUpdate"),
            AccessTools.Method(typeof(VehicleController), "OnCollisionEnter"), typeof(VehicleController).GetMethod("CarReactToObstacle") })
            Assert.Contains("fenvalio.cruiserrecall", Harmony.GetPatchInfo(patched).Owners);
        Assert.Equal(Messages.OrderBy(m => m), NetworkManager.Singleton.CustomMessagingManager.handlers.Keys.OrderBy(m => m));
    }

    [Fact]
    public void BoughtRemoteIsSpawnedFromThePrefab()
    {
        World.Load();
        GrabbableObject remote = Level.Buy(0);
        GameObject prefab = Terminal.buyableItemsList.Single(i => i.itemName == "Cruiser recall remote").spawnPrefab;
        // The bought remote is a separate spawned instance with the prefab's hash, and its own
        // Rigidbody serves as propBody.
        Assert.NotSame(prefab, remote.gameObject);
        Assert.Equal(prefab.GetComponent<NetworkObject>().GlobalObjectIdHash, remote.NetworkObject.GlobalObjectIdHash);
        Assert.True(remote.NetworkObject.IsSpawned && remote.gameObject.activeInHierarchy);
        Assert.Same(remote.GetComponent<Rigidbody>(), remote.propBody);
    }

    [Fact]
    public void SessionEndDropsTheHandlersAndTheCooldown()
    {
        WithRemote();
        Assert.Contains("Cruiser recalled.", Press());
        CustomMessagingManager messages = NetworkManager.Singleton.CustomMessagingManager;
        // Shutting down and stepping one frame must clear the handlers. A fresh load then recalls
        // at once, so the 60-second cooldown from the first session does not carry over.
        NetworkManager.Singleton.Shutdown(); Game.Step(1);
        Assert.Empty(messages.handlers);
        WithRemote();
        Assert.Contains("Cruiser recalled.", Press());
    }

    [Fact]
    public void HostsPressRecallsTheCruiserWithItsCargo()
    {
        Level level = WithRemote();
        // Cargo[1]'s position in car space is taken before the press, so the check afterwards
        // shows it moved rigidly with the car.
        Vector3 cargo = level.Car.transform.InverseTransformPoint(level.Cargo[1].transform.position);
        string printed = Press();
        World.Near(new Vector3(0, .6f, 4.3f), level.Car.transform.position);
        Assert.Equal(0, level.Car.transform.eulerAngles.y, 3);
        World.Near(level.Car.transform.TransformPoint(cargo), level.Cargo[1].transform.position);
        World.Near(level.Car.transform.position, level.Car.syncedPosition);
        Assert.Contains("Cruiser Recall buttonpress", printed);
        Assert.Contains("\"Cruiser Recall teleport\" at (0.00, 0.60, 4.30)", printed);
        Assert.Contains("tip \"Cruiser Recall\": Cruiser recalled.", printed);
        // Ten frames after the recall, the next press reports the cooldown instead of warping.
        Game.Step(10);
        Assert.Contains("Cooldown: 60s remaining.", Press());
    }

    [Theory]
    [InlineData("inside", "Use outside while the ship is landed.")]
    [InlineData("in orbit", "Use outside while the ship is landed.")]
    [InlineData("destroyed", "No cruiser available.")]
    [InlineData("delivery", "Wait for delivery.")]
    [InlineData("magnet", "Release the ship magnet first.")]
    [InlineData("aboard", "Everyone must get off the cruiser.")]
    [InlineData("driver", "Everyone must get off the cruiser.")]
    [InlineData("cargo", "Too much cargo.")]
    [InlineData("no ground", "No suitable ground ahead.")]
    public void RefusalsTellWhy(string state, string tip)
    {
        // Each case changes one condition after the remote is held. The press must print the
        // matching tip and leave the car where it stood.
        Level level = WithRemote();
        Vector3 before = level.Car.transform.position;
        switch (state)
        {
            case "inside": level.Players[0].isInsideFactory = true; break;
            case "in orbit": level.Round.shipHasLanded = false; break;
            case "destroyed": level.Car.carDestroyed = true; break;
            case "delivery": level.Car.inDropshipAnimation = true; break;
            case "magnet": level.Car.magnetedToShip = true; break;
            // Puts player 1 three units above the car's origin in car space, which counts as being
            // aboard.
            case "aboard": level.Players[1].transform.position = level.Car.transform.TransformPoint(new Vector3(0, 3, 0)); break;
            case "driver": level.Car.currentDriver = level.Players[1]; break;
            case "no ground": UnityEngine.Object.Destroy(GameObject.FindObjectsOfType<BoxCollider>().First(b => b.name == "Ground").gameObject); break;
            case "cargo":
                // Adds 1023 bolts at Cargo[0]'s place on top of the two cargo objects already
                // loaded, more than the recall will carry.
                for (int i = 0; i < 1023; i++)
                {
                    GameObject item = Level.Box("Bolt", null, level.Cargo[0].transform.position, new Vector3(.1f, .1f, .1f));
                    item.AddComponent<NetworkObject>().Spawn(); item.AddComponent<PhysicsProp>();
                }
                break;
        }
        Assert.Contains($"tip \"Cruiser Recall\": {tip}", Press());
        Assert.Equal(before, level.Car.transform.position);
    }

    [Fact]
    public void FalseRequestsFromAPeerDoNothing()
    {
        Level level = World.Load();
        // Request clears inbox, posts the request message with peer ids 1 and 0, and returns what
        // two frames print. The payload is the remote's NetworkObjectId as 8 bytes.
        var inbox = World.Join();
        GrabbableObject remote = Level.Buy(1);
        string Request(byte[] payload) => World.Printed(() => { inbox.Clear(); World.Post(1, 0, Messages[0], payload); Game.Step(2); });

        // These are rejected in turn: a remote not yet grabbed, an id with a trailing byte, an
        // unknown id and a dead sender. None of them prints, replies or moves the car.
        Assert.Empty(Request(BitConverter.GetBytes(remote.NetworkObjectId)));
        level.Grab();
        Assert.Empty(Request(BitConverter.GetBytes(remote.NetworkObjectId).Append((byte)0).ToArray()));
        Assert.Empty(Request(BitConverter.GetBytes(999ul)));
        level.Players[1].isPlayerDead = true;
        Assert.Empty(Request(BitConverter.GetBytes(remote.NetworkObjectId)));
        Assert.Empty(inbox);
        Assert.Equal(new Vector3(-12, 0, -8), level.Car.transform.position);

        level.Players[1].isPlayerDead = false;
        // Once the request is valid, the host logs the recall and replies with a warp message and
        // a feedback message whose payload is the tip string.
        Assert.Contains("Client 1 recalled cruiser", Request(BitConverter.GetBytes(remote.NetworkObjectId)));
        Assert.Contains(inbox, m => m.Item2 == Messages[1]);
        var feedback = new FastBufferReader(inbox.Single(m => m.Item2 == Messages[2]).Item3);
        feedback.ReadValueSafe(out string tip);
        Assert.Equal("Cruiser recalled.", tip);
    }

    [Fact]
    public void CrashesAreIgnoredForAMomentAfterAWarp()
    {
        Level level = WithRemote();
        Press();
        VehicleController car = level.Car;
        MethodInfo collide = AccessTools.Method(typeof(VehicleController), "OnCollisionEnter");
        int hp = car.carHP;
        // Right after the press, a collision and an obstacle reaction are both ignored and leave
        // carHP unchanged.
        collide.Invoke(car, new object[] { new Collision() });
        Assert.False(car.CarReactToObstacle(Vector3.zero, Vector3.zero, Vector3.zero));
        Assert.Equal(hp, car.carHP);
        // After Game.Step(1, .75f) the same two calls take effect again, and carHP ends 2 below
        // where it started.
        Game.Step(1, .75f);
        collide.Invoke(car, new object[] { new Collision() });
        Assert.True(car.CarReactToObstacle(Vector3.zero, Vector3.zero, Vector3.zero));
        Assert.Equal(hp - 2, car.carHP);
    }
}
