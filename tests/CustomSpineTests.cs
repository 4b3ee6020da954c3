/*
 * Checks how the multiplayer expansion gives custom spines from COTL_API and CustomSpineLoader to
 * the third and fourth players. They follow P1's and P2's choices or their own dropdown, and they
 * never write the API's two-player selections. Goat overrides and P1's fleece stay off P3, and
 * P3's hurt skin follows its health. Clean runs before and after every test, so registered spines,
 * selections, overrides, the fleece index and both dropdowns never carry over from one test to the
 * next.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using COTL_API.CustomSettings;
using COTL_API.CustomSkins;
using CustomSpineLoader.SpineLoaderHelper;
using HarmonyLib;
using Lamb.UI;
using Spine;
using Spine.Unity;
using UnityEngine;
using Xunit;

/// <summary>The expansion's custom spines for P3/P4 with COTL_API and CustomSpineLoader loaded, then its rules.</summary>
public class CustomSpineTests : IDisposable
{
    private const string ApiGuid = "io.github.xhayper.COTL_API", LoaderGuid = "InfernoDragon0.cotl.CustomSpineLoader";
    /// <summary>
    /// Looks the expansion up by its guid in the loaded plugin table, so the dictionary indexer
    /// throws if the expansion is not loaded.
    /// </summary>
    private static BaseUnityPlugin Expansion => Chainloader.PluginInfos["com.cotlmp.multiplayerexpansion"].Instance;

    public CustomSpineTests()
    {
        Host.Start();
        Clean();
    }

    public void Dispose()
    {
        Clean();
        EngineLoop.Step();
    }

    /// <summary>
    /// Finds the expansion's compatibility type in the expansion's own assembly and invokes its
    /// Initialize with a null target, so that method is static. It passes the plugin and the given
    /// Harmony instance.
    /// </summary>
    private static void Initialize(BaseUnityPlugin host, object harmony) =>
        AccessTools.Method(host.GetType().Assembly.GetType("COTLMultiplayerExpansion.CustomSpineCompatibility"), "Initialize").Invoke(null, new[] { host, harmony });

    // No spines, selections, overrides or fleece; P3/P4 back on their Match choices.
    private static void Clean()
    {
        CustomSkinManager.CustomPlayerSpines.Clear();
        CustomSkinManager.SelectedSpine = CustomSkinManager.SelectedSpine2 = "";
        CustomSkinManager.PlayerSkinOverride.Clear();
        CustomSkinManager.PlayerBleatOverride.Clear();
        // Puts P1's fleece index back to -1; the fleece test sets it to 3.
        PlayerSpineLoader.currentFleeceIndexP1 = -1;
        // Selects the Match choice only when the dropdown holds something else. Array.IndexOf
        // would give -1 if that choice were missing from Options.
        foreach (var (player, choice) in new[] { (3, "Match Player 1"), (4, "Match Player 2") })
            if (Dropdown(player).Value != choice) Dropdown(player).Select(Array.IndexOf(Dropdown(player).Options, choice));
    }

    /// <summary>
    /// Last picks the most recently added setting with that label, and throws
    /// InvalidOperationException if none was registered.
    /// </summary>
    private static Dropdown Dropdown(int player) => CustomSettingsManager.Settings.Last(d => d.Label == $"Player {player} custom spine");

    private static MMDropdown Row(string label) => GameObject.Find(label).GetComponentInChildren<MMDropdown>();

    private static SkeletonDataAsset Asset(params string[] skins)
    {
        var asset = new SkeletonDataAsset();
        foreach (string skin in skins) asset.Data.Skins.Add(new Skin(skin));
        return asset;
    }

    /// <summary>
    /// Registers the asset under the spine name and returns it, so tests can use Assert.Same to
    /// check which asset a player ends up wearing.
    /// </summary>
    private static SkeletonDataAsset Register(string spine, params string[] skins)
    {
        SkeletonDataAsset asset = Asset(skins);
        CustomSkinManager.AddPlayerSpine(spine, asset);
        return asset;
    }

    /// <summary>The players of slots 0..count-1, spawned by the game's co-op manager.</summary>
    private static PlayerFarming[] Spawn(int count)
    {
        // Each call adds a new CoopManager. Players are read back from the static
        // AllPlayerGameObjects by zero-based slot, so slot 2 is P3.
        CoopManager coop = new GameObject("CoopManager").AddComponent<CoopManager>();
        for (int slot = 0; slot < count; slot++) coop.SpawnCoopPlayer(slot);
        return Enumerable.Range(0, count).Select(slot => CoopManager.AllPlayerGameObjects[slot].GetComponent<PlayerFarming>()).ToArray();
    }

    private static void Wear(PlayerFarming p, SkeletonDataAsset asset)
    {
        p.Spine.skeletonDataAsset = asset;
        p.Spine.Initialize(true);
    }

    private static Skin Worn(PlayerFarming p) => p.Spine.skeleton.Skin;

    private static Color Tint(PlayerFarming p) => new Color(p.Spine.skeleton.R, p.Spine.skeleton.G, p.Spine.skeleton.B, p.Spine.skeleton.A);

    [Fact]
    public void P3AndP4WearTheSpinesOfP1AndP2UntintedAndP3sOwnChoiceReachesOnlyP3()
    {
        // P1 picks Fox, which has a hurt variant, and P2 picks Cat; both choices are made before
        // the run starts and the players spawn.
        SkeletonDataAsset fox = Register("Fox/Red", "Red", "Red_Hurt1"), cat = Register("Cat/Black", "Black");
        CustomSkinManager.ChangeSelectedPlayerSpine("Fox/Red", 0);
        CustomSkinManager.ChangeSelectedPlayerSpine("Cat/Black", 1);
        GameManager.NewRun();
        PlayerFarming[] p = null;
        string log = Host.Capture(() =>
        {
            p = Spawn(4);
            EngineLoop.Step();
        });
        PlayerFarming lamb = p[0], p3 = p[2], p4 = p[3];
        PlayerFarming.RefreshPlayersCount();

        Assert.Same(fox, p3.Spine.skeletonDataAsset);
        Assert.Same(cat, p4.Spine.skeletonDataAsset);
        Assert.Equal("Red", Worn(p3).Name);
        Assert.DoesNotContain("Red_Hurt1", Worn(p3).Attachments); // full health wears no hurt skin
        Assert.Contains("Refreshed player 3 animation after spine rebuild", log);
        Assert.Equal(Color.white, Tint(p3));
        Assert.Equal(Color.white, Tint(p4));

        // Choosing in P3's own dropdown replaces its Match choice. The checks that follow show
        // that the Lamb's asset and the API's two selections are unchanged.
        Dropdown(3).Select(Array.IndexOf(Dropdown(3).Options, "Cat/Black"));
        EngineLoop.Step();
        Assert.Same(cat, p3.Spine.skeletonDataAsset);
        Assert.Equal("Black", Worn(p3).Name);
        Assert.Same(fox, lamb.Spine.skeletonDataAsset);
        Assert.Equal(("Fox/Red", "Cat/Black"), (CustomSkinManager.SelectedSpine, CustomSkinManager.SelectedSpine2));
    }

    [Theory]
    [InlineData(ApiGuid)]
    [InlineData(LoaderGuid)]
    public void WithoutEitherSkinPluginTheIntegrationStaysOffAndPatchesNothing(string missing)
    {
        // The snapshot is taken before the removal, so finally can put every plugin back whatever
        // the test did.
        var loaded = new Dictionary<string, PluginInfo>(Chainloader.PluginInfos);
        var harmony = new Harmony("tests.customspine");
        try
        {
            Chainloader.PluginInfos.Remove(missing);
            string log = Host.Capture(() => Initialize(Expansion, harmony));
            Assert.Contains("[MP][CustomSpine] Optional COTL_API/CustomSpineLoader integration inactive", log);
            Assert.DoesNotContain(Harmony.GetAllPatchedMethods(), m => Harmony.GetPatchInfo(m).Owners.Contains("tests.customspine"));
        }
        finally
        {
            harmony.UnpatchAll("tests.customspine");
            foreach (var pair in loaded) Chainloader.PluginInfos[pair.Key] = pair.Value;
        }
    }

    [Fact]
    public void TheP3AndP4DropdownsOfferTheFixedChoicesThenTheConcreteSpinesSortedIgnoringCase()
    {
        Register("zeta/Z");
        Register("Placeholder/Cat");
        Register("");
        Register("Alpha/A");
        CustomSkinManager.AddPlayerSpine("Ghost/None", null);
        Register("beta/B");
        // Placeholder/Cat, the empty name and Ghost/None, which has no asset, are left out. The
        // three fixed choices come first, then the rest in case-insensitive order, and both
        // dropdowns must agree.
        string[] expected = { "Match Player 1", "Match Player 2", "COTLMP default goat", "Alpha/A", "beta/B", "zeta/Z" };
        Assert.Equal(expected, Dropdown(3).Options);
        Assert.Equal(expected, Dropdown(4).Options);
    }

    [Fact]
    public void TheP3AndP4SettingsRowsOpenAsValueListsAndOtherRowsKeepTheirDisplay()
    {
        CustomSettingsManager.AddSavedDropdown("Other", "tests", "Other", "a", new[] { "a" }, null);
        MMDropdown p4 = Row("Player 4 custom spine"), other = Row("Other");
        foreach (MMDropdown row in new[] { p4, other })
        {
            Traverse.Create(row).Field("_displayType").SetValue(MMDropdown.Display.IconDisplay);
            row.Open();
        }
        // Open switches only the P4 spine row to a value list; the unrelated row keeps the icon
        // display forced on it above.
        Assert.Equal(MMDropdown.Display.ValueDisplay, Traverse.Create(p4).Field("_displayType").GetValue());
        Assert.Equal(MMDropdown.Display.IconDisplay, Traverse.Create(other).Field("_displayType").GetValue());
    }

    [Fact]
    public void ASpineChosenForSlot2Or3IsKeptBy003AndNeverReachesTheApisTwoPlayerSelections()
    {
        Register("Fox/Red");
        Register("Cat/Black");
        CustomSkinManager.ChangeSelectedPlayerSpine("Fox/Red", 0);
        // Slot indices are zero-based, so slot 2 is P3 and slot 3 is P4; P2 (slot 1) is never
        // chosen.
        CustomSkinManager.ChangeSelectedPlayerSpine("Cat/Black", 2);
        string log = Host.Capture(() => CustomSkinManager.ChangeSelectedPlayerSpine("Ghost/None", 3));

        // SelectedSpine2 stays empty because the P3 choice went to P3's dropdown instead of the
        // API's second selection.
        Assert.Equal(("Fox/Red", ""), (CustomSkinManager.SelectedSpine, CustomSkinManager.SelectedSpine2));
        // P4 keeps its Match choice because Ghost/None was never registered in this test, and the
        // call was ignored with a log line.
        Assert.Equal(("Cat/Black", "Match Player 2"), (Dropdown(3).Value, Dropdown(4).Value));
        Assert.Contains("Ignored unavailable spine 'Ghost/None' for player 4", log);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void TheGoatSkinAndBleatOverridesAreLiftedOnlyForP3sCallAndPutBackEvenWhenItThrows(bool throws)
    {
        Register("Fox/Red", "Red", "Striped");
        CustomSkinManager.ChangeSelectedPlayerSpine("Fox/Red", 0);
        CustomSkinManager.ChangeSelectedPlayerSpine("Fox/Red", 1);
        CustomSkinManager.PlayerSkinOverride["GOAT"] = "Striped";
        CustomSkinManager.PlayerBleatOverride["GOAT"] = "event:/custom/bleat";
        PlayerFarming[] p = Spawn(3);
        PlayerFarming p2 = p[1], p3 = p[2];
        EngineLoop.Step();

        if (throws)
        {
            // A null Spine makes both calls throw, which checks that the overrides are restored on
            // the exception path too.
            p3.Spine = null;
            Assert.Throws<NullReferenceException>(() => p3.SetSkin());
            Assert.Throws<NullReferenceException>(() => p3.Bleat());
        }
        else
        {
            p3.SetSkin();
            p3.Bleat();
            // P3 wears the Red skin of the spine it follows instead of the Striped override, and
            // it bleats the stock goat sound instead of the custom one.
            Assert.Equal("Red", Worn(p3).Name);
            Assert.Equal("event:/player/goat_bleat", p3.LastBleatSound);
        }
        Assert.True(p3.IsGoat);
        Assert.Equal("Striped", CustomSkinManager.PlayerSkinOverride["GOAT"]);
        Assert.Equal("event:/custom/bleat", CustomSkinManager.PlayerBleatOverride["GOAT"]);
        // P2 still gets both overrides after P3's calls, which shows the lifting was limited to
        // P3's own calls.
        p2.SetSkin();
        p2.Bleat();
        Assert.Equal(("Striped", "event:/custom/bleat"), (Worn(p2).Name, p2.LastBleatSound));
    }

    [Fact]
    public void P1sFleeceStaysOffP3AndItsIndexIsPutBack()
    {
        PlayerFarming[] p = Spawn(3);
        PlayerFarming lamb = p[0], p3 = p[2];
        // Both assets carry a Fleece3 skin. With P1's index set to 3, only the Lamb may wear it,
        // and the index must still read 3 after P3's SetSkin.
        Wear(lamb, Asset("Lamb", "Fleece3"));
        Wear(p3, Asset("Goat", "Fleece3"));
        PlayerSpineLoader.currentFleeceIndexP1 = 3;
        lamb.SetSkin();
        p3.SetSkin();
        Assert.Contains("Fleece3", Worn(lamb).Attachments);
        Assert.DoesNotContain("Fleece3", Worn(p3).Attachments);
        Assert.Equal(3, PlayerSpineLoader.currentFleeceIndexP1);
    }

    /// <summary>
    /// At 1 of 6 hearts P3 wears the _Hurt2 form, at 2 of 6 the Hurt1 form with no separator, and
    /// at 1 of 2 the /Hurt1 form. With 2 black hearts, or on the Default/Goat spine, no hurt skin
    /// is worn.
    /// </summary>
    [Theory]
    [InlineData("Fox/Red", 1f, 0f, 6f, "Red_Hurt2", true)]
    [InlineData("Fox/Red", 2f, 0f, 6f, "RedHurt1", true)]
    [InlineData("Fox/Red", 1f, 0f, 2f, "Red/Hurt1", true)]
    [InlineData("Fox/Red", 1f, 2f, 6f, "Red_Hurt2", false)]
    [InlineData("Default/Goat", 1f, 0f, 6f, "Goat_Hurt2", false)]
    public void AHurtP3WearsTheHurtVariantOfItsOwnSkinByHurtLevel(string spine, float hp, float blackHearts, float totalHealth, string hurtSkin, bool worn)
    {
        // Registers the spine with its base skin, which is the part after the slash (Red or Goat),
        // and with the hurt skin of the case.
        Register(spine, spine.Split('/')[1], hurtSkin);
        CustomSkinManager.ChangeSelectedPlayerSpine(spine, 0);
        PlayerFarming p3 = Spawn(3)[2];
        EngineLoop.Step();
        (p3.health.HP, p3.health.PLAYER_HEALTH, p3.health.BlackHearts, p3.health.PLAYER_TOTAL_HEALTH) = (hp, hp, blackHearts, totalHealth);

        p3.SetSkin();
        Assert.Equal(worn, Worn(p3).Attachments.Contains(hurtSkin));
        Assert.Equal(hp, p3.health.PLAYER_HEALTH);
    }
}
