// Stand-in for UnityEngine's Debug: each message is one line on standard output; nothing is drawn.
using System;

namespace UnityEngine
{
	public static class Debug
	{
		static void Write(string strPrefix, object message)
		{
			Console.WriteLine(strPrefix + (message == null ? "Null" : message.ToString()));
		}

		public static void Log(object message) { Write("", message); }
		public static void Log(object message, Object context) { Write("", message); }
		public static void LogWarning(object message) { Write("Warning: ", message); }
		public static void LogWarning(object message, Object context) { Write("Warning: ", message); }
		public static void LogError(object message) { Write("Error: ", message); }
		public static void LogError(object message, Object context) { Write("Error: ", message); }
		// one line on standard output; the stack trace goes to standard error
		public static void LogException(Exception exception)
		{
			Write("Exception: ", exception.GetType().Name + ": " + exception.Message);
			Console.Error.WriteLine(exception);
		}

		public static void LogException(Exception exception, Object context) { LogException(exception); }
		public static void LogFormat(string format, params object[] args) { Write("", string.Format(format, args)); }
		public static void LogWarningFormat(string format, params object[] args) { Write("Warning: ", string.Format(format, args)); }
		public static void LogErrorFormat(string format, params object[] args) { Write("Error: ", string.Format(format, args)); }

		public static void Assert(bool condition)
		{
			if (!condition)
				Write("Error: ", "Assertion failed");
		}

		public static void Assert(bool condition, object message)
		{
			if (!condition)
				Write("Error: ", "Assertion failed: " + message);
		}

		public static void Assert(bool condition, string message)
		{
			if (!condition)
				Write("Error: ", "Assertion failed: " + message);
		}

		public static void DrawLine(Vector3 start, Vector3 end) { }
		public static void DrawLine(Vector3 start, Vector3 end, Color color) { }
		public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration) { }
	}
}
