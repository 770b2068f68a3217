using UnityEngine;

public class TopTitlePopup : Dialog
{
	protected override ScriptType StypeGet()
	{
		return ScriptType.TopTitlePopup;
	}

	protected override void OnTrigger()
	{
		// Gutters are cleared only on the first trigger so later triggers keep what the ScriptType
		// setting gave.
		if (!isTriggered) {
			// only set this the first time since it'll otherwise mess up the ScriptType setting
			m_fNoGutters = true;
		}
	}

	protected override void OnPostRunScript(Result res)
	{
		if (isTriggered && contentParent != null) {
			// Hides the content area when the script produced no children.
			contentParent.gameObject.SetActive(contentParent.childCount > 0);
		}
		base.OnPostRunScript(res);
	}
}
