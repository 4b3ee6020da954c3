// Stand-in for the Unity engine's renderers and the Addressables asset reference.
namespace UnityEngine
{
    public partial class Renderer : Component
    {
        public bool enabled { get; set; } = true;
    }

    public partial class LineRenderer : Renderer { }
}

namespace UnityEngine.AddressableAssets
{
    public partial class AssetReferenceGameObject
    {
        public AssetReferenceGameObject(string guid) => RuntimeKey = guid;

        public virtual object RuntimeKey { get; }
    }
}
