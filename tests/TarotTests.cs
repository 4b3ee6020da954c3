using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using COTLMultiplayerTarotAddon;
using HarmonyLib;
using MMBiomeGeneration;
using src.UINavigator;
using UnityEngine;
using Xunit;
using static InventoryItem.ITEM_TYPE;

/// <summary>The tarot addon through the plug-in as the Chainloader loads it, then the rules.</summary>
public class TarotTests
{
    /// <summary>A fresh scene past every chest window an earlier test left, with the players of the given slots
    /// spawned by the game's co-op manager: each reads its Rewired player, which has a pad unless it is the Lamb's
    /// (who always counts).</summary>
    private static PlayerFarming[] World(params int[] slots)
    {
        Host.Start();
        EngineLoop.Step(11f);
        new GameObject("GameManager").AddComponent<GameManager>();
        CoopManager coop = new GameObject("CoopManager").AddComponent<CoopManager>();
        return slots.Select(slot =>
        {
            if (slot != 0) Rewired.ReInput.GetPlayer(slot).controllers.AddController(new Rewired.Joystick(), false);
            coop.SpawnCoopPlayer(slot);
            return CoopManager.AllPlayerGameObjects[slot].GetComponent<PlayerFarming>();
        }).ToArray();
    }

    private static PlayerFarming[] Players(int count) => World(Enumerable.Range(0, count).ToArray());

    /// <summary>Steps the frames and lists who held the card UI's input lock, in turn (P1 = 1).</summary>
    private static int[] Choosers(float seconds)
    {
        UINavigatorNew nav = MonoSingleton<UINavigatorNew>.Instance;
        var seen = new List<PlayerFarming> { nav.AllowInputOnlyFromPlayer };
        for (float t = 0f; t < seconds; t += 1f / 60f)
        {
            EngineLoop.Step();
            if (nav.AllowInputOnlyFromPlayer != seen[seen.Count - 1]) seen.Add(nav.AllowInputOnlyFromPlayer);
        }
        return seen.Select(p => p == null ? 0 : p.playerID + 1).ToArray();
    }

    private static Interaction_Chest Chest(InventoryItem.ITEM_TYPE reward)
    {
        var chest = new GameObject("Chest").AddComponent<Interaction_Chest>();
        chest.RewardPool = new List<InventoryItem.ITEM_TYPE> { reward };
        chest.transform.position = new Vector3(3f, 2f, 0f);
        return chest;
    }

    private static int TarotPickUps() => UnityEngine.Object.FindObjectsOfType<PickUp>().Count(p => p.type == TWO_FAVOR_TAROT);

    [Fact]
    public void TheAddonLoadsAfterTheExpansionWithEveryPatchPlaced()
    {
        Host.Start();
        string log = Host.LoadLog;
        Assert.True(log.IndexOf("Multiplayer expansion loaded") < log.IndexOf("Tarot addon loaded."));
        Assert.Equal(16, Regex.Matches(log, Regex.Escape("[Tarot] Patched: ")).Count);
        Assert.DoesNotContain("[Tarot] Skipped", log);
    }

    [Theory]
    [InlineData(2, 0, new[] { 1 })]
    [InlineData(3, 0, new[] { 1, 3 })]
    [InlineData(4, 0, new[] { 1, 3, 4 })]
    [InlineData(4, 2, new[] { 3, 1, 4 })]
    public void TarotRoomGivesEveryPlayerACardWithTheChooserHoldingTheInput(int count, int starter, int[] choosers)
    {
        PlayerFarming[] players = Players(count);
        new GameObject("Tarot").AddComponent<Interaction_Tarot>().OnInteract(players[starter].state);
        Assert.Equal(choosers, Choosers(8f));
        Assert.All(players, p => Assert.Single(p.RunTrinkets));
    }

    [Theory]
    [InlineData(3)]
    [InlineData(4)]
    public void WhileAnExtraPlayerDrawsItsPartnersDiscardIsAWaitOfDelayPlusAFifth(int count)
    {
        PlayerFarming[] players = Players(count);
        PlayerFarming extra = players[count - 1];
        new GameObject("Tarot").AddComponent<Interaction_Tarot>().OnInteract(extra.state);
        EngineLoop.Run(2.1f);
        Assert.Empty(extra.RunTrinkets);
        EngineLoop.Run(0.15f);
        Assert.Single(extra.RunTrinkets);
        Assert.Empty(players[0].RunTrinkets);
    }

    [Theory]
    [InlineData(3, new[] { 1, 3 })]
    [InlineData(4, new[] { 1, 3, 4 })]
    public void RandomTarotShrineChainsThroughDrawCardRoutine(int count, int[] choosers)
    {
        PlayerFarming[] players = Players(count);
        var shrine = new GameObject("Shrine").AddComponent<Shrines>();
        shrine.TypeOfShrine = Shrines.ShrineType.RANDOM_TAROT_CARD;
        shrine.OnInteract(players[0].state);
        Assert.Equal(choosers, Choosers(8f));
        Assert.All(players, p => Assert.Single(p.RunTrinkets));
    }

    [Theory]
    [InlineData(3)]
    [InlineData(4)]
    public void ASingleCardGoesToThePlayerWhoPickedItUp(int count)
    {
        PlayerFarming[] players = Players(count);
        PlayerFarming.Instance = players[0];
        var card = new GameObject("TarotCard").AddComponent<Interaction_TarotCard>();
        card.OnInteract(players[count - 1].state);
        EngineLoop.Run(1f);
        Assert.Equal(new[] { card.Card }, players[count - 1].RunTrinkets);
        Assert.Empty(players[0].RunTrinkets);
    }

    [Fact]
    public void TheChoosersPlayerAndStateAreWrittenToAnInteractionThatKeepsThemInFields()
    {
        PlayerFarming p3 = Players(3)[2];
        var room = new GameObject("Tarot").AddComponent<Interaction_Tarot>();
        AccessTools.Method(typeof(TarotAddonPlugin).Assembly.GetType("COTLMultiplayerTarotAddon.TarotPatches"), "SetInteractionContext").Invoke(null, new object[] { room, p3, p3.state });
        Assert.Equal((p3, p3.state), (room.playerFarming, room.state));
    }

    [Theory]
    [InlineData(2, TWO_FAVOR_TAROT, 1)]
    [InlineData(3, TWO_FAVOR_TAROT, 2)]
    [InlineData(4, TWO_FAVOR_TAROT, 3)]
    [InlineData(4, BLACK_GOLD, 0)]
    public void AChestRollingTwoFavorTarotDropsACardMorePerPlayerPastTwo(int count, InventoryItem.ITEM_TYPE reward, int cards)
    {
        PlayerFarming[] players = Players(count);
        Chest(reward).OnInteract(players[0].state);
        Assert.Equal(cards, TarotPickUps());
    }

    [Fact]
    public void DungeonGenerationLogsTheTarotRoomPolicyOnce()
    {
        Host.Start();
        AccessTools.Field(typeof(TarotAddonPlugin).Assembly.GetType("COTLMultiplayerTarotAddon.TarotPatches"), "_loggedTarotRoomPolicy").SetValue(null, false);
        var generator = new GameObject("BiomeGenerator").AddComponent<BiomeGenerator>();
        string log = Host.Capture(() => { generator.Generate(); generator.Generate(); });
        Assert.Equal(1, Host.Count(log, "[TarotRoom] Vanilla tarot-room behavior preserved"));
    }

    // P4 starting: the preferred vanilla owner (the Lamb when active), then the other extra. Without the
    // Lamb the preferred owner is P2 (and P3 counts as active only as the starter: slots past playersCount don't).
    [Theory]
    [InlineData(new[] { 0, 1, 2, 3 }, 3, new[] { 4, 1, 3 })]
    [InlineData(new[] { 1, 2 }, 2, new[] { 3, 2 })]
    public void AnExtraStartersQueueBeginsWithThePreferredVanillaOwner(int[] slots, int starter, int[] choosers)
    {
        PlayerFarming[] players = World(slots);
        new GameObject("Tarot").AddComponent<Interaction_Tarot>().OnInteract(players.First(p => p.playerID == starter).state);
        Assert.Equal(choosers, Choosers(8f));
    }

    // A goat counts only with a pad or the keyboard on its Rewired player (the Lamb always counts; the expansion keeps the
    // keyboard with the Lamb, so a goat without a pad has no turn).
    [Fact]
    public void APlayerWithoutUsableInputGetsNoTurn()
    {
        PlayerFarming[] players = Players(4);
        players[2].rewiredPlayer.controllers.RemoveController(players[2].rewiredPlayer.controllers.Joysticks[0]);
        new GameObject("Tarot").AddComponent<Interaction_Tarot>().OnInteract(players[0].state);
        Assert.Equal(new[] { 1, 4 }, Choosers(8f));
    }

    [Fact]
    public void TheChestCountsSlotsThatHaveInputEvenWithoutTheirPlayer()
    {
        PlayerFarming[] players = Players(2);
        players[0].rewiredPlayer.controllers.hasKeyboard = true;
        Rewired.ReInput.GetPlayer(2).controllers.AddController(new Rewired.Joystick(), false);
        Rewired.ReInput.GetPlayer(3).controllers.hasKeyboard = true;
        Chest(TWO_FAVOR_TAROT).OnInteract(players[0].state);
        Assert.Equal(3, TarotPickUps());
    }

    // A later tarot drop gets the bonus from: the chest's own entry (10 s); with the chest gone, the
    // chest-independent copy (6 s, any distance); after another reward, the recent-reward window (8 s,
    // within 6 units of the chest), or with the chest gone 8 s within 6 units of where it stood.
    [Theory]
    [InlineData(TWO_FAVOR_TAROT, true, 9f, 0f, 3)]
    [InlineData(TWO_FAVOR_TAROT, true, 11f, 0f, 1)]
    [InlineData(TWO_FAVOR_TAROT, false, 5f, 20f, 3)]
    [InlineData(TWO_FAVOR_TAROT, false, 7f, 7f, 1)]
    [InlineData(BLACK_GOLD, true, 7f, 5f, 3)]
    [InlineData(BLACK_GOLD, true, 7f, 7f, 1)]
    [InlineData(BLACK_GOLD, true, 9f, 0f, 1)]
    [InlineData(BLACK_GOLD, false, 5f, 5f, 3)]
    [InlineData(BLACK_GOLD, false, 5f, 7f, 1)]
    public void LaterTarotDropsGetTheBonusUntilTheirWindowExpiresAndWithinTheRadius(InventoryItem.ITEM_TYPE reward, bool chestStays, float after, float distance, int cards)
    {
        PlayerFarming[] players = Players(4);
        Interaction_Chest chest = Chest(reward);
        chest.OnInteract(players[0].state);
        chest.gameObject.SetActive(chestStays);
        EngineLoop.Step(after);
        int dropped = 0;
        InventoryItem.Spawn(TWO_FAVOR_TAROT, 1, chest.transform.position + new Vector3(distance, 0f, 0f), 4f, p => dropped++);
        Assert.Equal(cards, dropped);
    }
}
