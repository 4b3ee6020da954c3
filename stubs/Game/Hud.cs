// Stand-in for the game's HUD (hearts, trinkets, faith ammo, co-op markers): plain state.
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public enum EquipmentType
{
    None,
    Sword,
    Axe,
    Fireball
}

public partial class HUD_Manager : MonoBehaviour
{
    public static HUD_Manager Instance;

    public HUD_Hearts healthManager;
    private Image _playerTwoWidget;
    private RectTransform _playerTwoArrow;

    private void Awake() => Instance = this;

    private void Update() { }
}

// One player's hearts panel: its owner, the co-op icon and the faith ammo bar.
public partial class HUD_Hearts : MonoBehaviour
{
    public PlayerFarming playerFarming;
    public CoopIndicatorIcon coopIndicatorIcon;
    public FaithAmmo faithAmmo;

    public void Init(PlayerFarming owner)
    {
        playerFarming = owner;
    }

    public void ClearHealthEvents() { }

    private EquipmentType currentWeapon;
    private EquipmentType currentCurse;

    public void SetWeapon(EquipmentType weapon, int level, PlayerFarming playerfarming)
    {
        currentWeapon = weapon;
    }

    public void SetCurse(EquipmentType curse, int level, PlayerFarming playerfarming)
    {
        currentCurse = curse;
    }
}

public partial class HUD_Heart : MonoBehaviour
{
    public bool EffectsPlayed;

    public void SetSprite(int type, bool DoEffects = true)
    {
        EffectsPlayed |= DoEffects;
    }

    public void Activate(bool active, bool DoEffects = true)
    {
        gameObject.SetActive(active);
        EffectsPlayed |= DoEffects;
    }
}

public partial class HUD_ActiveTrinketsCoOp : MonoBehaviour
{
    public PlayerFarming playerFarming;
    public TrinketCard CardPrefab;

    private void OnTrinketsChanged(PlayerFarming playerFarming) { }

    private void OnRomanNumeralSettingChanged(bool state) { }
}

public partial class TrinketCard : MonoBehaviour
{
    public TextMeshProUGUI CardQuantity;
}

public partial class FaithAmmo : MonoBehaviour
{
    public PlayerFarming playerFarming;
    public float Ammo;
    public float BarFill;

    private void UpdateBar() => BarFill = Ammo;

    public void Init(PlayerFarming owner)
    {
        playerFarming = owner;
    }

    private void OnEnable() { }
}

// The co-op marker above a player: Lamb and goat icons and the player number.
public partial class CoopIndicatorIcon : MonoBehaviour
{
    public bool isLambIcon;
    public bool animateOnDamaged = true;
    public Image LambImage;
    public Image GoatImage;
    public TextMeshProUGUI UserName;

    public void SetUsername(int playernumber)
    {
        if (UserName != null) UserName.text = "P" + playernumber;
    }

    public static void AnimateDamageOnIcons(PlayerFarming playerFarming) { }
}

public partial class AnimalAdorationUI : MonoBehaviour
{
    public void Hide()
    {
        Debug.LogError("Hide adoration");
        gameObject.SetActive(false);
    }
}
