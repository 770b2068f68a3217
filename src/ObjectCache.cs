/*
 * Keeps Unity objects by string key and evicts any key that has gone unused for more than a set
 * number of Checkpoint calls. Each lookup hit or add stamps the key with the current checkpoint
 * counter. Checkpoint drops keys whose stamp lags too far behind, calling Object.Destroy only on
 * entries added with fDestroy set. Clear destroys every destroy-flagged object and empties all
 * three maps.
 */
using System.Collections.Generic;
using UnityEngine;

public class ObjectCache<T> where T : Object
{
	/// <summary>
	/// Static, so it is shared by every cache of the same T. Checkpoint fills it and then clears
	/// it, so no dictionary is changed while it is being enumerated.
	/// </summary>
	static List<string> s_aryStrRemove = new List<string>();
	Dictionary<string, T> m_mpStrT = new Dictionary<string, T>();
	Dictionary<string, T> m_mpStrTDestroy = new Dictionary<string, T>();
	Dictionary<string, int> m_mpStrCheckpointLastUsed = new Dictionary<string, int>();

	int m_cCheckpointKeepObjects = 10; // Number of Checkpoint() calls without referencing object before it is destroyed from cache
	int m_nCheckpointCur;

	public ObjectCache ()
	{
		m_cCheckpointKeepObjects = SWOLE.RESOURCE_CACHE_CHECKPOINT_COUNT;
	}

	public bool FTryGetFromCache(string str, out T tOut)
	{
		if (m_mpStrT.TryGetValue(str, out tOut) || m_mpStrTDestroy.TryGetValue(str, out tOut))
		{
			TagInCache(str);
			return true;
		}
		return false;
	} // FTryGetFromCache()

	public void AddToCache(string str, T tIn, bool fDestroy)
	{
		if(fDestroy)
			m_mpStrTDestroy[str] = tIn;
		else
			m_mpStrT[str] = tIn;

		TagInCache(str);
	} // AddToCache()

	protected void TagInCache(string str)
	{
		m_mpStrCheckpointLastUsed[str] = m_nCheckpointCur;
	} // TagInCache()

	public void Checkpoint()
	{
		int nCacheAge = MPermaflags.spriteAgeLimit;
		// Valid range is 0-100 - treat other values as if they didn't exist
		if(nCacheAge >= 0 && nCacheAge <= 100)
			m_cCheckpointKeepObjects = nCacheAge;

		foreach (var str_nLast in m_mpStrCheckpointLastUsed)
		{
			// With a keep count of 10 and a current counter of 15, a key stamped at 5 (age 10)
			// stays, while a key stamped at 4 (age 11) is removed.
			if (m_nCheckpointCur - str_nLast.Value <= m_cCheckpointKeepObjects)
				continue;
			s_aryStrRemove.Add(str_nLast.Key);
		}

		foreach (var str in s_aryStrRemove)
		{
			// Entries in m_mpStrT are only dropped from the map; only when the key is not there is
			// the destroy map checked and the object destroyed.
			if (!m_mpStrT.Remove(str) && m_mpStrTDestroy.TryGetValue(str, out T tDestroy))
			{
				Object.Destroy(tDestroy);

				m_mpStrTDestroy.Remove(str);
			}
			m_mpStrCheckpointLastUsed.Remove(str);
		}
		s_aryStrRemove.Clear();

		// The counter advances after the sweep, so keys tagged since this call have an age of 1 at
		// the next call.
		m_nCheckpointCur++;
	} // Checkpoint()

	public void LogToFile(string strFile)
	{
	} // LogToFile()

	public void Clear()
	{
		foreach(var tDestroy in m_mpStrTDestroy.Values)
		{
			Object.Destroy(tDestroy);
		}
		m_mpStrTDestroy.Clear();

		m_mpStrT.Clear();
		m_mpStrCheckpointLastUsed.Clear();
	}
} // class ObjectCache
