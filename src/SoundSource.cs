using System.Collections.Generic;
using System.Text;
using UnityEngine;
using FMOD.Studio;
using FMODUnity;

/// <summary>
/// Owns the FMOD instances started by one object. It keeps each sound's 3D position following the
/// transform and releases the sound when it finishes or times out.
/// </summary>
public class SoundSource : MonoBehaviour
{
	/// <summary>
	/// Holds only enabled sources.
	/// </summary>
	static HashSet<SoundSource> s_setSndsrc = new HashSet<SoundSource>();
	public const double SOUND_STOP_TIMEOUT = 5;	// Seconds after we call stop on a sound to release it even if FMOD is holding it alive

	Transform m_xfm;
	List<Sound> m_arySnd = new List<Sound>();

	// Encapsulates FMOD sound state management
	struct	Sound
	{
		public string id;				// Sound identifier that we require for certain API
		public string name;				// FMOD sound name e.g. "combat/warrior_base/swing"
		public Vector3 pos;				// Local position of sound
		public EventInstance evt;		// FMOD instance (NOTE: use isValid() to see if handle is valid)
		public double killTime;			// Maximum lifetime for sound before we destroy it
	};

	static void Register(SoundSource sndsrc)
	{
		s_setSndsrc.Add(sndsrc);
	}

	static void Unregister(SoundSource sndsrc)
	{
		s_setSndsrc.Remove(sndsrc);
	}

	public static IEnumerable<SoundSource> soundSources { get { return s_setSndsrc; } }

	void Awake()
	{
		m_xfm = transform;
	}

	void OnEnable()
	{
		Register(this);
	}

	void OnDisable()
	{
		Unregister(this);
	}

	public string StrReport()
	{
		if (m_arySnd.Count == 0)
			return "<no sounds>";

		var sb = new StringBuilder();
		foreach(Sound soundT in m_arySnd)
		{
			sb.Append(soundT.name);
			if (soundT.evt.isValid())
			{
				soundT.evt.getPlaybackState(out PLAYBACK_STATE state);
				sb.Append(' ');
				sb.AppendLine(state.ToString());
			}
			else
			{
				sb.AppendLine(" (not valid; done?)");
			}
		}
		sb.Remove(sb.Length-1, 1);	// remove final \n
		return sb.ToString();
	} // StrReport()

	/************************************************************************
	 * Play Sound
	 *
	 * This is the entry point into FMOD from Speedball2 code. 
	 * Each game object that can play a sound has one of these elements.
	 * It's required so that we can set a 3D location on a sound's instance.
	 *
	 * Up to three parameter values may be passed. Each one is applied to the
	 * parameter at the same index of the event, either globally or on the
	 * instance, depending on the parameter's GLOBAL flag.
	 ************************************************************************/
	public void PlaySound(string strName, float uVolume, float gPitch, Vector3 posLocal,
									int param0 = int.MinValue, int param1 = int.MinValue, int param2 = int.MinValue)
	{
		PlaySound(null, strName, uVolume, gPitch, posLocal, param0, param1, param2);
	}

	/// <summary>
	/// strId groups sounds for FIsPlaying, SetVolume and StopSound. Sounds played without an id
	/// have a null id.
	/// </summary>
	public void PlaySound(string strId, string strName, float uVolume, float gPitch, Vector3 posLocal,
									int param0 = int.MinValue, int param1 = int.MinValue, int param2 = int.MinValue, bool fApplyAudioRate = true)
	{
		// A sound missing from the index is dropped without any message.
		string strPath = SoundLoader.StrSoundPath(strName);
		if (string.IsNullOrEmpty(strPath))
			return;

		// Global parameters are set before the instance exists. Instance parameters are set after
		// creation but before start, so playback begins with them.
		SetGlobalParams(strPath, param0, param1, param2);

		EventInstance evt;
		try
		{
			evt = RuntimeManager.CreateInstance(strPath);
		}
		catch (System.Exception)
		{
			return;
		}

		evt.setVolume(uVolume);
		if (fApplyAudioRate)
			gPitch *= SoundPlayer.instance.audioRate;
		evt.setPitch(gPitch);

		// Set 3D attributes
		FMOD.ATTRIBUTES_3D attr3d = this.attr3d;
		attr3d.position = RuntimeUtils.ToFMODVector(m_xfm.TransformPoint(posLocal));
		evt.set3DAttributes(attr3d);

		var sound = new Sound();
		sound.id = strId;
		sound.name = strName;
		sound.pos = posLocal;
		sound.evt = evt;
		// -1 means no deadline, because Update only checks killTime values above 0.
		sound.killTime = -1;

		SetInstanceParams(ref evt, strName, param0, param1, param2);

		evt.start();

		m_arySnd.Add(sound);
	} // PlaySound()

	void SetGlobalParams(string strPath, int param0, int param1, int param2)
	{
		// int.MinValue marks an unused slot. param1 and param2 are considered only when param0 is
		// given.
		if (param0 == int.MinValue)
			return;

		FMOD.Studio.EventDescription evtdesc = RuntimeManager.GetEventDescription(strPath);
		if (!evtdesc.isValid())
			return;

		SetGlobalParam(evtdesc, strPath, 0, param0);
		if (param1 != int.MinValue)	SetGlobalParam(evtdesc, strPath, 1, param1);
		if (param2 != int.MinValue)	SetGlobalParam(evtdesc, strPath, 2, param2);
	}

	void SetGlobalParam(FMOD.Studio.EventDescription evtdesc, string strPath, int iParam, int nValue)
	{
		PARAMETER_DESCRIPTION desc;
		if (evtdesc.getParameterDescriptionByIndex(iParam, out desc) != FMOD.RESULT.OK)
			return;
		if (desc.flags.HasFlag(PARAMETER_FLAGS.GLOBAL))
			RuntimeManager.StudioSystem.setParameterByID(desc.id, nValue, false);
	}

	void SetInstanceParams(ref EventInstance evt, string strName, int param0, int param1, int param2)
	{
		if (param0 == int.MinValue)
			return;
		if (evt.getDescription(out var evtdesc) != FMOD.RESULT.OK)
			return;

		SetInstanceParam(ref evt, evtdesc, strName, 0, param0);
		if (param1 != int.MinValue)	SetInstanceParam(ref evt, evtdesc, strName, 1, param1);
		if (param2 != int.MinValue)	SetInstanceParam(ref evt, evtdesc, strName, 2, param2);
	}

	void SetInstanceParam(ref EventInstance evt, EventDescription evtdesc, string strName, int iParam, int nValue)
	{
		PARAMETER_DESCRIPTION desc;
		if (evtdesc.getParameterDescriptionByIndex(iParam, out desc) != FMOD.RESULT.OK)
			return;
		if (!desc.flags.HasFlag(PARAMETER_FLAGS.GLOBAL))
			evt.setParameterByID(desc.id, nValue, false);
	}
	/************************************************************************/

	public bool FIsPlaying(string strId)
	{
		for (int i = 0; i < m_arySnd.Count; i++)
			if (m_arySnd[i].id == strId)
				return true;
		return false;
	}

	public void SetVolume(string strId, float uVol)
	{
		for (int i = 0; i < m_arySnd.Count; i++)
		{
			var snd = m_arySnd[i];
			if (snd.id != strId)
				continue;
			if (!snd.evt.isValid())
				continue;
			snd.evt.setVolume(uVol);
		}
	}

	public void StopSound(string strId, bool fImmediate)
	{
		for (int i = 0; i < m_arySnd.Count; i++)
		{
			var snd = m_arySnd[i];
			if (snd.id != strId)
				continue;
			if (!snd.evt.isValid())
				continue;

			if (fImmediate)
			{
				snd.evt.stop(STOP_MODE.IMMEDIATE);
				// The released entry stays in the list, and Update removes it once its handle is
				// invalid.
				snd.evt.release();
			}
			else
			{
				snd.evt.stop(STOP_MODE.ALLOWFADEOUT);
				// A fade-out may keep the instance alive. SOUND_STOP_TIMEOUT seconds after the
				// stop call, Update releases it anyway.
				snd.killTime = Clock.Realtime.T() + SOUND_STOP_TIMEOUT;
				m_arySnd[i] = snd;
			}
		} // for
	} // StopSound()

	public void StopSounds()
	{
		StopAll(false);
	}

	public void ReleaseAll()
	{
		StopAll(true);
	}

	void StopAll(bool fImmediate)
	{
		for (int i = 0; i < m_arySnd.Count; i++)
		{
			var snd = m_arySnd[i];
			if (!snd.evt.isValid())
				continue;

			if (fImmediate)
			{
				snd.evt.stop(STOP_MODE.IMMEDIATE);
				snd.evt.release();
			}
			else
			{
				snd.evt.stop(STOP_MODE.ALLOWFADEOUT);
				snd.killTime = Clock.Realtime.T() + SOUND_STOP_TIMEOUT;
				m_arySnd[i] = snd;
			}
		}

		// An immediate release drops every entry. After a fade-out stop the entries remain for
		// Update to age out.
		if (fImmediate)
			m_arySnd.Clear();
	} // StopAll()

	FMOD.ATTRIBUTES_3D attr3d
	{
		get		{ return new FMOD.ATTRIBUTES_3D()
					{
						forward	= RuntimeUtils.ToFMODVector(m_xfm.forward),
						up		= RuntimeUtils.ToFMODVector(m_xfm.up)
					};
				}
	}

	void Update()
	{
		FMOD.ATTRIBUTES_3D attr3d = this.attr3d;
		double now = Clock.Realtime.T();

		// The loop runs backward, so a swap-removal only moves an entry that was already visited
		// into slot i.
		for (int i = m_arySnd.Count - 1; i >= 0; --i)
		{
			var snd = m_arySnd[i];
			bool fRemove = !snd.evt.isValid() || (snd.killTime > 0 && snd.killTime < now);
			if (!fRemove)
			{
				snd.evt.getPlaybackState(out PLAYBACK_STATE state);
				// Oneshot sounds that finished are released as well
				fRemove = state == PLAYBACK_STATE.STOPPED;
			}
			if (fRemove)
			{
				// Stop properly allows any 2D State (e.g. localized parameters) to cleanup properly
				snd.evt.stop(STOP_MODE.IMMEDIATE);
				// Destroys invalid playback instances and handles
				snd.evt.release();

				// Swap with the last entry and remove it
				int iLast = m_arySnd.Count - 1;
				if (i != iLast)
					m_arySnd[i] = m_arySnd[iLast];
				m_arySnd.RemoveAt(iLast);
				continue;
			}
			// Each frame, the sound follows the transform's current position, forward and up.
			attr3d.position = RuntimeUtils.ToFMODVector(m_xfm.TransformPoint(snd.pos));
			snd.evt.set3DAttributes(attr3d);
		} // for
	}

	void OnDestroy()
	{
		ReleaseAll();
	}
}
