namespace GameTests
{
	using System;
	using System.IO;
	using UnityEngine;
	using Xunit;

	// The game data as StartupState loads it (tests/data/game/data.json), and the scripting
	// that runs on it.
	public class DataTests : IDisposable
	{
		string m_strResourcesPathOld;
		string m_strDataPath;

		public DataTests()
		{
			// a game left running by the last test goes first, as GameRunner.Start does
			GameStateMachine.PopAll();
			StandIn.Reset();
			m_strDataPath = Path.Combine(Path.GetTempPath(), "DataTests-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(m_strDataPath);
			StandIn.persistentDataPath = m_strDataPath;
			m_strResourcesPathOld = StandIn.resourcesPath;
			StandIn.resourcesPath = Path.Combine(AppContext.BaseDirectory, "data");
			ModelLoader.Instance.LoadLocal();
		}

		public void Dispose()
		{
			StandIn.resourcesPath = m_strResourcesPathOld;
			ModelManager.Clear();
			MPlayer.instance.Clear();
			Directory.Delete(m_strDataPath, true);
		}

		[Fact]
		public void LoadLocalGivesTheItemsBucketsScriptsAndAreasOfTheData()
		{
			Assert.True(ModelManager.hasLoaded);

			// comment lines are dropped and numbers rounded
			MBucket bucket = ModelManager.GetBucket("test_words");
			Assert.Equal(new[] { "one", "two", "3" }, bucket.lines);

			Assert.Equal(2, ModelManager.items.Count);
			MItem item = ModelManager.GetItem("stick");
			Assert.Equal("Stick", item.GetString("name"));
			Assert.Equal("weapon", item.slot);
			// no buy value: ten times the sell value
			Assert.Equal(40, item.buyValue);
			Assert.Equal(25, ModelManager.GetItem("gem").buyValue);

			// text scripts are compiled: top text goes to node "start", "shop(store):" is a function
			MScript script = ModelManager.GetScript("test_gain");
			Assert.Equal("start", script.firstState.id);
			Assert.Equal(3, script.firstState.commands.Count);
			Assert.Equal(new[] { "store" }, script.StateForName("shop").args);
			Assert.NotNull(ModelManager.GetScript("test_desc"));

			MWaa waa = ModelManager.GetWaa("town");
			Assert.Equal("Town", waa.GetString("name"));
			Assert.Equal("test_gain", waa.ElementForId("sign").GetString("script"));
			Assert.Equal("town", waa.ElementForId("sign").waaid);
		}

		[Fact]
		public void ScriptsCompiledFromTextRunAndChangeThePlayer()
		{
			MPlayer.instance.SetInt("meat", 99);
			ScriptContext.RunScript("test", ScriptRunFlags.None, "test_gain");
			// createnewcharacter cleared the player first
			Assert.Equal(5, MPlayer.instance.meat);
			Assert.Equal("Pat", MPlayer.instance.GetString("firstname"));

			// a script compiled at run time replaces one of the same id
			Assert.True(ModelManager.FTryParseAndLoadScript("test_gain", "incflag(meat, 2)"));
			ScriptContext.RunScript("test", ScriptRunFlags.None, "test_gain");
			Assert.Equal(7, MPlayer.instance.meat);

			// a description script's text, through RunScriptDesc
			Assert.Equal("You have 7 meat.", MPlayer.StrParagraph("test_desc"));
		}

		[Fact]
		public void AScriptWithAnUnknownCommandIsDropped()
		{
			// at load: the script is left out, the others stay
			Assert.Null(ModelManager.GetScript("test_bad"));
			Assert.Equal(2, ModelManager.scripts.Count);

			// at run time: false, and the script of that id is kept
			Assert.False(ModelManager.FTryParseAndLoadScript("test_gain", "incflag(meat, 1)\nfrobnicate(1)"));
			Assert.Equal(3, ModelManager.GetScript("test_gain").firstState.commands.Count);
			Assert.Null(ScriptParser.MpstrAryaryStrParseScript("frobnicate(1)"));

			// an unclosed block or a stray character fails the parse
			Assert.False(ModelManager.FTryParseAndLoadScript("test_gain", "if(meat >= 5) {\naddproperty(firstname, Pat)"));
			Assert.False(ModelManager.FTryParseAndLoadScript("test_gain", "incflag(meat, 1)\n#"));
			Assert.Equal(3, ModelManager.GetScript("test_gain").firstState.commands.Count);
		}

		[Fact]
		public void MinusThenPlusAndDivideThenTimesWorkLeftToRight()
		{
			Assert.Equal(6, MExpression.Evaluate("10 - 5 + 1"));
			Assert.Equal(6, MExpression.Evaluate("12 / 4 * 2"));
		}

		[Fact]
		public void ToLowerTakesAnArgumentWithABackslash()
		{
			Assert.Equal("a\\b", (string)MCommand.StrProcessArgFunctions("tolower(A\\B)"));
		}

		[Fact]
		public void ProseWithASlashAndTwoPercentSignsIsKept()
		{
			string str = "Buy one/get one: 5% off, then 10% more.";
			Assert.Equal(str, (string)Madlib.Str(str));
		}

		[Fact]
		public void ATransitionAddedBeforeAnyStateBelongsToStateZero()
		{
			MRegEx mre = new MRegEx();
			mre.AddTransition(MRegEx.CharacterClass.Digit, MRegEx.NO_GROUP, MRegEx.ID_SUCCEED);
			Assert.True(mre.FTryMatch("5"));
		}
	}
}
