// Stand-in for the game's revive, run and room flow: waking knocked-out players, the co-op manager's
// start, a new run and placing the players.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public partial class CoopManager
{
    private void Start() { }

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
}

public partial class PlayerFarming
{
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
