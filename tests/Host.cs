using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Loads the plug-ins once through the Chainloader, as the loader does, and resets the world.</summary>
public static class Host
{
    private static bool _loaded;

    /// <summary>What the loader and the plug-ins printed while loading.</summary>
    public static string LoadLog { get; private set; }

    public static string PluginFolder(string name, params string[] dllPrefixes)
    {
        string folder = Path.Combine(Path.GetTempPath(), "cotlmp-tests-" + Environment.ProcessId, name);
        Directory.CreateDirectory(folder);
        foreach (string file in Directory.GetFiles(AppContext.BaseDirectory).Where(f => dllPrefixes.Any(p => Path.GetFileName(f).StartsWith(p))))
            File.Copy(file, Path.Combine(folder, Path.GetFileName(file)), true);
        return folder;
    }

    /// <summary>Loads every plug-in once, then gives a fresh scene.</summary>
    public static void Start()
    {
        if (!_loaded)
        {
            _loaded = true;
            Paths.ConfigPath = PluginFolder("config");
            TextWriter console = Console.Out;
            var log = new StringWriter();
            Console.SetOut(log);
            try { Chainloader.Start(PluginFolder("plugins", "00", "COTL_API", "CustomSpineLoader")); }
            finally { Console.SetOut(console); }
            LoadLog = log.ToString();
        }
        EngineLoop.Reset();
        PlayerFarming.players.Clear();
        PlayerFarming.playersCount = 0;
        PlayerFarming.Instance = null;
        PlayerFarming.Location = FollowerLocation.Base;
        CoopManager.CoopActive = false;
        Rewired.ReInput.Reset();
    }
}
