/*
 * Runs queued script commands frame by frame from a singleton MonoBehaviour, with one FIFO queue
 * per queue context. Static entry points forward to the instance. New queues are staged in an
 * additions list and merged into the active list only at the start of Update, so the lists do not
 * change while Update walks them. Each Update, while the world clock runs, starts the head command
 * of each queue and polls FIsCommandComplete to decide whether to dequeue it and continue or wait
 * for a later frame. Queues that went empty are then dropped. Commands can hold a queue through
 * event ids, delay requests, timed delays and rendezvous uids. Clears work by timestamp, so older
 * entries are skipped later rather than removed at once.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class ScriptQueue : MonoBehaviour {
	///////////////////////////////////////////////////////////////////////////
	//
	// Support for profiling 

	[System.Diagnostics.Conditional("PROFILE_SCRIPT_QUEUE")]
	static void ProfBegin(string str)
	{
	}
	
	[System.Diagnostics.Conditional("PROFILE_SCRIPT_QUEUE")]
	static void ProfEnd()
	{
	}

	[System.Diagnostics.Conditional("DEBUG_LOGGING")]
	void DebugLog(string str)
	{
	}

	public static bool enableLogging
	{
		set {}
	}

	///////////////////////////////////////////////////////////////////////////
	//
	// Singleton

	static ScriptQueue s_sq = null;
	/// <summary>
	/// The first access creates a GameObject carrying the component; later calls return the cached
	/// one.
	/// </summary>
	public static ScriptQueue instance
	{
		get {
			if (s_sq == null)
			{
				var goScriptQueue = new GameObject("ScriptQueue", typeof(ScriptQueue));
				s_sq = goScriptQueue.GetComponent<ScriptQueue>();
			}
			return s_sq;
		}
	}

	///////////////////////////////////////////////////////////////////////////

	public static void StartOrAppendQueue(List<MCommand> aryCmd, MEvalContext ectx)
	{
		instance.AddOrAppendQueue(aryCmd, ectx);
	}
	public static void StartOrAppendQueue(MCommand cmd, MEvalContext ectx)
	{
		instance.AddOrAppendQueue(cmd, ectx);
	}

	// Event stuff.

	public enum EventID
	{
		None = -1,
	};

	// Creates a new event id.
	static int s_nEidNext = 0;
	/// <summary>
	/// Ids count up from 0 and are not reused; the name and context arguments are not used.
	/// </summary>
	public static EventID EidCreate(string strName, string strContext)
	{
		var eid = s_nEidNext;
		s_nEidNext++;
		return (EventID)eid;
	}

	// Command signals the start of an event.
	public static void HandleStartEvent(EventID eid)
	{
		instance.OnStartEvent(eid);
	}

	/// <summary>
	/// Searches only the active list, so a queue still staged for the next Update is not counted.
	/// </summary>
	public static bool FIsAnyQueueWaitingOnEvent(EventID eid)
	{
		return instance.QeWaitingOnEvent(eid) != null;
	}

	// Command signals the end of an event.
	public static void HandleEndEvent(EventID eid)
	{
		instance.OnEndEvent(eid);
	}
	public static void HandleDelayExecution()
	{
		instance.OnDelayExecution();
	}
	public static void RendezvousQueue(MEvalContext ectx, uint uidAwait)
	{
		instance.OnRendezvous(ectx, uidAwait);
	}

	///////////////////////////////////////////////////////////////////////////

	public static void ClearQueue(MEvalContext ectx)
	{
		instance.Clear(ectx);
	}
	public static void ClearAllQueues()
	{
		instance.ClearAll();
	}

	public static bool hasQueue
	{
		get {
			// Counts queues whose commands are all cleared but not yet skipped by Update.
			return instance.m_aryQe.Count > 0 || instance.m_aryQeAdd.Count > 0;
		}
	}

	public static bool FHasQueue(MEvalContext ectx)
	{
		return instance.FHasQueueInternal(ectx);
	}
	///////////////////////////////////////////////////////////////////////////

	public static string Log()
	{
		return instance.LogInternal();
	}

	public static float DtSubframe()
	{
		return instance.DtSubframeInternal();
	}

	///////////////////////////////////////////////////////////////////////////

	class QueueEntry
	{
		/// <summary>
		/// Copied from the context's uid; Clear finds queues by this value rather than by context
		/// reference.
		/// </summary>
		public uint uid;
		public MEvalContext ectx;			// evaluation context
		/// <summary>
		/// Limit on commands completed per Update for this queue; it is lowered when a frame
		/// exceeds it, and nothing here raises it again.
		/// </summary>
		public int maxCommandsPerFrame;
		public Queue<CommandEntry> queueCmd;
		public bool fCommandStarted;		// Have we started processing the command at the head of the queue?
		public double tCommandStarted;				// When did processing start?
		public EventID eidWaitingFor;		// Currently waiting on an event to finish?
		/// <summary>
		/// Seconds until the requested beat, computed when a BEATDELAY starts.
		/// </summary>
		public float dTBeatDelayTime;
		public ulong timestampClear;		// Entries older than this have been cleared from the queue
		public float dTDelayOffset;			// Overtime from previous delay
		/// <summary>
		/// 0 means the queue is not waiting on a rendezvous.
		/// </summary>
		public uint uidRdzv ;				// Rendezvoused threads waiting on us
	};

	struct CommandEntry
	{
		public MCommand cmd;
		public MEvalContext ectx;
		public ulong timestamp;
	};

	const int MAX_QUEUE_COMMANDS_PER_FRAME = 100;
	const int LONG_FRAME_COMMANDS_INCREMENT = 100;
	/// <summary>
	/// With a start of 100 and a step of 100, a queue that overruns once drops straight to this
	/// floor: Max(10, 100 - 100) = 10.
	/// </summary>
	const int MIN_QUEUE_COMMANDS_PER_FRAME = 10;
	const double EVENT_TIMEOUT = 60.0;
	const int DEBUG_COMMAND_LOG_CAPACITY = 10;

	ulong m_timestamp;					// One application-wide timestamp...

	/// <summary>
	/// Post-increment returns the current value and then advances it, so every enqueued command and
	/// every clear gets a distinct, increasing stamp.
	/// </summary>
	ulong Timestamp()
	{
		return m_timestamp++;
	}

	List<QueueEntry> m_aryQe = new List<QueueEntry>();
	HashSet<uint> m_hashUidNoRendezvous = new HashSet<uint>();
	List<QueueEntry> m_aryQeAdd = new List<QueueEntry>();

	/// <summary>
	/// Matches by context reference, active list first and then the staged list; a new queue goes
	/// only into the staged list, so it first runs on the next Update.
	/// </summary>
	QueueEntry QeEnsure(MEvalContext ectx)
	{
		foreach (QueueEntry qe in m_aryQe)
		{
			if (qe.ectx == ectx)
				return qe;
		}

		foreach (QueueEntry qe in m_aryQeAdd)
		{
			if (qe.ectx == ectx)
				return qe;
		}

		var qeNew = new QueueEntry();
		qeNew.uid = ectx.uid;
		qeNew.ectx = ectx;
		qeNew.maxCommandsPerFrame = MAX_QUEUE_COMMANDS_PER_FRAME;
		qeNew.queueCmd = new Queue<CommandEntry>();
		qeNew.fCommandStarted = false;
		qeNew.tCommandStarted = -1.0;
		qeNew.eidWaitingFor = EventID.None;
		qeNew.uidRdzv = 0;

		m_aryQeAdd.Add(qeNew);
		return qeNew;
	}

	///////////////////////////////////////////////////////////////////////////

	void AddOrAppendQueue(List<MCommand> aryCmd, MEvalContext ectx)
	{
		// The queue is keyed by ectx.ectxQueue, so contexts sharing one queue context append to a
		// single FIFO in call order.
		var qe = QeEnsure(ectx.ectxQueue);

		foreach (var c in aryCmd)
		{
			CommandEntry entry;
			entry.cmd = c;
			entry.ectx = ectx;
			entry.timestamp = Timestamp();

			qe.queueCmd.Enqueue(entry);
		}
	}

	void AddOrAppendQueue(MCommand cmd, MEvalContext ectx)
	{
		var qe = QeEnsure(ectx.ectxQueue);

		CommandEntry entry;
		entry.cmd = cmd;
		entry.ectx = ectx;
		entry.timestamp = Timestamp();

		qe.queueCmd.Enqueue(entry);
	}

	/// <summary>
	/// Compares against the caller's ectxQueue, the same key used when enqueuing.
	/// </summary>
	bool FHasQueueInternal(MEvalContext ectx)
	{
		if (ectx == null)
			return false;

		foreach (var qe in m_aryQe)
			if (qe.ectx == ectx.ectxQueue)
				return true;

		foreach (var qe in m_aryQeAdd)
			if (qe.ectx == ectx.ectxQueue)
				return true;

		return false;
	}

	void OnRendezvous(MEvalContext ectx, uint uidRdzv)
	{
		// May create an empty queue just to hold the uid; Update keeps it for the rendezvous pass,
		// then removes it as empty.
		QeEnsure(ectx.ectxQueue).uidRdzv = uidRdzv;
	}

	void Clear(MEvalContext ectx)
	{
		if (ectx == null)
			return;

		var uid = ectx.ectxQueue.uid;
		int iqe = m_aryQe.FindIndex((qe) => { return qe.uid == uid; });
		if (iqe >= 0)
		{
			// Stamping instead of emptying lets Update discard older entries lazily, while
			// anything enqueued after this stamp still runs.
			m_aryQe[iqe].timestampClear = Timestamp();
			return;
		}

		iqe = m_aryQeAdd.FindIndex((qe) => { return qe.uid == uid; });
		if (iqe >= 0)
		{
			m_aryQeAdd[iqe].timestampClear = Timestamp();
			return;
		}
	}

	void ClearAll()
	{
		// One shared stamp for every queue; commands added after it are kept.
		var timestamp = Timestamp();
		foreach (var qe in m_aryQe)
			qe.timestampClear = timestamp;
		foreach (var qe in m_aryQeAdd)
			qe.timestampClear = timestamp;
	}

	static MLog.StrGetContext s_descqueue = new MLog.StrGetContext(StrDescribeScriptQueue);
	static string StrDescribeScriptQueue(object obj)
	{
		var qe = obj as QueueEntry;
		if (qe == null)
			return "updating <unknown script queue>";
		return "updating script queue " + qe.ectx.description;
	}

	QueueEntry m_qeExecutingCommand;
	bool m_fExecutionDelayed;

	/// <summary>
	/// Overtime carried by the queue whose command is being started, or 0 at any other time,
	/// because Update sets m_qeExecutingCommand only around StartCommand.
	/// </summary>
	float DtSubframeInternal()
	{
		if (m_qeExecutingCommand != null)
			return m_qeExecutingCommand.dTDelayOffset ;
		return 0.0f;
	}

	bool FTryGetQueueInfoInternal(int iQ, out uint uid, out string name)
	{
		uid = 0 ;
		name = null ;
		// Indexes only the active list; an index past the end returns false with uid 0 and name
		// null.
		if ( m_aryQe.Count <= iQ )
			return false ;
		var qe = m_aryQe[iQ] ;
		uid = qe.uid ;
		name = qe.ectx.description;
		return true;
	}

	void Update()
	{
		// Don't do script processing while game clock is paused
		if (ClockExtensions.IsPaused(Clock.World))
			return;

		// Sampled once, so every command started this frame records the same start time.
		var tCur = ClockExtensions.T(Clock.World);

		// Cycle additions queue into queue. (Prevents InvalidOperationExceptions without locks.)
		m_aryQe.AddRange(m_aryQeAdd);
		m_aryQeAdd.Clear();

		// For rendezvous behavior, for each queue that doesn't see sees a rendezvous, make sure the ref count matches. This handles the case where new threads begin a rendezvous
		// after we've finished processing that rendezvous. It also simplifies code so some abort case doesn't need to audit the rendezvous.
		bool fFoundRendezvous = false ;
		// Collects the root thread uids that still have work outside a rendezvous. A queue waiting
		// on a rendezvous named after its own root is skipped, an idle queue with no rendezvous is
		// skipped, and any other queue marks its root as busy.
		m_hashUidNoRendezvous.Clear() ;
		foreach ( var qe in m_aryQe )
		{
			if ( qe.uidRdzv != 0 )
			{
				fFoundRendezvous = true ;
				if ( qe.uidRdzv == qe.ectx.rootThreadUid )
					continue ;
			}
			else if ( qe.queueCmd.Count == 0 )
				continue ;
			m_hashUidNoRendezvous.Add( qe.ectx.rootThreadUid ) ;
		}
		if ( fFoundRendezvous )
		{
			for ( var i = 0 ; i < m_aryQe.Count ; ++i )
			{
				var qe = m_aryQe[i] ;
				// A rendezvous is released once no busy queue has its uid. For example, A and B
				// wait on 7 with root 7 while C of root 7 still has commands; C keeps 7 in the
				// set, and once C empties both get 0 and their RENDEZVOUS commands complete.
				if ( qe.uidRdzv != 0 && !m_hashUidNoRendezvous.Contains( qe.uidRdzv ) )
					qe.uidRdzv = 0 ;
			}
		}

		bool fCleanQueue = false;
		for (int iqe = 0; iqe < m_aryQe.Count; iqe++)
		{
			var qe = m_aryQe[iqe];

		    using (Lc.FuncOf(s_descqueue, qe))
		    {
				// Completions counted against maxCommandsPerFrame for this queue in this frame.
				int cCommandExecuted = 0 ;

			    while (true)
			    {
				    if (qe.queueCmd.Count == 0)
				    {
					    fCleanQueue = true;
					    break;
				    }

				    CommandEntry entry = qe.queueCmd.Peek();

					// Skip cleared commands. This lets commands queue up to unknown points in time.
					if (entry.timestamp < qe.timestampClear)
					{
						// A cleared command that had already started gets no completion check; the
						// flag is reset so the next entry starts fresh.
						qe.queueCmd.Dequeue();
						qe.fCommandStarted = false;
						continue;
					}

					// Reset before each start, so only an OnDelayExecution call made by this
					// command can hold the queue.
					m_fExecutionDelayed = false;

				    if (!qe.fCommandStarted)
				    {
					    // Start executing the command
					    try
					    {
						    // Subframes not supported for starting up a command
						    m_qeExecutingCommand = qe ;
						    // m_qeExecutingCommand is set only during the start, so OnStartEvent
						    // and DtSubframe calls made by the command apply to this queue.
						    StartCommand(qe, entry.cmd);
						    m_qeExecutingCommand = null ;
					    }
					    catch (System.Exception ex)
					    {
							// The exception is swallowed; unless a delay was requested, the
							// command is marked started and checked for completion like any other.
							DebugLog("Queued command [" + entry.cmd + "] caused an exception:\n" + ex);
					    }
					    finally
					    {
						    m_qeExecutingCommand = null ;
					    }

					    // A start that requested a delay stays unstarted, so the same command is
					    // started again on a later frame.
					    if ( !m_fExecutionDelayed )
					    {
						    qe.fCommandStarted = true;
						    qe.tCommandStarted = tCur;
					    }
				    }

				    // Test to see if the current command has completed and move on to the next one if so.
				    if ( m_fExecutionDelayed || !FIsCommandComplete(qe, entry.cmd, (float)(tCur - qe.tCommandStarted)) )
				    {
					    // Never let queue read more from the queue if we needed to wait for execution.
					    break;
				    }
					
				    // Take the command off the queue and go to the next one without waiting
				    qe.queueCmd.Dequeue();
				    qe.fCommandStarted = false;

					// Pre-increment: with the default budget of 100 the loop breaks after the
					// 101st completion, and the budget for later frames falls to 10.
					if ( ++cCommandExecuted > qe.maxCommandsPerFrame )
					{
						qe.maxCommandsPerFrame = Mathf.Max( MIN_QUEUE_COMMANDS_PER_FRAME, qe.maxCommandsPerFrame - LONG_FRAME_COMMANDS_INCREMENT ) ;
						break ;
					}
			    }
			}
		}

		// Removes every empty queue, not only the one that set the flag, including queues that
		// existed only to hold a rendezvous uid.
		if (fCleanQueue)
		{
			// Remove any queues that went empty for this frame.
			for (int iqe = m_aryQe.Count - 1; iqe >= 0; iqe--)
				if (m_aryQe[iqe].queueCmd.Count == 0)
					m_aryQe.RemoveAt(iqe);
		}
	}

	static MLog.StrGetContext s_desccommand = new MLog.StrGetContext(StrDescribeCommand);
	static string StrDescribeCommand(object obj)
	{
		var cmd = obj as MCommand;
		if (cmd == null)
			return "starting an unknown command";
		return "starting command " + cmd.ToStringBrief();
	}

	void StartCommand(QueueEntry qe, MCommand cmd)
	{
	    using ( Lc.FuncOf(s_desccommand, cmd) )
	    {
			switch (cmd.op)
			{
				case MCommand.Op.RUNSCRIPT:
				case MCommand.Op.RUNMODAL:
					// With no arguments nothing runs, and the command completes at once through
					// the default of FIsCommandComplete.
					if (cmd.argCount < 1)
						break;
					if (cmd.argCount == 1)
					{
						qe.ectx.scriptHandler = null;
						RunScript((string)cmd.StrArg(0), null, qe.ectx, cmd.op == MCommand.Op.RUNMODAL);
					}
					else
					{
						System.Diagnostics.Debug.Assert(cmd.argCount > 1);
						qe.ectx.scriptHandler = null;
						RunScript((string)cmd.StrArg(0), (string)cmd.StrArg(1), qe.ectx, cmd.op == MCommand.Op.RUNMODAL);
					}
					break;

				case MCommand.Op.GOTO:
				case MCommand.Op.GOMODAL:
					// Fewer than two arguments skips the command; more than two runs with the
					// first two.
					if (cmd.argCount != 2)
					{
						System.Diagnostics.Debug.Assert(cmd.argCount >= 2);
						if (cmd.argCount < 2)
							break;
					}
					RunScript((string)cmd.StrArg(0), (string)cmd.StrArg(1), qe.ectx, cmd.op == MCommand.Op.GOMODAL);
					break;

				case MCommand.Op.BEATDELAY:
					if (SoundPlayer.isBeatPlaying)
					{
						// Example: bps 2, uBeat 3.5 and argument 4 give (4 * 2 - 3.5) / 2 = 2.25
						// seconds; with no beat playing the delay is 0 and completes on the first
						// check.
						float dtBeat = (cmd.argCount > 0 ? cmd.DtArg(0) : 0.0f);
						var dT = (dtBeat * SoundPlayer.bps - SoundPlayer.uBeat) / SoundPlayer.bps;
						qe.dTBeatDelayTime = dT;
					}
					else
						qe.dTBeatDelayTime = 0.0f;
					break;

				case MCommand.Op.DELAY:
					// Nothing to do at start; FIsCommandComplete measures the time.
					break;

				default:
					using ( new MEvalContextPusher(qe.ectx) )
					{
						cmd.Execute(qe.ectx.CommandCallback);
						
						// The ops listed here skip the Waa update; every other op executed here
						// triggers it when the context's reloadWaaAfter is set.
						switch( cmd.op )
						{
							case MCommand.Op.QUEUE:
							case MCommand.Op.QUEUEBEAT:
							case MCommand.Op.FADE:
							case MCommand.Op.ASIDE:
							case MCommand.Op.ASIDEBEAT:
							case MCommand.Op.ASIDEWAIT:
							case MCommand.Op.RENDEZVOUS:
							case MCommand.Op.FIREPROJECTILE:
							case MCommand.Op.REFIREPROJECTILE:
							case MCommand.Op.FIREBEAM:
							case MCommand.Op.CHOOSECOMBATACTION:
							case MCommand.Op.MOVE:
							case MCommand.Op.PATH:
							case MCommand.Op.TELEPORT:
							case MCommand.Op.MOVE3D:
							case MCommand.Op.ANIMOVE:
							case MCommand.Op.PARTICLEBURST:
								break ;
							default:
								if ( qe.ectx.reloadWaaAfter )
									Waa.instance.UpdateElementsAfterScript();
								break ;
						}
					}
					break;
			}
		}
	}

	void RunScript(string strScript, string strState, MEvalContext ectx, bool fForceModal)
	{
		if (fForceModal)
		{
			// For now, use modal for all "runmoded" commands
			ScriptContext.RunScriptModal(ectx, strScript, strState);
			return;
		}

		ScriptContext.RunScript(ectx, strScript, strState);
	}

	/// <summary>
	/// dT is the seconds of world time since the head command was started.
	/// </summary>
	bool FIsCommandComplete(QueueEntry qe, MCommand cmd, float dT)
	{
		switch (cmd.op)
		{
			case MCommand.Op.QUEUE:
			case MCommand.Op.QUEUEBEAT:
			case MCommand.Op.FIREPROJECTILE:
			case MCommand.Op.REFIREPROJECTILE:
			case MCommand.Op.FIREBEAM:
			case MCommand.Op.CHOOSECOMBATACTION:
			case MCommand.Op.FADE:
			case MCommand.Op.MOVE:
			case MCommand.Op.PATH:
			case MCommand.Op.MOVE3D:
			case MCommand.Op.ANIMOVE:
                // These ops reset the carried overtime, so a following delay starts fresh, and
                // they finish once no event is pending for this queue.
                qe.dTDelayOffset = 0.0f;
                return dT >= 0.0f && qe.eidWaitingFor == EventID.None;

			case MCommand.Op.BEATDELAY:
			{
				// Example: a 0.5 beat delay with 0.1 carried finishes when dT reaches 0.42 (total
				// 0.52) and carries 0.02 into the next delay, so back-to-back delays do not drift
				// by frame rounding.
				var dTotal = dT + qe.dTDelayOffset;
				if ( dTotal >= qe.dTBeatDelayTime )
				{
					qe.dTDelayOffset = dTotal - qe.dTBeatDelayTime ;
					return true;
				}
				return false;
			}
		
			case MCommand.Op.DELAY:
			{
				var dtDelay = cmd.DtArg(0) ;
				// Example: a 1.0 delay with 0.05 carried finishes at dT 0.98 (total 1.03) and
				// passes 0.03 on.
				var dTotal = dT + qe.dTDelayOffset;
				if ( dTotal >= dtDelay )
				{
					qe.dTDelayOffset = dTotal - dtDelay ;
					return true;
				}
				return false;
			}
		
			case MCommand.Op.RENDEZVOUS:
				return qe.uidRdzv == 0 ;
		}

		// Other ops, including script runs and commands whose start threw, complete on the frame
		// they start.
		return true;
	}

	void OnStartEvent(EventID eid)
	{
		// Only a command being started can attach an event, and a second event overwrites the
		// first for that queue.
		if (m_qeExecutingCommand != null)
			m_qeExecutingCommand.eidWaitingFor = eid;
	}

	QueueEntry QeWaitingOnEvent(EventID eid)
	{
		foreach (QueueEntry qe in m_aryQe)
		{
			if (qe.eidWaitingFor == eid)
				return qe;
		}

		return null;
	}

	void OnEndEvent(EventID eid)
	{
		// Releases every queue waiting on this id, but only in the active list.
		foreach (QueueEntry qe in m_aryQe)
		{
			if (qe.eidWaitingFor == eid)
				qe.eidWaitingFor = EventID.None;
		}
	}

	void OnDelayExecution()
	{
		// Read by Update right after StartCommand returns; the command stays unstarted and is
		// retried next frame.
		m_fExecutionDelayed = true ;
	}
	
	string LogInternal()
	{
		return null;
	}

	/// <summary>
	/// The head entry is highlighted once started, and a started DELAY shows its remaining time as
	/// the delay minus elapsed world time and carried overtime, to three decimals.
	/// </summary>
	void LogQueueInternal(System.Text.StringBuilder strb, QueueEntry qe, bool fTitle)
	{
		if (fTitle)
			strb.AppendLine(qe.ectx.description);

		if (qe.queueCmd.Count == 0)
		{
			strb.AppendLine("\t<empty>");
			return;
		}

		int iCmd = 0;
		foreach (var entry in qe.queueCmd)
		{
			strb.Append('\t');
			if (iCmd == 0 && qe.fCommandStarted)
				strb.Append("<color=green>");
			strb.Append(entry.cmd.ToString());
			if (iCmd == 0 && qe.fCommandStarted)
				strb.Append("</color>");
			if (entry.cmd.op == MCommand.Op.DELAY && iCmd == 0 && qe.fCommandStarted)
			{
				var dtDelay = entry.cmd.DtArg(0);
				var dtTotal = (float)(ClockExtensions.T(Clock.World) - qe.tCommandStarted) + qe.dTDelayOffset;
				strb.Append(" (");
				strb.Append(string.Format("{0:0.000}", (dtDelay - dtTotal)));
				strb.Append(" remaining)");
			}
			strb.Append('\n');

			++iCmd;
		}
	}
	
	string StrLogQueue(QueueEntry qe)
	{
		var strb = new System.Text.StringBuilder();
		// The title is appended here, so LogQueueInternal is called with fTitle false to avoid
		// printing it twice.
		strb.AppendLine(qe.ectx.description);
		LogQueueInternal(strb, qe, false);

		if (strb.Length == 0)
			return null;

		// Remove extraneous newline
		strb.Remove(strb.Length-1, 1);
		return strb.ToString();
	}

	///////////////////////////////////////////////////////////////////////////
}
