/// <summary>
/// Facts about the animator controllers that the engine does not give at run time (state names,
/// clip lengths, root motion), baked when the assets are built. No controllers ship with this
/// build, so every lookup comes back invalid.
/// </summary>
public static class HiddenMecanimInfo
{
	public struct State
	{
		public string name;
		public float length;
		public bool hasRootMotion;
		public float rootOffset;
	}

	public struct Controller
	{
		public State[] states;

		public bool isValid { get { return states != null; } }

		// An unknown name gives the first state, which the caller tells apart by its name.
		public State StateFind(string strName)
		{
			if (states == null || states.Length == 0)
				return default(State);
			for (int i = 0; i < states.Length; i++)
			{
				if (states[i].name == strName)
					return states[i];
			}
			return states[0];
		}
	}

	// Every name is unknown, so the Controller is invalid.
	public static Controller CtrlFind(string strName)
	{
		return default(Controller);
	}
}
