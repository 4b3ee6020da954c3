// Stand-in for the game's HUD (hearts, trinkets, faith ammo, co-op markers): plain state. The game's
// HUD is built for two players: one marker for player 2, and co-op bounces shared by every icon.
using System;
using System.Collections.Generic;
using DG.Tweening;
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

    // The hearts panels of the game's two players: healthManager the Lamb's, then player 2's.
    public HUD_Hearts healthManager;
    private HUD_Hearts _playerTwoHearts;
    // The co-op trinket cards of the game's two players, by slot.
    private HUD_ActiveTrinketsCoOp[] _trinkets;
    // The player-2 marker the HUD prefab carries: its icon and its arrow.
    private Image _playerTwoWidget;
    private RectTransform _playerTwoArrow;

    private void Awake()
    {
        Instance = this;
        healthManager = HUD_Hearts.Build(transform);
        _playerTwoHearts = HUD_Hearts.Build(transform);
        _trinkets = new[] { HUD_ActiveTrinketsCoOp.Build(transform), HUD_ActiveTrinketsCoOp.Build(transform) };
        _playerTwoWidget = new GameObject("PlayerTwoWidget", typeof(RectTransform), typeof(Image)).GetComponent<Image>();
        _playerTwoWidget.transform.SetParent(transform);
        _playerTwoWidget.gameObject.SetActive(false);
        _playerTwoArrow = (RectTransform)new GameObject("PlayerTwoArrow", typeof(RectTransform)).transform;
        _playerTwoArrow.SetParent(transform);
    }

    // Slots 0 and 1 take their panel as they spawn: the panel, its faith ammo, the player's spells and
    // the trinket card are theirs.
    public void Bind(PlayerFarming player)
    {
        if (player.playerID > 1) return;
        HUD_Hearts hearts = player.playerID == 0 ? healthManager : _playerTwoHearts;
        hearts.Init(player);
        hearts.faithAmmo.Init(player);
        player.hudHearts = hearts;
        player.playerSpells.faithAmmo = hearts.faithAmmo;
        _trinkets[player.playerID].playerFarming = player;
    }

    // Player 2 off-screen: the marker is pinned to the screen edge on its side.
    private void Update()
    {
        PlayerFarming two = PlayerFarming.players.Find(p => p != null && p.playerID == 1);
        if (two == null || CameraManager.instance == null || CameraManager.instance.CameraRef == null) return;
        Vector3 screen = CameraManager.instance.CameraRef.WorldToScreenPoint(two.transform.position);
        bool offscreen = screen.x < 0f || screen.x > Screen.width || screen.y < 0f || screen.y > Screen.height;
        _playerTwoWidget.gameObject.SetActive(offscreen);
        if (offscreen)
            _playerTwoWidget.transform.position = new Vector3(Mathf.Clamp(screen.x, 0f, Screen.width), Mathf.Clamp(screen.y, 0f, Screen.height), 0f);
    }
}

// One player's hearts panel: its owner, the co-op icon, the faith ammo bar and the weapon and curse
// icons (built when the HUD is set up).
public partial class HUD_Hearts : MonoBehaviour
{
    public PlayerFarming playerFarming;
    public CoopIndicatorIcon coopIndicatorIcon;
    public FaithAmmo faithAmmo;
    public Image currentWeapon;
    public Image currentCurse;

    // The panel shows its owner: the co-op icon takes the owner's kind.
    public void Init(PlayerFarming owner)
    {
        playerFarming = owner;
        coopIndicatorIcon.isLambIcon = owner.isLamb;
    }

    public void ClearHealthEvents() { }

    // The panel as the HUD prefab lays it out: a heart, the co-op icon (Lamb and Goat images, name), the
    // faith ammo bar and the weapon and curse icons.
    internal static HUD_Hearts Build(Transform hud)
    {
        HUD_Hearts hearts = Prefab.Part(hud, "HUD_Hearts").AddComponent<HUD_Hearts>();
        Prefab.Part(hearts.transform, "Heart", typeof(HUD_Heart));
        CoopIndicatorIcon icon = hearts.coopIndicatorIcon = Prefab.Part(hearts.transform, "CoopIndicatorIcon", typeof(RectTransform), typeof(CoopIndicatorIcon)).GetComponent<CoopIndicatorIcon>();
        icon.LambImage = Prefab.Part(icon.transform, "Lamb", typeof(RectTransform), typeof(Image)).GetComponent<Image>();
        icon.GoatImage = Prefab.Part(icon.transform, "Goat", typeof(RectTransform), typeof(Image)).GetComponent<Image>();
        icon.UserName = Prefab.Part(icon.transform, "UserName", typeof(RectTransform), typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
        hearts.faithAmmo = Prefab.Part(hearts.transform, "FaithAmmo", typeof(FaithAmmo)).GetComponent<FaithAmmo>();
        hearts.currentWeapon = Prefab.Part(hearts.transform, "Weapon", typeof(RectTransform), typeof(Image)).GetComponent<Image>();
        hearts.currentCurse = Prefab.Part(hearts.transform, "Curse", typeof(RectTransform), typeof(Image)).GetComponent<Image>();
        return hearts;
    }

    // The icon takes the owner's weapon; the owner's kind picks the icon's frame.
    public void SetWeapon(EquipmentType weapon, int level, PlayerFarming playerfarming)
    {
        playerFarming = playerfarming;
        currentWeapon.name = (playerfarming.isLamb ? "Lamb " : "Goat ") + weapon + " " + level;
    }

    public void SetCurse(EquipmentType curse, int level, PlayerFarming playerfarming)
    {
        playerFarming = playerfarming;
        currentCurse.name = (playerfarming.isLamb ? "Lamb " : "Goat ") + curse + " " + level;
    }
}

// One heart of a hearts panel; its effects (flash, pop, sound) play when asked.
public partial class HUD_Heart : MonoBehaviour
{
    public int EffectsPlayed;

    public void SetSprite(int type, bool DoEffects = true)
    {
        if (DoEffects) EffectsPlayed++;
    }

    public void Activate(bool active, bool DoEffects = true)
    {
        gameObject.SetActive(active);
        if (DoEffects) EffectsPlayed++;
    }
}

// A co-op player's trinket card: it shows how many trinkets the player it is given holds.
public partial class HUD_ActiveTrinketsCoOp : MonoBehaviour
{
    public PlayerFarming playerFarming;
    public TrinketCard CardPrefab;

    private void OnTrinketsChanged(PlayerFarming playerFarming)
    {
        CardPrefab.gameObject.SetActive(playerFarming.RunTrinkets.Count > 0);
        CardPrefab.CardQuantity.text = playerFarming.RunTrinkets.Count.ToString();
    }

    private void OnRomanNumeralSettingChanged(bool state)
    {
        int count = playerFarming.RunTrinkets.Count;
        CardPrefab.CardQuantity.text = state ? new string('I', count) : count.ToString();
    }

    // The trinket HUD as the HUD prefab lays it out: the card with its quantity text.
    internal static HUD_ActiveTrinketsCoOp Build(Transform hud)
    {
        HUD_ActiveTrinketsCoOp trinkets = Prefab.Part(hud, "HUD_ActiveTrinketsCoOp", typeof(HUD_ActiveTrinketsCoOp)).GetComponent<HUD_ActiveTrinketsCoOp>();
        trinkets.CardPrefab = Prefab.Part(trinkets.transform, "TrinketCard", typeof(TrinketCard)).GetComponent<TrinketCard>();
        trinkets.CardPrefab.CardQuantity = Prefab.Part(trinkets.CardPrefab.transform, "CardQuantity", typeof(RectTransform), typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
        return trinkets;
    }
}

public partial class TrinketCard : MonoBehaviour
{
    public TextMeshProUGUI CardQuantity;
}

// The faith ammo bar: on enable it registers with its owner's spells, which then fill it.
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

    private void OnEnable()
    {
        if (playerFarming != null && playerFarming.playerSpells != null) playerFarming.playerSpells.faithAmmo = this;
        UpdateBar();
    }
}

// The co-op marker above a player: Lamb and goat icons and the player's name.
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

    // A hurt player makes every co-op icon on screen pop.
    public static void AnimateDamageOnIcons(PlayerFarming playerFarming)
    {
        foreach (CoopIndicatorIcon icon in FindObjectsOfType<CoopIndicatorIcon>())
        {
            if (!icon.animateOnDamaged) continue;
            icon.transform.localScale = Vector3.one * 1.5f;
            icon.transform.DOScale(Vector3.one, 0.25f);
        }
    }
}

public partial class AnimalAdorationUI : MonoBehaviour
{
    public void Hide()
    {
        Debug.LogError("Hide adoration");
        gameObject.SetActive(false);
    }
}
