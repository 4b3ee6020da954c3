// Stand-in for the libraries the game ships (Rewired input, Spine animation, DOTween, TextMeshPro, FMOD,
// I2 localization, Unify): the members the plug-ins call, as plain state.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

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

        // A pad plugged in: it joins the joystick list and the connected event fires.
        public static Joystick ConnectJoystick()
        {
            Joystick joystick = new Joystick();
            controllers.Joysticks.Add(joystick);
            ControllerConnectedEvent?.Invoke(new ControllerStatusChangedEventArgs(joystick.id));
            return joystick;
        }

        public static void Reset()
        {
            controllers = new ControllerHelper();
            Player.All.Clear();
            ControllerConnectedEvent = null;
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

namespace Spine
{
    public partial class Event
    {
        public EventData Data;

        public Event(EventData data)
        {
            Data = data;
        }
    }

    public partial class EventData
    {
        public string Name;

        public EventData(string name)
        {
            Name = name;
        }
    }

    public partial class Animation
    {
        public string Name;
    }

    public partial class TrackEntry
    {
        public Animation Animation;
    }

    public partial class AnimationState
    {
        private readonly Dictionary<int, TrackEntry> _tracks = new Dictionary<int, TrackEntry>();

        public TrackEntry GetCurrent(int trackIndex) => _tracks.TryGetValue(trackIndex, out TrackEntry entry) ? entry : null;

        public TrackEntry SetAnimation(int trackIndex, string animationName, bool loop)
        {
            return _tracks[trackIndex] = new TrackEntry { Animation = new Animation { Name = animationName } };
        }

        public bool Apply(Skeleton skeleton, bool force = false) => skeleton != null;
    }

    // A skin: named attachments; AddSkin merges another skin's attachments.
    public partial class Skin
    {
        public string Name;
        public readonly HashSet<string> Attachments = new HashSet<string>();

        public Skin(string name)
        {
            Name = name;
        }

        public void AddSkin(Skin skin)
        {
            Attachments.UnionWith(skin.Attachments);
            Attachments.Add(skin.Name);
        }
    }

    public partial class SkeletonData
    {
        public string Name;
        public readonly List<Skin> Skins = new List<Skin>();

        public Skin FindSkin(string skinName) => Skins.Find(skin => skin.Name == skinName);
    }

    public partial class Skeleton
    {
        public SkeletonData Data;
        public Skin Skin;
        public float R = 1f, G = 1f, B = 1f, A = 1f;

        public Skeleton(SkeletonData data)
        {
            Data = data;
        }

        public void SetSkin(Skin newSkin) => Skin = newSkin;

        public void SetSkin(string skinName) => Skin = Data?.FindSkin(skinName) ?? new Skin(skinName);

        public void SetToSetupPose() { }
    }
}

namespace Spine.Unity
{
    public partial class SkeletonDataAsset : ScriptableObject
    {
        public SkeletonData Data = new SkeletonData();

        public SkeletonData GetSkeletonData(bool quiet) => Data;
    }

    // A skeleton renderer in the world: its skeleton, built from its data asset, and the animation state.
    public partial class SkeletonAnimation : MonoBehaviour
    {
        public SkeletonDataAsset skeletonDataAsset;
        public Skeleton skeleton;
        public AnimationState AnimationState = new AnimationState();
        public float timeScale = 1f;
        public bool UseDeltaTime = true;
        public Dictionary<Material, Material> CustomMaterialOverride = new Dictionary<Material, Material>();

        public void Initialize(bool overwrite)
        {
            if (skeleton == null || overwrite)
                skeleton = new Skeleton(skeletonDataAsset != null ? skeletonDataAsset.GetSkeletonData(false) : new SkeletonData());
        }

        public void Update(float deltaTime, bool updateAnimation = true) { }
    }

    public partial class SkeletonGraphic : UnityEngine.UI.Graphic
    {
        public Skeleton Skeleton = new Skeleton(new SkeletonData());
    }
}

namespace DG.Tweening
{
    public delegate T DOGetter<out T>();
    public delegate void DOSetter<in T>(T value);

    public enum Ease
    {
        Linear,
        OutBack
    }

    // A tween applied over time by the frame loop; Kill stops it.
    public partial class Tween
    {
        internal static readonly List<Tween> Active = new List<Tween>();

        public object Target;
        public Ease ease;
        private readonly float _duration;
        private float _elapsed;
        private readonly Action<float> _apply;

        internal Tween(object target, float duration, Action<float> apply)
        {
            Target = target;
            _duration = duration;
            _apply = apply;
            Active.Add(this);
            if (Active.Count == 1) EngineLoop.BeforeUpdate += Step;
        }

        private static void Step()
        {
            foreach (Tween t in Active.ToArray())
            {
                t._elapsed += Time.deltaTime;
                t._apply(t._duration <= 0f ? 1f : Mathf.Clamp01(t._elapsed / t._duration));
                if (t._elapsed >= t._duration) t.Kill();
            }
        }

        public bool IsIndependentUpdate;

        public Tween SetUpdate(bool isIndependentUpdate)
        {
            IsIndependentUpdate = isIndependentUpdate;
            return this;
        }

        public Tween SetEase(Ease value)
        {
            ease = value;
            return this;
        }

        public void Kill(bool complete = false)
        {
            if (complete) _apply(1f);
            Active.Remove(this);
        }
    }

    public static partial class DOTween
    {
        public static Tween To(DOGetter<Color> getter, DOSetter<Color> setter, Color endValue, float duration)
        {
            Color start = getter();
            return new Tween(null, duration, t => setter(new Color(Mathf.Lerp(start.r, endValue.r, t), Mathf.Lerp(start.g, endValue.g, t),
                Mathf.Lerp(start.b, endValue.b, t), Mathf.Lerp(start.a, endValue.a, t))));
        }
    }

    public static partial class ShortcutExtensions
    {
        public static Tween DOScale(this Transform target, Vector3 endValue, float duration)
        {
            Vector3 start = target.localScale;
            return new Tween(target, duration, t => target.localScale = start + (endValue - start) * t);
        }

        public static int DOKill(this Component target, bool complete = false)
        {
            List<Tween> tweens = Tween.Active.FindAll(t => ReferenceEquals(t.Target, target));
            foreach (Tween t in tweens) t.Kill(complete);
            return tweens.Count;
        }
    }
}

namespace TMPro
{
    public partial class TextMeshProUGUI : UnityEngine.UI.Graphic
    {
        public string text;
    }
}

namespace I2.Loc
{
    public static partial class LocalizationManager { }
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
