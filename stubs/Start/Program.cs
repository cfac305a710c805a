// The start program: does the loader's part (creates the plug-in as the loader does) and the
// game's part (its scene, start-up and frames), then passes each line typed on standard input to
// the game's console and prints what the log, the console and the message display show.
using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;

public static class Startup
{
    public static BaseUnityPlugin Plugin;
    public static Player Player;

    /// <summary>Starts the plug-in and the game once per process.</summary>
    public static void Run()
    {
        if (Plugin != null) return;
        // The loader's part: the class marked [BepInPlugin] is put on a GameObject, so its Awake runs.
        var assembly = Assembly.Load("Broadside");
        var type = assembly.GetTypes().First(t => t.GetCustomAttributes(typeof(BepInPlugin), false).Length > 0);
        var holder = new GameObject("BepInEx_Manager");
        UnityEngine.Object.DontDestroyOnLoad(holder);
        Plugin = (BaseUnityPlugin)holder.AddComponent(type);
        BepInEx.Bootstrap.Chainloader.Add(Plugin);
        // The game's part: the network, scene, item database and console wake, then a player
        // spawns holding the hammer.
        GameContent.Build();
        Player = GameWorld.SpawnPlayer(Vector3.zero);
        EngineLoop.Run(2);
    }

    /// <summary>Runs one console line as the in-game console does and steps a frame.</summary>
    public static void Type(string line)
    {
        Terminal.TryRunCommand(line);
        EngineLoop.Step();
    }
}

public static class Program
{
    public static void Main()
    {
        Startup.Run();
        Print();
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            Startup.Type(line);
            Print();
        }
    }

    static void Print()
    {
        foreach (var text in Terminal.Output) Console.WriteLine(text);
        Terminal.Output.Clear();
        foreach (var text in MessageHud.Shown) Console.WriteLine(text);
        MessageHud.Shown.Clear();
    }
}
