// Stand-in for AOT.MonoPInvokeCallbackAttribute: the ahead-of-time compiler's marker for a method
// handed to native code as a callback; here it only names the delegate type.
namespace AOT
{
	[System.AttributeUsage(System.AttributeTargets.Method)]
	public class MonoPInvokeCallbackAttribute : System.Attribute
	{
		public MonoPInvokeCallbackAttribute(System.Type type)
		{
			this.type = type;
		}

		public System.Type type { get; }
	}
}
