// Stand-in for the game's interactions: an Interaction is a MonoBehaviour a player activates with
// OnInteract(StateMachine). Each keeps the game's two-player state (arrays two long, indexes taken
// from PlayerFarming.players), so a third player overflows it where the patches widen or guard it.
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
    public GameObject Menu;
    public Collider2D Collider;
    public int SermonsGiven;
    public UpgradeSystem.Type? RitualOffered;
    public bool SpriteLit;
    private bool activated;
    private bool activating;
    private bool coopPlayerFrozen;
    private bool interacted;
    private UpgradeSystem.Type forceRitual;
    // Where the Lamb and the goat stand for a sermon, and where they stood before.
    private static readonly Vector3[] SermonOffsets = { new Vector3(0f, -1f, 0f), new Vector3(1f, -1.5f, 0f) };
    private readonly Vector3[] playerStartPositions = new Vector3[2];

    // At the altar the whole party waits while the Lamb and the goat take their places.
    public override void OnInteract(StateMachine state)
    {
        base.OnInteract(state);
        activated = true;
        interacted = true;
        if (Collider != null) Collider.enabled = false;
        foreach (PlayerFarming player in PlayerFarming.players)
        {
            player.state.CURRENT_STATE = StateMachine.State.WaitingForShrineInteraction;
            player.state.LockStateChanges = true;
        }
        PositionPlayersForSermon();
        Menu.SetActive(true);
    }

    private void PositionPlayersForSermon()
    {
        for (int i = 0; i < PlayerFarming.players.Count; i++)
        {
            PlayerFarming player = PlayerFarming.players[i];
            playerStartPositions[i] = player.transform.position;
            player.transform.position = transform.position + SermonOffsets[i];
            player.state.CURRENT_STATE = StateMachine.State.Sermoning;
            if (i > 0) player.Spine.AnimationState.SetAnimation(0, "sermons/second-player", true);
        }
    }

    // Preaching: the sin onboarding may come first, then the sermon.
    public void DoSermon() => StartCoroutine(TryOnboardSin(() => SermonsGiven++));

    // Once pleasure can be revealed, the onboarding cinematic puts the Lamb and the goat on their marks.
    private IEnumerator TryOnboardSin(Action callback)
    {
        DataManager data = DataManager.Instance;
        bool pleasureKnown = data.PleasureRevealed && (UpgradeSystem.GetUnlocked(UpgradeSystem.Type.Ritual_TheShatteredShrines)
            || UpgradeSystem.GetUnlocked(UpgradeSystem.Type.Ritual_TheBrokenSilkCowl));
        if (data.BossesCompleted.Count >= 3 && !pleasureKnown && Ritual.FollowerToAttendSermon.Count > 0 && UpgradeSystem.GetUnlocked(UpgradeSystem.Type.Building_Sermons))
        {
            for (int i = 0; i < PlayerFarming.players.Count; i++)
            {
                PlayerFarming.players[i].transform.position = transform.position + SermonOffsets[i];
                PlayerFarming.players[i].state.CURRENT_STATE = StateMachine.State.SinOnboarding;
            }
            yield return new WaitForSeconds(1f);
            data.PleasureRevealed = true;
        }
        callback?.Invoke();
    }

    // The ritual menu: a forced ritual is the one offered.
    public void DoRitual() => RitualOffered = forceRitual;

    // Leaving the altar: the menu closes and each player goes back to where it stood.
    private void DoCancel()
    {
        Menu.SetActive(false);
        activated = false;
        if (Collider != null) Collider.enabled = true;
        ResetSprite(true);
        for (int i = 0; i < PlayerFarming.players.Count; i++)
        {
            PlayerFarming player = PlayerFarming.players[i];
            player.state.LockStateChanges = false;
            player.state.CURRENT_STATE = StateMachine.State.Idle;
            player.transform.position = playerStartPositions[i];
        }
    }

    private void ResetSprite(bool value) => SpriteLit = value;
}

// A weapon (or curse) podium. In co-op the game pairs the Lamb's podium with a co-op podium for the goat;
// taking one weapon removes the other options.
public partial class Interaction_WeaponSelectionPodium : Interaction
{
    public bool DestroyOtherWeaponInCoop = true;
    public bool WeaponTaken { get; private set; }
    public bool isCoopPodium;
    public bool Used;
    public EquipmentType Type;
    private bool activated;
    private Interaction_WeaponSelectionPodium CoopPodium;
    private Interaction_WeaponSelectionPodium TwinPodium;
    private bool initialDungeonEnter;
    private bool coopInitialDungeonEnterSet;
    private Interaction_WeaponSelectionPodium[] otherWeaponOptions = new Interaction_WeaponSelectionPodium[0];

    public void SetWeapon() => Type = EquipmentType.Sword;

    public void SetCurse() => Type = EquipmentType.Fireball;

    // The co-op podium is the goat's; the podium paired with it is the Lamb's.
    private void OnEnable()
    {
        GoatOnly = isCoopPodium;
        LambOnly = TwinPodium != null && !isCoopPodium;
    }

    public override void OnInteract(StateMachine state)
    {
        base.OnInteract(state);
        if (activated || (LambOnly && !playerFarming.isLamb) || (GoatOnly && playerFarming.isLamb)) return;
        activated = true;
        Used = true;
        WeaponTaken = true;
        Interactable = false;
        if (DestroyOtherWeaponInCoop)
            foreach (Interaction_WeaponSelectionPodium other in otherWeaponOptions)
                if (other != null) Destroy(other.gameObject);
    }
}

// Work the players share: each swing is a DoBuild coroutine; buttonDown holds, by list index, who swings,
// so a third player's index overflows it.
internal static class WorkSwing
{
    public static void Press(bool[] buttonDown, PlayerFarming player) => buttonDown[PlayerFarming.players.IndexOf(player)] = true;

    // The players holding the button stay in the swing.
    public static void Hold(bool[] buttonDown)
    {
        for (int i = 0; i < PlayerFarming.players.Count; i++)
            if (buttonDown[i]) PlayerFarming.players[i].state.CURRENT_STATE = StateMachine.State.CustomAction1;
    }

    public static void Release(bool[] buttonDown, PlayerFarming player)
    {
        buttonDown[PlayerFarming.players.IndexOf(player)] = false;
        player.state.CURRENT_STATE = StateMachine.State.Idle;
    }
}

public partial class Interaction_PlayerClearRubble : Interaction
{
    public float HitDuration = 0.5f;
    public int Hits;
    private bool[] buttonDown = new bool[2];
    private List<PlayerFarming> activatingPlayers = new List<PlayerFarming>();

    public override void OnInteract(StateMachine state)
    {
        base.OnInteract(state);
        if (activatingPlayers.Contains(playerFarming)) return;
        activatingPlayers.Add(playerFarming);
        WorkSwing.Press(buttonDown, playerFarming);
        StartCoroutine(DoBuild(playerFarming));
    }

    private void Update() => WorkSwing.Hold(buttonDown);

    private IEnumerator DoBuild(PlayerFarming player)
    {
        yield return new WaitForSeconds(HitDuration);
        buttonDown[PlayerFarming.players.IndexOf(player)] = false;
        activatingPlayers.Remove(player);
        player.state.CURRENT_STATE = StateMachine.State.Idle;
        Hits++;
    }
}

public partial class Interaction_Woodcutting : Interaction
{
    public float HitDuration = 0.5f;
    public int Hits;
    private bool[] buttonDown = new bool[2];

    public override void OnInteract(StateMachine state)
    {
        base.OnInteract(state);
        WorkSwing.Press(buttonDown, playerFarming);
        StartCoroutine(DoBuild(playerFarming));
    }

    private void Update() => WorkSwing.Hold(buttonDown);

    private IEnumerator DoBuild(PlayerFarming player)
    {
        yield return new WaitForSeconds(HitDuration);
        WorkSwing.Release(buttonDown, player);
        Hits++;
    }
}

public partial class Interaction_WoodcuttingRubble : Interaction
{
    public float HitDuration = 0.5f;
    public int Hits;
    private bool[] buttonDown = new bool[2];

    public override void OnInteract(StateMachine state)
    {
        base.OnInteract(state);
        WorkSwing.Press(buttonDown, playerFarming);
        StartCoroutine(DoBuild(playerFarming));
    }

    private void Update() => WorkSwing.Hold(buttonDown);

    private IEnumerator DoBuild(PlayerFarming player)
    {
        yield return new WaitForSeconds(HitDuration);
        WorkSwing.Release(buttonDown, player);
        Hits++;
    }
}

public partial class Interaction_Berries : Interaction
{
    public float HitDuration = 0.5f;
    public int Hits;
    private bool[] buttonDown = new bool[2];

    public override void OnInteract(StateMachine state)
    {
        base.OnInteract(state);
        WorkSwing.Press(buttonDown, playerFarming);
        StartCoroutine(DoBuild(playerFarming));
    }

    private void Update() => WorkSwing.Hold(buttonDown);

    private IEnumerator DoBuild(PlayerFarming player)
    {
        yield return new WaitForSeconds(HitDuration);
        WorkSwing.Release(buttonDown, player);
        Hits++;
    }
}

public partial class Interaction_ClearToxicWaste : Interaction
{
    public float HitDuration = 0.5f;
    public int Hits;
    private bool[] buttonDown = new bool[2];

    public override void OnInteract(StateMachine state)
    {
        base.OnInteract(state);
        WorkSwing.Press(buttonDown, playerFarming);
        StartCoroutine(DoBuild(playerFarming));
    }

    private void Update() => WorkSwing.Hold(buttonDown);

    private IEnumerator DoBuild(PlayerFarming player)
    {
        yield return new WaitForSeconds(HitDuration);
        WorkSwing.Release(buttonDown, player);
        Hits++;
    }
}

public partial class Interaction_TeleporterBase : Interaction
{
    // Where the Lamb and the goat step out of a teleporter.
    private static readonly Vector3[] PlayerOffsets = { new Vector3(-0.75f, 0f, 0f), new Vector3(0.75f, 0f, 0f) };

    // Brings every player out: the Lamb on the left, the goat on the right.
    public void SpawnPlayers()
    {
        foreach (PlayerFarming player in PlayerFarming.players)
            StartCoroutine(SpawnPlayerIE(player, player.isLamb ? PlayerOffsets[0] : PlayerOffsets[1]));
    }

    protected IEnumerator SpawnPlayerIE(PlayerFarming playerFarming, Vector3 positionOffset)
    {
        playerFarming.transform.position = transform.position + positionOffset;
        yield return null;
    }
}

public partial class Interaction_BaseTeleporter : Interaction_TeleporterBase
{
    public Material PlayerMaterial = new Material();
    private Material[] PlayerStencilRT = { new Material(), new Material() };

    // The Spine "hide" event: each player is held, its mesh hidden and drawn through its own stencil.
    private void HandleAnimationStateEvent(TrackEntry trackEntry, Spine.Event e)
    {
        if (e.Data.Name != "hide") return;
        for (int i = 0; i < PlayerFarming.players.Count; i++)
        {
            PlayerFarming player = PlayerFarming.players[i];
            player.state.LockStateChanges = true;
            player.Spine.GetComponent<MeshRenderer>().enabled = false;
            player.Spine.CustomMaterialOverride[PlayerMaterial] = PlayerStencilRT[i];
        }
    }
}

// Fishing: the players present share the spot, one line per player slot.
public partial class Interaction_Fishing : Interaction
{
    public int PlayersFishing;
    private bool[] casting = new bool[2];

    public override void OnInteract(StateMachine state)
    {
        base.OnInteract(state);
        PlayersFishing = PlayerFarming.playersCount;
        for (int i = 0; i < PlayerFarming.players.Count; i++)
            casting[PlayerFarming.players[i].playerID] = true;
    }

    // The players with a line out are held in the cast.
    private void Update()
    {
        foreach (PlayerFarming player in PlayerFarming.players)
            if (casting[player.playerID]) player.state.CURRENT_STATE = StateMachine.State.CustomAction;
    }
}

public partial class Interaction_DropOffItem : Interaction
{
    public bool On;
    public bool InProximity;
    public bool WillAccept;

    public void SetOnState(bool on) => On = on;

    public void SetDropOffState(bool inProximity, bool willAccept)
    {
        InProximity = inProximity;
        WillAccept = willAccept;
    }
}

public partial class Interaction_DLCFurnace : Interaction
{
    public Interaction_DropOffItem dropOffAnimalFurnace;
    public int Fuel;
    public int MaxFuel = 3;

    public bool CanAddFuel() => Fuel < MaxFuel;
}

// The DLC shrine: a player who prays is held there; each player's prayer animation is set once a visit.
public partial class Interaction_DLCShrine : Interaction
{
    private int[] playerAnimsSet = new int[2];

    public override void OnInteract(StateMachine state)
    {
        base.OnInteract(state);
        playerAnimsSet[PlayerFarming.players.IndexOf(playerFarming)] = 1;
        playerFarming.state.CURRENT_STATE = StateMachine.State.WaitingForShrineInteraction;
    }

    // A player who left the shrine may pray again.
    private void Update()
    {
        for (int i = 0; i < PlayerFarming.players.Count; i++)
            if (PlayerFarming.players[i].state.CURRENT_STATE != StateMachine.State.WaitingForShrineInteraction) playerAnimsSet[i] = 0;
    }
}

// A ranch animal: a player takes it along (one following animal per player slot) and lets it go again;
// a following animal can be fed to the ranch's furnace, if one is built.
public partial class Interaction_Ranchable : Interaction
{
    public enum State
    {
        Default,
        Following,
        LeavingPlayer
    }

    public State CurrentState;
    public StructuresData.Ranchable_Animal Animal = new StructuresData.Ranchable_Animal();
    public Interaction_DLCFurnace furnace;

    public override void OnInteract(StateMachine state)
    {
        base.OnInteract(state);
        if (CurrentState == State.Following)
        {
            DataManager.Instance.FollowingPlayerAnimals[playerFarming.playerID] = null;
            playerFarming = null;
            CurrentState = State.LeavingPlayer;
            return;
        }
        DataManager.Instance.FollowingPlayerAnimals[playerFarming.playerID] = Animal;
        CurrentState = State.Following;
    }

    // The furnace's drop-off lights up while a following animal would be taken as fuel.
    private void Update()
    {
        if (CurrentState != State.Following) return;
        bool willAccept = furnace.CanAddFuel();
        furnace.dropOffAnimalFurnace.SetOnState(willAccept);
        furnace.dropOffAnimalFurnace.SetDropOffState(true, willAccept);
    }

    public string GetLabel() => CurrentState == State.Default ? "Take along" : "P" + (playerFarming.playerID + 1) + "'s animal";
}

public partial class Interaction_CoopRevive : Interaction { }

// Water the players wade through: it keeps each player's last position and the footstep sound while anyone is in.
public partial class WaterInteraction : MonoBehaviour
{
    public List<Collider2D> playerColliders = new List<Collider2D>();
    public bool inTrigger;
    public string footstepSound;
    public Vector3[] PlayerOldPosition = new Vector3[2];

    private void Update()
    {
        if (!inTrigger) return;
        for (int i = 0; i < PlayerFarming.players.Count; i++)
            PlayerOldPosition[i] = PlayerFarming.players[i].transform.position;
    }

    private void OnTriggerEnter2D(Collider2D collision)
    {
        PlayerFarming player = collision.GetComponent<PlayerFarming>();
        if (player == null) return;
        playerColliders.Add(collision);
        PlayerOldPosition[player.playerID] = player.transform.position;
        inTrigger = true;
        AudioManager.Instance.playerFootstepOverride = footstepSound;
    }

    private void OnTriggerExit2D(Collider2D collision)
    {
        playerColliders.Remove(collision);
        inTrigger = false;
        AudioManager.Instance.playerFootstepOverride = "";
    }
}
