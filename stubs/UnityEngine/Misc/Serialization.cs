// Stand-in for UnityEngine.Serialization: the attribute that names a field's former name; the
// stand-in serializes nothing, so it is a marker.
namespace UnityEngine.Serialization
{
	[System.AttributeUsage(System.AttributeTargets.Field, AllowMultiple = true)]
	public class FormerlySerializedAsAttribute : System.Attribute
	{
		public FormerlySerializedAsAttribute(string oldName)
		{
		}
	}
}
