// Stand-in for the game's interactions: an Interaction is a MonoBehaviour a player activates with
// OnInteract(StateMachine). Each keeps the game's two-player state where the patches widen it.
using System;
using System.Collections;
using System.Collections.Generic;
using Spine;
using UnityEngine;

public partial class StateMachine : MonoBehaviour
{
    public enum State
    {
        Idle,
        Moving,
        InActive,
        CustomAction,
        CustomAction1,
        CustomAnimation,
        Caught,
        ClearRubble,
        CoopJumpingOutOfLevel,
        Dead,
        Death,
        Death_Stop,
        Dieing,
        GetCultFollowerHit,
        InTeleporter,
        KnockOut,
        KnockedOut,
        KnockedOutNew,
        KnockedOutNewDirectional,
        OutOfControl,
        ReadyToCoopRevive,
        Respawning,
        Resurrecting,
        Sermoning,
        SinOnboarding,
        SoulDeath,
        WaitingForShrineInteraction
    }
}

public partial class Interaction : MonoBehaviour
{
    public bool Interactable = true;
    public bool SecondaryInteractable;
    public bool HasChanged;
    public bool LambOnly;
    public bool GoatOnly;
    public StateMachine state;
    public PlayerFarming playerFarming;

    public virtual void OnInteract(StateMachine state)
    {
        this.state = state;
        playerFarming = state != null ? state.GetComponent<PlayerFarming>() : null;
    }
}

public partial class Interaction_TempleAltar : Interaction
{
    public override void OnInteract(StateMachine state) => base.OnInteract(state);

    public GameObject Menu;
    public Collider2D Collider;
    private bool activated;
    private bool activating;
    private bool coopPlayerFrozen;
    private bool interacted;
    private UpgradeSystem.Type forceRitual;

    private void PositionPlayersForSermon() { }

    private IEnumerator TryOnboardSin(Action callback)
    {
        yield return null;
        callback?.Invoke();
    }

    public void DoRitual() { }

    private void DoCancel() { }

    private void ResetSprite(bool value) { }
}

public partial class Interaction_WeaponSelectionPodium : Interaction
{
    public override void OnInteract(StateMachine state) => base.OnInteract(state);

    public bool DestroyOtherWeaponInCoop = true;
    public bool WeaponTaken { get; private set; }
    public bool isCoopPodium;
    public bool Used;
    private bool activated;
    private Interaction_WeaponSelectionPodium CoopPodium;
    private Interaction_WeaponSelectionPodium TwinPodium;
    private bool initialDungeonEnter;
    private bool coopInitialDungeonEnterSet;
    private List<Interaction_WeaponSelectionPodium> otherWeaponOptions = new List<Interaction_WeaponSelectionPodium>();

    public void SetWeapon() { }

    public void SetCurse() { }

    private void OnEnable() { }
}

public partial class Interaction_PlayerClearRubble : Interaction
{
    public override void OnInteract(StateMachine state) => base.OnInteract(state);

    private bool[] buttonDown = new bool[2];
    private List<PlayerFarming> activatingPlayers = new List<PlayerFarming>();

    private void Update() { }

    private IEnumerator DoBuild(PlayerFarming player)
    {
        yield return null;
    }
}

public partial class Interaction_Woodcutting : Interaction
{
    public override void OnInteract(StateMachine state) => base.OnInteract(state);

    private void Update() { }

    private IEnumerator DoBuild(PlayerFarming player)
    {
        yield return null;
    }
}

public partial class Interaction_WoodcuttingRubble : Interaction
{
    public override void OnInteract(StateMachine state) => base.OnInteract(state);

    private void Update() { }

    private IEnumerator DoBuild(PlayerFarming player)
    {
        yield return null;
    }
}

public partial class Interaction_Berries : Interaction
{
    public override void OnInteract(StateMachine state) => base.OnInteract(state);

    private void Update() { }

    private IEnumerator DoBuild(PlayerFarming player)
    {
        yield return null;
    }
}

public partial class Interaction_ClearToxicWaste : Interaction
{
    public override void OnInteract(StateMachine state) => base.OnInteract(state);

    private void Update() { }

    private IEnumerator DoBuild(PlayerFarming player)
    {
        yield return null;
    }
}

public partial class Interaction_TeleporterBase : Interaction
{
    protected IEnumerator SpawnPlayerIE(PlayerFarming playerFarming, Vector3 positionOffset)
    {
        playerFarming.transform.position = transform.position + positionOffset;
        yield return null;
    }
}

public partial class Interaction_BaseTeleporter : Interaction_TeleporterBase
{
    private Material[] PlayerStencilRT = new Material[2];

    private void HandleAnimationStateEvent(TrackEntry trackEntry, Spine.Event e) { }
}

public partial class Interaction_Fishing : Interaction
{
    public override void OnInteract(StateMachine state) => base.OnInteract(state);

    private void Update() { }
}

public partial class Interaction_DropOffItem : Interaction
{
    public void SetOnState(bool on) { }

    public void SetDropOffState(bool inProximity, bool willAccept) { }
}

public partial class Interaction_DLCFurnace : Interaction
{
    public Interaction_DropOffItem dropOffAnimalFurnace;

    public bool CanAddFuel() => true;
}

public partial class Interaction_DLCShrine : Interaction
{
    public override void OnInteract(StateMachine state) => base.OnInteract(state);

    private int[] playerAnimsSet = new int[2];

    private void Update() { }
}

public partial class Interaction_Ranchable : Interaction
{
    public override void OnInteract(StateMachine state) => base.OnInteract(state);

    public enum State
    {
        Default,
        Following,
        LeavingPlayer
    }

    public State CurrentState;

    private void Update() { }

    public string GetLabel() => "";
}

public partial class Interaction_CoopRevive : Interaction { }

public partial class WaterInteraction : MonoBehaviour
{
    public List<Collider2D> playerColliders = new List<Collider2D>();
    public bool inTrigger;
    public string footstepSound;
    public Vector3[] PlayerOldPosition = new Vector3[2];

    private void Update() { }

    private void OnTriggerEnter2D(Collider2D collision) { }

    private void OnTriggerExit2D(Collider2D collision) { }
}
