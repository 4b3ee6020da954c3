// Stand-in for the input libraries the game ships: Rewired (controllers and one Player per slot) and
// Unify (platform users, the game's Rewired wrapper).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rewired
{
    public partial class ControllerStatusChangedEventArgs : EventArgs
    {
        public int controllerId;

        public ControllerStatusChangedEventArgs(int controllerId)
        {
            this.controllerId = controllerId;
        }
    }

    // The input system: the connected controllers and one Player per slot.
    public static partial class ReInput
    {
        public static ControllerHelper controllers = new ControllerHelper();
        public static event Action<ControllerStatusChangedEventArgs> ControllerConnectedEvent;

        public static Player GetPlayer(int id)
        {
            while (Player.All.Count <= id) Player.All.Add(new Player(Player.All.Count));
            return Player.All[id];
        }

        // Rewired gives a pad plugged back in to the player it had when unplugged.
        private static readonly Dictionary<Joystick, Player> _previousOwners = new Dictionary<Joystick, Player>();

        // A pad plugged in (a new one, or one unplugged before): it joins the joystick list, goes back to
        // its previous player, and the connected event fires.
        public static Joystick ConnectJoystick(Joystick joystick = null)
        {
            joystick = joystick ?? new Joystick();
            controllers.Joysticks.Add(joystick);
            if (_previousOwners.TryGetValue(joystick, out Player owner)) owner.controllers.AddController(joystick, true);
            ControllerConnectedEvent?.Invoke(new ControllerStatusChangedEventArgs(joystick.id));
            return joystick;
        }

        // A pad unplugged: it leaves the joystick list and its player.
        public static void DisconnectJoystick(Joystick joystick)
        {
            controllers.Joysticks.Remove(joystick);
            foreach (Player player in Player.All.Where(p => p.controllers.ContainsController(joystick)))
            {
                _previousOwners[joystick] = player;
                player.controllers.RemoveController(joystick);
            }
        }

        // Unplugs every controller and forgets the players; subscribers stay.
        public static void Reset()
        {
            controllers = new ControllerHelper();
            Player.All.Clear();
            _previousOwners.Clear();
        }

        public partial class ControllerHelper
        {
            public List<Joystick> Joysticks = new List<Joystick>();
            public Keyboard Keyboard = new Keyboard();
            public Mouse Mouse = new Mouse();
        }
    }

    public partial class Player
    {
        internal static readonly List<Player> All = new List<Player>();

        public int id;
        public ControllerHelper controllers;

        public Player(int id)
        {
            this.id = id;
            controllers = new ControllerHelper();
        }

        public partial class ControllerHelper
        {
            private readonly List<Controller> _controllers = new List<Controller>();

            public IList<Joystick> Joysticks => _controllers.OfType<Joystick>().ToList();
            public int joystickCount => Joysticks.Count;
            public bool hasKeyboard
            {
                get => _controllers.OfType<Keyboard>().Any();
                set => Assign(ReInput.controllers.Keyboard, value);
            }

            public bool hasMouse
            {
                get => _controllers.OfType<Mouse>().Any();
                set => Assign(ReInput.controllers.Mouse, value);
            }

            private void Assign(Controller controller, bool value)
            {
                if (value) AddController(controller, false);
                else RemoveController(controller);
            }

            public bool ContainsController(Controller controller) => _controllers.Contains(controller);

            public void AddController(Controller controller, bool removeFromOtherPlayers)
            {
                if (removeFromOtherPlayers)
                    foreach (Player other in All)
                        other.controllers.RemoveController(controller);
                if (!_controllers.Contains(controller)) _controllers.Add(controller);
            }

            public void RemoveController(Controller controller) => _controllers.Remove(controller);
        }
    }

    public partial class Controller
    {
        private static int _nextId;

        public int id = _nextId++;
    }

    public partial class Joystick : Controller { }

    public partial class Keyboard : Controller { }

    public partial class Mouse : Controller { }
}

namespace Unify
{
    // Platform users: the user engaged for each player slot, and the events when one changes.
    public static partial class UserHelper
    {
        public delegate void PlayerUserChangedDelegate(int playerNo, User user);
        public delegate void PlayerGamePadChangedDelegate(int playerNo, User user);

        public static PlayerUserChangedDelegate OnPlayerUserChanged;
        public static PlayerGamePadChangedDelegate OnPlayerGamePadChanged;

        private static readonly Dictionary<int, User> _users = new Dictionary<int, User>();

        public static User GetPlayer(int playerNo)
        {
            if (!_users.TryGetValue(playerNo, out User user))
                _users[playerNo] = user = new User { id = playerNo };
            return user;
        }

        public static void DisengagePlayer(int playerNo)
        {
            _users.Remove(playerNo);
            OnPlayerUserChanged?.Invoke(playerNo, null);
        }
    }

    public partial class User
    {
        public int id;
    }
}

namespace Unify.Input
{
    // The game's wrapper: Rewired player i drives slot i.
    public static partial class RewiredInputManager
    {
        public static Rewired.Player GetPlayer(int playerNo) => Rewired.ReInput.GetPlayer(playerNo);
    }
}
