// Stand-in for the Spine animation runtime: skeletons, skins, animation state and their Unity renderers.
using System.Collections.Generic;
using UnityEngine;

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
            // Any name plays here as a new Animation; Spine's SetAnimation looks the name up in
            // the skeleton data and throws ArgumentException when it is not found.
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

        /// <summary>
        /// An unknown name gives a new empty skin here; Spine's SetSkin(string) throws
        /// ArgumentException for a skin the skeleton data lacks.
        /// </summary>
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

    // A skeleton renderer in the world: its skeleton, built from its data asset when it wakes, and the
    // animation state (runtime state, so each copy builds its own).
    public partial class SkeletonAnimation : MonoBehaviour
    {
        public SkeletonDataAsset skeletonDataAsset;
        [System.NonSerialized] public Skeleton skeleton;
        [System.NonSerialized] public AnimationState AnimationState;
        public float timeScale = 1f;
        public bool UseDeltaTime = true;
        public Dictionary<Material, Material> CustomMaterialOverride = new Dictionary<Material, Material>();

        private void Awake() => Initialize(false);

        public void Initialize(bool overwrite)
        {
            if (skeleton != null && !overwrite) return;
            skeleton = new Skeleton(skeletonDataAsset != null ? skeletonDataAsset.GetSkeletonData(false) : new SkeletonData());
            AnimationState = new AnimationState();
        }

        public void Update(float deltaTime, bool updateAnimation = true) { }
    }

    public partial class SkeletonGraphic : UnityEngine.UI.Graphic
    {
        [System.NonSerialized] public Skeleton Skeleton;

        private void Awake() => Skeleton = new Skeleton(new SkeletonData());
    }
}
