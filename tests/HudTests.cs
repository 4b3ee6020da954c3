using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using HarmonyLib;
using MMTools;
using Spine.Unity;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

/// <summary>003 extra players look right (M8), join the camera (M9), HUD guards (M20), then the rules.</summary>
public class HudTests
{
    private static PlayerFarming Lamb;

    private static Type PatchesType => Chainloader.PluginInfos["com.cotlmp.multiplayerexpansion"].Instance.GetType().Assembly.GetType("COTLMultiplayerExpansion.Patches");
    private static Color[] Colors(string field) => (Color[])AccessTools.Field(PatchesType.Assembly.GetType("COTLMultiplayerExpansion.Plugin"), field).GetValue(null);
    private static Vector3 Offset(int slot) => ((Vector3[])AccessTools.Field(PatchesType, "SpawnOffsets").GetValue(null))[slot];

    private static GameObject Child(GameObject parent, string name, params Type[] components)
    {
        var go = new GameObject(name, components);
        go.transform.SetParent(parent.transform);
        return go;
    }

    /// <summary>A player's hearts panel: a heart, the co-op icon and faith ammo; set up = its weapon and curse icons exist.</summary>
    private static HUD_Hearts Panel(PlayerFarming owner, Transform parent = null, bool setUp = true)
    {
        var go = new GameObject("HUD_Hearts");
        go.SetActive(false);
        go.transform.SetParent(parent);
        var hearts = go.AddComponent<HUD_Hearts>();
        hearts.playerFarming = owner;
        Child(go, "Heart", typeof(HUD_Heart));
        var icon = Child(go, "CoopIndicatorIcon", typeof(RectTransform), typeof(CoopIndicatorIcon)).GetComponent<CoopIndicatorIcon>();
        icon.isLambIcon = owner.isLamb;
        icon.LambImage = Child(icon.gameObject, "Lamb", typeof(RectTransform), typeof(Image)).GetComponent<Image>();
        icon.GoatImage = Child(icon.gameObject, "Goat", typeof(RectTransform), typeof(Image)).GetComponent<Image>();
        icon.UserName = Child(icon.gameObject, "UserName", typeof(RectTransform), typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
        hearts.faithAmmo = Child(go, "FaithAmmo", typeof(FaithAmmo)).GetComponent<FaithAmmo>();
        hearts.faithAmmo.playerFarming = owner;
        if (setUp)
        {
            hearts.currentWeapon = Child(go, "Weapon", typeof(RectTransform), typeof(Image)).GetComponent<Image>();
            hearts.currentCurse = Child(go, "Curse", typeof(RectTransform), typeof(Image)).GetComponent<Image>();
        }
        go.SetActive(true);
        return hearts;
    }

    /// <summary>A Lamb-like player, inactive: Spine with its mesh, state, spells, camera bone, floating marker, halo and hearts panel.</summary>
    private static PlayerFarming Body(bool lamb)
    {
        var go = new GameObject(lamb ? "Lamb" : "Goat");
        go.SetActive(false);
        var p = go.AddComponent<PlayerFarming>();
        p.isLamb = lamb;
        p.state = go.AddComponent<StateMachine>();
        p.playerSpells = go.AddComponent<PlayerSpells>();
        p.Spine = Child(go, "Spine", typeof(MeshRenderer), typeof(SkeletonAnimation)).GetComponent<SkeletonAnimation>();
        p.Spine.Initialize(true);
        p.CameraBone = Child(go, "CameraBone");
        p.CoopIndicatorGoat = Child(go, "CoopIndicatorGoat", typeof(RectTransform), typeof(SkeletonGraphic));
        Child(go, "Halo", typeof(SpriteRenderer));
        p.hudHearts = Panel(p, go.transform);
        p.playerSpells.faithAmmo = p.hudHearts.faithAmmo;
        return p;
    }

    /// <summary>A fresh base scene: game manager, camera, the Lamb (slot 0) and the co-op manager past its Start.</summary>
    private static CoopManager World()
    {
        Host.Start();
        LetterBox.IsPlaying = false;
        MMConversation.isPlaying = false;
        GameManager.NewRun();
        new GameObject("GameManager").AddComponent<GameManager>();
        Camera camera = new GameObject("Camera").AddComponent<Camera>();
        camera.transform.position = new Vector3(0f, 0f, -10f);
        new GameObject("CameraManager").AddComponent<CameraManager>().CameraRef = camera;
        Lamb = Body(true);
        Lamb.hudHearts.coopIndicatorIcon = Lamb.hudHearts.GetComponentInChildren<CoopIndicatorIcon>(true);
        Lamb.gameObject.SetActive(true);
        PlayerFarming.Instance = Lamb;
        CoopManager coop = new GameObject("CoopManager").AddComponent<CoopManager>();
        EngineLoop.Step();
        return coop;
    }

    private static PlayerFarming Spawn(CoopManager coop, int slot)
    {
        coop.PlayerPrefab = Body(false).gameObject;
        coop.SpawnCoopPlayer(slot);
        return CoopManager.AllPlayerGameObjects[slot].GetComponent<PlayerFarming>();
    }

    private static SpriteRenderer Halo(PlayerFarming p) => p.GetComponentsInChildren<SpriteRenderer>(true).Single(r => r.gameObject.name == "Halo");

    [Fact]
    public void M8_ASpawnedExtraIsPlacedTintedNumberedAndHaloed()
    {
        CoopManager coop = World();
        Lamb.transform.position = new Vector3(5f, 3f, 0f);
        PlayerFarming p3 = Spawn(coop, 2);
        MeshRenderer mesh = p3.Spine.GetComponent<MeshRenderer>();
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
        icon.SetUsername(2);
        Assert.Equal("3", icon.UserName.text);
        Assert.Equal(marker, icon.GoatImage.color);
        Image number = p3.CoopIndicatorGoat.GetComponentsInChildren<Image>().Single();
        Assert.Equal(marker, number.color);
        Texture2D digit = number.sprite.texture;
        string[] rows = Enumerable.Range(0, digit.height).Reverse()
            .Select(y => new string(Enumerable.Range(0, digit.width).Select(x => digit.GetPixel(x, y).a > 0f ? '#' : '.').ToArray())).ToArray();
        Assert.Equal(new[] { "###", "..#", "###", "..#", "###" }, rows);

        var shipped = new Texture2D(2, 2);
        shipped.LoadImage(File.ReadAllBytes(Path.Combine(Path.GetDirectoryName(PatchesType.Assembly.Location), "halo_p3.png")));
        SpriteRenderer halo = Halo(p3);
        Assert.Equal(new Rect(0f, 0f, shipped.width, shipped.height), halo.sprite.rect);
        Assert.Equal(Color.white, halo.color);
    }

    [Fact]
    public void AJoiningPlayerRecoloursTheExtrasFromTheThirdListEntry()
    {
        CoopManager coop = World();
        Spawn(coop, 1);
        PlayerFarming p3 = Spawn(coop, 2);
        Assert.Equal(Colors("IndicatorColors")[2], p3.hudHearts.coopIndicatorIcon.GoatImage.color);
        Assert.Equal("3", p3.hudHearts.coopIndicatorIcon.UserName.text);
    }

    [Fact]
    public void M8_WithThreePlayersTheHudMarksOffscreenAndFarPlayersWithTheirOwnMarkers()
    {
        CoopManager coop = World();
        HUD_Manager hud = new GameObject("HUD").AddComponent<HUD_Manager>();
        PlayerFarming p2 = Spawn(coop, 1), p3 = Spawn(coop, 2), p4 = Spawn(coop, 3);
        EngineLoop.Run(0.5f);
        p2.transform.position = new Vector3(-30f, -20f, 0f);
        p3.transform.position = new Vector3(16f, 0f, 0f);
        p4.transform.position = new Vector3(2f, 1f, 0f);
        EngineLoop.Step();

        Assert.False(((Image)AccessTools.Field(typeof(HUD_Manager), "_playerTwoWidget").GetValue(hud)).gameObject.activeSelf);
        Color[] colors = Colors("IndicatorColors");
        Image[] shown = hud.GetComponentsInChildren<Image>();
        Assert.Equal(2, shown.Length);
        Image two = shown.Single(i => i.color == colors[1]), three = shown.Single(i => i.color == colors[2]);
        Assert.Equal(new Vector3(60f, 60f, 0f), two.transform.position);
        Assert.Equal(Vector3.one * 0.5f, two.transform.localScale);
        Assert.Equal(new Vector3(960f + 16f * 40f, 540f, 0f), three.transform.position);
        Assert.Equal(Vector3.one * (1f - 0.5f * 16f / 30f), three.transform.localScale);
    }

    [Fact]
    public void WithTwoPlayersTheGamesOwnPlayerTwoMarkerStays()
    {
        CoopManager coop = World();
        HUD_Manager hud = new GameObject("HUD").AddComponent<HUD_Manager>();
        PlayerFarming p2 = Spawn(coop, 1);
        EngineLoop.Step();
        p2.transform.position = new Vector3(-30f, 0f, 0f);
        EngineLoop.Step();
        Assert.Equal("PlayerTwoWidget", hud.GetComponentsInChildren<Image>().Single().gameObject.name);
    }

    [Fact]
    public void M8_DamageBouncesOnlyTheHurtPlayersOwnIcon()
    {
        CoopManager coop = World();
        PlayerFarming p3 = Spawn(coop, 2), p4 = Spawn(coop, 3);
        EngineLoop.Run(0.5f);
        CoopIndicatorIcon lamb = Lamb.hudHearts.coopIndicatorIcon, three = p3.hudHearts.coopIndicatorIcon, four = p4.hudHearts.coopIndicatorIcon;

        CoopIndicatorIcon.AnimateDamageOnIcons(p3);
        Assert.Equal(Vector3.one * 1.5f, three.transform.localScale);
        Assert.Equal(new Color(1f, 0f, 0f), three.GoatImage.color);
        Assert.Equal(Vector3.one, four.transform.localScale);
        Assert.Equal(Vector3.one, lamb.transform.localScale);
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
        victim.hudHearts = null;

        CoopIndicatorIcon.AnimateDamageOnIcons(victim);
        Assert.Equal(Vector3.one * (shared ? 1.5f : 1f), otherIcon.transform.localScale);
    }

    [Fact]
    public void M9_AnExtraJoinsTheCameraGroupOnceNoLetterboxOrConversationPlays()
    {
        CoopManager coop = World();
        PlayerFarming p3 = Spawn(coop, 2);
        EngineLoop.Run(0.5f);
        GameManager game = GameManager.GetInstance();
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
            LetterBox.IsPlaying = false;
            MMConversation.isPlaying = false;
        }
    }

    [Theory]
    [InlineData(null, "[MP] Halo PNG not found: ")]
    [InlineData("not a png", "[MP] PNG could not be decoded: ")]
    public void AMissingOrUnreadableHaloPngWarnsAndGivesNoSprite(string content, string warning)
    {
        string path = Path.Combine(Path.GetDirectoryName(PatchesType.Assembly.Location), "halo_p4.png");
        byte[] shipped = File.ReadAllBytes(path);
        try
        {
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
        p3.gameObject.SetActive(false);
        GameManager.NewRun();
        p3.gameObject.SetActive(true);
        EngineLoop.Step();
        Assert.Single(p3.CoopIndicatorGoat.GetComponentsInChildren<Image>());
    }

    [Fact]
    public void M20_HudGuardsKeepHalfBuiltAndStaleHudsFromActing()
    {
        CoopManager coop = World();
        PlayerFarming p3 = Spawn(coop, 2);
        EngineLoop.Run(0.5f);
        HUD_Hearts live = p3.hudHearts;

        live.SetWeapon(EquipmentType.Sword, 1, null);
        Panel(p3, setUp: false).SetCurse(EquipmentType.Fireball, 1, p3);
        Assert.Same(p3, live.playerFarming);

        HUD_Hearts stale = Panel(p3);
        HUD_Heart staleHeart = stale.GetComponentInChildren<HUD_Heart>(), liveHeart = live.GetComponentInChildren<HUD_Heart>();
        staleHeart.SetSprite(1);
        staleHeart.Activate(true);
        liveHeart.SetSprite(1);
        Assert.Equal(0, staleHeart.EffectsPlayed);
        Assert.Equal(1, liveHeart.EffectsPlayed);
        Assert.Same(live.faithAmmo, p3.playerSpells.faithAmmo);

        var trinkets = new GameObject("Trinkets").AddComponent<HUD_ActiveTrinketsCoOp>();
        trinkets.playerFarming = Lamb;
        trinkets.CardPrefab = new GameObject("Card").AddComponent<TrinketCard>();
        trinkets.CardPrefab.CardQuantity = new GameObject("Quantity").AddComponent<TextMeshProUGUI>();
        p3.RunTrinkets.Add(new TarotCards.TarotCard());
        Host.Call(trinkets, "OnTrinketsChanged", p3);
        Assert.Null(trinkets.CardPrefab.CardQuantity.text);
    }

    [Fact]
    public void APanelOfAnotherPlayerTakesTheNewOwnersWeaponAndCurse()
    {
        World();
        PlayerFarming goat = Body(false);
        HUD_Hearts panel = Lamb.hudHearts;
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
        var hud = new GameObject("Trinkets").AddComponent<HUD_ActiveTrinketsCoOp>();
        hud.playerFarming = Lamb;
        hud.CardPrefab = new GameObject("Card").AddComponent<TrinketCard>();
        hud.CardPrefab.CardQuantity = new GameObject("Quantity").AddComponent<TextMeshProUGUI>();
        Lamb.RunTrinkets.Add(new TarotCards.TarotCard());

        Host.Call(hud, "OnTrinketsChanged", new object[] { null });
        Assert.Equal("1", hud.CardPrefab.CardQuantity.text);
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
        live.playerFarming = null;
        live.faithAmmo.gameObject.SetActive(false);
        live.faithAmmo.gameObject.SetActive(true);
        Assert.Same(p3, live.playerFarming);
    }
}
