// Stand-in for the game's co-op manager: spawning and removing the player of a slot, the pause-menu entry
// points and Rewired binding. Two-player game rules: AllPlayerGameObjects is two long until widened, the
// co-op player is slot 1, and players are bound to Rewired players by their place in the player list.
using Lamb.UI;
using Unify.Input;
using UnityEngine;

public partial class CoopManager
{
    public static Unify.User AddtionalUser;
    public static bool CoopBlockersEnabled;

    public bool IsSpawningOrRemovingPlayer;
    public bool LockedAddRemoveCoopPlayer;

    // The player prefab, kept inactive as a prefab is (out of the scene); without one a plain player is built.
    public GameObject PlayerPrefab;

    // Spawns the player of a slot (slot 0 the Lamb) beside the Lamb, driven by Rewired player `slot`. The
    // player wakes (OnEnable) with its slot already set; a co-op player starts co-op.
    public void SpawnCoopPlayer(int slot, bool animated = true, float delay = -1f)
    {
        GameObject go = PlayerPrefab != null ? Instantiate(PlayerPrefab) : NewPlayer();
        AllPlayerGameObjects[slot] = go;
        go.name = "PlayerFarming " + slot;
        PlayerFarming player = go.GetComponent<PlayerFarming>();
        player.playerID = slot;
        player.isLamb = slot == 0;
        player.IsGoat = slot != 0;
        player.rewiredPlayer = RewiredInputManager.GetPlayer(slot);
        if (player.isLamb) PlayerFarming.Instance = player;
        else if (PlayerFarming.Instance != null) go.transform.position = PlayerFarming.Instance.transform.position;
        go.SetActive(true);
        if (slot == 0) return;
        CoopActive = true;
        EnableCoopBlockers(true);
    }

    // A player at full health, not yet awake.
    private static GameObject NewPlayer()
    {
        GameObject go = new GameObject("Player");
        go.SetActive(false);
        PlayerFarming player = go.AddComponent<PlayerFarming>();
        player.state = go.AddComponent<StateMachine>();
        player.health = go.AddComponent<HealthPlayer>();
        player.health.totalHP = player.health.HP = 2f;
        return go;
    }

    // The player leaves its slot; its pads stay with its Rewired player.
    public void RemoveCoopPlayer(PlayerFarming playerFarming, bool handleCameraFocus = true, bool handleBuildings = true, bool ignoreOnPlayerRemoved = false)
    {
        if (playerFarming == null) return;
        if (playerFarming.playerID < AllPlayerGameObjects.Length && AllPlayerGameObjects[playerFarming.playerID] == playerFarming.gameObject)
            AllPlayerGameObjects[playerFarming.playerID] = null;
        Destroy(playerFarming.gameObject);
    }

    // Alone, the assign menu opens; when it closes in co-op, user 1 becomes the additional user.
    public static void AddPlayerFromMenu()
    {
        if (PlayerFarming.playersCount >= 2) return;
        UICoopAssignController menu = MonoSingleton<UIManager>.Instance.ShowCoopAssignMenu();
        menu.OnHidden += () =>
        {
            if (CoopActive) AddtionalUser = Unify.UserHelper.GetPlayer(1);
        };
    }

    // The co-op player (slot 1) leaves and the game goes back to solo.
    public static void RemovePlayerFromMenu()
    {
        GameObject coop = AllPlayerGameObjects[1];
        if (coop != null) Instance.RemoveCoopPlayer(coop.GetComponent<PlayerFarming>());
        Unify.UserHelper.DisengagePlayer(1);
        CoopActive = false;
        EnableCoopBlockers(false, true);
        DifficultyManager.LoadCurrentDifficulty();
    }

    // Each player reads the Rewired player of its place in the list.
    public static void RefreshCoopPlayerRewired()
    {
        for (int i = 0; i < PlayerFarming.players.Count; i++)
        {
            PlayerFarming player = PlayerFarming.players[i];
            player.rewiredPlayer = RewiredInputManager.GetPlayer(i);
            player.canUseKeyboard = player.rewiredPlayer.controllers.hasKeyboard;
        }
    }

    public static void EnableCoopBlockers(bool enable, bool instant = false)
    {
        CoopBlockersEnabled = enable;
    }

    // The game drops the co-op player whose platform user or pad went away.
    private static void OnPlayerUserChanged(int playerNo, Unify.User user)
    {
        if (user == null && Instance != null && playerNo < AllPlayerGameObjects.Length && AllPlayerGameObjects[playerNo] != null)
            Instance.RemoveCoopPlayer(AllPlayerGameObjects[playerNo].GetComponent<PlayerFarming>());
    }

    private static void OnPlayerGamePadChanged(int playerNo, Unify.User user) => OnPlayerUserChanged(playerNo, user);
}
