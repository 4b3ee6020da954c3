// Stand-in for the game's menus (pause menu, co-op assign menu, dropdowns, buttons) and its singleton base.
using System;
using System.Collections.Generic;
using Rewired;
using TMPro;
using Unify.Input;
using UnityEngine;

namespace Lamb.UI
{
    public partial class UIMenuBase : MonoBehaviour
    {
        public Action OnHidden;

        public void Show(bool immediate = false)
        {
            gameObject.SetActive(true);
            OnShowStarted();
        }

        protected virtual void OnShowStarted() { }

        public void Hide(bool immediate = false)
        {
            gameObject.SetActive(false);
            OnHidden?.Invoke();
        }
    }

    public partial class CoopAssignInputOption : MonoBehaviour
    {
        // -1 Lamb side, 0 undecided, 1 co-op side.
        public int selection = -1;
        public bool inputLock;

        public void SetSelection(int value, bool instant = false) => selection = value;
    }

    // The co-op assign menu: one option per connected pad (in Rewired's order) and one for the keyboard.
    public partial class UICoopAssignController : UIMenuBase
    {
        public static int[] displayedConnectedGamepadsPreviousSelection = new int[8];
        private static int keyboardInputOptionPreviousSelection = -1;

        private CoopAssignInputOption[] displayedConnectedGamepads = new CoopAssignInputOption[0];
        private CoopAssignInputOption keyboardInputOption;
        private float preventSpawnBufferTime;
        private bool confirmLock;

        // Solo: the Lamb takes the keyboard, the mouse and every pad.
        public static void SetInputForSoloPlay()
        {
            Player lamb = RewiredInputManager.GetPlayer(0);
            foreach (Joystick joystick in ReInput.controllers.Joysticks) lamb.controllers.AddController(joystick, true);
            lamb.controllers.hasKeyboard = true;
            lamb.controllers.hasMouse = true;
        }

        // Each option starts on the side it was left on; the press that opened the menu must not confirm it.
        protected override void OnShowStarted()
        {
            List<Joystick> pads = ReInput.controllers.Joysticks;
            displayedConnectedGamepads = new CoopAssignInputOption[pads.Count];
            for (int i = 0; i < pads.Count; i++)
                displayedConnectedGamepads[i] = NewOption("Gamepad " + i, displayedConnectedGamepadsPreviousSelection[i]);
            keyboardInputOption = NewOption("Keyboard", keyboardInputOptionPreviousSelection);
            preventSpawnBufferTime = Time.realtimeSinceStartup;
            confirmLock = false;
        }

        private CoopAssignInputOption NewOption(string label, int selection)
        {
            GameObject go = new GameObject(label);
            go.transform.SetParent(transform);
            CoopAssignInputOption option = go.AddComponent<CoopAssignInputOption>();
            option.SetSelection(selection, true);
            return option;
        }

        // Two-player game: every pad (and the keyboard) on the co-op side goes to Rewired player 1, whose goat
        // joins in slot 1.
        private void ConfirmSpawnButtonPress()
        {
            if (Time.realtimeSinceStartup < preventSpawnBufferTime + 0.25f || confirmLock) return;
            confirmLock = true;
            Player coop = RewiredInputManager.GetPlayer(1);
            List<Joystick> pads = ReInput.controllers.Joysticks;
            for (int i = 0; i < displayedConnectedGamepads.Length && i < pads.Count; i++)
            {
                displayedConnectedGamepadsPreviousSelection[i] = displayedConnectedGamepads[i].selection;
                if (displayedConnectedGamepads[i].selection == 1) coop.controllers.AddController(pads[i], true);
            }
            keyboardInputOptionPreviousSelection = keyboardInputOption.selection;
            if (keyboardInputOption.selection == 1) coop.controllers.AddController(ReInput.controllers.Keyboard, true);
            if ((coop.controllers.joystickCount > 0 || coop.controllers.hasKeyboard) && CoopManager.AllPlayerGameObjects[1] == null)
                CoopManager.Instance.SpawnCoopPlayer(1);
            Hide();
        }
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
            UICoopAssignController menu = new GameObject("CoopAssignMenu").AddComponent<UICoopAssignController>();
            menu.Show();
            return menu;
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

        // The prefab's co-op button and its label.
        private void Awake()
        {
            GameObject button = new GameObject("CoopButton");
            button.transform.SetParent(transform);
            _coopButton = button.AddComponent<MMButton>();
            _coopButtonText = button.AddComponent<TextMeshProUGUI>();
        }

        protected override void OnShowStarted() => RefreshCoopText();

        // Two-player game: alone the button adds the co-op player, in co-op it removes them.
        private void OnCoopButtonPressed()
        {
            Hide(true);
            if (PlayerFarming.playersCount < 2) CoopManager.AddPlayerFromMenu();
            else CoopManager.RemovePlayerFromMenu();
        }

        private void RefreshCoopText()
        {
            _coopButton.Interactable = !DenyCoop;
            _coopButtonText.text = DenyCoop ? "Co-op unavailable" : PlayerFarming.playersCount < 2 ? "Add Player" : "Remove Player";
        }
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
