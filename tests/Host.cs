using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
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
            LoadLog = Capture(() => Chainloader.Start(PluginFolder("plugins", "COTLMultiplayer", "COTL_API", "CustomSpineLoader")));
        }
        EngineLoop.Reset();
        PlayerFarming.players.Clear();
        PlayerFarming.playersCount = 0;
        PlayerFarming.Instance = null;
        PlayerFarming.Location = FollowerLocation.Base;
        CoopManager.CoopActive = false;
        Rewired.ReInput.Reset();
        // A co-op manager that starts with co-op off makes the expansion forget the extra slots the last test wanted.
        new GameObject("CoopManager").AddComponent<CoopManager>();
        EngineLoop.Step();
        EngineLoop.Reset();
    }

    /// <summary>What the act printed to the console (the plug-ins' log).</summary>
    public static string Capture(Action act)
    {
        TextWriter console = Console.Out;
        var log = new StringWriter();
        Console.SetOut(log);
        try { act(); }
        finally { Console.SetOut(console); }
        return log.ToString();
    }

    public static int Count(string log, string text) => Regex.Matches(log, Regex.Escape(text)).Count;

    /// <summary>Calls a method the game itself would call (Spine events, physics triggers, menu callbacks).</summary>
    public static void Call(object target, string method, params object[] args) => AccessTools.Method(target.GetType(), method).Invoke(target, args);
}
