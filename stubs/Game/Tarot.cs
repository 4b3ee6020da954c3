// Stand-in for the game's tarot interactions (tarot room, single tarot card, random-tarot shrine), the
// chest and its reward drop, inventory pickups and the UI navigator's input lock: plain state, and each
// routine draws a card and gives it to its player through DelayEffectsRoutine. Two-player game rules: in
// co-op the room and the shrine also grant the card not chosen (the discard) to the chooser's partner,
// the other of players[0] and players[1].
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public partial class PlayerFarming
{
    public static PlayerFarming GetPlayerFarmingComponent(GameObject gameObject) => gameObject.GetComponent<PlayerFarming>();
}

// The tarot room: the chooser's partner gets the discard, then the chooser gets the chosen card.
public partial class Interaction_Tarot : Interaction
{
    public bool Activated;

    public override void OnInteract(StateMachine state)
    {
        base.OnInteract(state);
        if (Activated) return;
        Activated = true;
        StartCoroutine(DoRoutine());
    }

    private IEnumerator DoRoutine()
    {
        if (PlayerFarming.playersCount > 1)
            yield return DelayEffectsRoutine(new TarotCards.TarotCard(), 1f, PlayerFarming.players[PlayerFarming.players[0] == playerFarming ? 1 : 0]);
        yield return DelayEffectsRoutine(new TarotCards.TarotCard(), 1f, playerFarming);
    }

    // A null player throws, as the game's trinket grant does.
    public IEnumerator DelayEffectsRoutine(TarotCards.TarotCard card, float delay, PlayerFarming playerFarming)
    {
        yield return new WaitForSeconds(delay);
        playerFarming.RunTrinkets.Add(card);
    }

    private void OnDisable() { }
}

// A single card lying in the room: the game hands it to the main player (PlayerFarming.Instance) rather
// than to the one who picked it up (the tarot addon rebinds it "even when the game passes another player").
public partial class Interaction_TarotCard : Interaction
{
    public bool Activated;
    public TarotCards.TarotCard Card = new TarotCards.TarotCard();

    public override void OnInteract(StateMachine state)
    {
        base.OnInteract(state);
        if (Activated) return;
        Activated = true;
        StartCoroutine(DoRoutine());
    }

    private IEnumerator DoRoutine()
    {
        yield return DelayEffectsRoutine(Card, 0.5f, PlayerFarming.Instance);
    }

    public IEnumerator DelayEffectsRoutine(TarotCards.TarotCard card, float delay, PlayerFarming playerFarming)
    {
        yield return new WaitForSeconds(delay);
        playerFarming.RunTrinkets.Add(card);
    }

    private void OnDisable() { }
}

public partial class Shrines : Interaction
{
    public enum ShrineType
    {
        NONE,
        RANDOM_TAROT_CARD
    }

    public ShrineType TypeOfShrine;

    public override void OnInteract(StateMachine state)
    {
        base.OnInteract(state);
        if (TypeOfShrine == ShrineType.RANDOM_TAROT_CARD) StartCoroutine(DrawCardRoutine(playerFarming));
    }

    // As the room: the partner's discard, then the drawn card.
    private IEnumerator DrawCardRoutine(PlayerFarming playerFarming)
    {
        if (PlayerFarming.playersCount > 1)
            yield return DelayEffectsRoutine(new TarotCards.TarotCard(), 1f, PlayerFarming.players[PlayerFarming.players[0] == playerFarming ? 1 : 0]);
        yield return DelayEffectsRoutine(new TarotCards.TarotCard(), 1f, playerFarming);
    }

    public IEnumerator DelayEffectsRoutine(TarotCards.TarotCard card, float delay, PlayerFarming playerFarming)
    {
        yield return new WaitForSeconds(delay);
        playerFarming.RunTrinkets.Add(card);
    }

    private void OnDisable() { }
}

// The room's chest: opening it rolls a reward from its pool and drops it at the chest.
public partial class Interaction_Chest : Interaction
{
    public static Interaction_Chest Instance;
    public bool Activated;
    public List<InventoryItem.ITEM_TYPE> RewardPool = new List<InventoryItem.ITEM_TYPE> { InventoryItem.ITEM_TYPE.BLACK_GOLD, InventoryItem.ITEM_TYPE.TWO_FAVOR_TAROT };
    private InventoryItem.ITEM_TYPE Reward;

    private void OnEnable() => Instance = this;

    private void OnDisable() => OnDisableInteraction();

    public override void OnInteract(StateMachine state)
    {
        base.OnInteract(state);
        if (Activated) return;
        Activated = true;
        SelectReward();
        InventoryItem.Spawn(Reward, 1, transform.position, 4f, null);
    }

    private void SelectReward()
    {
        Reward = RewardPool[UnityEngine.Random.Range(0, RewardPool.Count)];
    }

    public void OnDisableInteraction()
    {
        if (Instance == this) Instance = null;
    }
}

public partial class InventoryItem
{
    public enum ITEM_TYPE
    {
        NONE,
        BLACK_GOLD,
        TWO_FAVOR_TAROT
    }

    // Drops quantity pickups at the position, handing each to result.
    public static PickUp Spawn(ITEM_TYPE type, int quantity, Vector3 position, float StartSpeed = 4f, Action<PickUp> result = null)
    {
        PickUp pickUp = null;
        for (int i = 0; i < quantity; i++)
        {
            pickUp = new GameObject(type.ToString()).AddComponent<PickUp>();
            pickUp.type = type;
            pickUp.transform.position = position;
            result?.Invoke(pickUp);
        }
        return pickUp;
    }
}

public partial class PickUp : MonoBehaviour
{
    public InventoryItem.ITEM_TYPE type;
}

namespace src.UINavigator
{
    // The menus' input router: when set, only that player's input drives the UI.
    public partial class UINavigatorNew : MonoSingleton<UINavigatorNew>
    {
        public PlayerFarming AllowInputOnlyFromPlayer;
        public bool TemporarilyAllowInputOnlyFromAnyPlayer;
    }
}
