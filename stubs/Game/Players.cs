// Stand-in for the game's players: PlayerFarming (one per slot, slot 0 the Lamb), their health, state
// machines and controllers. Two-player game rules.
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

    private void Update() { }

    public static void RefreshPlayersCount()
    {
        playersCount = players.Count;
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
