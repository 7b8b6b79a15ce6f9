/*
 * Calls Placement.Find, Placement.Hull and Placement.Cargo directly on a loaded level to check
 * where a recalled car would be put. Find returns the success flag, target, yaw and failure text,
 * together with every log line joined. The tests use that log both as the assert message and to
 * match rejections of single candidates. Scenes are changed by adding boxes or moving players. The
 * checks cover the found pose, each rejection reason, colliders ignored through Physics, cargo
 * that sticks out, hull size limits and which items count as cargo.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CruiserRecall;
using Example;
using UnityEngine;
using Xunit;

/// <summary>
/// Marker added to the Mine box; the placement log reports that box as a hazard.
/// </summary>
public class Landmine : MonoBehaviour { }

public class PlacementTests
{
    static (bool ok, Vector3 target, float yaw, string failure, string log) Find(Level level, int player = 0)
    {
        var log = new List<string>();
        // Passing log.Add as the logging callback keeps every line Find writes, in order.
        bool ok = Placement.Find(level.Car, level.Players[player], Placement.Cargo(level.Car), out Vector3 target, out float yaw, out string failure, log.Add);
        return (ok, target, yaw, failure, string.Join("\n", log));
    }

    [Fact]
    public void FindsFlatGroundAheadAtThePlayersYaw()
    {
        Level level = World.Load();
        // Yaw 90 faces +x, the way player 1 is looking.
        var found = Find(level, 1);
        Assert.True(found.ok, found.log);
        Assert.Equal(90, found.yaw, 3);
        // Player 1 stands at x 4 facing +x; the hull is 5.6 long, its lowest point (the wheels) at the root.
        World.Near(new Vector3(4 + 1.5f + 2.8f, .6f, 0), found.target);
    }

    [Fact]
    public void HeldRemoteStandsUprightFacingItsHolderWithItsGripOnTheHand()
    {
        Level level = World.Load();
        GrabbableObject remote = Level.Buy(1);
        level.Grab(); Game.Step(1);
        Transform hand = level.Hands[1];
        // While held, the remote's forward points up and its top faces back toward the holder,
        // with the point 0.1 behind its origin on the hand. Once pocketed, it sits at the hand and
        // faces the hand's way.
        World.Near(Vector3.up, remote.transform.forward);
        World.Near(-level.Players[1].transform.forward, remote.transform.rotation * Vector3.up);
        World.Near(hand.position, remote.transform.TransformPoint(new Vector3(0, 0, -.1f)));

        remote.isPocketed = true; Game.Step(1);
        World.Near(hand.position, remote.transform.position);
        World.Near(hand.forward, remote.transform.forward);
    }

    [Theory]
    [InlineData("slope", "ground too steep")]
    [InlineData("no ground", "missing ground at sample")]
    [InlineData("step", "terrain height varies too much")]
    [InlineData("wall", "landing space intersects Wall")]
    [InlineData("mine", "hazard: Mine")]
    [InlineData("player", "a player is in the landing area")]
    public void EachRejectionGivesItsReason(string obstacle, string reason)
    {
        Level level = World.Load();
        GameObject ground = UnityEngine.Object.FindObjectsOfType<BoxCollider>().First(b => b.name == "Ground").gameObject;
        switch (obstacle)
        {
            // Each obstacle goes in the strip around z 8. The cases are a box tilted 40 degrees,
            // removed ground, a block spanning x .5 to 20.5 with its top at 2.8, a wall spanning x
            // .5 to .8, a mine box, or player 1 moved to z 5.
            case "slope": Level.Box("Slope", null, new Vector3(0, 3, 8), new Vector3(40, 1, 40), "Terrain").transform.localRotation = Quaternion.Euler(0, 0, 40); break;
            case "no ground": UnityEngine.Object.Destroy(ground); break;
            case "step": Level.Box("Step", null, new Vector3(10.5f, 1.4f, 8), new Vector3(20, 2.8f, 30), "Terrain"); break;
            case "wall": Level.Box("Wall", null, new Vector3(.65f, 1.5f, 8), new Vector3(.3f, 3, 30)); break;
            case "mine": Level.Box("Mine", null, new Vector3(0, .1f, 8), new Vector3(.5f, .2f, 30), "Default", true).AddComponent<Landmine>(); break;
            case "player": level.Players[1].transform.position = new Vector3(0, 0, 5); break;
        }
        var found = Find(level);
        // The log names the wall, the mine and the player instead of giving the reason text, so
        // the expected entry is chosen per case.
        Assert.Contains("candidate 1 rejected: " + (obstacle == "wall" ? "Wall" : obstacle == "mine" ? "hazard Mine" : obstacle == "player" ? "player 1" : reason), found.log);
        if (obstacle == "player")
        {
            // A spot further ahead is taken once the player is behind it.
            Assert.True(found.ok);
            Assert.Contains("candidate 4 accepted", found.log);
        }
        else Assert.StartsWith(reason, found.failure);
    }

    [Fact]
    public void ObstaclesThatEveryBodyColliderIgnoresDoNotBlock()
    {
        Level level = World.Load();
        Collider wall = Level.Box("Wall", null, new Vector3(.65f, 1.5f, 8), new Vector3(.3f, 3, 30), "Colliders").GetComponent<Collider>();
        // Ignored layers and pairs are kept in static sets in Physics, so the finally block
        // restores the layer to keep it from leaking into other tests.
        Physics.IgnoreLayerCollision(0, wall.gameObject.layer);
        try { Assert.True(Find(level).ok); }
        finally { Physics.IgnoreLayerCollision(0, wall.gameObject.layer, false); }
        Collider[] body = level.Car.GetComponentsInChildren<Collider>().Where(c => !c.isTrigger).ToArray();
        // Ignoring the wall for one body collider still leaves it blocking. The spot is free only
        // once every non-trigger body collider ignores it.
        Physics.IgnoreCollision(body[0], wall);
        Assert.False(Find(level).ok);
        foreach (Collider part in body) Physics.IgnoreCollision(part, wall);
        Assert.True(Find(level).ok);
    }

    [Fact]
    public void GroundIsFoundUnderARoofAndCargoMustFit()
    {
        Level level = World.Load();
        // The roof spans y 3.5 to 3.9, and the ground beneath it is still found at y .6.
        Level.Box("Roof", null, new Vector3(0, 3.7f, 8), new Vector3(30, .4f, 30), "Room");
        var found = Find(level);
        Assert.True(found.ok, found.log);
        Assert.Equal(.6f, found.target.y, 3);

        // Stretching Cargo[0]'s collider to 25 long makes it stick out beyond the car, which fails
        // the whole search.
        level.Cargo[0].GetComponent<BoxCollider>().size = new Vector3(.4f, .4f, 25);
        found = Find(level);
        Assert.False(found.ok);
        Assert.Equal("cargo extends too far beyond the vehicle", found.failure);
    }

    [Fact]
    public void HullRejectsCarsTooLargeOrTooSmall()
    {
        Level level = World.Load();
        var body = level.Car.GetComponent<BoxCollider>();
        // Compared through ToString rather than exactly, so float error below the printed
        // precision does not fail the check.
        Assert.Equal(new Vector3(2.6f, 2, 5.6f).ToString(), Placement.Hull(level.Car).size.ToString());
        // A body 16 wide is rejected as too large; a tiny body with every wheel disabled is
        // rejected as too small.
        body.size = new Vector3(16, 1.4f, 5.6f);
        Assert.Throws<InvalidOperationException>(() => Placement.Hull(level.Car));
        body.size = new Vector3(.1f, .1f, .1f);
        foreach (WheelCollider wheel in level.Car.GetComponentsInChildren<WheelCollider>()) wheel.enabled = false;
        Assert.Throws<InvalidOperationException>(() => Placement.Hull(level.Car));
    }

    [Fact]
    public void CargoIsWhatLiesLooseInTheBedOrHangsOnTheCar()
    {
        Level level = World.Load();
        GrabbableObject held = Level.Buy(0), hanging = Level.Buy(0), away = Level.Buy(0);
        // Sets up an item held in the bed, an item parented to the car and one far away. Only the
        // loose bed cargo and the child count as cargo.
        held.transform.position = level.Cargo[0].transform.position; held.isHeld = true;
        hanging.transform.SetParent(level.Car.transform, false);
        away.transform.position = new Vector3(30, 0, 30);
        // Both sides are sorted by NetworkObjectId, since the order Cargo returns is not part of
        // the check.
        Assert.Equal(new[] { level.Cargo[0], level.Cargo[1], hanging }.OrderBy(i => i.NetworkObjectId), Placement.Cargo(level.Car).OrderBy(i => i.NetworkObjectId));
    }
}
