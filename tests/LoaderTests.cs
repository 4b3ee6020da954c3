/*
 * Checks two loader rules: the spawn-scaling plug-in is not loaded on its own without the
 * expansion, and a config value a user edits out of range is clamped when the file is read again
 * at the next start.
 */
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Xunit;

public class LoaderTests
{
    [Fact]
    public void WithoutTheExpansionTheLoaderSkipsSpawnScaling()
    {
        Host.Start();
        // A copy is taken because Chainloader.Start changes the shared PluginInfos, and the
        // finally block puts the loaded plug-ins back for the tests that follow.
        var loaded = new Dictionary<string, PluginInfo>(Chainloader.PluginInfos);
        try
        {
            Chainloader.Start(Host.PluginFolder("spawnScalingAlone", "COTLMultiplayerEnemySpawnScaling"));
            Assert.False(Chainloader.PluginInfos.ContainsKey("com.cotlmp.enemyspawnscaling"));
        }
        finally
        {
            Chainloader.PluginInfos.Clear();
            foreach (var pair in loaded) Chainloader.PluginInfos.Add(pair.Key, pair.Value);
        }
    }

    [Fact]
    public void ConfigClampsAndReadsAUsersEditAtTheNextStart()
    {
        string path = Path.Combine(Host.PluginFolder("config-rules"), "rules.cfg");
        File.Delete(path);
        var range = new ConfigDescription("extras", new AcceptableValueRange<int>(0, 4));
        Assert.Equal(1, new ConfigFile(path).Bind("Native Rounds", "RegularEnemyExtras3P", 1, range).Value);
        // The edited value 9 is outside 0..4, so the next ConfigFile reads it back clamped to 4.
        File.WriteAllText(path, File.ReadAllText(path).Replace("RegularEnemyExtras3P = 1", "RegularEnemyExtras3P = 9"));
        Assert.Equal(4, new ConfigFile(path).Bind("Native Rounds", "RegularEnemyExtras3P", 1, range).Value);
    }
}
