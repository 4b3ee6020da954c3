// The start: plays the plug-in loader's part in the stand-in host. It lays the plug-in DLLs (ours and the
// two skin plug-in stand-ins) in a plug-in folder, lets the Chainloader load them, boots the game's first
// scene and steps some frames.
using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

public static class Program
{
    public static int Main()
    {
        string root = Path.Combine(AppContext.BaseDirectory, "BepInEx");
        Paths.PluginPath = Path.Combine(root, "plugins");
        Paths.ConfigPath = Path.Combine(root, "config");
        Directory.CreateDirectory(Paths.PluginPath);
        foreach (string file in Directory.GetFiles(AppContext.BaseDirectory))
        {
            string name = Path.GetFileName(file);
            bool plugin = name.StartsWith("COTLMultiplayer") || name.StartsWith("COTL_API") || name.StartsWith("CustomSpineLoader");
            if (plugin && name.EndsWith(".dll") || name.EndsWith(".png"))
                File.Copy(file, Path.Combine(Paths.PluginPath, name), true);
        }
        Chainloader.Start(Paths.PluginPath);

        // The first scene: the camera, the HUD, the co-op manager and the Lamb in slot 0.
        new GameObject("CameraManager").AddComponent<CameraManager>().CameraRef = new GameObject("Camera").AddComponent<Camera>();
        new GameObject("HUD").AddComponent<HUD_Manager>();
        new GameObject("CoopManager").AddComponent<CoopManager>().SpawnCoopPlayer(0);
        EngineLoop.Run(1f);
        Console.WriteLine("Plug-ins loaded: " + string.Join(", ", Chainloader.PluginInfos.Keys));
        return 0;
    }
}
