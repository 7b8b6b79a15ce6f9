/*
 * Runs the plugin's client side while the test plays the host: a client that already has the car
 * and two cargo objects registered receives warp packets built here, and the tests check where the
 * car, its body and its cargo end up and what gets printed. Send posts one message, steps the game
 * and returns all printed text, so an empty result means the message changed nothing visible.
 * Together the tests cover the full press-to-warp exchange, ordering by revision, waiting for
 * objects that spawn late, timeouts, and dropping of malformed warp and sound payloads.
 */
using System;
using System.Linq;
using CruiserRecall;
using Example;
using Unity.Netcode;
using UnityEngine;
using Xunit;

public class ClientTests
{
    const string Warp = "fenvalio.cruiserrecall.warp.v1";

    /// <summary>The plugin's game joins as client 1 a session whose host is the test; the host has spawned the car as 1 and the cargo as 2 and 3.</summary>
    static Level Client()
    {
        Level level = World.Load(host: false);
        level.Car.NetworkObject.Register(NetworkManager.Singleton, 1, 0);
        for (int i = 0; i < 2; i++) level.Cargo[i].NetworkObject.Register(NetworkManager.Singleton, 2 + (ulong)i, 0);
        return level;
    }

    /// <summary>
    /// Every cargo id given gets the same pose relative to the car: local height 2 and z -1, turned
    /// by (0, .6, 0, .8). That is a unit quaternion, since .36 + .64 = 1, and it turns about 73.7
    /// degrees about y.
    /// </summary>
    static byte[] Packet(uint revision, float x, params ulong[] cargo) => new WarpPacket
    {
        Car = 1, Revision = revision, X = x, Y = 1, Z = 5, Yaw = 120,
        Cargo = cargo.Select(id => new CargoPose { Id = id, Y = 2, Z = -1, Qy = .6f, Qw = .8f }).ToArray()
    }.Encode();

    /// <summary>
    /// World.Printed captures whatever the post and the following frames print, so the returned
    /// text is everything the client did in response.
    /// </summary>
    static string Send(string name, byte[] data, int frames = 1) => World.Printed(() => { World.Post(0, 1, name, data); Game.Step(frames); });

    [Fact]
    public void ClientsPressIsRecalledByTheHostAndWarpsTheClient()
    {
        // Main plays the whole scenario. Only the part after its "-- a minute later" marker is
        // searched for the recall, because the part before it holds the cooldown tip.
        string printed = World.Printed(Program.Main);
        Assert.Contains("[client] [Info   :Cruiser Recall] Cruiser Recall 0.2.1 loaded.", printed);
        Assert.Contains("[client] tip \"Cruiser Recall\": Cooldown: 60s remaining.", printed);
        string[] last = printed.Split("-- a minute later")[1].Split('\n');
        Assert.Contains("[host] [Info   :Cruiser Recall] Client 1 recalled cruiser 1 with 2 loose cargo objects to (8.30, 0.60, 0.00).", last);
        Assert.Contains("[client] tip \"Cruiser Recall\": Cruiser recalled.", last);
        // The presser hears the button once, locally; the host hears it from the request.
        Assert.Single(last, l => l.StartsWith("[client] sound \"Cruiser Recall buttonpress\""));
        Assert.Single(last, l => l.StartsWith("[host] sound \"Cruiser Recall buttonpress\""));
        // Host and client each print the car's pose. Keeping only the text after "] " drops the
        // side prefix, so the two lines can be compared as equal.
        string[] poses = last.Where(l => l.Contains("cruiser at")).Select(l => l.Split("] ")[1]).ToArray();
        Assert.Equal(2, poses.Length);
        Assert.Equal(poses[0], poses[1]);
        Assert.StartsWith("cruiser at (8.30, 0.60, 0.00), yaw 90", poses[0]);
    }

    [Fact]
    public void WarpMovesTheCarItsBodyAndItsCargo()
    {
        Level level = Client();
        Transform car = level.Car.transform;
        GrabbableObject cargo = level.Cargo[0];
        Vector3 floor = car.InverseTransformPoint(cargo.targetFloorPosition);
        // Setting a velocity before the warp shows whether the body's velocity is turned with the
        // car rather than kept or cleared.
        level.Car.mainRigidbody.velocity = new Vector3(1, 0, 0);

        Assert.Contains("Cruiser Recall teleport", Send(Warp, Packet(2, 3, 2)));
        World.Near(new Vector3(3, 1, 5), car.position);
        Assert.Equal(120, car.eulerAngles.y, 3);
        World.Near(car.position, level.Car.mainRigidbody.position);
        // Cargo[1] is not in the packet, and its expected place is the car's old spot (-12, 0, -8)
        // with its offset turned by 30 degrees. The velocity is therefore expected to turn by 90
        // degrees, the change from that old yaw of 30 to the packet's 120.
        World.Near(Quaternion.Euler(0, 90, 0) * new Vector3(1, 0, 0), level.Car.mainRigidbody.velocity);
        World.Near(car.TransformPoint(new Vector3(0, 2, -1)), cargo.transform.position);
        World.Near(car.rotation * new Quaternion(0, .6f, 0, .8f) * Vector3.forward, cargo.transform.forward);
        World.Near(car.TransformPoint(floor), cargo.targetFloorPosition);
        World.Near(new Vector3(-12, 0, -8) + Quaternion.Euler(0, 30, 0) * new Vector3(.5f, 2.2f, -1.6f), level.Cargo[1].transform.position);

        // Repeating revision 2, or going back to 1, prints nothing and leaves the car at x 3. Only
        // a revision newer than the last one applied takes effect.
        Assert.Empty(Send(Warp, Packet(2, 9, 2)));
        Assert.Empty(Send(Warp, Packet(1, 9, 2)));
        World.Near(new Vector3(3, 1, 5), car.position);
    }

    [Fact]
    public void WarpWaitsForCargoThatHasNotSpawnedYet()
    {
        Level level = Client();
        GrabbableObject late = Level.Box("Late", null, Vector3.zero, Vector3.one).AddComponent<PhysicsProp>();
        late.gameObject.AddComponent<NetworkObject>();
        // Id 50 is not registered yet, so thirty frames pass with the car still at its start. One
        // frame after the object is registered, the whole warp is applied, the late object
        // included.
        Send(Warp, Packet(1, 3, 2, 50), 30);
        World.Near(new Vector3(-12, 0, -8), level.Car.transform.position);
        late.NetworkObject.Register(NetworkManager.Singleton, 50, 0);
        Game.Step(1);
        World.Near(new Vector3(3, 1, 5), level.Car.transform.position);
        World.Near(level.Car.transform.TransformPoint(new Vector3(0, 2, -1)), late.transform.position);
    }

    [Fact]
    public void WarpGivesUpOnMissingObjectsAfterFiveSeconds()
    {
        Level level = Client();
        // At sixty frames a second, 240 frames is four seconds and the car has not moved yet.
        // Seventy more frames pass five seconds, and the warp goes ahead without object 60.
        string printed = Send(Warp, Packet(1, 3, 2, 60), 4 * 60);
        World.Near(new Vector3(-12, 0, -8), level.Car.transform.position);
        printed += World.Printed(() => Game.Step(70));
        Assert.Contains("Cruiser recall applied without some cargo objects that never appeared on this client.", printed);
        World.Near(new Vector3(3, 1, 5), level.Car.transform.position);

        // With the car itself destroyed, a later revision cannot be applied and gives up with its
        // own timeout message.
        UnityEngine.Object.Destroy(level.Car.gameObject);
        printed = Send(Warp, Packet(2, 7, 2), 6 * 60);
        Assert.Contains("Cruiser recall sync timed out waiting for the vehicle object.", printed);
    }

    [Fact]
    public void MalformedMessagesAreIgnored()
    {
        Level level = Client();
        byte[] wrongProtocol = Packet(1, 3);
        wrongProtocol[0] = 9;
        // The bad inputs are a 35-byte and a 40-byte zero buffer, a packet with its first byte
        // changed and a packet cut to 60 bytes. Each gets 360 frames, so not even a delayed
        // timeout message may appear.
        foreach (byte[] bad in new[] { new byte[35], new byte[40], wrongProtocol, Packet(1, 3, 2).Take(60).ToArray() })
            Assert.Empty(Send(Warp, bad, 6 * 60));
        World.Near(new Vector3(-12, 0, -8), level.Car.transform.position);

        // A sound payload is three floats for the position. One holding NaN plays nothing; a
        // finite one plays at that point.
        byte[] sound = new[] { 1f, float.NaN, 2f }.SelectMany(BitConverter.GetBytes).ToArray();
        Assert.Empty(Send("fenvalio.cruiserrecall.button-sound.v1", sound));
        sound = new[] { 1f, 0f, 2f }.SelectMany(BitConverter.GetBytes).ToArray();
        Assert.Contains("sound \"Cruiser Recall buttonpress\" at (1.00, 0.00, 2.00)", Send("fenvalio.cruiserrecall.button-sound.v1", sound));
    }
}
