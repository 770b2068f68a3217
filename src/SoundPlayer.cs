/*
 * Drives the game's FMOD audio from one lazily created singleton component that also carries the
 * Studio listener. When it wakes, it reads the data_audio config bucket into bus settings, UI
 * sound names, parameter expressions and snapshot expressions. Each LateUpdate it moves the
 * listener, syncs ambient loops, evaluates the expressions into global parameters and snapshot
 * on/off states, and moves bus levels toward the player's saved volumes. Music runs as one event
 * instance whose timeline beat callback feeds a shared beat tracker. SoundHandle wraps one event
 * instance that callers start, restart and release themselves.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using UnityEngine;
using FMOD.Studio;
using FMODUnity;
using AOT;

public class SoundPlayer : MonoBehaviour {

	private const string AUDIO_CONFIG_BUCKET = "data_audio";
	private const string KEY_MASTER = "master_";
	private const string KEY_SFX = "sfx_";
	private const string KEY_DIEGETIC = "diegetic_";
	private const string KEY_MUSIC = "music_";
	private const string KEY_BUS = "bus";
	private const string KEY_FADERATE = "fade_rate";
	private const string KEY_DEFAULT = "default";
	private const string KEY_START_UI_SOUNDS = "ui_sounds";
	private const string KEY_START_SNAPSHOTS = "snapshots";
	public const string EVENT_PREFIX = "event:/";
	public const string MUSIC_PREFIX = "event:/";

	static SoundPlayer s_soundplayer;
	public static SoundPlayer instance {
		get {
			// If no instance exists yet, a new GameObject is built with this component and a
			// StudioListener; Awake runs while the component is added and registers it.
			if (s_soundplayer == null) {
				var go = new GameObject("sound_player", typeof(SoundPlayer), typeof(FMODUnity.StudioListener));
				s_soundplayer = go.GetComponent<SoundPlayer>();
			}
			return s_soundplayer;
		}
	}
	public static void SetParameter(string strName, int nValue) {
		instance.SetParameterInternal(strName, nValue);
	}
	public static void SetParameter(string strName, bool fValue) {
		instance.SetParameterInternal(strName, fValue ? 1 : 0);
	}
	public static bool FGetParameter(string strName) {
		return instance.NGetParameterInternal(strName) != 0;
	}
	public static int NGetParameter(string strName) {
		return instance.NGetParameterInternal(strName);
	}
	/// <summary>
	/// Resolves a sound name to an event path and returns a new instance, or an invalid default
	/// instance if the path is empty, the description is invalid or FMOD throws; callers must check
	/// isValid.
	/// </summary>
	public static FMOD.Studio.EventInstance EvtCreate(string strName) {
		var strPath = SoundLoader.StrSoundPath(strName);
		if (string.IsNullOrEmpty(strPath))
			return default(FMOD.Studio.EventInstance);

		try {
			var evd = FMODUnity.RuntimeManager.GetEventDescription(strPath);
			if (!evd.isValid())
				return default(FMOD.Studio.EventInstance);

			FMOD.Studio.EventInstance evt;
			evd.createInstance(out evt);
			return evt;
		} catch (Exception ex) {
			using (var obj = Lc.Obj(ex)) { }
		}

		return default(FMOD.Studio.EventInstance);
	}
	/// <summary>
	/// Returns false only when an enabled snapshot cannot be created, which LateUpdate takes as a
	/// cue to drop it. A running snapshot that has stopped is released and removed from the map, so
	/// the next enable creates it anew. The disable path stops with fade-out and releases, and
	/// leaves removal from the map to the caller, as StopUnusedSnapshots does.
	/// </summary>
	private bool FTrySetSnapshot(string strName, bool fValue) {
		FMOD.Studio.EventInstance evt;
		if (m_mpStrEvtSnapshot.TryGetValue(strName, out evt) && evt.isValid()) {
			if (fValue) {
				FMOD.Studio.PLAYBACK_STATE state;
				if (evt.getPlaybackState(out state) != FMOD.RESULT.OK || state == FMOD.Studio.PLAYBACK_STATE.STOPPED || state == PLAYBACK_STATE.STOPPED) {
					evt.release();
					m_mpStrEvtSnapshot.Remove(strName);
				}
				return true;
			} else {
				evt.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
				evt.release();
				return true;
			}
		} else if (fValue) {
			evt = EvtCreate(strName);
			if (!evt.isValid())
				return false;
			m_mpStrEvtSnapshot[strName] = evt;
			evt.start();
		}
		return true;
	}
	private void StopUnusedSnapshots() {
		List<string> aryRemove = null;
		// Keys are gathered and removed after the loop, since a Dictionary cannot be changed while
		// it is enumerated.
		foreach (var evt in m_mpStrEvtSnapshot) {
			// Don't stop the snapshots that we'll be using below
			if (m_arySnap.FindIndex(snap => { return snap.name == evt.Key; }) < 0) {
				if (aryRemove == null)
					aryRemove = new List<String>();

				aryRemove.Add(evt.Key);
				FTrySetSnapshot(evt.Key, false);
			}
		}

		if (aryRemove != null) {
			foreach (var key in aryRemove)
				m_mpStrEvtSnapshot.Remove(key);
		}
	}

	public float audioRate {
		// Reports 1 unless PushAudioRate is in effect, so pitch and the sfx cutoff see a neutral
		// rate by default.
		get { return m_cPushAudioRate > 0 ? m_gAudioRate : 1.0f; }
	}

	public bool sfxDisabled { get; private set; }

	private Dictionary<string, FMOD.Studio.EventInstance> m_mpStrEvtSnapshot = new Dictionary<string, FMOD.Studio.EventInstance>();
	/// <summary>
	/// Config keys that come before any section marker, whose expressions are written into global
	/// FMOD parameters each frame.
	/// </summary>
	private struct AutoParam {
		public speedstr name;
		public speedstr expression;
	}
	private List<AutoParam> m_aryAp = new List<AutoParam>();
	/// <summary>
	/// Config keys after the snapshots marker; a nonzero expression turns that snapshot on.
	/// </summary>
	private struct Snapshot {
		public speedstr name;
		public speedstr expression;
	}
	private List<Snapshot> m_arySnap = new List<Snapshot>();
	private bool m_fWasPaused;
	/// <summary>
	/// Frame stamp for ambient entries; entries not stamped with the current value are stopped and
	/// removed.
	/// </summary>
	private int m_nAmbcheck;
	private string m_strMusic;
	private FMOD.Studio.EventInstance? m_evtMusic;
	/// <summary>
	/// Keyed by the caller's ambient slot index; names and volumes live in separate maps.
	/// </summary>
	private Dictionary<int, string> m_mpNStrAmbient = new Dictionary<int, string>();
	private Dictionary<int, float> m_mpNUVolAmbient = new Dictionary<int, float>();
	private List<Ambience> m_aryAmb = new List<Ambience>();
	private Dictionary<UISound, string> m_mpUisoundStr = new Dictionary<UISound, string>();
	private float m_gAudioRate = 1;
	private int m_cPushAudioRate;

	private class BeatBoy {
		private float m_bps;
		private double m_tLast;
		private ulong m_n;
		/// <summary>
		/// Each set counts one beat and records the real time it came in, so uCur measures progress
		/// from that beat.
		/// </summary>
		public float bps {
			get { return m_bps; }
			set {
				++m_n;
				m_bps = value;
				m_tLast = Clock.Realtime.T();
			}
		}
		public float uCur {
			// Beats elapsed since the last callback, for example at 2 bps, 0.25 s after a beat
			// gives 0.5.
			get { return m_bps < 0.0001f ? 0.0f : (float)(Clock.Realtime.T() - m_tLast) * m_bps; }
		}
		public ulong nCur {
			get { return m_n; }
		}
		public bool isBeatPlaying {
			get {
				if (m_bps < 0.0001f)
					return false;
				// More than two beats without a callback counts as the music no longer beating.
				if (this.uCur > 2)
					return false;
				return true;
			}
		}
		public void Clear() {
			m_bps = 0f;
			m_tLast = 0;
			m_n = 0;
		}
	}
	private static BeatBoy s_bboy = new BeatBoy();

	private struct BusInfo {
		public string name;
		public float  fadeRate;
		public float  def;

		/// <summary>
		/// The static constructor fills the New template before its first use; assigning New copies
		/// it, giving an empty name, fadeRate -1 and default level 1.
		/// </summary>
		static BusInfo() {
			New.name     = "";
			New.fadeRate = -1f;
			New.def      = 1.0f;
		}

		public static BusInfo New;
	}
	private BusInfo m_busiMaster;
	private BusInfo m_busiSfx;
	private BusInfo m_busiMusic;
	private BusInfo m_busiDiegetic;

	void Awake() {
		// A second SoundPlayer does nothing here, so only the registered instance loads config and
		// subscribes.
		if (s_soundplayer != null && s_soundplayer != this) {
			return;
		}

		this.RefreshGlobalAudioSettings();
		this.LoadAudioConfig();

		Waa.onWaaLoaded += this.OnWaaLoaded;

		// Set to the opposite of the current pause state so the first UpdatePauseBus sees a change
		// and applies it, even when the config bucket is missing.
		m_fWasPaused = (Clock.World.IsPaused() == false);
		s_soundplayer = this;
	}
	void OnDestroy() {
		Waa.onWaaLoaded -= this.OnWaaLoaded;
	}
	private void OnWaaLoaded(Waa waa) {
		this.RefreshGlobalAudioSettings();
	}
	/// <summary>
	/// Only one level of push is allowed; the asserts check that Push and Pop alternate.
	/// </summary>
	public void PushAudioRate(float gRate) {
		Debug.Assert(m_cPushAudioRate == 0);
		++m_cPushAudioRate;
		m_gAudioRate = gRate;
		RefreshGlobalAudioSettings();
	}
	public void PopAudioRate() {
		Debug.Assert(m_cPushAudioRate == 1);
		m_cPushAudioRate = 0;
		m_gAudioRate = 1;
		RefreshGlobalAudioSettings();
	}

	private void RefreshGlobalAudioSettings() {
		bool fIsCombat = GameStateMachine.HasState("combat");
		// Rates above about 2 mute sound effects, for example a rate of 3 sets sfxDisabled; combat
		// can also mute them through a permanent flag.
		if (this.audioRate > 2.001f) {
			sfxDisabled = true;
		} else if (fIsCombat && MPermaflags.combatAudioDisabled) {
			sfxDisabled = true;
		} else {
			sfxDisabled = false;
		}
	}
	private void SetParameterInternal(string strName, int nValue) {
		// The value goes to the global parameter and also to the current music instance's
		// parameter of the same name.
		FMODUnity.RuntimeManager.StudioSystem.setParameterByName(strName, nValue);
		if (m_evtMusic != null) {
			FMOD.Studio.EventInstance evtMusic = m_evtMusic.Value;
			evtMusic.setParameterByName(strName, nValue);
		}
	}
	private int NGetParameterInternal(string strName) {
		float value;
		FMODUnity.RuntimeManager.StudioSystem.getParameterByName(strName, out value);
		// FMOD parameters are floats; a value of 0.6 reads back as 1.
		return Mathf.RoundToInt(value);
	}
	private void LoadAudioConfig() {
		var bkt = ModelManager.GetBucket(AUDIO_CONFIG_BUCKET);
		if (bkt == null)
			return;

		// Everything parsed from config is reset first, so a reload does not keep stale entries.
		m_aryAp.Clear();
		m_arySnap.Clear();
		m_mpUisoundStr.Clear();
		m_busiMaster = BusInfo.New;
		m_busiSfx = BusInfo.New;
		m_busiMusic = BusInfo.New;
		m_busiDiegetic = BusInfo.New;

		// Must remember the order in which the keys are defined.
		bool fUiSnd = false;
		bool fSnapshots = false;
		// Keys are read in bucket order: ui_sounds and snapshots act as section markers, and later
		// unrecognized keys go to whichever section came last, or to auto parameters before any
		// marker.
		foreach (var id in bkt.GetDataKeys()) {
			speedstr strValue = (speedstr)bkt.GetString(id, default(string), true);
			strValue = strValue.Trim();
			switch ((string)id) {
				case KEY_MASTER + KEY_BUS: m_busiMaster.name = (string)strValue; break;
				case KEY_MASTER + KEY_FADERATE: strValue.TryParseFloat(out m_busiMaster.fadeRate); break;
				case KEY_MASTER + KEY_DEFAULT: strValue.TryParseFloat(out m_busiMaster.def); break;
				case KEY_SFX + KEY_BUS: m_busiSfx.name = (string)strValue; break;
				case KEY_SFX + KEY_FADERATE: strValue.TryParseFloat(out m_busiSfx.fadeRate); break;
				case KEY_SFX + KEY_DEFAULT: strValue.TryParseFloat(out m_busiSfx.def); break;
				case KEY_MUSIC + KEY_BUS: m_busiMusic.name = (string)strValue; break;
				case KEY_MUSIC + KEY_FADERATE: strValue.TryParseFloat(out m_busiMusic.fadeRate); break;
				case KEY_MUSIC + KEY_DEFAULT: strValue.TryParseFloat(out m_busiMusic.def); break;
				case KEY_DIEGETIC + KEY_BUS: m_busiDiegetic.name = (string)strValue; break;
				case KEY_DIEGETIC + KEY_FADERATE: strValue.TryParseFloat(out m_busiDiegetic.fadeRate); break;
				case KEY_DIEGETIC + KEY_DEFAULT: strValue.TryParseFloat(out m_busiDiegetic.def); break;
				case KEY_START_UI_SOUNDS:
					fUiSnd = true;
					fSnapshots = false;
					break;
				case KEY_START_SNAPSHOTS:
					fSnapshots = true;
					fUiSnd = false;
					break;
				default:
					if (fUiSnd) {
						UISound val;
						// UI sound keys are matched to UISound names ignoring case; keys that
						// match no value are skipped.
						if (Enum.TryParse<UISound>((string)id, true, out val)) {
							m_mpUisoundStr[val] = (string)strValue;
						}
					} else if (fSnapshots) {
						Snapshot snap = new Snapshot {
							name = id,
							expression = strValue
						};
						m_arySnap.Add(snap);
					} else {
						AutoParam ap = new AutoParam {
							name = id,
							expression = strValue
						};
						m_aryAp.Add(ap);
					}
					break;
			}
		}
		// Saved levels are percentages; with no saved value the config default is used, for
		// example def 0.8 gives 80.
		if (!MPermaflags.masterLevelSet)
			MPermaflags.masterLevel = Mathf.RoundToInt(m_busiMaster.def * 100f);
		if (!MPermaflags.sfxLevelSet)
			MPermaflags.sfxLevel = Mathf.RoundToInt(m_busiSfx.def * 100f);
		if (!MPermaflags.musicLevelSet)
			MPermaflags.musicLevel = Mathf.RoundToInt(m_busiMusic.def * 100f);
		// Forced and instant, so the buses take their levels at once instead of fading in.
		this.UpdatePauseBus(true);
		this.UpdateVolumeBuses(true);
		this.StopUnusedSnapshots();
	}
	void LateUpdate() {
		{
			// The listener follows the player; with no player it takes the camera's x only, with y
			// and z zeroed.
			var playerController = PlayerController.instance;
			if (playerController != null) {
				transform.position = playerController.transform.position;
			} else {
				var camera = UpRender.worldCamera;
				if (camera != null) {
					var pos = camera.transform.position;
					pos = new Vector3(pos.x, 0, 0);
					transform.position = pos;
				}				
			}
		}

		this.RefreshGlobalAudioSettings();
		this.UpdateAmbientSounds();

		foreach (var ap in m_aryAp) {
			int value = MExpression.Evaluate(ap.expression);
			SetParameter((string)ap.name, value);
		}
		// Walks backwards so RemoveAt does not skip the next snapshot.
		for (int i = m_arySnap.Count - 1; i >= 0; --i) {
			Snapshot snap = m_arySnap[i];
			int value = MExpression.Evaluate(snap.expression);
			bool success = this.FTrySetSnapshot((string)snap.name, value != 0);
			if (!success) {
				// Remove the snapshot if it failed to resolve.
				m_arySnap.RemoveAt(i);
			}
		}

		// Tells FMOD every frame whether the world clock is paused.
		SetParameter("Modal Open", Clock.World.IsPaused());
		this.UpdatePauseBus();
		this.UpdateVolumeBuses();

		// Read each frame; isBeatPlaying reports false while this is off.
		isBeatSyncAllowed = MEvalContext.GetBool("waa.beatsync", false, false);
	}
	private void UpdatePauseBus(bool fForce = false) {
		bool fPaused = Clock.World.IsPaused();
		// Without fForce the bus is only touched when the pause state changes.
		if ( ! fForce && fPaused == m_fWasPaused)
			return;
		m_fWasPaused = fPaused;

		// Only the bus named by the diegetic_bus key is paused.
		var bus = this.BusFind(m_busiDiegetic.name);
		if (bus.isValid()) {
			bus.setPaused(fPaused);
		}
	}
	private void UpdateVolumeBuses(bool fInstant = false) {
		SetBusLevel(m_busiMaster, MPermaflags.masterLevel * 0.01f, fInstant);
		SetBusLevel(m_busiSfx, MPermaflags.sfxLevel * 0.01f, fInstant);
		SetBusLevel(m_busiMusic, MPermaflags.musicLevel * 0.01f, fInstant);
	}
	private void SetBusLevel(BusInfo busi, float uVolPct, bool fInstant) {
		var bus = this.BusFind(busi.name);
		if ( ! bus.isValid())
			return;
		// Levels are scaled by the bus default, so the default maps to full volume: level 50 with
		// def 0.5 gives 1.0.
		float toVol = uVolPct / busi.def;
		float fromVol;
		FMOD.RESULT eresult = bus.getVolume(out fromVol);
		if (eresult == FMOD.RESULT.OK) {
			// Skips the call when the bus is already within 0.0001 of the target.
			if (Math.Abs(fromVol - toVol) < 0.0001f) {
				return;
			}
			// When not instant, the step toward the target uses fadeRate times the real-time frame
			// delta. If getVolume fails, the target is set directly.
			if (fInstant == false)
				toVol = fromVol.FadeTo(toVol, busi.fadeRate * Clock.Realtime.Dt());
		}
		bus.setVolume(toVol);
	}

	/// <summary>
	/// Returns an invalid default bus for an empty name, a name FMOD cannot resolve, or a thrown
	/// exception; callers check isValid.
	/// </summary>
	private FMOD.Studio.Bus BusFind(string strName) {
		try {
			if (string.IsNullOrEmpty(strName))
				return default(FMOD.Studio.Bus);

			var bus = FMODUnity.RuntimeManager.GetBus(strName);
			if (bus.isValid()) {
				return bus;
			}
		} catch (Exception ex) {
		}
		return default(FMOD.Studio.Bus);
	}

	private void LogSounds() {
	}

	public void PlaySound(string strName) {
		this.PlaySound(strName, 1, 1, int.MinValue, int.MinValue, int.MinValue);
	}
	public void PlaySoundShifted(string strName, float gPitch) {
		this.PlaySound(strName, 1, gPitch, int.MinValue, int.MinValue, int.MinValue);
	}
	public void PlaySound(string strName, float uVolume, float gPitch, int param0 = int.MinValue, int param1 = int.MinValue, int param2 = int.MinValue) {
		if (string.IsNullOrEmpty(strName)) return;
		this.PlaySoundInternal(strName, uVolume, gPitch, param0, param1, param2, false);
	}
	public void PlaySoundMusic(string strName, float uVolume, float gPitch, int param0 = int.MinValue, int param1 = int.MinValue, int param2 = int.MinValue) {
		if (string.IsNullOrEmpty(strName)) return;
		this.PlaySoundInternal(strName, uVolume, gPitch, param0, param1, param2, true);
	}
	private void PlaySoundInternal(string strName, float uVolume, float gPitch,
		int param0 = int.MinValue, int param1 = int.MinValue, int param2 = int.MinValue,
		bool fMusic = false)
	{
		// Music ignores sfxDisabled; any sound with volume under 0.000001 is skipped.
		if (( ! fMusic && this.sfxDisabled) || uVolume < 0.000001f)
			return;

		this.soundsource.PlaySound(null, strName, uVolume, gPitch, Vector3.zero, param0, param1, param2, !fMusic);
	}

	public SoundSource soundsource {
		get {
			// Finds a SoundSource on this GameObject or adds one, and caches it.
			if (m_sndsrc == null) {
				m_sndsrc = gameObject.GetComponent<SoundSource>();
				if (m_sndsrc == null)
					m_sndsrc = gameObject.AddComponent<SoundSource>();
			}
			return m_sndsrc;
		}
	}

	public static void StopSounds() {
		instance.StopSoundsInternal();
	}
	private void StopSoundsInternal() {
		var sndsrc = this.soundsource;
		sndsrc.StopSounds();
	}
	public void PlaySoundSequence(List<string> aryStrSound, float dTOffset, bool fPauseWithWorldClock) {
	}
	public void PlayCommandSound(MCommand.Op op, bool isPopup) {
	}
	public void PlayUISound(UISound uisnd) {
		string strSndName;
		// UI sounds not mapped in config are silently skipped.
		if ( ! m_mpUisoundStr.TryGetValue(uisnd, out strSndName))
			return;
		this.PlaySound(strSndName, 1, 1, int.MinValue, int.MinValue, int.MinValue);
	}
	public SoundHandle SndhCreate(string strName) {
		return new SoundHandle(strName);
	}
	
	public class SoundHandle {
		private string m_strName;
		private FMOD.Studio.EventInstance? m_evt;
		public SoundHandle(string strName) {
			m_strName = strName;
		}
		/// <summary>
		/// The finalizer stops with IMMEDIATE and releases any instance the owner did not release.
		/// </summary>
		~SoundHandle() {
			this.Release(fForceStop:true);
		}
		public bool isUI {
			get { return false; }
			set { }
		}
		public void Release(bool fForceStop = true) {
			if (m_evt == null)
				return;
			var evt = m_evt.Value;
			// fForceStop chooses an immediate stop over a fade-out before the instance is
			// released.
			evt.stop(fForceStop ? FMOD.Studio.STOP_MODE.IMMEDIATE : FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
			evt = m_evt.Value;
			evt.release();
			m_evt = null;
		}
		public void Play(float uVolume = 1) {
			if (string.IsNullOrEmpty(m_strName))
				return;
			if (SoundPlayer.instance.sfxDisabled)
				return;
			// Play restarts: a previous instance fades out and is released before a new one is
			// created.
			if (m_evt != null) {
				m_evt.Value.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
				m_evt.Value.release();
			}
			var strPath = SoundLoader.StrSoundPath(m_strName);
			if (string.IsNullOrEmpty(strPath))
				return;

			try {
				m_evt = FMODUnity.RuntimeManager.CreateInstance(strPath);
			} catch (Exception ex) {
				// Clearing the name makes later Play and PlayLooped calls return early after a
				// failed creation.
				m_strName = null;
				return;
			}
			m_evt.Value.setVolume(uVolume);
			m_evt.Value.start();
		}
		public void PlayLooped() {
			// Does nothing while an instance is held, so repeated calls do not stack loops.
			if (m_evt != null)
				return;
			if (string.IsNullOrEmpty(m_strName))
				return;
			if (SoundPlayer.instance.sfxDisabled)
				return;
			var strPath = SoundLoader.StrSoundPath(m_strName);
			if (string.IsNullOrEmpty(strPath))
				return;

			try {
				m_evt = FMODUnity.RuntimeManager.CreateInstance(strPath);
			} catch (Exception ex) {
				m_strName = null;
				return;
			}
			m_evt.Value.start();
		}
		public void PlayShifted(float gShift) {
			this.PlayShifted(1.0f, gShift);
		}
		public void PlayShifted(float uVol, float gShift) {
			Play(uVol);
			if (m_evt != null)
				m_evt.Value.setPitch(gShift * SoundPlayer.instance.audioRate);
		}
		public void Stop() {
			this.Release();
		}
	}

	SoundSource m_sndsrc;
	private const string LOG_PREFIX = "[sound] ";

	/// <summary>
	/// Calls to Log are removed at compile time unless VERBOSE is defined.
	/// </summary>
	[System.Diagnostics.Conditional("VERBOSE")]
	private static void Log(string str) {
		Debug.Log(LOG_PREFIX + str);
	}
	struct Ambience
	{
		public string name;
		public float volume;
		public bool fVolumeChanged;
		public int nCheck;
		public string strId;
		public bool error;

		/// <summary>
		/// New entries start with fVolumeChanged set and are stamped with the current check number
		/// so they survive this frame's sweep.
		/// </summary>
		public static Ambience Create(string strId, string strName, float uVol, int n) {
			Ambience ambience;
			ambience.name = strName;
			ambience.volume = uVol;
			ambience.fVolumeChanged = true;
			ambience.nCheck = n;
			ambience.strId = strId;
			ambience.error = false;
			return ambience;
		}
	}

	public void SetAmbientSound(int iAsrc, string strName, float uVolume) {
		// An empty name clears the slot; its volume entry stays and is overwritten the next time
		// the slot is set.
		if (string.IsNullOrEmpty(strName)) {
			m_mpNStrAmbient.Remove(iAsrc);
			return;
		}

		m_mpNStrAmbient[iAsrc] = strName;
		m_mpNUVolAmbient[iAsrc] = uVolume;
	}
	private void UpdateAmbientSounds() {
		++m_nAmbcheck;
		int cNum;

		foreach (var ambient in m_mpNStrAmbient) {
			float volume;
			if ( ! m_mpNUVolAmbient.TryGetValue(ambient.Key, out volume))
				volume = 1.0f;

			bool fFound = false;
			// Entries are matched by sound name, not slot, so two slots playing the same name
			// share one entry and the last slot's volume wins.
			for (int i = 0; i < m_aryAmb.Count; i++) {
				var amb = m_aryAmb[i];
				if (amb.name != ambient.Value)
					continue;
				fFound = true;
				if (amb.volume != volume) {
					amb.volume = volume;
					amb.fVolumeChanged = true;
				}
				amb.nCheck = m_nAmbcheck;
				m_aryAmb[i] = amb;
				break;
			}

			if ( ! fFound)
				m_aryAmb.Add(Ambience.Create(ambient.ToString(), ambient.Value, volume, m_nAmbcheck));
		}

		cNum = m_aryAmb.Count;
		// Stale entries are stopped and overwritten by the last live entry, and the tail is cut
		// after the loop. For example, with A, B, C where B is stale, C moves into slot 1 and one
		// entry is removed.
		for (int i = cNum - 1; i >= 0; i--) {
			var amb = m_aryAmb[i];
			if (amb.nCheck != m_nAmbcheck) {
				this.soundsource.StopSound(amb.strId, false);
				--cNum;

				if (cNum > i)
					m_aryAmb[i] = m_aryAmb[cNum];
			} else if ( ! amb.error) {
				if (sfxDisabled) {
					this.soundsource.StopSound(amb.strId, false);
				} else if (!this.soundsource.FIsPlaying(amb.strId)) {
					this.soundsource.PlaySound(amb.strId, amb.name, amb.volume, 1, Vector3.zero, int.MinValue, int.MinValue, int.MinValue, true);
					// An entry that does not start playing is marked as failed and not retried
					// while it stays listed.
					amb.error = !this.soundsource.FIsPlaying(amb.strId);
					amb.fVolumeChanged = false;
				} else if (amb.fVolumeChanged) {
					this.soundsource.SetVolume(amb.strId, amb.volume);
					amb.fVolumeChanged = false;
				}
				// NOTE: Write back the updated ambience
				m_aryAmb[i] = amb;
			}
		}

		if (cNum < m_aryAmb.Count)
			m_aryAmb.RemoveRange(cNum, m_aryAmb.Count - cNum);
	}
	public void SetMusic(string strMusic, float uVolume) {
		// Asking for the current music again only changes its volume.
		if (m_strMusic == strMusic) {
			if (m_evtMusic != null)
				m_evtMusic.Value.setVolume(uVolume);
			return;
		}
		// The beat tracker is cleared so beats from the old music do not carry over.
		s_bboy.Clear();

		if (m_evtMusic != null) {
			m_evtMusic.Value.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
			m_evtMusic.Value.release();
			m_evtMusic = null;
		}

		// The name is stored before the path check, so later calls with an unresolvable name
		// return early.
		m_strMusic = strMusic;
		var path = SoundLoader.StrSoundPath(strMusic);
		if (string.IsNullOrEmpty(path))
			return;

		try {
			m_evtMusic = FMODUnity.RuntimeManager.CreateInstance(path);
		} catch (Exception ex) {
			return;
		}
		if (m_evtMusic == null)
			return;

		m_evtMusic.Value.setVolume(uVolume);
		// Registers for timeline beats only; each beat updates the shared tracker.
		m_evtMusic.Value.setCallback(OnFMODMusicEvent, FMOD.Studio.EVENT_CALLBACK_TYPE.TIMELINE_BEAT);
		m_evtMusic.Value.start();
	}
	public static float bps { get { return s_bboy.bps; } }
	public static float uBeat { get { return s_bboy.uCur; } }
	public static ulong nBeat { get { return s_bboy.nCur; } }
	/// <summary>
	/// MonoPInvokeCallback allows a static method to be called from native code under AOT builds.
	/// </summary>
	[MonoPInvokeCallback(typeof(FMOD.Studio.EVENT_CALLBACK))]
	private static FMOD.RESULT OnFMODMusicEvent(FMOD.Studio.EVENT_CALLBACK_TYPE type, IntPtr _event, IntPtr parameters) {
		try {
			var beatProps = (FMOD.Studio.TIMELINE_BEAT_PROPERTIES)Marshal.PtrToStructure(parameters, typeof(FMOD.Studio.TIMELINE_BEAT_PROPERTIES));

			if (beatProps.tempo > 0.000001f) {
				// Tempo is in beats per minute: 120 becomes 2 beats per second. A tempo of zero
				// clears the tracker.
				s_bboy.bps = beatProps.tempo / 60.0f;
			} else {
				s_bboy.Clear();
			}
		} catch (Exception ex) {
		}
		return FMOD.RESULT.OK;
	}

	public static bool isBeatPlaying {
		get { return s_bboy.isBeatPlaying && SoundPlayer.isBeatSyncAllowed; }
	}

	public static bool isBeatSyncAllowed { get; private set; }
}
