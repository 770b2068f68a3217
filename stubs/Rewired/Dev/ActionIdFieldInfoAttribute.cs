// Stand-in for Rewired's marker on exported action-id constants; it only carries names.
using System;

namespace Rewired.Dev
{
	[AttributeUsage(AttributeTargets.Field)]
	public sealed class ActionIdFieldInfoAttribute : Attribute
	{
		public string categoryName;
		public string friendlyName;
	}
}
