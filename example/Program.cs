using System;
using System.IO;
using System.Reflection;
using System.Runtime.Loader;

namespace Example;

/// <summary>
/// Runs a host game and a client game in one process. Each game has its own copy of the engine, the
/// plugin and this program in its own AssemblyLoadContext, because they keep one set of statics per
/// game. 0Harmony stays shared in the default context.
/// </summary>
public static class Program
{
    sealed class GameContext : AssemblyLoadContext
    {
        readonly Type game;
        public GameContext(string name) : base(name) => game = LoadFromAssemblyName(typeof(Program).Assembly.GetName()).GetType("Example.Game");
        protected override Assembly Load(AssemblyName name)
        {
            string path = Path.Combine(AppContext.BaseDirectory, name.Name + ".dll");
            return name.Name != "0Harmony" && File.Exists(path) ? LoadFromAssemblyPath(path) : null;
        }
        public void Call(string method, params object[] args) => game.GetMethod(method).Invoke(null, args);
    }

    public static void Main()
    {
        var host = new GameContext("host"); var client = new GameContext("client");
        void Frames(int count, float seconds) { for (int i = 0; i < count; i++) { host.Call("Step", 1, seconds); client.Call("Step", 1, seconds); } }
        void Poses(string title) { Console.WriteLine($"-- {title}"); host.Call("Pose"); client.Call("Pose"); }

        host.Call("Start", "host", true);
        client.Call("Start", "client", false);
        Frames(5, 1 / 60f);
        host.Call("Buy", 0); host.Call("Buy", 1);
        Frames(5, 1 / 60f);
        host.Call("Grab"); client.Call("Grab");
        Frames(1, 1 / 60f);
        Poses("before the host's recall");
        host.Call("Press");
        Frames(30, 1 / 60f);
        Poses("after the host's recall");
        host.Call("Press");
        client.Call("Press");
        Frames(30, 1 / 60f);
        Console.WriteLine("-- a minute later");
        Frames(60, 1);
        client.Call("Press");
        Frames(30, 1 / 60f);
        Poses("after the client's recall");
    }
}
