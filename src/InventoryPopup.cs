/*
 * A Dialog that reports ScriptType.InventoryPopup and leaves its trigger and post-script hooks
 * empty.
 */
using UnityEngine;
using UnityEngine.UI;

public class InventoryPopup : Dialog
{
	protected override ScriptType StypeGet()
	{
		return ScriptType.InventoryPopup;
	}

	protected override void OnTrigger()
	{
	}

	protected override void OnUntrigger()
	{
	}

	protected override void OnPostRunScript (Result res)
	{
	}
}
