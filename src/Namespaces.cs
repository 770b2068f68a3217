// Some files import these namespaces but use nothing from them. A using of a namespace that holds
// no type does not compile, so each holds one empty marker.

namespace MHGame
{
	internal static class NamespaceMarker
	{
	}
}

namespace Wol
{
	internal static class NamespaceMarker
	{
	}
}

namespace AudioUtilityNamespace
{
	internal static class NamespaceMarker
	{
	}
}
