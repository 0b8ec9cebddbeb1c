using System;
using System.IO;
using BepInEx.Configuration;
using RansomLC;
using UnityEngine.InputSystem;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>The plug-in is loaded once per process, as the loader does; each test builds a fresh scene on it.</summary>
static class Host
{
    public static readonly string ConfigPath = Path.GetFullPath("BepInEx/config/VelmeLin.ransomLC.cfg");

    static Host()
    {
        if (File.Exists(ConfigPath)) File.Delete(ConfigPath);
        World.LoadPlugin();
    }

    public static RansomNetworkManager Net => RansomNetworkManager.Instance;
    public static RansomHandler Handler => RansomHandler.Instance;

    public static World Build() => World.Build();

    /// <summary>The scene built with Plugin.config read from a .cfg that a user wrote.</summary>
    public static World BuildWithConfig(string text)
    {
        var path = Path.GetFullPath("user.cfg");
        File.WriteAllText(path, text);
        var saved = Plugin.config;
        Plugin.config = new ConfigFile(path);
        try { return World.Build(); }
        finally { Plugin.config = saved; }
    }

    /// <summary>Lands on a moon whose attack comes after a second, holds a key with the given slot held and runs until the game is on.</summary>
    public static World Game(int moon = 0, int held = 0)
    {
        var world = Build();
        world.player.currentItemSlot = held;
        var cfg = Net.moonUsables[world.round.levels[moon].PlanetName];
        cfg.cooldownMin = cfg.cooldownMax = 1;
        world.Land(moon);
        Keyboard.current.anyKey.isPressed = true;
        Assert.True(World.RunUntil(() => Handler.isDuringGame));
        return world;
    }

    public static Func<int> Counter(UnityEngine.Events.UnityEvent e)
    {
        int count = 0;
        e.AddListener(() => count++);
        return () => count;
    }
}
