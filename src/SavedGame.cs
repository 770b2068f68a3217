/*
 * Saves and loads the player's game as JSON files in the application's persistent data folder,
 * alongside a separate permaflags file. Saving serializes the player and a Waa string holding
 * location and facing, and writes it through FileIO's temp-file-and-replace step. It then records
 * the save id as the last-saved permaflag and writes the permaflags. Loading reads and checks the
 * file, restores the player, sets its save id from the file name and runs a patch script. The save
 * id is kept on the player, so repeated saves reuse one file.
 */
using System;
using System.IO;

using UnityEngine;
using UnityEngine.SceneManagement;

public static class SavedGame
{
	private class FileIO
	{
		private static string s_strSavePath;
		private static string strSavePath
		{
			get
			{
				// Note that client code must call this function as soon as possible when
				// program loads because it references Unity-specific functionality.
				if (string.IsNullOrEmpty(s_strSavePath))
				{
					s_strSavePath = Application.persistentDataPath;
				}
				return s_strSavePath;
			}
		}

		public static string StrSavePathFromSaveid(string strSaveId)
		{
			// Combines the folder and the id and sets a .json extension; "save-5" becomes
			// "save-5.json", while an id containing a dot has its last part replaced.
			return Path.ChangeExtension(Path.Combine(strSavePath, strSaveId), "json");
		}

		public static bool FTryWriteFile(string strFilename, string strContents)
		{
			int tmpRandVal = UnityEngine.Random.Range(1, 1000000000);
			// Format d9 zero-pads the random number, so 42 gives "_tmp_000000042", and the range
			// keeps it within nine digits.
			string tmpFilename = string.Format("{0}_tmp_{1:d9}", strFilename, tmpRandVal);

			try
			{
				// The full contents land in a side file first, so a failed write leaves any
				// existing save untouched.
				File.WriteAllText(tmpFilename, strContents);
			}
			catch (Exception ex)
			{
				SavedGame.LogError("Failed to write file [" + tmpFilename + "]:\n" + ex.ToString());
				return false;
			}

			var fExisted = File.Exists(strFilename);
			if (fExisted)
			{
				string strPreviousFilename = strFilename + "_previous_";

				try
				{
					// Thank you, .NET engineers, for providing an atomic filename swap function. That works.
					// Interestly, it does need its destination file to exist before the call, or it throws an exception.
					File.Replace(tmpFilename, strFilename, strPreviousFilename);
				}
				catch (Exception ex)
				{
					SavedGame.LogError("Failed to replace file [" + strFilename + "] with [" + tmpFilename + "]: " + ex.ToString());

					// When the replace fails and a backup exists, the backup is moved back after
					// deleting whatever now sits at the target.
					if (File.Exists(strPreviousFilename))
					{
						if (File.Exists(strFilename) && !FTryDeleteFile(strFilename))
							SavedGame.LogError("Failed to restore original file [" + strFilename + "]");
						else
							FTryMoveFile(strPreviousFilename, strFilename);
					}

					return false;
				}
			}
			else
			{
				// With no earlier file there is nothing to replace, so the temp file is just
				// renamed.
				if (!FTryMoveFile(tmpFilename, strFilename))
					return false;
			}

			return true;
		}

		public static bool FTryReadFile(string strFilename, out string strContents)
		{
			strContents = null;

			try
			{
				strContents = File.ReadAllText(strFilename);
			}
			catch (Exception ex)
			{
				SavedGame.LogError("Failed to read file [" + strFilename + "]:\n" + ex.ToString());
				return false;
			}

			return true;
		}

		private static bool FTryMoveFile(string strFrom, string strTo)
		{
			try
			{
				File.Move(strFrom, strTo);
			}
			catch (Exception ex)
			{
				SavedGame.LogError("Failed to move file [" + strFrom + "] to [" + strTo + "]: " + ex.ToString());
				return false;
			}

			return true;
		}

		public static bool FTryDeleteFile(string strDelete)
		{
			try
			{
				File.Delete(strDelete);
			}
			catch (Exception ex)
			{
				SavedGame.LogError("Failed to delete file [" + strDelete + "]: " + ex.ToString());
				return false;
			}
			return true;
		}

		/// <summary>
		/// Returns file names without extension for files matching save*.json, which excludes
		/// permaflags.json. It returns null rather than an empty array when none are found or when
		/// listing throws.
		/// </summary>
		public static string[] AstrGetSaveFileList()
		{
			try
			{
				var dirinfo = new DirectoryInfo(strSavePath);
				var afinfo = dirinfo.GetFiles("save*.json");
				if (afinfo == null || afinfo.Length == 0)
					return null;

				var astr = new string[afinfo.Length];
				for (int i=0; i < afinfo.Length; i++)
				{
					var strName = afinfo[i].Name;
					strName = Path.GetFileNameWithoutExtension(strName);
					astr[i] = strName;
				}
				return astr;
			}
			catch(Exception ex)
			{
				SavedGame.LogError("Exception while checking for save files:\n" + ex.ToString());
			}

			return null;
		}

		public static bool FExists(string strFilepath)
		{
			return File.Exists(strFilepath);
		}
	}

	const string LAST_SAVED_NAME_KEY = "LAST_SAVED";

	const string PLAYER_KEY = "PLAYER";
	const string WAA_KEY = "WAA_ID";
	/// <summary>
	/// The key under which the player stores the id of its save file.
	/// </summary>
	public const string SAVE_ID_KEY = "__save_id";

	public static bool Save(string strWaaOverride = null)
	{
		return SaveInternal(strWaaOverride) != null;
	}

	static void LogRelease(string str)
	{
		Debug.Log(str);
	}

	static void LogError(string strError)
	{
		Debug.LogError(strError);
	}

	/// <summary>
	/// Prefers the id stored in permaflags if its file still exists. Otherwise it picks the save
	/// with the newest write time and records it through SetLastSavedInternal, without calling
	/// SavePermaflags.
	/// </summary>
	public static string StrLastSaved()
	{
		string strName = MPermaflags.GetString(LAST_SAVED_NAME_KEY, null, false);
		if (strName != null)
		{
			var strSavepath = FileIO.StrSavePathFromSaveid(strName);
			if (FileIO.FExists(strSavepath))
				return strName;

			LogError("Last known save was [" + strSavepath + "], but that file wasn't found on disk");
		}

		var astrFile = FileIO.AstrGetSaveFileList();
		if (astrFile != null && astrFile.Length > 0)
		{
			// Starting from DateTime.MinValue lets any real time win, and on a tie the file listed
			// earlier is kept.
			DateTime dtLast = DateTime.MinValue;
			string strLastFile = null;
			foreach (var strFile in astrFile)
			{
				var dt = File.GetLastWriteTime(FileIO.StrSavePathFromSaveid(strFile));
				if (dt > dtLast)
				{
					dtLast = dt;
					strLastFile = strFile;
				}
			}

			if (!string.IsNullOrEmpty(strLastFile))
			{
				LogRelease("Selected a \"last saved\" file called [" + strLastFile + "]");
				strName = Path.GetFileNameWithoutExtension(strLastFile);
				SetLastSavedInternal(strName);
				return strName;
			}
		}

		return null;
	}

	/// <summary>
	/// Unlike SetLastSavedInternal, this also writes the permaflags file; null removes the key.
	/// </summary>
	public static void SetLastSaved(string strName)
	{
		SetLastSavedInternal(strName);
		SavePermaflags();
	}

	static void SetLastSavedInternal(string strName)
	{
		if (strName != null)
			MPermaflags.SetString(LAST_SAVED_NAME_KEY, strName);
		else
			MPermaflags.RemoveKey(LAST_SAVED_NAME_KEY);
	}

	public static bool LoadFile(string strFile)
	{
		string waaidIgnored;
		return LoadFile(strFile, out waaidIgnored);
	}

	public static bool LoadFile(string strFile, out string waaid)
	{
		return LoadInternal(strFile, out waaid);
	}

	public static bool DeleteSaveFile(string strFile)
	{
		return DeleteInternal(strFile);
	}

	public static bool LoadPermaflags()
	{
		return LoadPermaflagsInternal();
	}

	static string StrGenerateSaveid()
	{
		// The "save-" prefix makes the file match the save*.json pattern used to list saves.
		return "save-" + DateTime.Now.Ticks;
	}

	static string StrPermaflagsSaveFile()
	{
		return FileIO.StrSavePathFromSaveid("permaflags");
	}

	/// <summary>
	/// Builds "waaid,x,y", plus ",left" or ",right" when a bodybuilder exists. y is world z divided
	/// by 1.5 and both casts truncate, so a player at (10.7, 0, 4.6) facing left gives
	/// "waaid,10,3,left".
	/// </summary>
	static string StrWaaSave()
	{
		string strWaaid = "";
		if (SWOLE.instance != null && GameStateMachine.HasState("gameplay"))
		{
			GameplayState gpst = GameStateMachine.GetState("gameplay") as GameplayState;
			strWaaid = gpst.strWaaRestore;
		}
		else if (Waa.instance != null)
			strWaaid = Waa.instance.waaid;
		else
			LogError("No current WAA when looking for one to put into the saved game file!");

		if (PlayerController.instance != null)
		{
			var pos = PlayerController.instance.transform.position;
			int xPos = (int)pos.x;
			int yPos = (int)(pos.z / 1.5f);
			strWaaid += "," + xPos + "," + yPos;

			var bodybuilder = PlayerController.instance.bodybuilder;
			if (bodybuilder != null)
				strWaaid += "," + (bodybuilder.faceLeft ? "left" : "right");
		}

		return strWaaid;
	}

	static string SaveInternal(string strWaaOverride = null)
	{
		var jso = JSONObject.Create(JSONObject.Type.OBJECT);
		// The player is serialized before the save id is created; LoadInternal sets the id again
		// from the file name, so the file does not need to carry it.
		var jsoPlayer = MPlayer.instance.Serialize();
		jso.AddField(PLAYER_KEY, jsoPlayer);

		string strWaaid;
		if (!string.IsNullOrEmpty(strWaaOverride))
			strWaaid = strWaaOverride;
		else
			strWaaid = StrWaaSave();

		if (strWaaid == null)
			return null;

		if (strWaaid.EndsWith(",0,0"))
			LogError("Saved game will have the player loading at position 0,0 - this is usually not valid and indicates that something went wrong somewhere!");

		jso.AddField(WAA_KEY, strWaaid);

		// An empty printout aborts before anything touches the disk.
		if (string.IsNullOrEmpty(jso.PrintStream(/* fAddWhitespace: */ true)))
		{
			LogError("Failed to serialize save data, something is wrong!");
			return null;
		}

		string strSaveid = MPlayer.instance.GetString(SAVE_ID_KEY);
		if (strSaveid == null)
		{
			strSaveid = StrGenerateSaveid();
			MPlayer.instance.SetString(SAVE_ID_KEY, strSaveid);
		}
		var strPath = FileIO.StrSavePathFromSaveid(strSaveid);
		if (!FileIO.FTryWriteFile(strPath, jso.PrintStream(/* fAddWhitespace: */ true)))
		{
			LogError("Failed while saving [" + MPlayer.instance.name + "] to file [" + strPath + "]");
			return null;
		}

		// Recording last-saved and then writing permaflags keeps the pointer on disk in step with
		// the new file. If that write fails, Save reports failure even though the save file
		// exists.
		SetLastSavedInternal(strSaveid);

		if (!SavePermaflags())
			return null;

		return strSaveid;
	}

	public static bool SavePermaflags()
	{
		//	Serialize the permaflags
		var jsoPermaflags = MPermaflags.JsoSerialize();

		var strPath = StrPermaflagsSaveFile();
		if (!FileIO.FTryWriteFile(strPath, jsoPermaflags.ToString(true)))
		{
			LogError("Failed while saving permaflags to file [" + strPath + "]");
			return false;
		}

		return true;
	}

	static bool LoadInternal(string strSaveid, out string waaid)
	{
		waaid = null;

		if (string.IsNullOrEmpty(strSaveid))
		{
			LogError("SavedGame.LoadInternal called with an empty file name.");
			return false;
		}

		var strPath = FileIO.StrSavePathFromSaveid(strSaveid);

		string strEntireSave;
		if (!FileIO.FTryReadFile(strPath, out strEntireSave))
		{
			LogError("Failed to load save [" + strSaveid + "] from file [" + strPath + "]");
			return false;
		}

		if (string.IsNullOrEmpty(strEntireSave))
		{
			LogError("Suspicious save file [" + strPath + "] contains nothing!");
			return false;
		}

		JSONObject jso = JSONObject.ParseStream(strEntireSave);
		if (jso == null)
		{
			LogError("Failed to parse text from file [" + strPath + "] as JSON");
			return false;
		}

		if (!jso.HasField(PLAYER_KEY))
		{
			LogError("Suspicious: save file [" + strPath + "] contains no player data!");
			return false;
		}

		//	Pull out the waa to run and the spawn instance
		jso.GetField(ref waaid, WAA_KEY);

		//	Load player
		var jsoPlayer = jso.GetField(PLAYER_KEY);
		MPlayer.instance.Deserialize(jsoPlayer);
		SWOLE.SetPlatformConstantsOnPlayer();

		// Ties the player to this file, so the next save overwrites it instead of creating a new
		// one.
		MPlayer.instance.SetString(SAVE_ID_KEY, strSaveid);

		//	Give the player any new flags/items they should have
		ScriptContext.RunScript("player_patchflags", ScriptRunFlags.None, "player_patchflags");

		return true;
	}

	/// <summary>
	/// Removes only the file and leaves any last-saved pointer that names it; StrLastSaved later
	/// notices the missing file and falls back to the newest save.
	/// </summary>
	static bool DeleteInternal(string strSaveid)
	{
		if (string.IsNullOrEmpty(strSaveid))
		{
			LogError("SavedGame.DeleteInternal called with an empty file name.");
			return false;
		}

		if (!FileIO.FTryDeleteFile(FileIO.StrSavePathFromSaveid(strSaveid))) {
			LogError("SavedGame.DeleteInternal called with [" +  strSaveid + "], but something went wrong!");
			return false;
		}
		return true;
	}

	static bool LoadPermaflagsInternal()
	{
		var strPath = StrPermaflagsSaveFile();
		string strFile;
		// A missing or unreadable file, as on a first run, clears the permaflags and returns
		// false. A parse exception also returns false but keeps the flags already in memory.
		if (!FileIO.FTryReadFile(strPath, out strFile))
		{
			MPermaflags.instance.Clear();
			return false;
		}

		JSONObject jso;
		try
		{
			jso = JSONObject.ParseStream(strFile);
		}
		catch (Exception ex)
		{
			LogError("Failed to parse permaflags file [" + strPath + "]:\n" + ex.ToString());
			return false;
		}
		MPermaflags.Deserialize(jso);
		return true;
	}

	public static string[] AstrGetSaveFileList()
	{
		return FileIO.AstrGetSaveFileList();
	}
}
