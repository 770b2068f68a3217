// Stand-in for UnityEngine's PlayerPrefs: the values live in playerprefs.json under
// persistentDataPath, read when first asked for and written by Save (and on quit).
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace UnityEngine
{
	public static class PlayerPrefs
	{
		static Dictionary<string, JToken> s_mpPrefs;

		static string Path { get { return System.IO.Path.Combine(StandIn.persistentDataPath, "playerprefs.json"); } }

		static Dictionary<string, JToken> Prefs
		{
			get
			{
				if (s_mpPrefs == null)
				{
					s_mpPrefs = File.Exists(Path)
						? JsonConvert.DeserializeObject<Dictionary<string, JToken>>(File.ReadAllText(Path))
						: null;
					if (s_mpPrefs == null)
						s_mpPrefs = new Dictionary<string, JToken>();
				}
				return s_mpPrefs;
			}
		}

		// the folder changed or a test reset: read the file again when next asked
		internal static void Forget()
		{
			s_mpPrefs = null;
		}

		public static int GetInt(string key, int defaultValue = 0)
		{
			JToken tok;
			return Prefs.TryGetValue(key, out tok) && tok.Type == JTokenType.Integer ? (int)tok : defaultValue;
		}

		public static void SetInt(string key, int value) { Prefs[key] = value; }

		public static void Save()
		{
			if (s_mpPrefs == null)
				return;
			Directory.CreateDirectory(StandIn.persistentDataPath);
			File.WriteAllText(Path, JsonConvert.SerializeObject(s_mpPrefs, Formatting.Indented));
		}
	}
}
