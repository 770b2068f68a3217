using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

/// <summary>
/// The newer JSON wrapper, over Newtonsoft.Json; ModelLoader reads and writes the version file
/// with it. JSONObject.ParseStreamNew gives one from text.
/// </summary>
public class JSON
{
	public enum JsonType { Object }

	private JToken m_tok;

	public JSON(JsonType jt)
	{
		m_tok = new JObject();
	}

	public JSON(JToken tok)
	{
		m_tok = tok;
	}

	public void AddField(string key, string value)
	{
		((JObject)m_tok)[key] = value;
	}

	/// <summary>
	/// A missing or non-string field gives strDefault. Like MData.GetString, nothing is logged
	/// either way.
	/// </summary>
	public string GetString(string key, string strDefault, bool fWarnIfNotFound)
	{
		JObject jobj = m_tok as JObject;
		JToken tok = jobj != null ? jobj[key] : null;
		if (tok == null || tok.Type != JTokenType.String)
			return strDefault;
		return (string)tok;
	}

	public string ToString(bool fPretty)
	{
		return m_tok.ToString(fPretty ? Formatting.Indented : Formatting.None);
	}
}
