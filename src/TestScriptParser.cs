#if DEBUG && !MADEDDLL
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

/***************************************************************************\
* 
*	FUNC:		TestScriptParser
*
*   DESC:       Encapsulates a script parser that can run from within Unity.
*
\***************************************************************************/
public class TestScriptParser : MonoBehaviour
{
	public InputField input;
	public Text output;

    public void ParseScript()
	{
		// Parse a script from the input.
		Dictionary<string,List<List<string>>> mpstrAryaryStr =
			ScriptParser.MpstrAryaryStrParseScript(input.text);

		if (mpstrAryaryStr == null)
			return;

		// Generate output from it.
		StringBuilder sb = new StringBuilder();
		bool fFirstSection = true;
		foreach (KeyValuePair<string,List<List<string>>> pair in mpstrAryaryStr)
		{
			sb.Append(fFirstSection ? "\"" : ",\n\"");
			sb.Append(pair.Key);
			sb.Append(@""": [");

			bool fFirstAry = true;
			foreach (List<string> strAry in pair.Value)
			{
				sb.Append(fFirstAry ? "\n\t[" : ",\n\t[");

				bool fFirst = true;
				foreach (string str in strAry)
				{
					sb.Append(fFirst ? " \"" : ", \"");
					sb.Append(str);
					sb.Append('"');
					fFirst = false;
				}

				sb.Append(" ]");
				fFirstAry = false;
			}

			sb.Append("\n]");
			fFirstSection = false;
		}

		string strRemain = sb.ToString();

		// Clear out old output.
		Transform tfParent = output.transform.parent;
		for (int il = 0; il < tfParent.childCount; il++)
		{
			Transform tfChild = tfParent.GetChild(il);
			if (tfChild == output.transform)
				continue;
			UnityEngine.Object.Destroy(tfChild.gameObject);
		}

		// Apply the output to one or more output widgets.
		while (!string.IsNullOrEmpty(strRemain))
		{
			Text textNew = Instantiate(output);
			textNew.transform.SetParent(tfParent, false);

			// If the text is too long, break it at a return.
			if (strRemain.Length > 16250)
			{
				int cch = 16250;
				int ich = strRemain.LastIndexOf('\n', cch);
				if (ich > 0)
					cch = ich;
				textNew.text = strRemain.Substring(0, cch);
				strRemain = strRemain.Substring(cch);
			}
			else
			{
				textNew.text = strRemain;
				strRemain = null;
			}

			textNew.gameObject.SetActive(true);
		}

		output.gameObject.SetActive(false);
	}
}
#endif
