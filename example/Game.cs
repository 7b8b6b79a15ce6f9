using BepInEx.Bootstrap;
using Unity.Netcode;
using UnityEngine;

namespace Example;

/// <summary>
/// One game, as the host program runs it. Its calls take and give only the runtime's own types, so that
/// Program can drive a copy of it in each AssemblyLoadContext.
/// </summary>
public static class Game
{
    static Level level;

    /// <summary>BepInEx starts LethalLib and the plugin, the level loads, and the session starts.</summary>
    public static Level Start(string name, bool host)
    {
        EngineLoop.Name = name;
        Chainloader.Start(typeof(LethalLib.Plugin).Assembly, typeof(CruiserRecall.Plugin).Assembly);
        var network = new GameObject("NetworkManager").AddComponent<NetworkManager>();
        if (host) network.StartHost(); else network.StartClient();
        return level = Level.Build();
    }

    public static void Step(int frames, float seconds = 1 / 60f)
    {
        for (int i = 0; i < frames; i++) EngineLoop.Step(seconds);
    }

    public static void Buy(int client) => Level.Buy((ulong)client);
    public static void Grab() => level.Grab();

    /// <summary>This game's player presses the remote in their hand, as a click does.</summary>
    public static void Press()
    {
        EngineLoop.Print($"Player {NetworkManager.Singleton.LocalClientId} presses the remote.");
        level.Players[NetworkManager.Singleton.LocalClientId].currentlyHeldObjectServer.ItemActivate(true, true);
    }

    public static void Pose() => EngineLoop.Print(level.Pose());
}
