// Stand-in for FMOD Studio's handles (event instances and descriptions, buses, banks, the studio
// system). Each handle is a struct holding an id into a static table, as in FMOD; the table keeps the
// state the game sets (parameters, volume, pitch, paused, playing or stopped). Nothing is played.
using System;
using System.Collections.Generic;
using FMODUnity;

namespace FMOD.Studio
{
	public enum PLAYBACK_STATE
	{
		PLAYING,
		STOPPED
	}

	public enum STOP_MODE
	{
		ALLOWFADEOUT,
		IMMEDIATE
	}

	[Flags]
	public enum EVENT_CALLBACK_TYPE : uint
	{
		TIMELINE_BEAT = 0x4
	}

	public delegate RESULT EVENT_CALLBACK(EVENT_CALLBACK_TYPE type, IntPtr _event, IntPtr parameters);

	// Handed to a TIMELINE_BEAT callback; never sent here, since nothing plays.
	public struct TIMELINE_BEAT_PROPERTIES
	{
		public float tempo;
	}

	[Flags]
	public enum PARAMETER_FLAGS
	{
		GLOBAL = 0x1
	}

	public struct PARAMETER_ID
	{
		public uint data1;
		public uint data2;
	}

	public struct PARAMETER_DESCRIPTION
	{
		public string name;
		public PARAMETER_ID id;
		public PARAMETER_FLAGS flags;
	}

	// Global parameters, and the bank list of the loaded banks.
	public struct System
	{
		// Keys are parameter names or PARAMETER_IDs.
		static Dictionary<object, float> s_mpParamValue = new Dictionary<object, float>();

		public RESULT setParameterByName(string name, float value, bool ignoreseekspeed = false)
		{
			s_mpParamValue[name] = value;
			return RESULT.OK;
		}

		public RESULT setParameterByID(PARAMETER_ID id, float value, bool ignoreseekspeed = false)
		{
			s_mpParamValue[id] = value;
			return RESULT.OK;
		}

		// A parameter never set is unknown, as it is to FMOD with no bank defining it.
		public RESULT getParameterByName(string name, out float value)
		{
			if (s_mpParamValue.TryGetValue(name, out value))
				return RESULT.OK;
			return RESULT.ERR_EVENT_NOTFOUND;
		}

		public RESULT getBankCount(out int count)
		{
			count = RuntimeManager.banks.Count;
			return RESULT.OK;
		}

		public RESULT getBankList(out Bank[] array)
		{
			array = new Bank[RuntimeManager.banks.Count];
			for (int i = 0; i < array.Length; i++)
				array[i] = new Bank(RuntimeManager.banks[i]);
			return RESULT.OK;
		}
	}

	// A loaded bank. Without its file it lists no events.
	public struct Bank
	{
		string m_strName;

		internal Bank(string strName)
		{
			m_strName = strName;
		}

		public RESULT getPath(out string path)
		{
			path = "bank:/" + m_strName;
			return RESULT.OK;
		}

		public RESULT getEventCount(out int count)
		{
			count = RuntimeManager.EventsOfBank(m_strName).Length;
			return RESULT.OK;
		}

		public RESULT getEventList(out EventDescription[] array)
		{
			string[] rgstr = RuntimeManager.EventsOfBank(m_strName);
			array = new EventDescription[rgstr.Length];
			for (int i = 0; i < rgstr.Length; i++)
				array[i] = EventDescription.Find(rgstr[i]);
			return RESULT.OK;
		}
	}

	public struct EventDescription
	{
		public IntPtr handle;

		static List<string> s_aryStrPath = new List<string>();

		// One description per path; the handle is its index + 1.
		internal static EventDescription Find(string strPath)
		{
			int i = s_aryStrPath.IndexOf(strPath);
			if (i < 0)
			{
				s_aryStrPath.Add(strPath);
				i = s_aryStrPath.Count - 1;
			}
			return new EventDescription { handle = new IntPtr(i + 1) };
		}

		public bool isValid()
		{
			return handle != IntPtr.Zero;
		}

		public RESULT getPath(out string path)
		{
			path = isValid() ? s_aryStrPath[(int)handle - 1] : null;
			return isValid() ? RESULT.OK : RESULT.ERR_INVALID_HANDLE;
		}

		public RESULT createInstance(out EventInstance instance)
		{
			instance = default(EventInstance);
			if (!isValid())
				return RESULT.ERR_INVALID_HANDLE;
			instance = EventInstance.Create(this);
			return RESULT.OK;
		}

		// No sound data, so every event is empty.
		public RESULT getLength(out int length)
		{
			length = 0;
			return RESULT.OK;
		}

		// No bank data, so no event has parameters.
		public RESULT getParameterDescriptionByIndex(int index, out PARAMETER_DESCRIPTION parameter)
		{
			parameter = default(PARAMETER_DESCRIPTION);
			return RESULT.ERR_INVALID_PARAM;
		}
	}

	public struct EventInstance
	{
		public IntPtr handle;

		class Inst
		{
			public EventDescription desc;
			public Dictionary<object, float> mpParamValue = new Dictionary<object, float>();
			public float uVolume = 1.0f;
			public float gPitch = 1.0f;
			public bool fPaused;
			public PLAYBACK_STATE state = PLAYBACK_STATE.STOPPED;
			public bool fReleased;
			public ATTRIBUTES_3D attr3d;
		}

		static Dictionary<IntPtr, Inst> s_mpHandleInst = new Dictionary<IntPtr, Inst>();
		static long s_nHandleLast;

		internal static EventInstance Create(EventDescription desc)
		{
			var evt = new EventInstance { handle = new IntPtr(++s_nHandleLast) };
			s_mpHandleInst[evt.handle] = new Inst { desc = desc };
			return evt;
		}

		Inst inst
		{
			get
			{
				s_mpHandleInst.TryGetValue(handle, out var inst);
				return inst;
			}
		}

		public bool isValid()
		{
			return inst != null;
		}

		public void clearHandle()
		{
			handle = IntPtr.Zero;
		}

		public RESULT start()
		{
			Inst inst = this.inst;
			if (inst == null)
				return RESULT.ERR_INVALID_HANDLE;
			inst.state = PLAYBACK_STATE.PLAYING;
			return RESULT.OK;
		}

		// With no audio a fade-out takes no time, so either mode stops at once. A released instance
		// goes away when it stops.
		public RESULT stop(STOP_MODE mode)
		{
			Inst inst = this.inst;
			if (inst == null)
				return RESULT.ERR_INVALID_HANDLE;
			inst.state = PLAYBACK_STATE.STOPPED;
			if (inst.fReleased)
				s_mpHandleInst.Remove(handle);
			return RESULT.OK;
		}

		// FMOD destroys a released instance once it has stopped.
		public RESULT release()
		{
			Inst inst = this.inst;
			if (inst == null)
				return RESULT.ERR_INVALID_HANDLE;
			inst.fReleased = true;
			if (inst.state == PLAYBACK_STATE.STOPPED)
				s_mpHandleInst.Remove(handle);
			return RESULT.OK;
		}

		public RESULT getPlaybackState(out PLAYBACK_STATE state)
		{
			Inst inst = this.inst;
			state = inst != null ? inst.state : PLAYBACK_STATE.STOPPED;
			return inst != null ? RESULT.OK : RESULT.ERR_INVALID_HANDLE;
		}

		public RESULT getDescription(out EventDescription description)
		{
			Inst inst = this.inst;
			description = inst != null ? inst.desc : default(EventDescription);
			return inst != null ? RESULT.OK : RESULT.ERR_INVALID_HANDLE;
		}

		public RESULT setVolume(float volume)
		{
			return Set(inst => inst.uVolume = volume);
		}

		public RESULT setPitch(float pitch)
		{
			return Set(inst => inst.gPitch = pitch);
		}

		public RESULT setPaused(bool paused)
		{
			return Set(inst => inst.fPaused = paused);
		}

		public RESULT getPaused(out bool paused)
		{
			Inst inst = this.inst;
			paused = inst != null && inst.fPaused;
			return inst != null ? RESULT.OK : RESULT.ERR_INVALID_HANDLE;
		}

		// Nothing plays, so the timeline never moves.
		public RESULT getTimelinePosition(out int position)
		{
			position = 0;
			return isValid() ? RESULT.OK : RESULT.ERR_INVALID_HANDLE;
		}

		public RESULT set3DAttributes(ATTRIBUTES_3D attributes)
		{
			return Set(inst => inst.attr3d = attributes);
		}

		public RESULT setParameterByName(string name, float value, bool ignoreseekspeed = false)
		{
			return Set(inst => inst.mpParamValue[name] = value);
		}

		public RESULT setParameterByID(PARAMETER_ID id, float value, bool ignoreseekspeed = false)
		{
			return Set(inst => inst.mpParamValue[id] = value);
		}

		// The game asks only for timeline beats, and nothing plays, so no callback is ever made.
		public RESULT setCallback(EVENT_CALLBACK callback, EVENT_CALLBACK_TYPE callbackmask)
		{
			return isValid() ? RESULT.OK : RESULT.ERR_INVALID_HANDLE;
		}

		RESULT Set(Action<Inst> set)
		{
			Inst inst = this.inst;
			if (inst == null)
				return RESULT.ERR_INVALID_HANDLE;
			set(inst);
			return RESULT.OK;
		}
	}

	public struct Bus
	{
		public IntPtr handle;

		class BusState
		{
			public float uVolume = 1.0f;
			public bool fPaused;
		}

		static List<string> s_aryStrPath = new List<string>();
		static List<BusState> s_aryState = new List<BusState>();

		// One bus per path; the handle is its index + 1.
		internal static Bus Find(string strPath)
		{
			int i = s_aryStrPath.IndexOf(strPath);
			if (i < 0)
			{
				s_aryStrPath.Add(strPath);
				s_aryState.Add(new BusState());
				i = s_aryStrPath.Count - 1;
			}
			return new Bus { handle = new IntPtr(i + 1) };
		}

		BusState state
		{
			get { return handle != IntPtr.Zero ? s_aryState[(int)handle - 1] : null; }
		}

		public bool isValid()
		{
			return handle != IntPtr.Zero;
		}

		public RESULT setPaused(bool paused)
		{
			if (!isValid())
				return RESULT.ERR_INVALID_HANDLE;
			state.fPaused = paused;
			return RESULT.OK;
		}

		public RESULT getVolume(out float volume)
		{
			volume = isValid() ? state.uVolume : 0.0f;
			return isValid() ? RESULT.OK : RESULT.ERR_INVALID_HANDLE;
		}

		public RESULT setVolume(float volume)
		{
			if (!isValid())
				return RESULT.ERR_INVALID_HANDLE;
			state.uVolume = volume;
			return RESULT.OK;
		}
	}
}
