// Stand-in for the game's players and co-op: PlayerFarming (one per slot, slot 0 the Lamb), the co-op
// manager that spawns and removes goats, their health and state machines. Two-player game rules.
using System;
using System.Collections;
using System.Collections.Generic;
using Rewired;
using Spine.Unity;
using Unify.Input;
using UnityEngine;

public partial class PlayerFarming
{
    public int playerID;
    public bool isLamb;
    public bool IsGoat;
    public bool canUseKeyboard;
    public bool GoToAndStopping;
    public bool StartComplete;
    public StateMachine state;
    public HealthPlayer health;
    public SkeletonAnimation Spine;
    public SimpleSpineAnimator simpleSpineAnimator;
    public HUD_Hearts hudHearts;
    public PlayerSpells playerSpells;
    public GameObject CameraBone;
    public GameObject CoopIndicatorGoat;
    public Player rewiredPlayer;
    public List<TarotCards.TarotCard> RunTrinkets = new List<TarotCards.TarotCard>();
    public Action OnCrownReturn;

    public bool IsKnockedOut;

    private void OnEnable()
    {
        if (!players.Contains(this)) players.Add(this);
        RefreshPlayersCount();
    }

    private void OnDisable()
    {
        players.Remove(this);
        RefreshPlayersCount();
    }

    private void Start()
    {
        SetSkin();
        StartComplete = true;
    }

    private void Update() { }

    public void SetSkin()
    {
        if (Spine != null && Spine.skeleton != null)
            Spine.skeleton.SetSkin(isLamb ? "Lamb" : "Goat");
    }

    public static void RefreshPlayersCount()
    {
        playersCount = players.Count;
    }

    public static void PositionAllPlayers(Vector3 pos, bool increment = true)
    {
        for (int i = 0; i < players.Count; i++)
            players[i].transform.position = pos + (increment ? new Vector3(i, 0f, 0f) : Vector3.zero);
    }

    public void CustomAnimationWithCallback(string animation, bool loop, Action callback)
    {
        state.CURRENT_STATE = StateMachine.State.CustomAnimation;
        callback?.Invoke();
    }
}

// Damage immunity timers the player's controller keeps after a hit or a revive.
public partial class PlayerController : MonoBehaviour
{
    public float untouchableTimer;
    public float invincibleTimer;
    public float immuneToProjectilesTimer;
    public float untouchableTimerFlash;
}

public partial class PlayerSpells : MonoBehaviour
{
    public FaithAmmo faithAmmo;
}

public partial class HealthPlayer : Health
{
    public float PLAYER_HEALTH;
    public float PLAYER_TOTAL_HEALTH;
    public float BlueHearts;
    public float BlackHearts;
    public float SpiritHearts;

    public float CurrentHP
    {
        get => HP;
        set => HP = value;
    }
}

public partial class Health
{
    public static List<Health> team2 = new List<Health>();

    public bool invincible;
    public bool untouchable;
    public bool IgnoreProjectiles;
    public bool InStasis;

    public void ClearAllStasisEffects() => InStasis = false;
}

public partial class StateMachine
{
    public State CURRENT_STATE;
    public bool LockStateChanges;
}

public partial class CoopManager
{
    public static Unify.User AddtionalUser;
    public static bool CoopBlockersEnabled;

    public bool IsSpawningOrRemovingPlayer;
    public bool LockedAddRemoveCoopPlayer;

    // The prefab a goat is cloned from; the Lamb's object when none is set.
    public GameObject PlayerPrefab;

    private void Start() { }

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

    public static void WakeKnockedOutPlayer(PlayerFarming playerFarming, float wakeUpHealth = 1f, PlayerFarming playerWhoIsReviving = null)
    {
        if (playerFarming == null) return;
        playerFarming.health.CurrentHP = wakeUpHealth;
        playerFarming.IsKnockedOut = false;
        playerFarming.state.CURRENT_STATE = StateMachine.State.Idle;
    }

    public static void WakeAllKnockedOutPlayers()
    {
        WakeAllKnockedOutPlayersWithHealth(1f);
    }

    public static void WakeAllKnockedOutPlayersWithHealth(float wakeUpHealth)
    {
        foreach (PlayerFarming player in PlayerFarming.players.ToArray())
            if (player.IsKnockedOut)
                WakeKnockedOutPlayer(player, wakeUpHealth);
    }

    public static void ResetMainPlayerOnConversationEnd(bool SetPlayerToIdle = true, bool ShowHUD = true)
    {
        if (SetPlayerToIdle && PlayerFarming.Instance != null)
            PlayerFarming.Instance.state.CURRENT_STATE = StateMachine.State.Idle;
    }

    // The game drops the co-op player whose platform user or pad went away.
    private static void OnPlayerUserChanged(int playerNo, Unify.User user)
    {
        if (user == null && Instance != null && playerNo < AllPlayerGameObjects.Length && AllPlayerGameObjects[playerNo] != null)
            Instance.RemoveCoopPlayer(AllPlayerGameObjects[playerNo].GetComponent<PlayerFarming>());
    }

    private static void OnPlayerGamePadChanged(int playerNo, Unify.User user) => OnPlayerUserChanged(playerNo, user);
}

public partial class GameManager
{
    private static GameManager _instance;
    public readonly List<GameObject> CameraTargets = new List<GameObject>();

    public static GameManager GetInstance() => _instance;

    private void Awake() => _instance = this;

    public static void NewRun(string place = "", bool inDungeon = false) { }

    public void AddToCamera(GameObject target, float weight = 1f)
    {
        if (!CameraTargets.Contains(target)) CameraTargets.Add(target);
    }

    public bool CameraContains(GameObject target) => CameraTargets.Contains(target);

    public Coroutine WaitForSeconds(float seconds, Action callback) => StartCoroutine(Wait(seconds, callback));

    private static IEnumerator Wait(float seconds, Action callback)
    {
        yield return new WaitForSeconds(seconds);
        callback?.Invoke();
    }
}

public static partial class LetterBox
{
    public static bool IsPlaying;
}

public partial class SimpleSpineAnimator : MonoBehaviour
{
    public void UpdateAnimFromState() { }
}

public partial class TarotCards
{
    public partial class TarotCard { }
}
