/*
 * Drives the multiplayer expansion's interaction changes through real game components in a fresh
 * scene with two to four co-op players, then checks the resulting player states, positions,
 * per-player arrays and log lines. Each test builds its world with World, adds the interaction
 * with Make, and reaches private state with Field or SetStatic. Many checks read the text captured
 * by Host.Capture, so the exact log wording the plug-in emits is part of what is tested. Several
 * tests first run the normal path, then remove a player or empty an array to show that the
 * out-of-range case is recovered.
 */
using System;
using System.Linq;
using HarmonyLib;
using Lamb.UI;
using MMBiomeGeneration;
using UnityEngine;
using Xunit;

/// <summary>The expansion's world interactions with players 3 and 4, through the loaded plug-in, then their rules.</summary>
public class InteractionTests
{
    /// <summary>
    /// Looked up by name from the plug-in's assembly so that SetStatic can reset its static flags,
    /// such as the one-shot fishing log guard, before each test.
    /// </summary>
    private static readonly Type PatchesType = typeof(COTLMultiplayerExpansion.Plugin).Assembly.GetType("COTLMultiplayerExpansion.Patches");

    /// <summary>A fresh scene with players in slots 0..count-1 (slot 0 the Lamb), spawned by the game's co-op manager.</summary>
    private static PlayerFarming[] World(int count)
    {
        Host.Start();
        CoopManager coop = Make<CoopManager>();
        for (int slot = 0; slot < count; slot++) coop.SpawnCoopPlayer(slot);
        return Enumerable.Range(0, count).Select(slot => CoopManager.AllPlayerGameObjects[slot].GetComponent<PlayerFarming>()).ToArray();
    }

    /// <summary>
    /// The object is created active, so Awake and OnEnable run inside AddComponent; tests that need
    /// to set a field before OnEnable deactivate it, set the field, then reactivate it.
    /// </summary>
    private static T Make<T>(string name = null, Vector3 position = default) where T : Component
    {
        var go = new GameObject(name ?? typeof(T).Name);
        go.transform.position = position;
        return go.AddComponent<T>();
    }

    /// <summary>
    /// Reads a private instance field by reflection; the cast throws if T does not match the
    /// field's type.
    /// </summary>
    private static T Field<T>(object target, string field) => (T)AccessTools.Field(target.GetType(), field).GetValue(target);

    /// <summary>
    /// The null target means only static fields of the Patches type can be set this way.
    /// </summary>
    private static void SetStatic(string field, object value) => AccessTools.Field(PatchesType, field).SetValue(null, value);

    [Fact]
    public void CoopPodiumSpawnsAFreeClonePodiumForEachExtraPlayer()
    {
        // Four players are needed because the coop podium only makes clones for players 3 and 4,
        // one weapon and one spell podium each.
        PlayerFarming[] p = World(4);
        Make<BiomeGenerator>().Generate();
        var coop = Make<Interaction_WeaponSelectionPodium>("Podium", new Vector3(5f, 0f, 0f));
        // The coop flag is set while inactive so that OnEnable, which runs on reactivation,
        // already sees it.
        coop.gameObject.SetActive(false);
        coop.isCoopPodium = true;
        coop.gameObject.SetActive(true);

        coop.SetWeapon();
        coop.SetCurse();
        var clones = UnityEngine.Object.FindObjectsOfType<Interaction_WeaponSelectionPodium>().Where(x => x != coop).ToDictionary(x => x.name);
        // The names carry the owning slot (P3, P4), and the podium name-parsing test shows that
        // suffix is what later makes a clone belong to its extra player.
        Assert.Equal(new[] { "SpellPodium_P3", "SpellPodium_P4", "WeaponPodium_P3", "WeaponPodium_P4" }, clones.Keys.OrderBy(n => n));
        // Weapon clones are expected 1.5 above the coop podium at (5, 0, 0) and spell clones 3
        // above it, so each pair is stacked over the original.
        Assert.Equal(new Vector3(5f, 1.5f, 0f), clones["WeaponPodium_P3"].transform.position);
        Assert.Equal(new Vector3(5f, 3f, 0f), clones["SpellPodium_P4"].transform.position);

        Interaction_WeaponSelectionPodium mine = clones["WeaponPodium_P3"];
        // A clone must drop every owner restriction, otherwise player 3 would be turned away by
        // the Lamb-only or Goat-only checks.
        Assert.False(mine.isCoopPodium || mine.GoatOnly || mine.LambOnly);
        mine.OnInteract(p[2].state);
        coop.OnInteract(p[1].state);
        // Player 3's clone and player 2's coop podium are taken independently, so neither choice
        // blocks the other.
        Assert.True(mine.WeaponTaken && coop.WeaponTaken);

        // A new floor: the podium's weapon is set again and the clones are replaced, not stacked.
        Make<BiomeGenerator>().Generate();
        coop.SetWeapon();
        var weapons = UnityEngine.Object.FindObjectsOfType<Interaction_WeaponSelectionPodium>().Where(x => x.name == "WeaponPodium_P3").ToArray();
        // Exactly one P3 weapon clone after a second floor, and it is not taken, shows that the
        // earlier clone was removed rather than kept beside a new one.
        Assert.False(Assert.Single(weapons).WeaponTaken);
    }

    [Theory]
    [InlineData("WeaponPodium_P3", true)]
    [InlineData("Podium_p4(Clone)", true)]
    [InlineData("Podium_P2", false)]
    [InlineData("Podium_P5", false)]
    [InlineData("Podium_P", false)]
    [InlineData("Podium", false)]
    public void PodiumOwnerSlotIsReadFromTheNameOnEnable(string name, bool extraPlayersPodium)
    {
        World(2);
        var podium = Make<Interaction_WeaponSelectionPodium>(name);
        podium.gameObject.SetActive(false);
        podium.isCoopPodium = true;
        // Starting from non-interactable proves that OnEnable itself turns interaction on for an
        // extra player's podium.
        podium.Interactable = false;
        podium.gameObject.SetActive(true);
        Assert.Equal(!extraPlayersPodium, podium.GoatOnly);
        Assert.Equal(extraPlayersPodium, podium.Interactable);
    }

    [Theory]
    [InlineData(2, false)]
    [InlineData(3, true)]
    public void LambAndGoatLimitsAreLiftedOnlyWithThreeOrMorePlayers(int players, bool goatTakesLambsWeapon)
    {
        PlayerFarming[] p = World(players);
        var lambs = Make<Interaction_WeaponSelectionPodium>("Podium");
        lambs.LambOnly = true;
        lambs.OnInteract(p[1].state);
        Assert.Equal(goatTakesLambsWeapon, lambs.WeaponTaken);
    }

    [Fact]
    public void TeleporterPlacesPlayersThreeAndFourAndWidensTheStencils()
    {
        PlayerFarming[] p = World(4);
        var teleporter = Make<Interaction_BaseTeleporter>("Teleporter", new Vector3(10f, 0f, 0f));
        teleporter.SpawnPlayers();
        // The four players are expected at ±0.75 on x around the teleporter at x = 10, with
        // players 3 and 4 a row 0.75 lower.
        Assert.Equal(new[] { new Vector3(9.25f, 0f, 0f), new Vector3(10.75f, 0f, 0f), new Vector3(9.25f, -0.75f, 0f), new Vector3(10.75f, -0.75f, 0f) },
            p.Select(x => x.transform.position));

        // The "hide" animation event is the step that builds one stencil material per player, so
        // it must run with four players present to show the array growing.
        string log = Host.Capture(() => Host.Call(teleporter, "HandleAnimationStateEvent", new Spine.TrackEntry(), new Spine.Event(new Spine.EventData("hide"))));
        Assert.Contains("Expanded PlayerStencilRT to 4", log);
        // Every player, the two extras included, is hidden and locked while the teleporter plays.
        Assert.All(p, x => Assert.True(x.state.LockStateChanges && !x.Spine.GetComponent<MeshRenderer>().enabled));
        Assert.Equal(4, Field<Material[]>(teleporter, "PlayerStencilRT").Length);
    }

    [Fact]
    public void TeleporterStencilBoundsFaultIsRecoveredWithPlayersFreed()
    {
        PlayerFarming[] p = World(3);
        var teleporter = Make<Interaction_BaseTeleporter>("Teleporter");
        // A teleporter whose stencil targets were never made: nothing to widen from.
        AccessTools.Field(typeof(Interaction_BaseTeleporter), "PlayerStencilRT").SetValue(teleporter, new Material[0]);
        string log = Host.Capture(() => Host.Call(teleporter, "HandleAnimationStateEvent", new Spine.TrackEntry(), new Spine.Event(new Spine.EventData("hide"))));
        Assert.Contains("Recovered teleporter player state after stencil bounds exception", log);
        // After recovery every player is unlocked, visible again and without a leftover custom
        // material, so no one is left frozen mid-teleport.
        Assert.All(p, x => Assert.True(!x.state.LockStateChanges && x.Spine.GetComponent<MeshRenderer>().enabled && x.Spine.CustomMaterialOverride.Count == 0));
    }

    [Fact]
    public void FishingStaysTwoPlayer()
    {
        PlayerFarming[] p = World(4);
        // The one-shot fishing log guard is static and would stay set across tests, so it is
        // cleared to let this test see a first message if one were written.
        SetStatic("_loggedFishingBoundsSuppressed", false);
        var fishing = Make<Interaction_Fishing>();
        string log = Host.Capture(() =>
        {
            // Player 4 (index 3) is turned away before any fishing starts, which is why
            // PlayersFishing is still 0.
            fishing.OnInteract(p[3].state);
            Assert.Equal(0, fishing.PlayersFishing);
            fishing.OnInteract(p[1].state);
            EngineLoop.Step();
        });
        Assert.Contains("Ignored fishing interaction for unsupported playerID=3 index=3", log);
        Assert.DoesNotContain("Suppressed fishing", log);
        // Only the Lamb and player 2 fish, and players 3 and 4 stay Idle, because fishing keeps
        // two player slots.
        Assert.Equal(2, fishing.PlayersFishing);
        Assert.Equal(new[] { StateMachine.State.CustomAction, StateMachine.State.CustomAction, StateMachine.State.Idle, StateMachine.State.Idle },
            p.Select(x => x.state.CURRENT_STATE));
        // The player list and count are the same four afterwards, so any narrowing done around the
        // fishing call is undone.
        Assert.Equal(p, PlayerFarming.players);
        Assert.Equal(4, PlayerFarming.playersCount);
    }

    [Fact]
    public void FishingBoundsFaultIsSwallowedLoggedOnceAndTheListRestored()
    {
        PlayerFarming[] p = World(4);
        SetStatic("_loggedFishingBoundsSuppressed", false);
        p[1].gameObject.SetActive(false);
        var fishing = Make<Interaction_Fishing>();
        // With P2 gone, P3 sits second in the list (P4 is hidden for the call); P3's line is past the two the game has.
        string log = Host.Capture(() =>
        {
            fishing.OnInteract(p[0].state);
            EngineLoop.Run(0.1f);
        });
        Assert.Equal(1, Host.Count(log, "Suppressed fishing two-slot bounds exception"));
        // The restored list is the three active players, P2 still left out because it was
        // deactivated, not the full four.
        Assert.Equal(new[] { p[0], p[2], p[3] }, PlayerFarming.players);
        Assert.Equal(3, PlayerFarming.playersCount);
    }

    [Fact]
    public void TempleAltarStagesTwoPlayersAndReleasesTheExtras()
    {
        PlayerFarming[] p = World(4);
        var altar = Make<Interaction_TempleAltar>("Altar", new Vector3(0f, 5f, 0f));
        // Menu must be set for OnInteract to show the altar's menu; it is a bare object here.
        altar.Menu = new GameObject("Menu");
        string log = Host.Capture(() =>
        {
            altar.OnInteract(p[0].state);
            Assert.Equal(p, PlayerFarming.players);
            // Player 2 is staged at an offset of (1, -1.5) from the altar at (0, 5), while players
            // 3 and 4 are only held in WaitingForShrineInteraction.
            Assert.Equal(new Vector3(1f, 3.5f, 0f), p[1].transform.position);
            Assert.Equal(StateMachine.State.WaitingForShrineInteraction, p[3].state.CURRENT_STATE);
            EngineLoop.Run(1f);
        });
        Assert.DoesNotContain("Suppressed temple altar presentation exception", log);
        // The staging lock on players 3 and 4 is lifted inside the OnInteract stage, so after a
        // second they are Idle and unlocked while the two staged players keep their sermon state
        // and player 2 its lock.
        Assert.Contains("Released P3/P4 from temple staging state (OnInteract.stage)", log);
        Assert.Equal(new[] { StateMachine.State.Sermoning, StateMachine.State.Sermoning, StateMachine.State.Idle, StateMachine.State.Idle },
            p.Select(x => x.state.CURRENT_STATE));
        Assert.True(p[1].state.LockStateChanges && !p[2].state.LockStateChanges && !p[3].state.LockStateChanges);
    }

    [Theory]
    [InlineData(3, true)]
    [InlineData(2, false)]
    public void SinOnboardingWithThreeOrMorePlayersOpensTheForcedRitual(int bossesCompleted, bool onboardingDue)
    {
        World(4);
        // These settings meet the sermon's conditions: co-op on, no conversation playing, one
        // follower to attend, sermons unlocked, and a cooldown on the forced ritual.
        CoopManager.CoopActive = true;
        MMTools.MMConversation.isPlaying = false;
        DataManager.Instance = new DataManager();
        for (int i = 0; i < bossesCompleted; i++) DataManager.Instance.BossesCompleted.Add(FollowerLocation.Dungeon1_1);
        Ritual.FollowerToAttendSermon.Clear();
        Ritual.FollowerToAttendSermon.Add(new FollowerInfo());
        UpgradeSystem.Unlocked.Clear();
        UpgradeSystem.Unlocked.Add(UpgradeSystem.Type.Building_Sermons);
        UpgradeSystem.Cooldowns[UpgradeSystem.Type.Ritual_TheBrokenSilkCowl] = 60f;
        var altar = Make<Interaction_TempleAltar>("Altar");

        string log = Host.Capture(() =>
        {
            altar.DoSermon();
            EngineLoop.Step();
        });
        // The replacement line is logged in both cases, so it shows the 3+ player path was taken
        // even when the onboarding was not yet due.
        Assert.Contains("Replaced temple sin onboarding cinematic for 3+ player coop", log);
        Assert.Equal(onboardingDue ? 0 : 1, altar.SermonsGiven);
        Assert.Equal(onboardingDue, DataManager.Instance.PleasureRevealed && DataManager.Instance.PleasureDoctrineEnabled);
        // When onboarding is due, the Broken Silk Cowl ritual is offered and its cooldown entry
        // removed; otherwise nothing is offered and the cooldown stays.
        Assert.Equal(onboardingDue ? UpgradeSystem.Type.Ritual_TheBrokenSilkCowl : (UpgradeSystem.Type?)null, altar.RitualOffered);
        Assert.Equal(!onboardingDue, UpgradeSystem.Cooldowns.ContainsKey(UpgradeSystem.Type.Ritual_TheBrokenSilkCowl));
    }

    [Theory]
    [InlineData(4, "exception:IndexOutOfRangeException")]
    [InlineData(2, "DoCancel.delayed")]
    public void TempleAltarCancelRecoversTheExitState(int players, string recovery)
    {
        PlayerFarming[] p = World(players);
        var altar = Make<Interaction_TempleAltar>("Altar");
        altar.Menu = new GameObject("Menu");
        altar.Collider = altar.gameObject.AddComponent<Collider2D>();
        string log = Host.Capture(() =>
        {
            altar.OnInteract(p[0].state);
            EngineLoop.Run(1f);
            // The forced ritual's menu block, left on when the player backs out of the altar.
            UIManager.Instance.ForceBlockMenus = true;
            Host.Call(altar, "DoCancel");
            EngineLoop.Run(3f);
        });
        Assert.Contains("Temple altar exit recovery applied (" + recovery + ")", log);
        Assert.Equal(players == 2, log.Contains("Normalized stuck temple player animation (DoCancel.cleanup.early)"));
        Assert.False(UIManager.Instance.ForceBlockMenus || altar.Menu.activeSelf || altar.SpriteLit);
        Assert.True(altar.Collider.enabled);
        // After cancelling, every player is Idle and unlocked, and the altar is reset: collider
        // on, menu hidden, sprite unlit.
        Assert.All(p, x => Assert.True(x.state.CURRENT_STATE == StateMachine.State.Idle && !x.state.LockStateChanges));
    }

    [Theory]
    [InlineData(typeof(Interaction_PlayerClearRubble), "Interaction_PlayerClearRubble.buttonDown", false)]
    [InlineData(typeof(Interaction_Woodcutting), "Interaction_Woodcutting.buttonDown", true)]
    [InlineData(typeof(Interaction_WoodcuttingRubble), "Interaction_WoodcuttingRubble.buttonDown", true)]
    [InlineData(typeof(Interaction_Berries), "Interaction_Berries.buttonDown", true)]
    [InlineData(typeof(Interaction_ClearToxicWaste), "Interaction_ClearToxicWaste.buttonDown", true)]
    public void WorkInteractionsTakePlayerThree(Type type, string array, bool boundsFaultWhenOffTheList)
    {
        PlayerFarming[] p = World(3);
        var work = (Interaction)new GameObject("Work").AddComponent(type);
        string log = Host.Capture(() =>
        {
            work.OnInteract(p[2].state);
            EngineLoop.Step();
            // One frame after the interaction, player 3 is already in the work action, so its slot
            // in the per-player button array exists.
            Assert.Equal(StateMachine.State.CustomAction1, p[2].state.CURRENT_STATE);
            EngineLoop.Run(1f);
        });
        Assert.Contains("Expanded " + array + " to 4", log);
        Assert.DoesNotContain("Suppressed", log);
        Assert.Equal(StateMachine.State.Idle, p[2].state.CURRENT_STATE);
        // Hits is private on some of these types, so it is read through Traverse by name.
        Assert.Equal(1, Traverse.Create(work).Field("Hits").GetValue<int>());

        // P3 drops off the player list mid-swing: its slot is then found by its playerID (rubble) or the
        // bounds fault is recovered (the others).
        log = Host.Capture(() =>
        {
            work.OnInteract(p[2].state);
            // The player is deactivated after its swing has begun, so the next frames look up a
            // slot for a player no longer in the list.
            p[2].gameObject.SetActive(false);
            EngineLoop.Run(1f);
        });
        Assert.Equal(boundsFaultWhenOffTheList, log.Contains("Suppressed"));
        Assert.Equal(StateMachine.State.Idle, p[2].state.CURRENT_STATE);
        // Rubble finds player 3 by playerID and counts the second hit (2); the others swallow the
        // fault and stay at 1.
        Assert.Equal(boundsFaultWhenOffTheList ? 1 : 2, Traverse.Create(work).Field("Hits").GetValue<int>());
    }

    [Fact]
    public void ClearRubblePrunesAPlayerWhoLeftAndRecoversItsSwing()
    {
        PlayerFarming[] p = World(4);
        var rubble = Make<Interaction_PlayerClearRubble>();
        rubble.OnInteract(p[3].state);
        // Destroying player 4 after it began clearing leaves a stale entry that the next frame
        // must remove.
        UnityEngine.Object.Destroy(p[3].gameObject);
        string log = Host.Capture(() =>
        {
            EngineLoop.Step();
            Assert.Empty(Field<System.Collections.Generic.List<PlayerFarming>>(rubble, "activatingPlayers"));
            EngineLoop.Run(1f);
        });
        // The lost swing's out-of-range fault is logged once, not once per frame.
        Assert.Equal(1, Host.Count(log, "Suppressed Interaction_PlayerClearRubble player-slot bounds exception"));
    }

    [Fact]
    public void ClearRubbleFindsAnOffListPlayerByItsIdOnlyForSlotsZeroToThree()
    {
        PlayerFarming stray = World(4)[3];
        // Slot lookup by playerID only works for IDs 0 to 3, so ID 6 cannot be found once the
        // player leaves the list.
        stray.playerID = 6;
        var rubble = Make<Interaction_PlayerClearRubble>();
        string log = Host.Capture(() =>
        {
            rubble.OnInteract(stray.state);
            stray.gameObject.SetActive(false);
            EngineLoop.Run(1f);
        });
        Assert.Contains("Suppressed Interaction_PlayerClearRubble player-slot bounds exception", log);
        // Without a slot, no hit is counted.
        Assert.Equal(0, rubble.Hits);
    }

    [Fact]
    public void RanchAnimalsOfPlayerThreeAndTheFurnaceAreSafe()
    {
        PlayerFarming[] p = World(3);
        DataManager.Instance = new DataManager();
        // The load log records how many places the ranch furnace's Update was rewritten, so a
        // mismatch shows the rewrite did not find what it expects.
        Assert.Contains("Ranch furnace safety rewrote Update: CanAddFuel=1, DropOffField=2, SetOnState=1, SetDropOffState=1", Host.LoadLog);
        var animal = Make<Interaction_Ranchable>();
        string log = Host.Capture(() =>
        {
            animal.OnInteract(p[2].state);
            EngineLoop.Step();
        });
        Assert.Contains("Expanded FollowingPlayerAnimals from 2 to 4", log);
        // FollowingPlayerAnimals grows from 2 to 4 slots, and player 3's animal is stored at index
        // 2.
        Assert.Same(animal.Animal, DataManager.Instance.FollowingPlayerAnimals[2]);

        // Once a furnace is built its drop-off lights up for the following animal.
        animal.furnace = Make<Interaction_DLCFurnace>();
        animal.furnace.dropOffAnimalFurnace = Make<Interaction_DropOffItem>();
        EngineLoop.Step();
        // One frame after a furnace is assigned, its drop-off is both on and accepting, because
        // the following animal can be taken there.
        Assert.True(animal.furnace.dropOffAnimalFurnace.On && animal.furnace.dropOffAnimalFurnace.WillAccept);

        // Let go, the animal leaves its player; its label still names the player from the interaction.
        animal.OnInteract(p[2].state);
        Assert.Equal(Interaction_Ranchable.State.LeavingPlayer, animal.CurrentState);
        // The label keeps naming P3 after the animal leaves, while the per-player slot is already
        // cleared.
        Assert.Equal("P3's animal", animal.GetLabel());
        Assert.Null(DataManager.Instance.FollowingPlayerAnimals[2]);

        var shrine = Make<Interaction_DLCShrine>();
        log = Host.Capture(() =>
        {
            shrine.OnInteract(p[2].state);
            EngineLoop.Step();
        });
        Assert.Contains("Expanded Interaction_DLCShrine.playerAnimsSet to 4", log);
        // Index 2 of the widened array marks player 3's animations as set.
        Assert.Equal(1, Field<int[]>(shrine, "playerAnimsSet")[2]);
    }

    [Theory]
    [InlineData(2, 4)]
    [InlineData(5, 5)]
    public void PerPlayerArraysGrowToAtLeastFourOrThePlayerCount(int players, int capacity)
    {
        PlayerFarming[] p = World(Math.Min(players, 4));
        // The copy of player 4 is a fifth player object outside the four spawned slots.
        if (players > 4) UnityEngine.Object.Instantiate(p[3].gameObject); // a fifth player beyond the four slots
        DataManager.Instance = new DataManager();
        Make<Interaction_Ranchable>();
        var shrine = Make<Interaction_DLCShrine>();
        var water = Make<WaterInteraction>();
        // One frame lets all three components widen their arrays.
        EngineLoop.Step();
        Assert.Equal(capacity, DataManager.Instance.FollowingPlayerAnimals.Length);
        Assert.Equal(capacity, Field<int[]>(shrine, "playerAnimsSet").Length);
        Assert.Equal(capacity, water.PlayerOldPosition.Length);
    }

    [Fact]
    public void WaterKeepsPlayerThreeAndStaysOnWhileAnyoneIsIn()
    {
        PlayerFarming[] p = World(3);
        var water = Make<WaterInteraction>();
        water.footstepSound = "event:/water";
        string log = Host.Capture(() => EngineLoop.Step());
        // The array is widened on the first frame, before any player enters the water.
        Assert.Contains("Expanded WaterInteraction.PlayerOldPosition to 4", log);

        Host.Call(water, "OnTriggerEnter2D", p[1].GetComponent<Collider2D>());
        Host.Call(water, "OnTriggerEnter2D", p[2].GetComponent<Collider2D>());
        p[2].transform.position = new Vector3(3f, 1f, 0f);
        EngineLoop.Step();
        // Player 3's position is tracked in slot 2 after entering.
        Assert.Equal(new Vector3(3f, 1f, 0f), water.PlayerOldPosition[2]);

        Host.Call(water, "OnTriggerExit2D", p[1].GetComponent<Collider2D>());
        // With player 3 still inside, the water stays on and keeps the footstep override after
        // player 2 leaves; only the last one leaving turns it off.
        Assert.True(water.inTrigger);
        Assert.Equal("event:/water", AudioManager.Instance.playerFootstepOverride);
        Host.Call(water, "OnTriggerExit2D", p[2].GetComponent<Collider2D>());
        Assert.False(water.inTrigger);
    }

    [Fact]
    public void HidingTheAdorationUiLogsNoError()
    {
        Host.Start();
        // One diagnostic call in the hide method is counted as removed at load, which is why Hide
        // afterwards writes no "Hide adoration" line.
        Assert.Contains("Removed 1 vanilla animal adoration hide diagnostic call(s)", Host.LoadLog);
        var ui = Make<AnimalAdorationUI>();
        string log = Host.Capture(() => ui.Hide());
        Assert.DoesNotContain("Hide adoration", log);
        Assert.False(ui.gameObject.activeSelf);
    }
}
