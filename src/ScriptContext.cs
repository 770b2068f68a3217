/*
 * Central static entry point for running scripts. RunScript, RunScriptDesc and the CallFunction
 * overloads build or reuse an MEvalContext, fill its namespaces and state, and then hand off to
 * ResCallScript. ResCallScript steps through the commands of the current state, follows gotos, and
 * charges every command against a per-run budget that nested calls share. The static s_scallCur
 * holds the call being executed, so nested function calls can resolve unqualified names and
 * inherit its root. It is saved and restored around each run. Script types are derived from label
 * names and mapped to the IScriptHandler instances registered in s_mpStypeHandler.
 */
using System;
using System.Collections.Generic;

using UnityEngine;

/// <summary>
/// Place for static context accessor. Sort of.
/// </summary>
public static class ScriptContext
{
	/// <summary>
	/// Extra data given to RunScriptDesc or CallFunctionNoContext is registered under this
	/// namespace name as well as under the caller's own key.
	/// </summary>
	public static readonly string		KEY_SCRIPT_CONTEXT_DATA			= "context";
	public static readonly string		KEY_SCRIPT_CONTEXT_SHOOT_X		= "click_x";
	public static readonly string		KEY_SCRIPT_CONTEXT_SHOOT_Y		= "click_y";
	public static readonly string		KEY_PLAYER_TARGET_ELEMENT		= "player_walk_target";

	/// <summary>
	/// Incremented only after a root run whose context has incrementScriptsRunCount set. Nested
	/// calls never add to it.
	/// </summary>
	public static int					HOW_MANY_SCRIPTS_HAVE_RUN_LIKE_EVER	{ get; private set; }

	/// <summary>
	/// The call ResCallScript is executing. While it holds its default value, sciRoot.isNone is
	/// true, so the next call made counts as a root call.
	/// </summary>
	private static ScriptCall			s_scallCur;


	/// <summary>
	/// Handlers are keyed by their stype, so registering a second handler for the same type
	/// replaces the first. A null handler is ignored.
	/// </summary>
	public	static	void RegisterScriptHandler(IScriptHandler handler)
	{
		if (handler == null)
		{
			using (var lcCallStack = Lc.LcStack())
			{
			}
			return;
		}

		var type = handler.stype;
		s_mpStypeHandler[type] = handler;
	}

	/// <summary>
	/// Removes the entry only when the handler registered for this type is this exact instance. If
	/// another handler has since taken the slot, that replacement stays registered.
	/// </summary>
	public	static	void UnregisterScriptHandler(IScriptHandler handler)
	{
		if (handler == null)
		{
			using (var lcCallStack = Lc.LcStack())
			{
			}
			return;
		}

		var type = handler.stype;
		if (!s_mpStypeHandler.ContainsKey(type))
		{
			using (var lcCallStack = Lc.LcStack())
			{
			}
			return;
		}
		if (s_mpStypeHandler[type] != handler)
		{
			using (var lcCallStack = Lc.LcStack())
			{
			}
			return;
		}

		s_mpStypeHandler.Remove(type);
	}

	/// <summary>
	/// Asks each registered handler and returns true as soon as one reports the script and object
	/// pair as running.
	/// </summary>
	public	static	bool FIsScriptRunningInAnyWindow(string strScript, UnityEngine.Object objRef)
	{
		foreach (IScriptHandler handler in s_mpStypeHandler.Values)
			{
			if (handler != null)
				{
				if (handler.IsRunning(strScript, objRef))
					{
					return true;
					}
				}
			}

		return false;
	}

	/// <summary>
	/// A type with no registration, or a null registration, counts as not running. Otherwise the
	/// handler's isTriggered flag is the answer.
	/// </summary>
	public	static	bool FIsHandlerRunning(ScriptType stype)
	{
		IScriptHandler handler;
		if (!s_mpStypeHandler.TryGetValue(stype, out handler) || handler == null)
			{
			return false;
			}
		return handler.isTriggered;
	}


	/// <summary>
	/// Checks only the handler that ShandlerCur returns. That handler counts as modal when it is of
	/// one of the four dialog-like types.
	/// </summary>
	public	static	bool FIsAnyModalRunning()
	{
		IScriptHandler handlerCur = ShandlerCur();
		if (handlerCur == null)
			{
			return false;
			}
		ScriptType stype = handlerCur.stype;
		return stype == ScriptType.Dialog ||
			   stype == ScriptType.Popup ||
			   stype == ScriptType.InventoryPopup ||
			   stype == ScriptType.TopTitlePopup;
		}

	/// <summary>
	/// Returns the first triggered handler in the dictionary's enumeration order. If several are
	/// triggered, which one is returned depends on that order.
	/// </summary>
	public	static	IScriptHandler ShandlerCur()
	{
		foreach (IScriptHandler handler in s_mpStypeHandler.Values)
			{
			if (handler != null && handler.isTriggered)
				{
				return handler;
				}
			}

		return null;
	}

	public static void CloseScriptHandler(ScriptType stype)
	{
		IScriptHandler scriptHandler;
		if (!s_mpStypeHandler.TryGetValue(stype, out scriptHandler) || scriptHandler == null)
			{
			return;
			}

		scriptHandler.Close();
	}

	public static void CloseAllScriptHandlers()
	{
		foreach (IScriptHandler handler in s_mpStypeHandler.Values)
			{
			if (handler != null)
				{
				handler.Close();
				}
			}
	}


	/// <summary>
	/// Both dialog_state counters are set to 0 only when they are missing, so values left by an
	/// earlier run on the same context are kept.
	/// </summary>
	public static void EnsureContextNamespaces(MEvalContext ectx)
	{
		MData dataDialogState = ectx.EnsureNamespace("dialog_state");
		if (!dataDialogState.HasKey("numoptions"))
			{
			dataDialogState.SetInt("numoptions", 0);
			}

		if (!dataDialogState.HasKey("sizeofrandom"))
			{
			dataDialogState.SetInt("sizeofrandom", 0);
			}
	}

	/// <summary>
	/// Describer passed along with every root request. It formats a boxed ScriptCallInfo and falls
	/// back to a fixed phrase for any other object.
	/// </summary>
	private static MLog.StrGetContext s_descscript = new MLog.StrGetContext(StrDescribeScript);
	private static string StrDescribeScript(object obj)
	{
		var nsci = obj as ScriptCallInfo?;
		if (!nsci.HasValue)
			{
			return "running an unknown script";
			}
		return "running script " + nsci.Value;
	}

	/// <summary>
	/// One context and one command handler, created on first use and shared by every RunScriptDesc
	/// and CallFunctionNoContext call. Both callers call Reset on the context after each run.
	/// </summary>
	private static MEvalContext	s_ectxDesc							= null;
	private static CallbackScriptHandler s_csh;
	/// <summary>
	/// After the first call, only the command callback is swapped and the given data is added as
	/// namespaces. The context object itself is reused.
	/// </summary>
	private static MEvalContext EctxCallback(MEvalContext.HandleCommand callback, string strKey, MData data)
		{

		if (s_ectxDesc == null)
			{
			s_ectxDesc = new MEvalContext("desc_scripts", ScriptRunFlags.None);
			EnsureContextNamespaces(s_ectxDesc);
			s_csh = new CallbackScriptHandler(callback);
			s_ectxDesc.scriptHandler = s_csh;
			}
		else
			{
			s_csh.SetOnCommand(callback);
			}


		// The same data is added twice, under strKey and under "context", so a script can reach it
		// by either name.
		if (data != null)
			{
			s_ectxDesc.AddNamespace(strKey, data);
			s_ectxDesc.AddNamespace(KEY_SCRIPT_CONTEXT_DATA, data);
			}

		return s_ectxDesc;
		}

	public	static	Result RunScriptDesc(string strScript, string strState,
										 MEvalContext.HandleCommand callback, string strKey = null, MData data = null)
		{
		// Key and data must come together: either both present or both absent. For example, key
		// "shop" with null data, or data with an empty key, returns FailInternal before the shared
		// context is touched.
		if (string.IsNullOrEmpty(strKey) != (data == null))
			{
			using (var lcCallStack = Lc.Obj(Environment.StackTrace))
				{
				}
			return Result.FailInternal;
			}

		var ectx = EctxCallback(callback, strKey, data);
		var result = RunScript(ectx, strScript, strState);
		ectx.Reset();

		return result;
		}

	public	static	Result CallFunctionNoContext(
							string		strScript,
							string		strState,
							out string	strReturn,
							string		strKey,
							MData		data,
							string[]	aStrArg)
		{
		strReturn = null;

		if (string.IsNullOrEmpty(strKey) != (data == null))
			{
			using (var lcCallStack = Lc.Obj(Environment.StackTrace))
				{
				}
			return Result.FailInternal;
			}

		// No command callback is installed for function calls.
		var ectx = EctxCallback(null, strKey, data);

		Result result;
		
		// Pushing makes the shared context current, so CallFunctionInternal picks it up as
		// ectxPrev and reuses it instead of creating an anonymous one.
		using (new MEvalContextPusher(ectx))
			{
			result = CallFunctionInternal(strScript, strState, aStrArg, out strReturn, true);
			}
			
		ectx.Reset();

		return result;
		}

	public static Result RunScript(string strPurpose, ScriptRunFlags srf, string strScript, string strState, params object[] aObjContext)
	{
		return RunScript(new MEvalContext(strPurpose, srf), strScript, strState, aObjContext);
	}

	/// <summary>
	/// aObjContext is read as key/value pairs. For example, ("shop", data, "mode", "sell") adds a
	/// "shop" namespace and sets state "mode" to "sell". A pair is skipped when its key is not a
	/// string, its key is empty, or its value is null or neither MData nor string. A trailing
	/// unpaired element is ignored because the loop stops at Length - 1.
	/// </summary>
	public static Result RunScript(MEvalContext ectx, string strScript, string strState, params object[] aObjContext)
		{
		if (ectx == null)
			{
			return Result.FailInternal;
			}

		using (var lcCallStackAndState = Lc.LcStringCombo2("preparing to run script [")
											.Add(strScript)
											.Add(strState != null ? "." : "")
											.Add(strState != null ? strState : ""))
			{
			for (int iContext = 0; iContext < aObjContext.Length - 1; iContext += 2)
				{
				var objKeyNS = aObjContext[iContext];
				var strKeyNS = objKeyNS as string;
				if (strKeyNS == null)
					{
					continue;
					}
				if (strKeyNS == "")
					{
					continue;
					}

				var objDataNS = aObjContext[iContext + 1];

				if (objDataNS == null)
					{
					continue;
					}

				var mdataDataNS = objDataNS as MData;
				if( mdataDataNS != null )
					{
					ectx.AddNamespace( strKeyNS, mdataDataNS );
					}
				else
					{
					var strValue = objDataNS as string;
					if (strValue != null)
						{
						ectx.SetState(strKeyNS, strValue);
						continue;
						}
					}
				}
			}

		return RunScript(ectx, strScript, strState);
		}

	public	static	Result RunScript(string strPurpose, ScriptRunFlags srf, string strScript, string strState = null)
	{
		return RunScript(new MEvalContext(strPurpose, srf), strScript, strState);
	}

	/// <summary>
	/// Installs the Dialog handler, if one is registered, before the run. ChooseScriptType then
	/// leaves it in place because it only picks a handler when none is set.
	/// </summary>
	public static Result RunScriptModal(MEvalContext ectx, string strScript, string strState = null)
	{
		SetHandlerForScriptType(ectx, ScriptType.Dialog);
		return RunScript(ectx, strScript, strState);
	}

	/// <summary>
	/// Root entry point: the request serves as both the root and the call info. A failed
	/// preparation or any exception is turned into FailInternal. Passing true to ResCallScript
	/// gives the run a fresh command budget and the post-run processing.
	/// </summary>
	public static Result RunScript(MEvalContext ectx, string strScript, string strState = null)
		{
		if (ectx == null)
			{
			return Result.FailInternal;
			}

		var sciRequest = new ScriptCallInfo()
			{
			script = strScript,
			label = strState
			};

		var scall = new ScriptCall()
			{
			sciRoot = sciRequest,
			sciCall = sciRequest,
			};

		using (var lcDesc = Lc.FuncOf(s_descscript, sciRequest))
			{
			using (new MEvalContextPusher(ectx))
				{

				try
					{
					if (!scall.FTryPrepare(ectx))
						{
						return Result.FailInternal;
						}
		
					// Namespaces are ensured only after FTryPrepare succeeds, so a failed
					// preparation leaves the context untouched by this step.
					EnsureContextNamespaces(ectx);

					return ResCallScript(ectx, scall, true);
					}
				catch (Exception exc)
					{
					using (Lc.Obj(exc.ToString())) { }
		
					return Result.FailInternal;
					}
				}
			}
		}

	/// <summary>
	/// Runs against MEvalContext.instance if one is current, otherwise against a new anonymous
	/// context.
	/// </summary>
	public	static	Result	CallFunction(
						string		strScript,
						string		strFunction,
						string[]	aStrArg,
						out string	strReturn)
	{
		return CallFunctionInternal(strScript, strFunction, aStrArg, out strReturn, true);
	}

	public	static	Result	CallFunction(
						MEvalContext	ectx,
						string			strScript,
						string			strFunction,
						string[]		aStrArg,
						out string		strReturn)
	{
		using (new MEvalContextPusher(ectx))
			{

			return CallFunctionInternal(strScript, strFunction, aStrArg, out strReturn, true);
			}
	}

	/// <summary>
	/// Converts each speedstr argument to string, and converts the returned string back. A null
	/// argument array stays null.
	/// </summary>
	public	static	Result	CallFunction(
						speedstr	strScript,
						speedstr	strFunction,
						speedstr[]	aSstrArg,
						out speedstr sstrReturn)
	{
		string[] aStrArg;

		if (aSstrArg != null)
			{
			aStrArg = new string[aSstrArg.Length];
			for (int iA = 0; iA < aStrArg.Length; iA++)
				{
				aStrArg[iA] = aSstrArg[iA];
				}
			}
		else
			{
			aStrArg = null;
			}

		string strReturn;

		var res = CallFunctionInternal(
						strScript,
						strFunction,
						aStrArg,
						out strReturn,
						true);

		sstrReturn = strReturn;
		return res;
	}

	/// <summary>
	/// The NoErrors variants pass false for fLogErrors, which turns MissingStatesOk on for the
	/// length of the call.
	/// </summary>
	public	static	Result	CallFunctionNoErrors(
						string		strScript,
						string		strFunction,
						string[]	aStrArg,
						out string	strReturn)
	{
		return CallFunctionInternal(strScript, strFunction, aStrArg, out strReturn, false);
	}

	public	static	Result	CallFunctionNoErrors(
						speedstr	strScript,
						speedstr	strFunction,
						speedstr[]	aSstrArg,
						out speedstr sstrReturn)
	{
		string[] aStrArg;

		if (aSstrArg != null)
		{
			aStrArg = new string[aSstrArg.Length];
			for (int iA = 0; iA < aStrArg.Length; iA++)
			{
				aStrArg[iA] = aSstrArg[iA];
			}
		}
		else
		{
			aStrArg = null;
		}

		string strReturn;

		var res = CallFunctionInternal(
						strScript,
						strFunction,
						aStrArg,
						out strReturn,
						false);

		sstrReturn = strReturn;
		return res;
	}

	/// <summary>
	/// Resolves the target script, prepares a call that inherits the current root, binds the
	/// arguments into state, runs the call, and pops its return value. The finally block restores
	/// the context flag, sciContext and the previous argument values even when the call fails.
	/// </summary>
	private	static	Result	CallFunctionInternal(
						string		strScript,
						string		strFunction,
						string[]	aStrArg,
						out string	strReturn,
						bool		fLogErrors)
	{
		strReturn = null;

		var ectxPrev = MEvalContext.instance;
		// With no script name, the target is found in this order: the running script, if it has a
		// state named strFunction; then the current context's script, if it has that state; then a
		// script whose own name is strFunction, started at its first state. For example,
		// CallFunction(null, "greet", ...) with no local "greet" state but an existing script
		// "greet" runs that script.
		if (string.IsNullOrEmpty(strScript))
			{
			if (s_scallCur.script != null && s_scallCur.script.FHasState(strFunction))
				{
				strScript = s_scallCur.script.id;
				}
			else
				{
				if (ectxPrev != null &&
					!string.IsNullOrEmpty(ectxPrev.sciContext.script))
					{
					var script = ModelManager.GetScript(ectxPrev.sciContext.script);

					if ((script != null) && script.FHasState(strFunction))
						{
						strScript = ectxPrev.sciContext.script;
						}
					}

				if (string.IsNullOrEmpty(strScript) &&
					ModelManager.GetScript(strFunction) != null)
					{
					strScript = strFunction;
					strFunction = null;
					}

				if (string.IsNullOrEmpty(strScript))
					{
					return Result.FailInternal;
					}
				}

			}

		// When no call is active, this call becomes a root call with its own budget and post-run
		// handling. Otherwise it is nested and shares its parent's root and budget.
		bool fIsRoot = s_scallCur.sciRoot.isNone;
		var scall = new ScriptCall()
			{
			sciRoot = s_scallCur.sciRoot,
			sciCall = new ScriptCallInfo()
				{
				script = strScript,
				label = strFunction,
				}
			};

		using (var lcDesc = Lc.FuncOf(ScriptCall.StrDescribeCall, scall))
			{
			var ectx = ectxPrev;
			if (ectx == null)
				{
				ectx = new MEvalContext("anonymous function call", ScriptRunFlags.Default);
				EnsureContextNamespaces(ectx);
				}

				// Saved because FTryPrepare overwrites sciContext and the flag is changed below.
				// Both are put back in finally.
				bool fMissingStatesOk = ectx.missingStatesOk;
				var sciOld = ectx.sciContext;

				string[] aStrArgName = null;
				string[] aStrArgSave = null;

				using (new MEvalContextPusher(ectx))
				{

				try
					{
					ectx.SetFlag(ScriptRunFlags.MissingStatesOk, !fLogErrors);

					if (!scall.FTryPrepare(ectx))
						{
						return Result.FailInternal;
						}

					int	cArgDefined = (scall.state.args != null) ? scall.state.args.Length : 0;
					int	cArgPassed = (aStrArg != null) ? aStrArg.Length : 0;

					// Passing more arguments than the state defines is rejected. Defined
					// parameters with no passed argument are removed from state.
					if (cArgDefined < cArgPassed)
						{
						return Result.FailInternal;
						}

					// Arguments are written into state under the state's parameter names, and the
					// previous values are saved first. For example, with parameters {"a","b"} and
					// passed {"1"}, a becomes "1" and b is removed. Afterwards both get their
					// previous values back.
					if (cArgDefined > 0)
						{
						aStrArgName = new string[cArgDefined];
						aStrArgSave = new string[cArgDefined];

						for (int iArg = 0; iArg < cArgDefined; iArg++)
							{
							string	strArgKey = scall.state.args[iArg];
							aStrArgName[iArg] = strArgKey;
							aStrArgSave[iArg] = MEvalContext.GetStateString(strArgKey);

							if (iArg < cArgPassed)
								{
								MEvalContext.SetStateString(strArgKey, aStrArg[iArg]);
								}
							else
								{
								MEvalContext.RemoveState(strArgKey);
								}
							}
						}

					var result = ResCallScript(ectx, scall, fIsRoot);

					strReturn = MEvalContext.StrPopReturn();

					return result;
					}
				catch (Exception exc)
					{
					using (Lc.Obj(exc.ToString())) { }

					return Result.FailInternal;
					}
				finally
					{
					if (ectx != null)
						{
						ectx.SetFlag(ScriptRunFlags.MissingStatesOk, fMissingStatesOk);
						ectx.sciContext = sciOld;
						}

					// restore state

					if (aStrArgName != null && aStrArgName.Length > 0)
						{
						for (int iArg = 0; iArg < aStrArgName.Length; iArg++)
							{
							string	strArgKey = aStrArgName[iArg];
							string	strArgSave = aStrArgSave[iArg];

							// A null saved value means the name did not exist before the call, so
							// it is removed instead of being set.
							if (strArgSave == null)
								{
								MEvalContext.RemoveState(strArgKey);
								}
							else
								{
								MEvalContext.SetStateString(strArgKey, strArgSave);
								}
							}
						}
					}
				}
			}
		}

	/// <summary>
	/// Remaining command budget for the current root run, shared by all calls nested inside it. A
	/// root call refills it to MAX_COMMANDS_PER_RUN.
	/// </summary>
	static int	s_cCmdCur								= 0;
	static bool	s_fComplainedAboutCommandCount			= false;
	const int	MAX_COMMANDS_PER_RUN					= 2000;

	/// <summary>
	/// Holds the root and current call info together with the script, state and command index that
	/// FTryPrepare resolves.
	/// </summary>
	public struct ScriptCall
	{
		public ScriptCallInfo sciRoot;
		public ScriptCallInfo sciCall;
		public int iCmd;
		public MScript script;
		public MScript.State state;
		
		/// <summary>
		/// A missing root defaults to this call, and an empty label means the script's first state.
		/// Returns false when the script name is empty, the script is unknown or the state is not
		/// found. On success the command index restarts at 0 and the call is published to the
		/// context.
		/// </summary>
		public bool FTryPrepare(MEvalContext ectx)
			{
			if (sciRoot.isNone)
				{
				sciRoot = sciCall;
				}

			if (string.IsNullOrEmpty(sciCall.script))
				{
				return false;
				}

			script = ModelManager.GetScript(sciCall.script);

			if (script == null)
				{
				return false;
				}

			if (!string.IsNullOrEmpty(sciCall.label))
				{
				state = script.StateForName(sciCall.label);
			}
			else
				{
				state = script.firstState;
				}

			if (state == null)
				{
				return false;
				}

			// An omitted label is filled with the first state's id. The root label is filled too
			// when the root names the same script without a label, so both record the state that
			// actually ran.
			if (sciCall.label == null)
				{
				sciCall.label = state.id;
				if (sciRoot.script == sciCall.script && sciRoot.label == null)
					{
					sciRoot.label = state.id;
					}
				}

			iCmd = 0;
			ectx.sciContext = sciCall;
			// With retainRoot set, the context keeps the root it already has, and only a context
			// with no root takes this one.
			if (!ectx.retainRoot || ectx.sciRoot.isNone)
				{
				ectx.sciRoot = sciRoot;
				}

			return true;
			}

		private	static	string StrDescribeCallInternal(object obj)
		{
			var nscall = obj as ScriptCall?;

			if (!nscall.HasValue)
				{
				return "calling an unknown script";
				}

			return "calling " + nscall.Value.sciCall;
		}

		public	static	MLog.StrGetContext	StrDescribeCall	= StrDescribeCallInternal;
	}

	public static ScriptType StypeLookup(ScriptCallInfo sci)
		{
		return StypeLookup(sci.script, sci.label);
		}

	/// <summary>
	/// The first matching substring wins. "invpopup" is tested before "popup" because any label
	/// containing the former also contains the latter: "shop_invpopup" gives InventoryPopup and
	/// "my_popup" gives Popup. Only the exact label "start" gives Dialog, and anything else gives
	/// None.
	/// </summary>
	private	static	ScriptType	StypeFromLabelName(string strLabel)
		{
		if (!string.IsNullOrEmpty(strLabel))
			{
			if (strLabel.Contains("invpopup"))
				{
				return ScriptType.InventoryPopup;
				}
			if (strLabel.Contains("popup"))
				{
				return ScriptType.Popup;
				}

			if (strLabel.Contains("endcredits"))
				{
				return ScriptType.EndCredits;
				}

			if (strLabel.Contains("silentmovie"))
				{
				return ScriptType.SilentMovie;
				}

			if (strLabel.Contains("toptitle"))
				{
				return ScriptType.TopTitlePopup;
				}

			// Defacto start case for people who are mashing buttons when the game is launching.
			if (strLabel == "start")
				{
				return ScriptType.Dialog;
				}
			}
		return ScriptType.None;
		}

	/// <summary>
	/// Checks the label first, then the given script's first state, then the first state of the
	/// script named strScript. A zero result falls through to the next source, and Dialog is the
	/// default when none of them matches.
	/// </summary>
	private	static	ScriptType	StypeLookup(MScript script, string strScript, string strLabel)
		{
		ScriptType stype = StypeFromLabelName(strLabel);
		if (stype != 0)
			{
			return stype;
			}

		if (script != null)
			{
			var first = script.firstState;
			if (first != null)
				{
				stype = StypeFromLabelName(first.id);
				if (stype != 0)
					{
					return stype;
					}
				}
			}

		if (!string.IsNullOrEmpty(strScript))
			{
			var scriptDesc = ModelManager.GetScript(strScript);
			if (scriptDesc != null)
				{
				var first = scriptDesc.firstState;
				if (first != null)
					{
					stype = StypeFromLabelName(first.id);
					if (stype != 0)
						{
						return stype;
						}
					}
				}
			}

		// Default location is the bottom dialog region.
		return ScriptType.Dialog;
		}
	public static ScriptType StypeLookup(string strScript, string strLabel = null)
		{
		return StypeLookup((MScript)null, strScript, strLabel);
		}

	private	static	Dictionary<ScriptType, IScriptHandler>	s_mpStypeHandler = new Dictionary<ScriptType, IScriptHandler>();

	/// <summary>
	/// Acts only when the context has no handler yet. It prefers the resolved script and state of
	/// s_scallCur over their names. If no handler is registered for the chosen type, scriptHandler
	/// stays null.
	/// </summary>
	private	static	void ChooseScriptType(MEvalContext ectx)
		{
		if (ectx == null || ectx.scriptHandler != null)
			{
			return;
			}

		MScript script;
		string strScript;
		if (s_scallCur.script != null)
			{
			script = s_scallCur.script;
			strScript = null;
			}
		else
			{
			script = null;
			strScript = s_scallCur.sciCall.script;
			}

		string strLabel;
		if (s_scallCur.state != null)
			{
			strLabel = s_scallCur.state.id;
			}
		else
			{
			strLabel = s_scallCur.sciCall.label;
			}

		ScriptType stype = StypeLookup(script, strScript, strLabel);

		SetHandlerForScriptType(ectx, stype);
		}

	private	static	void SetHandlerForScriptType(MEvalContext ectx, ScriptType stype)
		{
		if (ectx == null)
			{
			return;
			}

		IScriptHandler handler;
		if (s_mpStypeHandler.TryGetValue(stype, out handler))
			{
			ectx.scriptHandler = handler;
			}
		}

	/// <summary>
	/// A dotted node such as "town.enter" looks for state "enter" in script "town". A dot at the
	/// very start or end leaves the whole string as a node of the running script.
	/// </summary>
	public	static	bool FDoesScriptNodeExistInCurrentContext(string strNode)
		{
		if (string.IsNullOrEmpty(strNode))
			{
			return false;
			}

		MScript script = s_scallCur.script;

		var iSpecialCase = strNode.IndexOf('.');
		if (iSpecialCase > 0 &&
			iSpecialCase < strNode.Length - 1)
			{
			string strScriptOverride = strNode.Substring(0, iSpecialCase);
			strNode = strNode.Substring(iSpecialCase + 1);
			script = ModelManager.GetScript(strScriptOverride);
			}

		if (script == null)
			{
			return false;
			}

		if (!script.FHasState(strNode))
			{
			return false;
			}

		return true;
		}

	/// <summary>
	/// Executes the commands of scall until the state runs out, a command ends the run, or the
	/// budget is exhausted. It returns the last command result, which root calls may still rewrite.
	/// </summary>
	private static Result ResCallScript(MEvalContext ectx, ScriptCall scall, bool fIsRootCall)
	{
		var res = Result.OK;

		int		cCmdCurPrev = s_cCmdCur;
		bool	fComplainedAboutCommandCountPrev = s_fComplainedAboutCommandCount;

		// A root call refills the budget. A nested call keeps draining its parent's budget. A root
		// call's previous values are restored in finally.
		if (fIsRootCall)
			{
			s_cCmdCur = MAX_COMMANDS_PER_RUN;
			s_fComplainedAboutCommandCount = false;
			}

		// s_scallCur is replaced so that nested calls and ChooseScriptType see this call. It is
		// restored in finally even when a command throws.
		ScriptCall scallSave = s_scallCur;

		s_scallCur = scall;
		ChooseScriptType(ectx);

		try
			{
			bool fRun = true;

			while (fRun)
				{
				// Each command costs one unit of budget, and the loop ends once the count drops
				// below zero. For example, a root run stops after 2000 commands counted across
				// itself and all its nested calls.
				if ((--s_cCmdCur) < 0)
					{
					if (s_fComplainedAboutCommandCount == true)
						{
						break;
						}
					else
						{
						s_fComplainedAboutCommandCount = true;
						}

					break;
					}
				if (s_scallCur.state == null)
					{
					break;
					}
				// Running past the last command ends the run with the last result. For a state
				// with no commands, the result stays OK.
				if (s_scallCur.state.commands.Count <= s_scallCur.iCmd)
					{
					break;
					}

				res = s_scallCur.state.commands[s_scallCur.iCmd].Execute(ectx.CommandCallback);

				switch (res)
					{
				case Result.OK:
					s_scallCur.iCmd++;
					break;
				case Result.FailScript:
				case Result.Exit:
				case Result.Stop:
					fRun = false;
					break;
				// The goto target is read from state and removed from it. An empty script keeps
				// the current script, and a null label means the first state. A modal goto forces
				// the Dialog handler. A goto to another script clears the handler when
				// allowChangeHandler permits and then chooses the handler again.
				case Result.Goto:
					string	strGotoScript = MEvalContext.GetAndRemoveStateString("__GOTO_SCRIPT");
					string	strGotoLabel = MEvalContext.GetAndRemoveStateString("__GOTO_LABEL");
					bool	fGotoModal = MEvalContext.GetAndRemoveStateBool("__GOTO_MODAL");

					if (!string.IsNullOrEmpty(strGotoScript))
						{
						s_scallCur.sciCall.script = strGotoScript;
						}

					s_scallCur.sciCall.label = strGotoLabel;

					if (!s_scallCur.FTryPrepare(ectx))
						{
						res = Result.FailInternal;
						fRun = false;
						break;
						}

					if (fGotoModal)
						{
						SetHandlerForScriptType(ectx, ScriptType.Dialog);
						}
					else if (!string.IsNullOrEmpty(strGotoScript))
						{
						if (ectx.scriptHandler != null && ectx.scriptHandler.allowChangeHandler)
							{
							ectx.scriptHandler = null;
						}

						ChooseScriptType(ectx);
						}
					break;
				// Any result not handled above ends the run as an internal failure.
				default:
					res = Result.FailInternal;
					fRun = false;
					break;
				}
			}
		}
		finally
		{
			s_scallCur = scallSave;

			if (fIsRootCall)
			{
				s_cCmdCur = cCmdCurPrev;
				s_fComplainedAboutCommandCount = fComplainedAboutCommandCountPrev;
			}
		}

		// Post-run work happens for root calls only. With a handler, PostRunScript receives the
		// result. Without one, the result becomes Exit unless noExit is set.
		if (fIsRootCall)
			{
			if (ectx != null && ectx.incrementScriptsRunCount)
				{
				HOW_MANY_SCRIPTS_HAVE_RUN_LIKE_EVER++;
				}

			if (ectx != null && ectx.scriptHandler != null)
				{
				ectx.scriptHandler.PostRunScript(ectx, res);
				}
			else if (ectx == null || !ectx.noExit)
				{
				res = Result.Exit;
				}

			if (ectx != null && ectx.reloadWaaAfter)
				{
				if( Waa.instance != null )
					{
					Waa.instance.UpdateElementsAfterScript();
					}
				}

			// On Exit, __PUSHRANDOM_QUEUE is cleared. A non-empty __EXIT_ARG is removed from state
			// and handed to SWOLE.instance.PushStateByName.
			if (res == Result.Exit)
				{
				// Finalize a chained push.
				MEvalContext.RemoveState("__PUSHRANDOM_QUEUE");

				string	strExitArg = MEvalContext.GetAndRemoveStateString("__EXIT_ARG");
				if (!string.IsNullOrEmpty(strExitArg))
					{
						SWOLE.instance.PushStateByName(strExitArg);
					}
				}
			}

		return res;
	}
}
