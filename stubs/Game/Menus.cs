// Stand-in for the game's menus (pause menu, co-op assign menu, dropdowns, buttons) and its singleton base.
using System;
using TMPro;
using UnityEngine;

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
