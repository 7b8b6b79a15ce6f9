using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Bootstrap;
using Example;
using Unity.Netcode;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>The game as the tests run it: one scene at a time, the plugins loaded once by the Chainloader.</summary>
static class World
{
    public static Level Load(bool host = true)
    {
        EngineLoop.ClearScene();
        Chainloader.Start(typeof(LethalLib.Plugin).Assembly, typeof(CruiserRecall.Plugin).Assembly);
        var network = new GameObject("NetworkManager").AddComponent<NetworkManager>();
        if (host) network.StartHost();
        else { AppDomain.CurrentDomain.SetData("Unity.Netcode.Bus", new Dictionary<ulong, Queue<(ulong, string, byte[])>> { [0] = new() }); network.StartClient(); }
        Level level = Level.Build();
        EngineLoop.Step();
        return level;
    }

    /// <summary>Puts a message on the bus as the given peer sends it, to reach the other at its next frame.</summary>
    public static void Post(ulong from, ulong to, string name, byte[] data)
        => ((Dictionary<ulong, Queue<(ulong, string, byte[])>>)AppDomain.CurrentDomain.GetData("Unity.Netcode.Bus"))[to].Enqueue((from, name, data));

    /// <summary>What the game prints while the action runs.</summary>
    public static string Printed(Action action)
    {
        TextWriter old = Console.Out; var text = new StringWriter();
        Console.SetOut(text);
        try { action(); } finally { Console.SetOut(old); }
        return text.ToString();
    }

    public static void Frames(int count, float seconds = 1 / 60f)
    {
        for (int i = 0; i < count; i++) EngineLoop.Step(seconds);
    }

    public static void Near(Vector3 expected, Vector3 actual) => Assert.True((expected - actual).magnitude < 1e-3f, $"expected {expected}, got {actual}");
}
