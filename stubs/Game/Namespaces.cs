// Stand-in for game namespaces that the mod imports but takes nothing from: a namespace exists
// only through a type, so each holds one empty internal marker.
namespace TABS.UI { internal static class NamespaceMarker { } }
namespace Landfall.TABS.UI.ConstructorSystems { internal static class NamespaceMarker { } }
namespace Landfall.TABS.AI { internal static class NamespaceMarker { } }
