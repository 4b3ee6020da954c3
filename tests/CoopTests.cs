using System.Linq;
using HarmonyLib;
using Lamb.UI;
using Lamb.UI.PauseMenu;
using Rewired;
using TMPro;
using Unify;
using Unify.Input;
using UnityEngine;
using Xunit;

/// <summary>The expansion's co-op to four players: joining and leaving through the game's menus, pads plugged in
/// and lost, keyboard ownership and the Lamb's controller heal; then the rules they rest on.</summary>
public class CoopTests
{
    /// <summary>A fresh run: the Lamb alone (slot 0) and the given pads plugged in, nobody's yet.</summary>
    private static Joystick[] Scene(int pads)
    {
        Host.Start();
        EngineLoop.Run(8.5f, 0.5f); // past an automatic-removal cooldown an earlier test armed
        GameManager.NewRun();
        new GameObject("GameManager").AddComponent<GameManager>();
        new GameObject("CoopManager").AddComponent<CoopManager>().SpawnCoopPlayer(0);
        Joystick[] joysticks = Enumerable.Range(0, pads).Select(_ => ReInput.ConnectJoystick()).ToArray();
        EngineLoop.Step();
        return joysticks;
    }

    private static UICoopAssignController ShowAssignMenu() => MonoSingleton<UIManager>.Instance.ShowCoopAssignMenu();

    /// <summary>Puts each option (pads in order, then the keyboard) on a side (-1 Lamb, 0 undecided, 1 co-op) and confirms.</summary>
    private static void Confirm(UICoopAssignController menu, params int[] sides)
    {
        CoopAssignInputOption[] options = menu.GetComponentsInChildren<CoopAssignInputOption>(true);
        for (int i = 0; i < sides.Length; i++) options[i].SetSelection(sides[i]);
        Press(menu, "ConfirmSpawnButtonPress");
    }

    /// <summary>Opens the assign menu, waits out its press buffer, confirms the sides and lets the spawns settle.</summary>
    private static void Assign(params int[] sides)
    {
        UICoopAssignController menu = ShowAssignMenu();
        EngineLoop.Run(0.3f);
        Confirm(menu, sides);
        EngineLoop.Step(); // the spawns settle
    }

    private static int[] Sides(UICoopAssignController menu) => menu.GetComponentsInChildren<CoopAssignInputOption>().Select(o => o.selection).ToArray();

    private static void Press(object menu, string handler) => Traverse.Create(menu).Method(handler).GetValue();

    private static int[] Goats() => PlayerFarming.players.Where(p => !p.isLamb).Select(p => p.playerID).OrderBy(id => id).ToArray();

    private static PlayerFarming Goat(int slot) => PlayerFarming.players.Single(p => p.playerID == slot);

    private static Rewired.Player Slot(int slot) => RewiredInputManager.GetPlayer(slot);

    /// <summary>Rewired takes the slot's pads away.</summary>
    private static void LosePads(int slot)
    {
        foreach (Joystick pad in Slot(slot).controllers.Joysticks) Slot(slot).controllers.RemoveController(pad);
    }

    [Fact]
    public void PauseMenuCoopButtonOpensTheAssignMenuBelowFourAndRemovesTheLastGoatAtFour()
    {
        Scene(3);
        Assign(1, 0, 0);
        CoopManager.AddtionalUser = null;
        UIPauseMenuController pause = new GameObject("PauseMenu").AddComponent<UIPauseMenuController>();
        TextMeshProUGUI label = pause.GetComponentInChildren<TextMeshProUGUI>();
        pause.Show();
        Assert.Equal("Add Player (2/4)", label.text);

        Press(pause, "OnCoopButtonPressed"); // the two-player game would remove goat 1 here
        UICoopAssignController menu = Object.FindObjectOfType<UICoopAssignController>();
        Assert.NotNull(menu);
        Assert.False(pause.gameObject.activeSelf);
        Assert.Equal(new[] { 1 }, Goats());
        EngineLoop.Run(0.3f);
        Press(menu, "ConfirmSpawnButtonPress"); // the two free pads show on the co-op side
        Assert.Equal(new[] { 1, 2, 3 }, Goats());
        Assert.Same(UserHelper.GetPlayer(1), CoopManager.AddtionalUser);

        pause.Show();
        Assert.Equal("Remove Player (4/4)", label.text);
        Press(pause, "OnCoopButtonPressed");
        EngineLoop.Run(2.1f); // the remove guard lets go before anything is checked
        Assert.Equal(new[] { 1, 2 }, Goats());
    }

    [Fact]
    public void PauseMenuLabel_DenyCoopKeepsTheGamesLabel()
    {
        Scene(0);
        UIPauseMenuController pause = new GameObject("PauseMenu").AddComponent<UIPauseMenuController>();
        Traverse.Create(pause).Field("DenyCoop").SetValue(true);
        pause.Show();
        Assert.Equal("Co-op unavailable", pause.GetComponentInChildren<TextMeshProUGUI>().text);
    }

    [Fact]
    public void AssignMenuSpawnsCoopPadsInTheFreeSlotsShowsOwnersAndDropsAPadMovedToTheLamb()
    {
        Joystick[] pads = Scene(3);
        Assign(1, 1, 1);
        Assert.Equal(new[] { 1, 2, 3 }, Goats());
        Assert.All(new[] { 1, 2, 3 }, s => Assert.Equal(new[] { pads[s - 1] }, Slot(s).controllers.Joysticks));

        UICoopAssignController menu = ShowAssignMenu();
        Assert.Equal(new[] { 1, 1, 1, -1 }, Sides(menu)); // pads with their goats, the keyboard with the Lamb
        EngineLoop.Run(0.3f);
        Confirm(menu, 1, -1, 1); // pads 0 and 2 already drive goats: no second spawn
        EngineLoop.Run(2.1f);
        Assert.Equal(new[] { 1, 3 }, Goats());
        Assert.True(Slot(0).controllers.ContainsController(pads[1]));
        Assert.Equal(0, Slot(2).controllers.joystickCount);
        Assert.Equal(new[] { 1, -1, 1, -1 }, Sides(ShowAssignMenu()));
    }

    [Fact]
    public void AssignMenu_SwallowsAPressWithinItsBufferAndAnyAfterTheFirstConfirm()
    {
        Scene(2);
        UICoopAssignController menu = ShowAssignMenu();
        Confirm(menu, 1, 0); // the press that opened the menu
        Assert.Empty(Goats());
        EngineLoop.Run(0.3f);
        Confirm(menu, 1, 0);
        Assert.Equal(new[] { 1 }, Goats());
        Confirm(menu, 1, 1);
        Assert.Equal(new[] { 1 }, Goats());
    }

    [Fact]
    public void PadPluggedInDuringCoopGetsTheNextFreeSlotAndAGoat()
    {
        Scene(1); // plugged in alone: nobody joins
        Assert.Empty(Goats());
        Assign(1);
        Joystick pad = ReInput.ConnectJoystick();
        Assert.Equal(new[] { 1, 2 }, Goats());
        Assert.Equal(new[] { pad }, Slot(2).controllers.Joysticks);
        Assert.Same(Slot(2), Goat(2).rewiredPlayer);

        ReInput.DisconnectJoystick(pad);
        ReInput.ConnectJoystick(pad); // Rewired gives it back to slot 2: no second goat
        Assert.Equal(new[] { 1, 2 }, Goats());
        EngineLoop.Run(0.5f);
    }

    [Fact]
    public void ManualRemovalTakesTheLastGoatAutomaticOnlyOneThatLostItsPadAndTheLastLeavingEndsCoop()
    {
        Joystick[] pads = Scene(3);
        Assign(1, 1, 1);
        Press(new GameObject("PauseMenu").AddComponent<UIPauseMenuController>(), "OnCoopButtonPressed");
        Assert.Equal(new[] { 1, 2 }, Goats()); // goat 3 still had its pad
        EngineLoop.Run(2.1f);

        LosePads(1);
        CoopManager.RemovePlayerFromMenu(); // the game's automatic removal
        Assert.Equal(new[] { 2 }, Goats());
        EngineLoop.Run(8.1f, 0.25f);

        int difficultyLoads = DifficultyManager.LoadCount;
        LosePads(2);
        CoopManager.RemovePlayerFromMenu();
        EngineLoop.Run(2.1f);
        Assert.Empty(Goats());
        Assert.False(CoopManager.CoopActive);
        Assert.False(CoopManager.CoopBlockersEnabled);
        Assert.Equal(difficultyLoads + 1, DifficultyManager.LoadCount);
        Assert.True(Slot(0).controllers.hasKeyboard);
        Assert.Equal(pads, Slot(0).controllers.Joysticks);
    }

    [Fact]
    public void RemovalGuard_TwoSecondsAfterAnyRemovalAndEightBetweenAutomaticOnes()
    {
        Scene(3);
        Assign(1, 1, 1);
        CoopManager.RemovePlayerFromMenu(); // every goat still has its pad
        Assert.Equal(new[] { 1, 2, 3 }, Goats());
        LosePads(3);
        CoopManager.RemovePlayerFromMenu();
        Assert.Equal(new[] { 1, 2 }, Goats());

        LosePads(2);
        CoopManager.RemovePlayerFromMenu(); // guarded
        Assert.Equal(new[] { 1, 2 }, Goats());
        EngineLoop.Run(2.1f);
        LosePads(2);
        CoopManager.RemovePlayerFromMenu(); // cooling down
        Assert.Equal(new[] { 1, 2 }, Goats());
        EngineLoop.Run(6f);
        LosePads(2);
        CoopManager.RemovePlayerFromMenu();
        EngineLoop.Run(2.1f);
        Assert.Equal(new[] { 1 }, Goats());
    }

    [Fact]
    public void RemovalGuard_APausePressItSkipsLeavesTheNextAutomaticCallAutomatic()
    {
        Scene(3);
        Assign(1, 1, 1);
        LosePads(3);
        CoopManager.RemovePlayerFromMenu();
        ReInput.ConnectJoystick(); // a new pad brings back a fourth player
        Press(new GameObject("PauseMenu").AddComponent<UIPauseMenuController>(), "OnCoopButtonPressed"); // guarded
        EngineLoop.Run(8.1f, 0.25f);
        CoopManager.RemovePlayerFromMenu(); // every goat still has its pad
        Assert.Equal(new[] { 1, 2, 3 }, Goats());
    }

    [Fact]
    public void KeyboardAndMouseStayWithTheLambAndEachPlayerReadsTheRewiredPlayerOfItsSlot()
    {
        Scene(3);
        Assign(1, 1, 1, 1); // the keyboard offered to co-op too
        Assert.True(Slot(0).controllers.hasKeyboard && !Slot(1).controllers.hasKeyboard);
        LosePads(2);
        CoopManager.RemovePlayerFromMenu(); // the list is now Lamb, 1, 3
        EngineLoop.Run(2.1f);
        Slot(3).controllers.hasKeyboard = true;
        Slot(1).controllers.hasMouse = true;
        Slot(0).controllers.hasKeyboard = false;

        CoopManager.RefreshCoopPlayerRewired();
        Assert.All(PlayerFarming.players, p => Assert.Same(Slot(p.playerID), p.rewiredPlayer));
        Assert.Equal(new[] { true, false, false }, PlayerFarming.players.Select(p => p.canUseKeyboard));
        Assert.True(Slot(0).controllers.hasKeyboard && Slot(0).controllers.hasMouse);
        Assert.All(new[] { 1, 2, 3 }, s => Assert.False(Slot(s).controllers.hasKeyboard || Slot(s).controllers.hasMouse));
    }

    [Fact]
    public void LambHeartbeatGivesASlotThatLostItsPadAFreeOneAndLeavesTheLambsPad()
    {
        Joystick[] pads = Scene(4);
        Assign(-1, 1, 1, 0); // pad 0 with the Lamb, pads 1 and 2 drive goats 1 and 2, pad 3 nobody's
        LosePads(2);
        EngineLoop.Run(0.6f);
        Assert.Equal(new[] { pads[2] }, Slot(2).controllers.Joysticks);
        Assert.Equal(new[] { pads[0] }, Slot(0).controllers.Joysticks);
        Assert.Equal(new[] { 1, 2 }, Goats());
    }

    [Fact]
    public void NextFreeSlot_SkipsSlotsWithAGoatOrAPadOfTheirOwnAndThereIsNoneAtFour()
    {
        Joystick[] pads = Scene(3);
        Assign(1, 1, 1);
        Joystick spare = ReInput.ConnectJoystick();
        Assert.Equal(new[] { 1, 2, 3 }, Goats());
        Assert.DoesNotContain(Enumerable.Range(0, 4), s => Slot(s).controllers.ContainsController(spare));

        CoopManager.Instance.RemoveCoopPlayer(Goat(2)); // its pad keeps slot 2
        ReInput.ConnectJoystick();
        Assert.Equal(new[] { 1, 3 }, Goats());
        LosePads(2);
        Joystick pad = ReInput.ConnectJoystick();
        Assert.Equal(new[] { 1, 2, 3 }, Goats());
        Assert.Equal(new[] { pad }, Slot(2).controllers.Joysticks);
        EngineLoop.Run(0.5f);
    }

    [Fact]
    public void NextFreeSlot_APadBackInTheEmptiedSlotOneGetsItsGoatBack()
    {
        Joystick[] pads = Scene(3);
        Assign(1, 1, 1);
        ReInput.DisconnectJoystick(pads[0]);
        CoopManager.RemovePlayerFromMenu(); // the game's automatic removal
        EngineLoop.Run(2.1f);
        ReInput.ConnectJoystick(pads[0]); // Rewired gives it back to slot 1, and the assign menu spawns its goat
        Assign(1, 1, 1);
        Assert.Equal(new[] { 1, 2, 3 }, Goats());
        Assert.Equal(new[] { pads[0] }, Slot(1).controllers.Joysticks);
        EngineLoop.Run(0.5f);
    }
}
