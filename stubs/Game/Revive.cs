// Stand-in for the game's revive, run and room flow: knocking out and waking players, the co-op
// manager's start, a new run, placing the players, and the game manager's camera group and timers.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public partial class CoopManager
{
    private void Start() { }

    // A player at 0 HP in co-op goes down: knocked out and untouchable. It falls for a second, then its
    // revive prompt shows. The fall doesn't look whether the player was woken meanwhile: in the two-player
    // game only the prompt wakes a player, and the prompt comes after the fall.
    public void KnockOutPlayer(PlayerFarming playerFarming)
    {
        playerFarming.health.HP = 0f;
        playerFarming.health.untouchable = true;
        playerFarming.IsKnockedOut = true;
        playerFarming.state.CURRENT_STATE = StateMachine.State.KnockedOut;
        RevivePrompt(playerFarming).enabled = false;
        playerFarming.StartCoroutine(FallRoutine(playerFarming));
    }

    private static IEnumerator FallRoutine(PlayerFarming playerFarming)
    {
        yield return new WaitForSeconds(1f);
        RevivePrompt(playerFarming).enabled = true;
    }

    // The prompt other players revive a knocked-out player with; made the first time it is needed.
    private static Interaction_CoopRevive RevivePrompt(PlayerFarming playerFarming) =>
        playerFarming.GetComponent<Interaction_CoopRevive>() ?? playerFarming.gameObject.AddComponent<Interaction_CoopRevive>();

    // A knocked-out player wakes at the given health (up to its capacity), its prompt goes and it gets
    // up: it stays down for a second, then stands, no longer knocked out or untouchable. A get-up cut
    // short by another state never finishes.
    public static void WakeKnockedOutPlayer(PlayerFarming playerFarming, float wakeUpHealth = 1f, PlayerFarming playerWhoIsReviving = null)
    {
        if (playerFarming == null || !playerFarming.IsKnockedOut) return;
        playerFarming.health.HP = Mathf.Min(wakeUpHealth, playerFarming.health.totalHP);
        RevivePrompt(playerFarming).enabled = false;
        playerFarming.StartCoroutine(GetUpRoutine(playerFarming));
    }

    private static IEnumerator GetUpRoutine(PlayerFarming playerFarming)
    {
        StateMachine.State down = playerFarming.state.CURRENT_STATE;
        yield return new WaitForSeconds(1f);
        if (playerFarming.state.CURRENT_STATE != down) yield break;
        playerFarming.IsKnockedOut = false;
        playerFarming.health.untouchable = false;
        playerFarming.state.CURRENT_STATE = StateMachine.State.Idle;
    }

    // Every knocked-out player wakes, at 1 HP.
    public static void WakeAllKnockedOutPlayers()
    {
        foreach (PlayerFarming player in PlayerFarming.players.ToArray())
            if (player.IsKnockedOut) WakeKnockedOutPlayer(player);
    }

    public static void WakeAllKnockedOutPlayersWithHealth(float wakeUpHealth)
    {
        foreach (PlayerFarming player in PlayerFarming.players.ToArray())
            if (player.IsKnockedOut) WakeKnockedOutPlayer(player, wakeUpHealth);
    }

    public static void ResetMainPlayerOnConversationEnd(bool SetPlayerToIdle = true, bool ShowHUD = true)
    {
        if (SetPlayerToIdle && PlayerFarming.Instance != null)
            PlayerFarming.Instance.state.CURRENT_STATE = StateMachine.State.Idle;
    }
}

public partial class PlayerFarming
{
    // Places the players at a spot, each one a step further along when incrementing.
    public static void PositionAllPlayers(Vector3 pos, bool increment = true)
    {
        for (int i = 0; i < players.Count; i++)
            players[i].transform.position = pos + (increment ? new Vector3(i, 0f, 0f) : Vector3.zero);
    }
}

public partial class GameManager
{
    private static GameManager _instance;
    public readonly List<GameObject> CameraTargets = new List<GameObject>();

    public static GameManager GetInstance() => _instance;

    private void Awake() => _instance = this;

    // A new run starts from the base.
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
