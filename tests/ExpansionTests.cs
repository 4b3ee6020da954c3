/*
 * Checks after Host.Start that the expansion widens the co-op manager to four player slots, and
 * that all its Harmony patches are placed with none skipped or failed.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Xunit;

public class ExpansionTests
{
    [Fact]
    public void CoopManagerAwakeWidensThePlayerSlotsToFour()
    {
        Host.Start();
        new GameObject("CoopManager").AddComponent<CoopManager>();
        // AllPlayerGameObjects must have four entries right after AddComponent has run Awake.
        Assert.Equal(4, CoopManager.AllPlayerGameObjects.Length);
    }

    [Fact]
    public void EveryPatchIsPlacedAndNoneSkipped()
    {
        Host.Start();
        Assert.Contains("Multiplayer expansion loaded", Host.LoadLog);
        Assert.DoesNotContain("Skipped patch", Host.LoadLog);
        Assert.DoesNotContain("Failed patch", Host.LoadLog);

        var placed = new HashSet<string>();
        // Gathers the names of every patch method owned by the expansion's Harmony id, across all
        // four patch kinds.
        foreach (MethodBase original in Harmony.GetAllPatchedMethods())
        {
            Patches info = Harmony.GetPatchInfo(original);
            foreach (Patch p in info.Prefixes.Concat(info.Postfixes).Concat(info.Transpilers).Concat(info.Finalizers))
                if (p.owner == "com.cotlmp.multiplayerexpansion") placed.Add(p.PatchMethod.Name);
        }
        string[] suffixes = { "_Prefix", "_Postfix", "_Finalizer", "_Transpiler" };
        // The expected names are the Patches class's public static methods with a patch suffix,
        // plus the listed ones that have none. Except then leaves any name that Harmony never
        // placed.
        var expected = typeof(COTLMultiplayerExpansion.Plugin).Assembly.GetType("COTLMultiplayerExpansion.Patches")
            .GetMethods(BindingFlags.Public | BindingFlags.Static)
            .Select(m => m.Name)
            .Where(n => suffixes.Any(n.EndsWith))
            .Concat(new[] { "CoopManager_Awake", "AddPlayerFromMenu", "OnCoopButtonPressed", "RefreshCoopText", "ConfirmSpawnButtonPress",
                "CoopAssign_OnShowStarted", "RemovePlayerFromMenu", "HUD_Update", "RefreshCoopPlayerRewired", "PlayerFarming_Update_Camera", "ResetPodiumFlag" });
        Assert.Empty(expected.Except(placed));
    }
}
