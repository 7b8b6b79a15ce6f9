using System;
using System.Collections.Generic;
using System.IO;
using Example;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>The game as the tests run it: one scene at a time, the plugins loaded once by the Chainloader.</summary>
static class World
{
    public static Level Load(bool host = true)
    {
        EngineLoop.ClearScene();
        if (!host) AppDomain.CurrentDomain.SetData("Unity.Netcode.Bus", new Dictionary<ulong, Queue<(ulong, string, byte[])>> { [0] = new() });
        Level level = Game.Start("", host);
        Game.Step(1);
        return level;
    }

    /// <summary>Joins the host's session as client 1, whose messages the test sends and reads.</summary>
    public static Queue<(ulong, string, byte[])> Join()
    {
        var inbox = Bus[1] = new Queue<(ulong, string, byte[])>();
        Post(1, 0, "__connect", new byte[0]);
        Game.Step(1);
        return inbox;
    }

    static Dictionary<ulong, Queue<(ulong, string, byte[])>> Bus => (Dictionary<ulong, Queue<(ulong, string, byte[])>>)AppDomain.CurrentDomain.GetData("Unity.Netcode.Bus");

    /// <summary>Puts a message on the bus as the given peer sends it, to reach the other at its next frame.</summary>
    public static void Post(ulong from, ulong to, string name, byte[] data)
        => Bus[to].Enqueue((from, name, data));

    /// <summary>What the game prints while the action runs.</summary>
    public static string Printed(Action action)
    {
        TextWriter old = Console.Out; var text = new StringWriter();
        Console.SetOut(text);
        try { action(); } finally { Console.SetOut(old); }
        return text.ToString();
    }

    public static void Near(Vector3 expected, Vector3 actual) => Assert.True((expected - actual).magnitude < 1e-3f, $"expected {expected}, got {actual}");
}
