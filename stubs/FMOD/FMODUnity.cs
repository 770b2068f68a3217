// Stand-in for FMOD's Unity integration: banks "load" by name (there is no audio, so a bank whose file
// is absent loads all the same, with no events listed; a bank file <StreamingAssets>/<name>.bank
// here is plain text, one event path a line), and instances, descriptions and buses are made for
// any path asked for.
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using FMOD.Studio;

namespace FMODUnity
{
	public static class RuntimeManager
	{
		static List<string> s_aryStrBank = new List<string>();
		static Dictionary<string, string[]> s_mpBankEvents = new Dictionary<string, string[]>();

		public static FMOD.Studio.System StudioSystem
		{
			get { return default(FMOD.Studio.System); }
		}

		public static void LoadBank(string strBank, bool fLoadSamples = false)
		{
			if (!s_aryStrBank.Contains(strBank))
				s_aryStrBank.Add(strBank);
			string strFile = Path.Combine(Application.streamingAssetsPath, strBank + ".bank");
			s_mpBankEvents[strBank] = File.Exists(strFile) ? File.ReadAllLines(strFile) : new string[0];
			Debug.Log("[fmod] bank loaded: " + strBank);
		}

		public static void UnloadBank(string strBank)
		{
			s_aryStrBank.Remove(strBank);
		}

		// Nothing is ever loading: there is no sample data.
		public static bool AnySampleDataLoading()
		{
			return false;
		}

		public static EventInstance CreateInstance(string strPath)
		{
			GetEventDescription(strPath).createInstance(out var evt);
			return evt;
		}

		public static EventDescription GetEventDescription(string strPath)
		{
			return EventDescription.Find(strPath);
		}

		public static Bus GetBus(string strPath)
		{
			return Bus.Find(strPath);
		}

		internal static List<string> banks
		{
			get { return s_aryStrBank; }
		}

		internal static string[] EventsOfBank(string strBank)
		{
			s_mpBankEvents.TryGetValue(strBank, out var rgstr);
			return rgstr ?? new string[0];
		}
	}

	public static class RuntimeUtils
	{
		public static FMOD.VECTOR ToFMODVector(this Vector3 vec)
		{
			return new FMOD.VECTOR { x = vec.x, y = vec.y, z = vec.z };
		}
	}

	// The listener component; it hears nothing.
	public class StudioListener : MonoBehaviour
	{
	}
}
