// Stand-in for the game's co-op manager: spawning and removing the player of a slot, the pause-menu entry
// points and Rewired binding. Two-player game rules: AllPlayerGameObjects is two long until widened, the
// co-op player is slot 1, and players are bound to Rewired players by their place in the player list.
using Lamb.UI;
using Spine.Unity;
using Unify.Input;
using UnityEngine;

public partial class CoopManager
{
    public static Unify.User AddtionalUser;
    public static bool CoopBlockersEnabled;

    public bool IsSpawningOrRemovingPlayer;
    public bool LockedAddRemoveCoopPlayer;

    // The player prefab, kept inactive as a prefab is (out of the scene); every player is a copy of it.
    public GameObject PlayerPrefab;

    // Spawns the player of a slot (slot 0 the Lamb) beside the Lamb, driven by Rewired player `slot`. The
    // player wakes (OnEnable) with its slot and, for slots 0 and 1, its hearts panel already set; a co-op
    // player starts co-op.
    public void SpawnCoopPlayer(int slot, bool animated = true, float delay = -1f)
    {
        if (PlayerPrefab == null) PlayerPrefab = NewPlayer();
        GameObject go = Instantiate(PlayerPrefab);
        AllPlayerGameObjects[slot] = go;
        go.name = "PlayerFarming " + slot;
        PlayerFarming player = go.GetComponent<PlayerFarming>();
        player.playerID = slot;
        player.isLamb = slot == 0;
        player.IsGoat = slot != 0;
        player.rewiredPlayer = RewiredInputManager.GetPlayer(slot);
        if (player.isLamb) PlayerFarming.Instance = player;
        else if (PlayerFarming.Instance != null) go.transform.position = PlayerFarming.Instance.transform.position;
        if (HUD_Manager.Instance != null) HUD_Manager.Instance.Bind(player);
        go.SetActive(true);
        if (slot == 0) return;
        CoopActive = true;
        EnableCoopBlockers(true);
    }

    // The game's player prefab with the parts the game looks up: state, health at full, spells and
    // controller, a collider, the Spine body with its mesh and animator, the camera bone, the co-op marker and the halo.
    private static GameObject NewPlayer()
    {
        GameObject go = new GameObject("Player");
        go.SetActive(false);
        PlayerFarming player = go.AddComponent<PlayerFarming>();
        player.state = go.AddComponent<StateMachine>();
        player.health = go.AddComponent<HealthPlayer>();
        player.health.totalHP = player.health.HP = player.health.PLAYER_TOTAL_HEALTH = player.health.PLAYER_HEALTH = 2f;
        player.playerSpells = go.AddComponent<PlayerSpells>();
        go.AddComponent<PlayerController>();
        go.AddComponent<Collider2D>();
        GameObject spine = Prefab.Part(go.transform, "Spine", typeof(MeshRenderer), typeof(SkeletonAnimation), typeof(SimpleSpineAnimator));
        player.Spine = spine.GetComponent<SkeletonAnimation>();
        player.simpleSpineAnimator = spine.GetComponent<SimpleSpineAnimator>();
        player.CameraBone = Prefab.Part(go.transform, "CameraBone");
        player.CoopIndicatorGoat = Prefab.Part(go.transform, "CoopIndicatorGoat", typeof(RectTransform), typeof(SkeletonGraphic));
        Prefab.Part(go.transform, "Halo", typeof(SpriteRenderer));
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
