// Stand-in for the game's HUD and menus (hearts, trinkets, faith ammo, co-op markers, pause and co-op
// assign menus): plain state.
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

namespace Lamb.UI
{
    public partial class UIMenuBase : MonoBehaviour
    {
        public Action OnHidden;

        public void Hide(bool immediate = false)
        {
            gameObject.SetActive(false);
            OnHidden?.Invoke();
        }
    }

    public partial class CoopAssignInputOption : MonoBehaviour
    {
        // -1 Lamb side, 1 co-op side.
        public int selection = -1;
        public bool inputLock;

        public void SetSelection(int value, bool instant = false) => selection = value;
    }

    public partial class UICoopAssignController : UIMenuBase
    {
        public static int[] displayedConnectedGamepadsPreviousSelection = new int[8];
        private static int keyboardInputOptionPreviousSelection = -1;

        private CoopAssignInputOption[] displayedConnectedGamepads = new CoopAssignInputOption[0];
        private CoopAssignInputOption keyboardInputOption;
        private float preventSpawnBufferTime;
        private bool confirmLock;

        public static void SetInputForSoloPlay()
        {
            Rewired.ReInput.GetPlayer(0).controllers.hasKeyboard = true;
        }

        private void OnShowStarted() { }

        private void ConfirmSpawnButtonPress() { }
    }

    public partial class MMDropdown : MonoBehaviour
    {
        public enum Display
        {
            ValueDisplay,
            IconDisplay
        }

        private Display _displayType;

        public void Open() { }
    }

    public partial class MMButton : MonoBehaviour
    {
        public bool Interactable = true;
    }

    public partial class UIManager : MonoSingleton<UIManager>
    {
        public bool ForceBlockMenus;
        public bool ForceBlockPause;
        public bool ForceDisableSaving;

        public UICoopAssignController ShowCoopAssignMenu()
        {
            return new GameObject("CoopAssignMenu").AddComponent<UICoopAssignController>();
        }
    }
}

namespace Lamb.UI.PauseMenu
{
    public partial class UIPauseMenuController : UIMenuBase
    {
        private TextMeshProUGUI _coopButtonText;
        private MMButton _coopButton;
        private bool DenyCoop;

        private void OnCoopButtonPressed() { }

        private void RefreshCoopText() { }
    }
}

namespace Lamb.UI.DeathScreen
{
    public partial class UIDeathScreenOverlayController : UIMenuBase
    {
        public static UIDeathScreenOverlayController Instance;
    }
}

// The game's singleton base: the first instance created.
public partial class MonoSingleton<T> : MonoBehaviour where T : MonoSingleton<T>
{
    private static T _instance;

    public static T Instance
    {
        get
        {
            if (_instance == null) _instance = new GameObject(typeof(T).Name).AddComponent<T>();
            return _instance;
        }
    }
}
