// Stand-ins for the engine namespaces that the game imports without using a member of them
// (scene management, networking, playables, rendering, assertions): one marker type each keeps
// the using directives valid. The marker names are our own, so no name the game uses is taken.
namespace UnityEngine.SceneManagement
{
	internal static class NamespaceMarker {}
}

namespace UnityEngine.Networking
{
	internal static class NamespaceMarker {}
}

namespace UnityEngine.Playables
{
	internal static class NamespaceMarker {}
}

namespace UnityEngine.Rendering
{
	internal static class NamespaceMarker {}
}

namespace UnityEngine.Assertions
{
	internal static class NamespaceMarker {}
}
