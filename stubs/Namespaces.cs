// Stand-in for host namespaces that Elravo.Api imports but calls nothing from: each holds one
// empty marker type, only so that the imports resolve.
namespace Elravo.Utils.Exceptions { internal static class NamespaceMarker { } }
namespace Elravo.Utils.Localization { internal static class NamespaceMarker { } }
namespace Elravo.Models.Journeys { internal static class NamespaceMarker { } }
namespace Elravo.Models.Locales { internal static class NamespaceMarker { } }
namespace Elravo.Models.General.ModelCustomization.Filters { internal static class NamespaceMarker { } }
namespace Elravo.ModelFramework.Search.Filters { internal static class NamespaceMarker { } }
namespace Elravo.ModelFramework.Properties { internal static class NamespaceMarker { } }
