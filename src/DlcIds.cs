/// <summary>
/// Holds a fixed table of named entries, each with an identifier string for Steam, Nintendo, PS5
/// and PS4; an empty string means that platform has none.
/// </summary>
public static class DlcIds
{
	public struct Dlc
	{
		public string name;
		public string steam;
		public string nintendo;
		public string ps5;
		public string ps4;
	}

	public static Dlc[] dlc = new Dlc[] {
		new Dlc() { name = "triangle", steam = "3247770", nintendo = "1", ps5 = "", ps4 = "" },
		new Dlc() { name = "freedrink", steam = "2214110", nintendo = "", ps5 = "", ps4 = "" },
		new Dlc() { name = "bootstrap_dev", steam = "", nintendo = "", ps5 = "", ps4 = "" }
	};
}
