/*
 * Builds a small game scene and checks what the expansion does for players three and four. This
 * covers spawn position, tint, slot number and halo, their own hearts bar and faith ammo, and
 * recolouring on a count refresh. It also covers off-screen markers, damage bounces, camera
 * grouping, and halo files that are missing or unreadable. Other tests check the guards that keep
 * stale or half-built HUD parts from acting on the wrong player. Colours and offsets are read from
 * the expansion's static fields by reflection, so the tests follow whatever values the plugin
 * holds.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using HarmonyLib;
using MMTools;
using Spine.Unity;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

/// <summary>The expansion's extra players look right, join the camera, HUD guards, then the rules.</summary>
public class HudTests
{
    private static PlayerFarming Lamb;

    private static Type PatchesType => Chainloader.PluginInfos["com.cotlmp.multiplayerexpansion"].Instance.GetType().Assembly.GetType("COTLMultiplayerExpansion.Patches");
    /// <summary>
    /// Reads a static Color array of the expansion's Plugin class by field name; the player in slot
    /// i takes entry i.
    /// </summary>
    private static Color[] Colors(string field) => (Color[])AccessTools.Field(PatchesType.Assembly.GetType("COTLMultiplayerExpansion.Plugin"), field).GetValue(null);
    /// <summary>
    /// Gives the spawn offset of the given slot, relative to the Lamb, from the Patches class's
    /// SpawnOffsets array.
    /// </summary>
    private static Vector3 Offset(int slot) => ((Vector3[])AccessTools.Field(PatchesType, "SpawnOffsets").GetValue(null))[slot];

    private static HUD_Manager Hud;

    /// <summary>A fresh base scene as the game lays it out: game manager, camera, HUD, the co-op manager and the Lamb (slot 0).</summary>
    private static CoopManager World()
    {
        Host.Start();
        // Both flags are static and are cleared here, so a value left by an earlier test cannot
        // keep the extras out of the camera group.
        LetterBox.IsPlaying = false;
        MMConversation.isPlaying = false;
        GameManager.NewRun();
        new GameObject("GameManager").AddComponent<GameManager>();
        Camera camera = new GameObject("Camera").AddComponent<Camera>();
        camera.transform.position = new Vector3(0f, 0f, -10f);
        new GameObject("CameraManager").AddComponent<CameraManager>().CameraRef = camera;
        Hud = new GameObject("HUD").AddComponent<HUD_Manager>();
        CoopManager coop = new GameObject("CoopManager").AddComponent<CoopManager>();
        Lamb = Spawn(coop, 0);
        EngineLoop.Step();
        return coop;
    }

    private static PlayerFarming Spawn(CoopManager coop, int slot)
    {
        coop.SpawnCoopPlayer(slot);
        return CoopManager.AllPlayerGameObjects[slot].GetComponent<PlayerFarming>();
    }

    /// <summary>The HUD's trinket card of slot 0 or 1.</summary>
    private static HUD_ActiveTrinketsCoOp Trinkets(int slot) => Hud.GetComponentsInChildren<HUD_ActiveTrinketsCoOp>()[slot];

    /// <summary>
    /// GetComponentsInChildren skips inactive objects, so this returns only the markers being
    /// shown, including the game's own PlayerTwoWidget.
    /// </summary>
    private static Image[] Markers() => Hud.GetComponentsInChildren<Image>().Where(i => i.name.StartsWith("PlayerTwoWidget")).ToArray();

    /// <summary>
    /// Includes inactive children; Single throws unless exactly one object is named Halo.
    /// </summary>
    private static SpriteRenderer Halo(PlayerFarming p) => p.GetComponentsInChildren<SpriteRenderer>(true).Single(r => r.gameObject.name == "Halo");

    [Fact]
    public void ASpawnedExtraIsPlacedTintedNumberedAndHaloed()
    {
        CoopManager coop = World();
        Lamb.transform.position = new Vector3(5f, 3f, 0f);
        PlayerFarming p3 = Spawn(coop, 2);
        MeshRenderer mesh = p3.Spine.GetComponent<MeshRenderer>();
        // The new player's mesh starts hidden and must be visible after half a second of engine
        // time.
        Assert.False(mesh.enabled);
        EngineLoop.Run(0.5f);

        Assert.True(mesh.enabled);
        Assert.Equal(Lamb.transform.position + Offset(2), p3.transform.position);
        Color goat = Colors("GoatColors")[2], marker = Colors("IndicatorColors")[2];
        Assert.Equal(goat, new Color(p3.Spine.skeleton.R, p3.Spine.skeleton.G, p3.Spine.skeleton.B, p3.Spine.skeleton.A));
        Spine.Skeleton floating = p3.CoopIndicatorGoat.GetComponent<SkeletonGraphic>().Skeleton;
        Assert.Equal(marker, new Color(floating.R, floating.G, floating.B));

        CoopIndicatorIcon icon = p3.hudHearts.coopIndicatorIcon;
        Assert.Same(p3.hudHearts.GetComponentInChildren<CoopIndicatorIcon>(), icon);
        // SetUsername takes the zero-based slot, and slot 2 must show 3.
        icon.SetUsername(2);
        Assert.Equal("3", icon.UserName.text);
        Assert.Equal(marker, icon.GoatImage.color);
        Image number = p3.CoopIndicatorGoat.GetComponentsInChildren<Image>().Single();
        Assert.Equal(marker, number.color);
        Texture2D digit = number.sprite.texture;
        // Texture row 0 is the bottom, so the rows are reversed to read the mask top to bottom;
        // any pixel with alpha above 0 counts as set.
        string[] rows = Enumerable.Range(0, digit.height).Reverse()
            .Select(y => new string(Enumerable.Range(0, digit.width).Select(x => digit.GetPixel(x, y).a > 0f ? '#' : '.').ToArray())).ToArray();
        Assert.Equal(new[] { "###", "..#", "###", "..#", "###" }, rows);

        var shipped = new Texture2D(2, 2);
        // The shipped halo_p3.png sits beside the expansion's assembly. The halo sprite must span
        // the whole image and stay untinted.
        shipped.LoadImage(File.ReadAllBytes(Path.Combine(Path.GetDirectoryName(PatchesType.Assembly.Location), "halo_p3.png")));
        SpriteRenderer halo = Halo(p3);
        Assert.Equal(new Rect(0f, 0f, shipped.width, shipped.height), halo.sprite.rect);
        Assert.Equal(Color.white, halo.color);
    }

    [Fact]
    public void P3AndP4GetAHeartsBarOfTheirOwnThatLeavesWithThem()
    {
        CoopManager coop = World();
        PlayerFarming[] p = { Lamb, Spawn(coop, 1), null, null };
        string log = Host.Capture(() =>
        {
            (p[2], p[3]) = (Spawn(coop, 2), Spawn(coop, 3));
            EngineLoop.Run(0.5f);
        });
        Assert.DoesNotContain("Suppressing stale faithAmmo", log);
        HUD_Hearts[] bars = p.Select(player => player.hudHearts).ToArray();
        Assert.Equal(4, bars.Distinct().Count());
        foreach (int slot in new[] { 2, 3 })
        {
            // Each extra's bar, the bar's faith ammo and the player's spells must all point at the
            // same player.
            Assert.Same(p[slot], bars[slot].playerFarming);
            Assert.Same(p[slot], bars[slot].faithAmmo.playerFarming);
            Assert.Same(bars[slot].faithAmmo, p[slot].playerSpells.faithAmmo);
            Assert.Equal(Colors("IndicatorColors")[slot], bars[slot].coopIndicatorIcon.GoatImage.color);
            Assert.Equal(Colors("GoatColors")[slot].g, p[slot].Spine.skeleton.G); // each goat its own skeleton
        }

        // Removing a player from the menu takes P4 and its bar while P3's bar stays. Unity's
        // overloaded == makes the destroyed objects compare equal to null.
        CoopManager.RemovePlayerFromMenu();
        Assert.True(p[3] == null && bars[3] == null);
        Assert.True(bars[2] != null);
        EngineLoop.Run(2.1f); // the remove guard lets go
    }

    [Fact]
    public void ACountRefreshRecoloursTheExtrasFromTheThirdListEntry()
    {
        CoopManager coop = World();
        Spawn(coop, 1);
        PlayerFarming p3 = Spawn(coop, 2);
        EngineLoop.Run(0.5f);
        CoopIndicatorIcon icon = p3.hudHearts.coopIndicatorIcon;
        (icon.GoatImage.color, icon.UserName.text) = (Color.white, "");
        // The icon was blanked first, so the refresh itself must set entry 2 of the indicator
        // colours and the number 3 again.
        PlayerFarming.RefreshPlayersCount();
        Assert.Equal(Colors("IndicatorColors")[2], icon.GoatImage.color);
        Assert.Equal("3", icon.UserName.text);
    }

    [Fact]
    public void WithThreePlayersTheHudMarksOffscreenAndFarPlayersWithTheirOwnMarkers()
    {
        CoopManager coop = World();
        PlayerFarming p2 = Spawn(coop, 1), p3 = Spawn(coop, 2), p4 = Spawn(coop, 3);
        EngineLoop.Run(0.5f);
        // P2 is far down-left off screen, P3 is 16 units right of the camera's centre, and P4 is
        // close to it; only the first two should get markers.
        p2.transform.position = new Vector3(-30f, -20f, 0f);
        p3.transform.position = new Vector3(16f, 0f, 0f);
        p4.transform.position = new Vector3(2f, 1f, 0f);
        EngineLoop.Step();

        // With four players the game's own P2 widget is hidden, and the expansion's markers take
        // over.
        Assert.False(((Image)AccessTools.Field(typeof(HUD_Manager), "_playerTwoWidget").GetValue(Hud)).gameObject.activeSelf);
        Color[] colors = Colors("IndicatorColors");
        Image[] shown = Markers();
        Assert.Equal(2, shown.Length);
        // The markers are told apart by exact colour: index 1 marks P2 and index 2 marks P3.
        Image two = shown.Single(i => i.color == colors[1]), three = shown.Single(i => i.color == colors[2]);
        Assert.Equal(new Vector3(60f, 60f, 0f), two.transform.position);
        Assert.Equal(Vector3.one * 0.5f, two.transform.localScale);
        // P3's marker sits 16 × 40 = 640 to the right of (960, 540), at (1600, 540). It shrinks
        // with distance to 1 − 0.5 × 16 / 30 ≈ 0.733.
        Assert.Equal(new Vector3(960f + 16f * 40f, 540f, 0f), three.transform.position);
        Assert.Equal(Vector3.one * (1f - 0.5f * 16f / 30f), three.transform.localScale);

        // Players leaving take their markers along: four to three, then three to two.
        p4.transform.position = new Vector3(40f, 0f, 0f);
        EngineLoop.Step();
        Assert.Equal(3, Markers().Length);
        coop.RemoveCoopPlayer(p4);
        EngineLoop.Step();
        // After P4 leaves, the two remaining markers are the same objects as before.
        Assert.Equal(new[] { two, three }, Markers());
        coop.RemoveCoopPlayer(p3);
        EngineLoop.Step();
        Assert.Equal("PlayerTwoWidget", Markers().Single().gameObject.name);
    }

    [Fact]
    public void WithTwoPlayersTheGamesOwnPlayerTwoMarkerStays()
    {
        CoopManager coop = World();
        PlayerFarming p2 = Spawn(coop, 1);
        EngineLoop.Step();
        p2.transform.position = new Vector3(-30f, 0f, 0f);
        EngineLoop.Step();
        // With only two players, P2 off to the left is marked by the game's own widget alone.
        Assert.Equal("PlayerTwoWidget", Markers().Single().gameObject.name);
    }

    [Fact]
    public void DamageBouncesOnlyTheHurtPlayersOwnIcon()
    {
        CoopManager coop = World();
        PlayerFarming p3 = Spawn(coop, 2), p4 = Spawn(coop, 3);
        EngineLoop.Run(0.5f);
        CoopIndicatorIcon lamb = Lamb.hudHearts.coopIndicatorIcon, three = p3.hudHearts.coopIndicatorIcon, four = p4.hudHearts.coopIndicatorIcon;

        // Only P3's icon bounces, to scale 1.5 and full red, while P4's and the Lamb's stay at
        // one.
        CoopIndicatorIcon.AnimateDamageOnIcons(p3);
        Assert.Equal(Vector3.one * 1.5f, three.transform.localScale);
        Assert.Equal(new Color(1f, 0f, 0f), three.GoatImage.color);
        Assert.Equal(Vector3.one, four.transform.localScale);
        Assert.Equal(Vector3.one, lamb.transform.localScale);
        // The time scale is zero while the bounce runs out, and the icon still resets after 0.3 s,
        // so the bounce does not wait on scaled time.
        Time.timeScale = 0f;
        EngineLoop.Run(0.3f);
        Time.timeScale = 1f;
        Assert.Equal(Vector3.one, three.transform.localScale);
    }

    [Theory]
    [InlineData(0, false)]
    [InlineData(2, true)]
    public void DamageWithoutAnOwnIconSkipsTheBounceForTheLambAndSharesItForAGoat(int hurt, bool shared)
    {
        CoopManager coop = World();
        PlayerFarming p3 = Spawn(coop, 2);
        EngineLoop.Run(0.5f);
        PlayerFarming victim = hurt == 0 ? Lamb : p3, other = hurt == 0 ? p3 : Lamb;
        CoopIndicatorIcon otherIcon = other.hudHearts.coopIndicatorIcon;
        // Taking away the victim's hearts bar leaves the victim without an icon of its own.
        victim.hudHearts = null;

        CoopIndicatorIcon.AnimateDamageOnIcons(victim);
        // A hurt Lamb without an icon bounces nothing, but a hurt goat without one bounces the
        // Lamb's icon instead.
        Assert.Equal(Vector3.one * (shared ? 1.5f : 1f), otherIcon.transform.localScale);
    }

    [Fact]
    public void AnExtraJoinsTheCameraGroupOnceNoLetterboxOrConversationPlays()
    {
        CoopManager coop = World();
        PlayerFarming p3 = Spawn(coop, 2);
        EngineLoop.Run(0.5f);
        GameManager game = GameManager.GetInstance();
        // With the targets emptied, only the steps below can put P3's camera bone back into the
        // group.
        game.CameraTargets.Clear();
        try
        {
            LetterBox.IsPlaying = true;
            EngineLoop.Step();
            Assert.False(game.CameraContains(p3.CameraBone));
            LetterBox.IsPlaying = false;
            MMConversation.isPlaying = true;
            EngineLoop.Step();
            Assert.False(game.CameraContains(p3.CameraBone));
            MMConversation.isPlaying = false;
            EngineLoop.Step();
            Assert.True(game.CameraContains(p3.CameraBone));
        }
        finally
        {
            // Both flags are static, so they are reset even when an assertion fails.
            LetterBox.IsPlaying = false;
            MMConversation.isPlaying = false;
        }
    }

    [Theory]
    [InlineData(null, "[MP] Halo PNG not found: ")]
    [InlineData("not a png", "[MP] PNG could not be decoded: ")]
    public void AMissingOrUnreadableHaloPngWarnsAndGivesNoSprite(string content, string warning)
    {
        // Only P4's halo reads halo_p4.png. The file's bytes are saved first and always written
        // back in finally.
        string path = Path.Combine(Path.GetDirectoryName(PatchesType.Assembly.Location), "halo_p4.png");
        byte[] shipped = File.ReadAllBytes(path);
        try
        {
            // A null content deletes the file; any other text replaces it with bytes that are not
            // a PNG.
            if (content == null) File.Delete(path);
            else File.WriteAllText(path, content);
            CoopManager coop = World();
            PlayerFarming p4 = Spawn(coop, 3);
            string log = Host.Capture(() => EngineLoop.Run(0.5f));
            Assert.Contains(warning + path, log);
            Assert.Null(Halo(p4).sprite);
        }
        finally
        {
            File.WriteAllBytes(path, shipped);
        }
    }

    [Fact]
    public void AGoatBackAfterANewRunKeepsASingleSlotNumberOnItsMarker()
    {
        CoopManager coop = World();
        PlayerFarming p3 = Spawn(coop, 2);
        EngineLoop.Run(0.5f);
        // The goat is inactive during NewRun and active again after it; its marker must still hold
        // one number image, not two.
        p3.gameObject.SetActive(false);
        GameManager.NewRun();
        p3.gameObject.SetActive(true);
        EngineLoop.Step();
        Assert.Single(p3.CoopIndicatorGoat.GetComponentsInChildren<Image>());
    }

    [Fact]
    public void HudGuardsKeepHalfBuiltAndStaleHudsFromActing()
    {
        CoopManager coop = World();
        PlayerFarming p3 = Spawn(coop, 2);
        EngineLoop.Run(0.5f);
        HUD_Hearts live = p3.hudHearts;

        live.SetWeapon(EquipmentType.Sword, 1, null);
        // A copy of the live bar, with its curse cleared, serves as a stale HUD. Calling SetCurse
        // on the copy must leave the live bar bound to P3.
        HUD_Hearts stale = UnityEngine.Object.Instantiate(live);
        stale.currentCurse = null;
        stale.SetCurse(EquipmentType.Fireball, 1, p3);
        Assert.Same(p3, live.playerFarming);

        HUD_Heart staleHeart = stale.GetComponentInChildren<HUD_Heart>(), liveHeart = live.GetComponentInChildren<HUD_Heart>();
        // The stale heart plays no effect on either SetSprite or Activate, while the live heart
        // plays one on SetSprite.
        staleHeart.SetSprite(1);
        staleHeart.Activate(true);
        liveHeart.SetSprite(1);
        Assert.Equal(0, staleHeart.EffectsPlayed);
        Assert.Equal(1, liveHeart.EffectsPlayed);
        Assert.Same(live.faithAmmo, p3.playerSpells.faithAmmo);

        // The slot 0 card must not count P3's new trinket, so its quantity text stays unset.
        HUD_ActiveTrinketsCoOp trinkets = Trinkets(0);
        p3.RunTrinkets.Add(new TarotCards.TarotCard());
        Host.Call(trinkets, "OnTrinketsChanged", p3);
        Assert.Null(trinkets.CardPrefab.CardQuantity.text);
    }

    [Fact]
    public void APanelOfAnotherPlayerTakesTheNewOwnersWeaponAndCurse()
    {
        PlayerFarming goat = Spawn(World(), 1);
        HUD_Hearts panel = Lamb.hudHearts;
        // Given the goat's weapon and curse, the Lamb's panel rebinds to the goat and names both
        // items after it.
        panel.SetWeapon(EquipmentType.Axe, 2, goat);
        panel.SetCurse(EquipmentType.Fireball, 1, goat);
        Assert.Same(goat, panel.playerFarming);
        Assert.Equal("Goat Axe 2", panel.currentWeapon.name);
        Assert.Equal("Goat Fireball 1", panel.currentCurse.name);
    }

    [Fact]
    public void TheTrinketCardFallsBackToItsOwnerAndHidesWithoutOne()
    {
        World();
        HUD_ActiveTrinketsCoOp hud = Trinkets(0);
        Lamb.RunTrinkets.Add(new TarotCards.TarotCard());

        // A null player falls back to the card's owner, the Lamb, who holds one card.
        Host.Call(hud, "OnTrinketsChanged", new object[] { null });
        Assert.Equal("1", hud.CardPrefab.CardQuantity.text);
        // With no owner, the card hides on the next change and keeps its old count text.
        hud.playerFarming = null;
        Host.Call(hud, "OnRomanNumeralSettingChanged", true);
        Host.Call(hud, "OnTrinketsChanged", Lamb);
        Assert.False(hud.CardPrefab.gameObject.activeSelf);
        Assert.Equal("1", hud.CardPrefab.CardQuantity.text);
    }

    [Fact]
    public void EnablingTheLiveFaithAmmoBindsItsPanelBackToItsOwner()
    {
        CoopManager coop = World();
        PlayerFarming p3 = Spawn(coop, 2);
        EngineLoop.Run(0.5f);
        HUD_Hearts live = p3.hudHearts;
        // Switching the faith ammo off and on while the panel is unbound must bind the panel back
        // to P3.
        live.playerFarming = null;
        live.faithAmmo.gameObject.SetActive(false);
        live.faithAmmo.gameObject.SetActive(true);
        Assert.Same(p3, live.playerFarming);
    }
}
