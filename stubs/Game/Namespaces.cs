// Stand-in: namespaces of the game and its libraries that the plug-ins name in a using directive but take
// no type from. Each holds an empty internal marker so the directive resolves.
namespace Lamb.UI.FollowerSelect { internal static class NamespaceMarker { } }
namespace Lamb.UI.FollowerSelect.Templates { internal static class NamespaceMarker { } }
namespace Lamb.UI.SozoSelector { internal static class NamespaceMarker { } }
namespace src.Extensions { internal static class NamespaceMarker { } }
namespace MMRoomGeneration { internal static class NamespaceMarker { } }
namespace Framework { internal static class NamespaceMarker { } }
namespace FMODUnity { internal static class NamespaceMarker { } }
namespace FMOD.Studio { internal static class NamespaceMarker { } }
namespace Rewired.UI.ControlMapper { internal static class NamespaceMarker { } }
namespace Rewired.Integration.UnityUI { internal static class NamespaceMarker { } }
namespace I2.Loc { internal static class NamespaceMarker { } }
