// Stand-in for the TMPro text library: the game imports the namespace but uses none of its types,
// so one marker type keeps the using directives valid.
namespace TMPro
{
	internal static class NamespaceMarker {}
}
