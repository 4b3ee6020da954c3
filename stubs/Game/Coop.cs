// Stand-in for the game's co-op manager: spawning and removing the goat of a slot, the pause-menu entry
// points and Rewired binding. Two-player game rules: AllPlayerGameObjects is two long until widened.
using Unify.Input;
using UnityEngine;

public partial class CoopManager
{
    public static Unify.User AddtionalUser;
    public static bool CoopBlockersEnabled;

    public bool IsSpawningOrRemovingPlayer;
    public bool LockedAddRemoveCoopPlayer;

    // The prefab a goat is cloned from; the Lamb's object when none is set.
    public GameObject PlayerPrefab;

    // Spawns the player of a slot: a clone of the player prefab beside the Lamb.
    public void SpawnCoopPlayer(int slot, bool animated = true, float delay = -1f)
    {
        GameObject source = PlayerPrefab != null ? PlayerPrefab : PlayerFarming.Instance?.gameObject;
        GameObject go = source != null ? Instantiate(source) : new GameObject("Player");
        go.name = "PlayerFarming " + slot;
        PlayerFarming player = go.GetComponent<PlayerFarming>() ?? go.AddComponent<PlayerFarming>();
        player.playerID = slot;
        player.isLamb = slot == 0;
        player.IsGoat = slot != 0;
        player.rewiredPlayer = RewiredInputManager.GetPlayer(slot);
        AllPlayerGameObjects[slot] = go;
        go.SetActive(true);
        CoopActive = PlayerFarming.playersCount > 1;
    }

    public void RemoveCoopPlayer(PlayerFarming playerFarming, bool handleCameraFocus = true, bool handleBuildings = true, bool ignoreOnPlayerRemoved = false)
    {
        if (playerFarming == null) return;
        if (playerFarming.playerID < AllPlayerGameObjects.Length)
            AllPlayerGameObjects[playerFarming.playerID] = null;
        PlayerFarming.players.Remove(playerFarming);
        PlayerFarming.RefreshPlayersCount();
        Destroy(playerFarming.gameObject);
        CoopActive = PlayerFarming.playersCount > 1;
    }

    public static void AddPlayerFromMenu()
    {
        Instance.SpawnCoopPlayer(1);
        RefreshCoopPlayerRewired();
    }

    public static void RemovePlayerFromMenu()
    {
        if (PlayerFarming.players.Count > 1)
            Instance.RemoveCoopPlayer(PlayerFarming.players[PlayerFarming.players.Count - 1]);
    }

    public static void RefreshCoopPlayerRewired()
    {
        foreach (PlayerFarming player in PlayerFarming.players)
            player.rewiredPlayer = RewiredInputManager.GetPlayer(player.playerID);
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
