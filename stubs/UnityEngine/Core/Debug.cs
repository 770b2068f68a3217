// Stand-in for UnityEngine's Debug: each message is one line on standard output.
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
		public static void LogWarning(object message) { Write("Warning: ", message); }
		public static void LogError(object message) { Write("Error: ", message); }
		// one line on standard output; the stack trace goes to standard error
		public static void LogException(Exception exception)
		{
			Write("Exception: ", exception.GetType().Name + ": " + exception.Message);
			Console.Error.WriteLine(exception);
		}

		public static void Assert(bool condition)
		{
			if (!condition)
				Write("Error: ", "Assertion failed");
		}

		public static void Assert(bool condition, string message)
		{
			if (!condition)
				Write("Error: ", "Assertion failed: " + message);
		}
	}
}
