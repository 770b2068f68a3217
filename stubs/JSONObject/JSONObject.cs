// Stand-in for the JSONObject library: one JSON value (object, array, string, number, bool or null)
// that keeps its object keys in order. Parsing and printing are handed to Newtonsoft.Json.
// Built into the game's library by src/Game.csproj (not by stubs/Stubs.csproj), because it takes
// the game's own speedstr and JSON types.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

public class JSONObject
{
	public enum Type { NULL, STRING, NUMBER, OBJECT, ARRAY, BOOL }
	/// <summary>DUPLICATE: the second value is laid over the first, field by field.</summary>
	public enum MergeOptions { DUPLICATE }
	public delegate void FieldNotFound(string name);

	public Type type = Type.NULL;
	// An object keeps its values in list and their names at the same index in keys.
	public List<JSONObject> list;
	public List<string> keys;
	public string str;
	public float f;
	public bool b;
	// Integers also keep their exact value, so they print without a fraction.
	public bool isInteger;
	private long m_n;

	public bool IsNull { get { return type == Type.NULL; } }
	public bool IsString { get { return type == Type.STRING; } }
	public bool IsNumber { get { return type == Type.NUMBER; } }
	public bool IsBool { get { return type == Type.BOOL; } }
	public bool IsArray { get { return type == Type.ARRAY; } }
	public bool IsObject { get { return type == Type.OBJECT; } }
	public int Count { get { return list == null ? 0 : list.Count; } }

	public JSONObject this[string key] { get { return GetField(key); } }

	public static JSONObject Create(Type t)
	{
		JSONObject jso = new JSONObject();
		jso.type = t;
		if (t == Type.OBJECT || t == Type.ARRAY)
			jso.list = new List<JSONObject>();
		if (t == Type.OBJECT)
			jso.keys = new List<string>();
		return jso;
	}

	public static JSONObject Create(Dictionary<speedstr, string> mpStrStr)
	{
		JSONObject jso = Create(Type.OBJECT);
		foreach (KeyValuePair<speedstr, string> kvp in mpStrStr)
			jso.AddField((string)kvp.Key, kvp.Value);
		return jso;
	}

	static JSONObject CreateString(string str)
	{
		JSONObject jso = Create(Type.STRING);
		jso.str = str;
		return jso;
	}

	static JSONObject CreateInt(long n)
	{
		JSONObject jso = Create(Type.NUMBER);
		jso.m_n = n;
		jso.f = n;
		jso.isInteger = true;
		return jso;
	}

	/// <summary>
	/// Null for empty text or text that is not JSON.
	/// </summary>
	public static JSONObject ParseStream(string strJson)
	{
		if (string.IsNullOrEmpty(strJson))
			return null;
		try
		{
			using (JsonTextReader reader = new JsonTextReader(new StringReader(strJson)))
			{
				reader.DateParseHandling = DateParseHandling.None;
				reader.FloatParseHandling = FloatParseHandling.Double;
				if (!FReadSkippingComments(reader))
					return null;
				return JsoRead(reader);
			}
		}
		catch (JsonException)
		{
			return null;
		}
	}

	/// <summary>
	/// The newer reader, used for the version file. Null when the text is not JSON.
	/// </summary>
	public static JSON ParseStreamNew(string strJson)
	{
		try
		{
			using (JsonTextReader reader = new JsonTextReader(new StringReader(strJson)))
			{
				reader.DateParseHandling = DateParseHandling.None;
				return new JSON(JToken.ReadFrom(reader));
			}
		}
		catch (JsonException)
		{
			return null;
		}
	}

	static bool FReadSkippingComments(JsonTextReader reader)
	{
		while (reader.Read())
		{
			if (reader.TokenType != JsonToken.Comment)
				return true;
		}
		return false;
	}

	// Reads the value at the reader's current token.
	static JSONObject JsoRead(JsonTextReader reader)
	{
		switch (reader.TokenType)
		{
			case JsonToken.StartObject:
			{
				JSONObject jso = Create(Type.OBJECT);
				while (FReadSkippingComments(reader) && reader.TokenType == JsonToken.PropertyName)
				{
					string key = (string)reader.Value;
					if (!FReadSkippingComments(reader))
						break;
					jso.AddField(key, JsoRead(reader));
				}
				// text that ends before the object closes is not JSON
				if (reader.TokenType != JsonToken.EndObject)
					throw new JsonReaderException("unexpected end in an object");
				return jso;
			}
			case JsonToken.StartArray:
			{
				JSONObject jso = Create(Type.ARRAY);
				while (FReadSkippingComments(reader) && reader.TokenType != JsonToken.EndArray)
					jso.Add(JsoRead(reader));
				if (reader.TokenType != JsonToken.EndArray)
					throw new JsonReaderException("unexpected end in a list");
				return jso;
			}
			case JsonToken.String:
				return CreateString((string)reader.Value);
			case JsonToken.Integer:
				if (reader.Value is long)
					return CreateInt((long)reader.Value);
				return CreateFloat(System.Convert.ToDouble(reader.Value, CultureInfo.InvariantCulture));
			case JsonToken.Float:
				return CreateFloat(System.Convert.ToDouble(reader.Value, CultureInfo.InvariantCulture));
			case JsonToken.Boolean:
			{
				JSONObject jso = Create(Type.BOOL);
				jso.b = (bool)reader.Value;
				return jso;
			}
			default:
				return Create(Type.NULL);
		}
	}

	static JSONObject CreateFloat(double d)
	{
		JSONObject jso = Create(Type.NUMBER);
		jso.f = (float)d;
		return jso;
	}

	public void Add(JSONObject jso)
	{
		if (type == Type.NULL)
		{
			type = Type.ARRAY;
			list = new List<JSONObject>();
		}
		list.Add(jso);
	}

	public void Add(string str)
	{
		Add(CreateString(str));
	}

	/// <summary>
	/// A field that is already there takes the new value in its place.
	/// </summary>
	public void AddField(string name, JSONObject jso)
	{
		if (type == Type.NULL)
		{
			type = Type.OBJECT;
			list = new List<JSONObject>();
			keys = new List<string>();
		}
		int i = keys.IndexOf(name);
		if (i >= 0)
		{
			list[i] = jso;
			return;
		}
		keys.Add(name);
		list.Add(jso);
	}

	public void AddField(string name, string str)
	{
		AddField(name, CreateString(str));
	}

	public void AddField(string name, int n)
	{
		AddField(name, CreateInt(n));
	}

	public JSONObject GetField(string name)
	{
		if (keys == null)
			return null;
		int i = keys.IndexOf(name);
		return i < 0 ? null : list[i];
	}

	/// <summary>
	/// Sets str from a string field; otherwise calls fail (when given) and returns false.
	/// </summary>
	public bool GetField(ref string str, string name, FieldNotFound fail = null)
	{
		JSONObject jso = GetField(name);
		if (jso != null && jso.IsString)
		{
			str = jso.str;
			return true;
		}
		if (fail != null)
			fail(name);
		return false;
	}

	public bool HasField(string name)
	{
		return keys != null && keys.Contains(name);
	}

	/// <summary>
	/// Lays jso over this one: objects are merged field by field (new fields go at the end), and
	/// any other value in jso replaces the one here.
	/// </summary>
	public void Merge(JSONObject jso, MergeOptions mo)
	{
		if (!IsObject || !jso.IsObject)
			return;
		for (int i = 0; i < jso.keys.Count; ++i)
		{
			JSONObject jsoMine = GetField(jso.keys[i]);
			if (jsoMine != null && jsoMine.IsObject && jso.list[i].IsObject)
				jsoMine.Merge(jso.list[i], mo);
			else
				AddField(jso.keys[i], jso.list[i]);
		}
	}

	/// <summary>
	/// The scalar fields of an object as text: numbers in invariant form, bools as "1"/"0" (as
	/// MData stores them). Objects, arrays and nulls are left out.
	/// </summary>
	public Dictionary<string, string> ToDictionary()
	{
		Dictionary<string, string> mpStrStr = new Dictionary<string, string>();
		if (!IsObject)
			return mpStrStr;
		for (int i = 0; i < keys.Count; ++i)
		{
			string str = list[i].StrScalar();
			if (str != null)
				mpStrStr[keys[i]] = str;
		}
		return mpStrStr;
	}

	public Dictionary<speedstr, string> ToDictionarySpeedstr()
	{
		Dictionary<speedstr, string> mpStrStr = new Dictionary<speedstr, string>();
		foreach (KeyValuePair<string, string> kvp in ToDictionary())
			mpStrStr[kvp.Key] = kvp.Value;
		return mpStrStr;
	}

	string StrScalar()
	{
		switch (type)
		{
			case Type.STRING: return str;
			case Type.NUMBER: return isInteger ? m_n.ToString(CultureInfo.InvariantCulture) : f.ToString(CultureInfo.InvariantCulture);
			case Type.BOOL: return b ? "1" : "0";
		}
		return null;
	}

	public string PrintStream(bool fAddWhitespace)
	{
		StringWriter sw = new StringWriter(CultureInfo.InvariantCulture);
		using (JsonTextWriter writer = new JsonTextWriter(sw))
		{
			if (fAddWhitespace)
			{
				writer.Formatting = Formatting.Indented;
				writer.Indentation = 1;
				writer.IndentChar = '\t';
			}
			Write(writer);
		}
		return sw.ToString();
	}

	void Write(JsonTextWriter writer)
	{
		switch (type)
		{
			case Type.OBJECT:
				writer.WriteStartObject();
				for (int i = 0; i < keys.Count; ++i)
				{
					writer.WritePropertyName(keys[i]);
					list[i].Write(writer);
				}
				writer.WriteEndObject();
				break;
			case Type.ARRAY:
				writer.WriteStartArray();
				foreach (JSONObject jso in list)
					jso.Write(writer);
				writer.WriteEndArray();
				break;
			case Type.STRING: writer.WriteValue(str); break;
			case Type.NUMBER:
				if (isInteger)
					writer.WriteValue(m_n);
				else
					writer.WriteValue(f);
				break;
			case Type.BOOL: writer.WriteValue(b); break;
			default: writer.WriteNull(); break;
		}
	}

	public override string ToString()
	{
		return PrintStream(false);
	}

	public string ToString(bool pretty)
	{
		return PrintStream(pretty);
	}
}
