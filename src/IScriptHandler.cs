/*
 * Script handler contract: type and flags, running checks, command handling, post-run Result,
 * closing and description.
 */
using UnityEngine;

public interface IScriptHandler
{
	ScriptType stype { get; }

	bool isTriggered { get; }

	bool allowChangeHandler { get; }

	bool IsRunning(string strScript, Object objRef);

	bool IsRunning(MEvalContext ectx);

	bool OnCommand(MEvalContext ectx, MCommand cmd);

	void PostRunScript(MEvalContext ectx, Result res);

	void Close();

	string StrDescription();

	int RandomButton();
}
