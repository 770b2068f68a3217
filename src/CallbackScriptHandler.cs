/*
 * Adapts one command callback to the script handler interface. OnCommand forwards each command to
 * the callback, which SetOnCommand can swap at any time. The other members report a handler that
 * is never running or triggered.
 */
using MHGame;
public class CallbackScriptHandler : IScriptHandler
{
	MEvalContext.HandleCommand m_handlecommand;
	public CallbackScriptHandler(MEvalContext.HandleCommand handlecommand)
	{
		m_handlecommand = handlecommand;
	}
	public void SetOnCommand(MEvalContext.HandleCommand handlecommand)
	{
		m_handlecommand = handlecommand;
	}
    public ScriptType stype => ScriptType.None;

    public bool isTriggered => false;

	public bool allowChangeHandler => false;

	public bool IsRunning(string strScript, UnityEngine.Object objRef)
	{
		return false;
	}

	public bool IsRunning(MEvalContext ectx)
	{
		return false;
	}

	public bool OnCommand(MEvalContext ectx, MCommand cmd)
	{
		// With no callback set, the command is reported as not handled.
		if (m_handlecommand == null) { return false; }
		return m_handlecommand(ectx, cmd);
	}

	public void PostRunScript(MEvalContext ectx, Result res)
	{
	}

	public void Close()
	{
	}

	public string StrDescription()
	{
		// For example, "callback to Foo.Bar" names the callback's declaring type and method, or
		// "callback to nothing" when none is set.
		return "callback to " + (m_handlecommand == null ? "nothing" : m_handlecommand.Method.DeclaringType.Name + "." + m_handlecommand.Method.Name);
	}

	public int RandomButton()
	{
		return -1;
	}
}
