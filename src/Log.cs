#if DEBUG && DEVELOPMENT_BUILD 
#define ENABLE_LOG_CONTEXT 
#endif

using System;
using System.Collections.Generic;
using System.Diagnostics;

using System.Text;
using UnityEngine.Assertions;


public struct Lc : IDisposable
{
	public Lc(string str)
	{
	}

	public void Dispose()
	{
	}

	public static Lc ErrorFrame(string str)
	{
		return default(Lc);
	}

	public static Lc LcStringCombo2<T>(T str)
	{
		return default(Lc);
	}

	public Lc Add<T>(T str)
	{
		return this;
	}

	public static Lc FuncOf<T>(MLog.StrGetContext func, T obj)
	{
		return default(Lc);
	}

	public static Lc Func(MLog.StrGetContext func)
	{
		return default(Lc);
	}

	public static Lc Obj<T>(T obj)
	{
		return default(Lc);
	}

	public static Lc LcStack()
	{
		return default(Lc);
	}
}

public class MLog
{
	public const string DATA = "DATA";
	public const string ENGINE = "ENGINE";
	public const string SAVED_GAME = "SAVE";
	
	const string ERROR_PREFIX = "<color=red>";
	const string ERROR_SUFFIX = "</color>";

	const string WARNING_PREFIX = "<color=red>";
	const string WARNING_SUFFIX = "</color>";

	const int CLEANUP_OLD_LINES_THRESHOLD = 800;
	const int CLEANUP_TARGET_LINES = 300;

	public static void Clear()
	{
		// Reset the history of missing ids and keys.
		badKeys.Clear();
		badIDs.Clear();
		
		// Remove all the existing logs and context.
		logLines.Clear();
		logContext.Clear();

		// clear the current estimate of error severity.
		ResetErrors();
		
		// force all the cached lines to be rebuilt.
		cleanupVersion++;
	}

	public static void ResetErrors()
	{
		m_cErrorSinceLastLoad = 0;
	}
	public static int lines { get { return logLines.Count; } }

	public static string GetLog(int firstLine, int lineCount)
	{
		if ( firstLine >= logLines.Count )
			return "";

		if ( firstLine < 0 )
		{
			lineCount += firstLine;
			firstLine = 0;
		}
		if ( firstLine+lineCount >= logLines.Count )
			lineCount = logLines.Count - firstLine;

		if ( lineCount == 0 )
			return "";
		if ( lineCount == 1 )
			return logLines[firstLine];

		StringBuilder sb = new StringBuilder();
		for ( int i = 0; i < lineCount; i++ )
		{
			if ( i > 0 )
				sb.Append('\n');
			sb.Append(logLines[firstLine+i]);
		}
		return sb.ToString();
	}
	
	public static string GetLogContext(int line)
	{
		if ( line >= logContext.Count )
			return "";

		if ( line < 0)
			line = 0;

		return logContext[line];
	}

	public static bool containsErrors
	{
		get { return m_cErrorSinceLastLoad > 0; }
	}

	public static int cleanupVersion { get; private set; }

	public delegate string StrGetContext(object o);
	public delegate string StrGetContextMultiple(List<object> aryObj, List<speedstr> arySpeedstr, int iObjMic, int cObj);

	[Conditional("UNITY_STANDALONE")]
	static void AddLine(string s, string strPrefix=null, string strSuffix=null)
	{
		if ( strPrefix == null && strSuffix == null )
			logLines.Add(s);
		else if ( strPrefix == null )
			logLines.Add(s + strSuffix);
		else if ( strSuffix == null )
			logLines.Add(strPrefix + s);
		else 
			logLines.Add(strPrefix + s + strSuffix);
	}

	[Conditional("ENABLE_LOG_CONTEXT")]
	public static void PushContext(StrGetContext func, StrGetContextMultiple funcMultiple, object obj)
	{
	}

	[Conditional("ENABLE_LOG_CONTEXT")]
	public static void AddContextArg(object obj)
	{
	}

	[Conditional("ENABLE_LOG_CONTEXT")]
	public static void AddContextArg(speedstr str)
	{
	}

	[Conditional("ENABLE_LOG_CONTEXT")]
	public static void PopContext()
	{
	}

	[Conditional("UNITY_EDITOR"), Conditional("DEVELOPMENT_BUILD")]
	public static void Log(string s)
	{
		AddLine(s);
	}
	[Conditional("UNITY_EDITOR"), Conditional("DEVELOPMENT_BUILD")]
	public static void LogEngineInfo(string s)
	{
		if (FIgnoreCategory(ENGINE))
			return;
	}
	[Conditional("UNITY_EDITOR"), Conditional("DEVELOPMENT_BUILD")]
	public static void LogFromScript(string s)
	{
		AddLine("[log] " + s);
	}
	[Conditional("UNITY_EDITOR"), Conditional("DEVELOPMENT_BUILD")]
	public static void LogEngineWarning(string s)
	{
	}
	[Conditional("UNITY_EDITOR"), Conditional("DEVELOPMENT_BUILD")]
	public static void LogDevWarning(string s)
	{
		AddLine("WARNING: " + s, ERROR_PREFIX, ERROR_SUFFIX);
	}
	[Conditional("UNITY_EDITOR"), Conditional("DEVELOPMENT_BUILD")]
	public static void LogDevError(string s)
	{
		AddLine("ERROR: " + s, ERROR_PREFIX, ERROR_SUFFIX);
	}
	[Conditional("UNITY_EDITOR"), Conditional("DEVELOPMENT_BUILD")]
	public static void LogWarningInternal(string strCat, string strContext, string strErr)
	{
		if (FIgnoreCategory(strCat))
			return;

		++m_cErrorSinceLastLoad;
		string strErrOut;
		if ( !string.IsNullOrEmpty(strContext) )
			strErrOut = strCat + " WARNING [" + strContext + "]: "+ strErr;
		else
			strErrOut = strCat + " WARNING: "+ strErr;
		AddLine(strErrOut, WARNING_PREFIX, WARNING_SUFFIX);
		UnityEngine.Debug.Log(strErrOut);
	}
	
	[Conditional("UNITY_EDITOR"), Conditional("DEVELOPMENT_BUILD")]
	public static void LogError(string s)
	{
	}
	[Conditional("UNITY_EDITOR"), Conditional("DEVELOPMENT_BUILD")]
	public static void LogEngineError(string s)
	{
	}
	[Conditional("UNITY_EDITOR"), Conditional("DEVELOPMENT_BUILD")]
	public static void LogSaveError(string s)
	{
	}
	[Conditional("UNITY_EDITOR"), Conditional("DEVELOPMENT_BUILD")]
	public static void LogErrorInternal(string strCat, string strContext, string strErr, bool fLogToServer = false)
	{
		if ( !FIgnoreCategory(strCat))
			++m_cErrorSinceLastLoad;
		string strErrOut;
		if ( !string.IsNullOrEmpty(strContext) )
			strErrOut = strCat + " ERROR [" + strContext + "]: " + strErr;
		else
			strErrOut = strCat + " ERROR: "+ strErr;
		AddLine(strErrOut, ERROR_PREFIX, ERROR_SUFFIX);
		if ( fLogToServer )
			Tracking.LogError(strErr, logContext.Count > 0 ? logContext[logContext.Count-1] : "");
		UnityEngine.Debug.Log(strErrOut);
	}

	private static string StrIgnoreCategoryFlag(string strCat)
	{
		return "ignore_errors_" + strCat;
	}

	public static void LogCategorySettings()
	{
		LogCategorySetting(DATA);
		LogCategorySetting(ENGINE);
		LogCategorySetting(SAVED_GAME);
	}

	public static void LogCategorySetting(string strCat)
	{
		AddLine("Logging category ["+strCat+"] is "+(FIgnoreCategory(strCat)?"disabled":"enabled"));
	}

	public static void ToggleCategorySetting(string strCat)
	{
		bool fIgnore = FToggleIgnoreCategory(strCat);
		AddLine("Logging category ["+strCat+"] changed to "+(fIgnore?"disabled":"enabled"));
		// flag is saved perma, so make sure to save the changes to disk.
		SavedGame.SavePermaflags();
	}

	public static bool FToggleIgnoreCategory(string str)
	{
		string strFlag = StrIgnoreCategoryFlag(str);
		bool fIgnore = !MPermaflags.GetBool(strFlag, str != DATA, false);
		MPermaflags.SetBool(strFlag, fIgnore);
		return fIgnore;
	}

	public static bool FIgnoreCategory(string str)
	{
		return MPermaflags.GetBool(StrIgnoreCategoryFlag(str), str != DATA, false);
	}

	[Conditional("UNITY_EDITOR"), Conditional("DEVELOPMENT_BUILD")]
	public static void LogBadKey(MData.Category cat, string key, string id)
	{
		bool fBad = false;
		string strKey = cat.ToString()+id;
		if ( badKeys.ContainsKey(strKey) )
		{
			if ( badKeys[strKey].Contains(key) )
				fBad = true;
			else
				badKeys[strKey].Add(key);
		}
		else
		{
			badKeys[strKey] = new List<string>();
			badKeys[strKey].Add(key);
		}
	}

	[Conditional("UNITY_EDITOR"), Conditional("DEVELOPMENT_BUILD")]
	public static void LogBadID(MData.Category cat, string id)
	{
		bool fBad = false;
		if ( badIDs.ContainsKey(cat) )
		{
			if ( badIDs[cat].Contains(id) )
				fBad = true;
			else
				badIDs[cat].Add(id);
		}
		else
		{
			badIDs[cat] = new List<string>();
			badIDs[cat].Add(id);
		}
	}


	private static Dictionary<string, List<string>> badKeys = new Dictionary<string, List<string>>();
	private static Dictionary<MData.Category, List<string>> badIDs = new Dictionary<MData.Category, List<string>>();

	private static List<string> logLines = new List<string>();
	private static List<string> logContext = new List<string>();
	private static int m_cErrorSinceLastLoad = 0;
}
