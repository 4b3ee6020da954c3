using System;
using System.Linq;
using HarmonyLib;
using Lamb.UI;
using MMBiomeGeneration;
using MMTools;
using Rewired;
using UnityEngine;
using Xunit;
using State = StateMachine.State;

/// <summary>The expansion's revive, respawn, runs and rooms for players 3 and 4 through the loaded plug-ins.</summary>
public class ReviveTests
{
    private const FollowerLocation Dungeon = FollowerLocation.Dungeon1_1;
    private static readonly Vector3 Door = new Vector3(10f, 0f, 0f);

    // Notes, when its player wakes, whether the player's mesh shows.
    private class EnableProbe : MonoBehaviour
    {
        public bool MeshShown;

        private void OnEnable() => MeshShown = GetComponent<PlayerFarming>().Spine.GetComponent<MeshRenderer>().enabled;
    }

    private static BiomeRoom Room(string path) => new BiomeRoom { GameObjectPath = "Assets/Rooms/" + path + ".prefab", Entrance = Door };

    // The next scene: what the last one held is gone, its managers wake.
    private static void Scene(FollowerLocation location)
    {
        EngineLoop.Reset();
        PlayerFarming.Location = location;
        new GameObject("GameManager").AddComponent<GameManager>();
        new GameObject("CoopManager").AddComponent<CoopManager>();
        new GameObject("BiomeGenerator").AddComponent<BiomeGenerator>();
    }

    /// <summary>A fresh run at a place with the players of slots 0..n-1 and pads plugged in (default one per goat), each
    /// goat's own; pads beyond the goats are nobody's.</summary>
    private static PlayerFarming[] World(int players, FollowerLocation location = FollowerLocation.Base, int pads = -1)
    {
        Host.Start();
        GameManager.NewRun();
        Scene(location);
        EngineLoop.Step(); // the co-op manager starts alone, so the plug-in forgets the slots it wanted
        for (int pad = 0; pad < (pads < 0 ? players - 1 : pads); pad++)
        {
            Joystick joystick = ReInput.ConnectJoystick();
            if (pad + 1 < players) ReInput.GetPlayer(pad + 1).controllers.AddController(joystick, true);
        }
        for (int slot = 0; slot < players; slot++) CoopManager.Instance.SpawnCoopPlayer(slot, false);
        foreach (PlayerFarming player in Players()) player.health.totalHP = player.health.HP = 4f;
        EngineLoop.Run(0.5f);
        return Players();
    }

    private static PlayerFarming[] Players() => PlayerFarming.players.OrderBy(p => p.playerID).ToArray();

    private static int[] Slots() => Players().Select(p => p.playerID).ToArray();

    private static void Playing(Action act)
    {
        MMConversation.isPlaying = true;
        try { act(); }
        finally { MMConversation.isPlaying = false; }
    }

    private static bool Prompt(PlayerFarming p) => p.GetComponent<Interaction_CoopRevive>()?.enabled == true;

    [Theory]
    [InlineData(false, 4f)] // sacrificial wake-all at 1 HP: an extra gets at least 2 and at least P2's 4
    [InlineData(true, 6f)]  // a wake with no reviver while a dungeon's revive flow runs: at least 6
    public void AKnockedOutP3WakesAtTheRulesHealthAndEndsFreeOfTheKnockOut(bool systemWakeInDungeon, float health)
    {
        PlayerFarming p3 = World(3, systemWakeInDungeon ? Dungeon : FollowerLocation.Base)[2];
        CoopManager.Instance.KnockOutPlayer(p3);
        EngineLoop.Run(0.2f);
        if (systemWakeInDungeon) CoopManager.WakeKnockedOutPlayer(p3, 2f);
        else CoopManager.WakeAllKnockedOutPlayersWithHealth(1f);
        EngineLoop.Run(1f);
        Assert.Equal(health, p3.health.HP);
        Assert.True(p3.health.totalHP >= health);

        // The prompt the fall puts back and the knock-out's immunity are gone once the guard closes.
        EngineLoop.Run(7f);
        Assert.Equal((health, false, State.Idle, false, false),
            (p3.health.HP, p3.IsKnockedOut, p3.state.CURRENT_STATE, Prompt(p3), p3.health.untouchable));
    }

    [Fact]
    public void ThePromptTheGameShowsAgainAfterARevivedP3StandsIsTakenAway()
    {
        PlayerFarming[] p = World(3);
        CoopManager.Instance.KnockOutPlayer(p[2]);
        EngineLoop.Run(0.5f);
        CoopManager.WakeKnockedOutPlayer(p[2], 1f, p[1]);
        EngineLoop.Run(0.8f);
        Assert.True(Prompt(p[2]) && p[2].IsKnockedOut); // the fall ended: its prompt is back while P3 gets up
        EngineLoop.Run(0.7f);
        Assert.Equal((1f, false, State.Idle, false), (p[2].health.HP, p[2].IsKnockedOut, p[2].state.CURRENT_STATE, Prompt(p[2])));
        EngineLoop.Run(4f); // the post-revive reset settles
    }

    [Theory]
    [InlineData(3f, State.CustomAnimation, false, true)] // the knocked-out flag with HP left: woken at once
    [InlineData(0f, State.CustomAnimation, false, false)] // no HP left: really down
    [InlineData(3f, State.CustomAnimation, true, false)]  // its revive prompt is up
    [InlineData(3f, State.OutOfControl, false, false)]    // held out of control
    [InlineData(3f, State.KnockedOut, false, false)]      // in a knocked-out state
    public void OnlyAnExtraFalselyShownDownedIsWoken(float hp, State state, bool prompt, bool woken)
    {
        PlayerFarming p3 = World(3)[2];
        p3.IsKnockedOut = true;
        p3.health.HP = hp;
        p3.state.CURRENT_STATE = state;
        if (prompt) p3.gameObject.AddComponent<Interaction_CoopRevive>();
        EngineLoop.Run(1f);
        Assert.Equal(woken ? (false, State.Idle) : (true, state), (p3.IsKnockedOut, p3.state.CURRENT_STATE));
        EngineLoop.Run(5f); // the post-revive reset settles
    }

    [Fact]
    public void AWakeAllDuringTheReviveSceneBringsBackAMissingExtra()
    {
        PlayerFarming[] p = World(4);
        Playing(() =>
        {
            CoopManager.Instance.RemoveCoopPlayer(p[3]); // P4's goat is lost, its pad stays
            EngineLoop.Run(2f);
            Assert.Equal(new[] { 0, 1, 2 }, Slots());
            CoopManager.WakeAllKnockedOutPlayers();
            EngineLoop.Run(1f);
            Assert.Equal(new[] { 0, 1, 2, 3 }, Slots());
        });
    }

    [Fact]
    public void ANewRunBringsP3AndP4IntoTheDungeonOneSecondApartAndThePlayersArePlacedOnceIn()
    {
        World(4);
        GameManager.NewRun();
        Scene(Dungeon);
        CoopManager.Instance.SpawnCoopPlayer(0, false);
        CoopManager.Instance.SpawnCoopPlayer(1, false);
        BiomeGenerator.Instance.Rooms.Add(Room("Entrance Room Dungeon1"));
        BiomeGenerator.Instance.Generate();
        EngineLoop.Run(0.8f);
        Assert.Equal(new[] { 0, 1 }, Slots());
        EngineLoop.Run(0.4f);
        Assert.Equal(new[] { 0, 1, 2 }, Slots());
        Assert.NotEqual(Door, PlayerFarming.Instance.transform.position);
        EngineLoop.Run(0.6f);
        Assert.Equal(new[] { 0, 1, 2 }, Slots());
        EngineLoop.Run(0.8f);
        Assert.Equal(new[] { 0, 1, 2, 3 }, Slots());
        Assert.Equal(new[] { Door, Door + Vector3.right }, Players().Take(2).Select(p => p.transform.position));

        // The dungeon's 8 s intro keeps the heartbeat from spawning.
        CoopManager.Instance.RemoveCoopPlayer(Players()[3]);
        EngineLoop.Run(5f);
        Assert.Equal(new[] { 0, 1, 2 }, Slots());
        EngineLoop.Run(2.5f);
        Assert.Equal(new[] { 0, 1, 2, 3 }, Slots());
    }

    [Theory]
    [InlineData(true, 1.5f, 3f)]
    [InlineData(false, 14.5f, 17f)] // P4 has no pad to come back with: placed after 15 s anyway
    public void PlacingThePlayersOfANewRunWaitsForTheExtrasAtMostFifteenSeconds(bool p4Pad, float notYet, float placedBy)
    {
        World(4, pads: p4Pad ? 3 : 2);
        GameManager.NewRun();
        Scene(Dungeon);
        CoopManager.Instance.SpawnCoopPlayer(0, false);
        CoopManager.Instance.SpawnCoopPlayer(1, false);
        BiomeGenerator.Instance.Rooms.Add(Room("Entrance Room Dungeon1"));
        BiomeGenerator.Instance.Generate();
        Playing(() => // the dungeon's opening talk holds the heartbeat back
        {
            EngineLoop.Run(notYet);
            Assert.NotEqual(Door, PlayerFarming.Instance.transform.position);
            EngineLoop.Run(placedBy - notYet);
            Assert.Equal(Door, PlayerFarming.Instance.transform.position);
        });
    }

    [Fact]
    public void ALambWhoseGoatsLeftIsPlacedInTheRunsDungeonOnceTheWaitForThemRunsOut()
    {
        World(3);
        GameManager.NewRun(); // P3's slot is saved for the dungeon
        CoopManager.CoopActive = false; // the goats leave before it
        Scene(Dungeon);
        CoopManager.Instance.SpawnCoopPlayer(0, false);
        BiomeGenerator.Instance.Rooms.Add(Room("Dungeon1 Room 1"));
        BiomeGenerator.Instance.Generate();
        EngineLoop.Run(16f);
        Assert.Equal(Door, PlayerFarming.Instance.transform.position);
        CoopManager.CoopActive = true; // the goats are back: the next scene's manager takes up P3's saved slot
        Scene(FollowerLocation.Base);
        EngineLoop.Step();
    }

    [Fact]
    public void RoomGuardsCutShortByTheSceneEndingRunAgainInTheNextScene()
    {
        World(3, Dungeon);
        BiomeGenerator.Instance.ChangeRoom(Room("Entrance Room Dungeon1"));
        EngineLoop.Run(0.5f);
        BiomeGenerator.Instance.ChangeRoom(Room("Dungeon1 Room 2"));
        EngineLoop.Run(0.5f); // the entrance guard and the room's stabilizer are both under way
        Scene(Dungeon);
        for (int slot = 0; slot < 3; slot++) CoopManager.Instance.SpawnCoopPlayer(slot, false);
        EngineLoop.Step();
        PlayerFarming[] p = Players();
        BiomeGenerator.Instance.ChangeRoom(Room("Entrance Room Dungeon1"));
        p[1].transform.position = Door + new Vector3(0f, -3.5f, 0f);
        p[1].state.CURRENT_STATE = State.CoopJumpingOutOfLevel;
        EngineLoop.Run(2.5f);
        Assert.Equal(Door + new Vector3(1.25f, -0.1f, 0f), p[1].transform.position);
        BiomeGenerator.Instance.ChangeRoom(Room("Dungeon1 Room 3"));
        p[2].state.CURRENT_STATE = State.GetCultFollowerHit;
        EngineLoop.Run(1.5f);
        Assert.Equal(Door + Vector3.left, p[2].transform.position);
    }

    [Theory]
    [InlineData(false)] // stuck in a hit by the door
    [InlineData(true)]  // left 14 units behind
    public void EnteringARoomBringsAStuckOrFarAwayP3NextToTheLamb(bool farAway)
    {
        PlayerFarming[] p = World(3, Dungeon);
        BiomeGenerator.Instance.ChangeRoom(Room("Dungeon1 Room 2"));
        Assert.Equal(Door + new Vector3(2f, 0f, 0f), p[2].transform.position);
        if (farAway) p[2].transform.position = Door + new Vector3(14f, 0f, 0f);
        else p[2].state.CURRENT_STATE = State.GetCultFollowerHit;
        EngineLoop.Run(1.5f);
        Assert.Equal(Door + Vector3.left, p[2].transform.position);
    }

    [Theory]
    [InlineData(0f, -3.5f, true, true)]
    [InlineData(0f, -3.5f, false, false)] // free to move: left where it is
    [InlineData(1f, -3f, true, false)]    // 3.16 away: not stuck below
    public void InTheEntranceRoomAP2StuckBelowTheLambIsMovedBesideIt(float dx, float dy, bool jumping, bool moved)
    {
        PlayerFarming[] p = World(2, Dungeon);
        BiomeGenerator.Instance.ChangeRoom(Room("Entrance Room Dungeon1"));
        Vector3 below = Door + new Vector3(dx, dy, 0f);
        p[1].transform.position = below;
        if (jumping) p[1].state.CURRENT_STATE = State.CoopJumpingOutOfLevel;
        EngineLoop.Run(2.5f);
        Assert.Equal(moved ? Door + new Vector3(1.25f, -0.1f, 0f) : below, p[1].transform.position);
        if (moved) Assert.Equal(State.Idle, p[1].state.CURRENT_STATE);
    }

    [Theory]
    [InlineData(false, 12f)]
    [InlineData(true, 6f)] // the slot's object is there without its player
    public void TheHeartbeatRespawnsMissingExtrasOnceAStalePendingSlotIsCleared(bool objectLeft, float staleAfter)
    {
        World(3, pads: 3); // P4's pad is plugged in, nobody's yet
        UICoopAssignController menu = MonoSingleton<UIManager>.Instance.ShowCoopAssignMenu();
        EngineLoop.Run(0.3f);
        Traverse.Create(menu).Method("ConfirmSpawnButtonPress").GetValue(); // P4 takes it: a goat spawns in slot 3
        Assert.Equal(new[] { 0, 1, 2, 3 }, Slots());
        Scene(FollowerLocation.Base); // before the spawn settled
        if (objectLeft) CoopManager.AllPlayerGameObjects[3] = new GameObject("PlayerFarming 3");
        CoopManager.Instance.SpawnCoopPlayer(0, false);
        CoopManager.Instance.SpawnCoopPlayer(1, false);
        EngineLoop.Run(staleAfter - 1f);
        Assert.Equal(new[] { 0, 1 }, Slots()); // P3 has its pad, but slot 3's spawn is pending
        EngineLoop.Run(4f);
        Assert.Equal(new[] { 0, 1, 2, 3 }, Slots());
    }

    [Fact]
    public void AnAutoRespawnCutShortByTheSceneEndingDoesNotHoldBackTheNextScenes()
    {
        World(3);
        for (int scene = 0; scene < 2; scene++)
        {
            Scene(FollowerLocation.Base); // P3 stays behind; its pad keeps its slot
            CoopManager.Instance.SpawnCoopPlayer(0, false);
            CoopManager.Instance.SpawnCoopPlayer(1, false);
            EngineLoop.Step(); // the manager starts and sets out to bring P3 back
        }
        EngineLoop.Run(3f);
        Assert.Equal(new[] { 0, 1, 2 }, Slots());
    }

    [Theory]
    [InlineData(Dungeon, 2, false)]
    [InlineData(FollowerLocation.Base, 2, true)]
    [InlineData(Dungeon, 1, true)]
    public void AnExtraGoatWakingInADungeonIsHiddenUntilPlacedBesideTheLamb(FollowerLocation location, int slot, bool shownAtEnable)
    {
        PlayerFarming lamb = World(slot, location)[0];
        CoopManager.Instance.PlayerPrefab.AddComponent<EnableProbe>();
        CoopManager.Instance.SpawnCoopPlayer(slot, false);
        PlayerFarming goat = Players()[slot];
        Assert.Equal(shownAtEnable, goat.GetComponent<EnableProbe>().MeshShown);
        EngineLoop.Run(0.5f);
        Assert.True(goat.Spine.GetComponent<MeshRenderer>().enabled);
        if (slot >= 2) Assert.Equal(lamb.transform.position + Vector3.left, goat.transform.position);
    }
}
