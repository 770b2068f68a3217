namespace GameTests
{
	using UnityEngine;
	using Xunit;
	public class ZzPopupProbe
	{
		[Fact]
		public void Probe()
		{
			WorldTests.EnterYard();
			System.Console.WriteLine("PROBE click");
			GameRunner.ClickElement("popper");
			for (int n = 0; n < 300 && ScriptContext.ShandlerCur() == null; n++)
				StandIn.Frame();
			GameRunner.Frames(5);
			System.Console.WriteLine("PROBE handler " + ScriptContext.ShandlerCur());
		}
	}
}
