/*
 * Translates text word by word using a per-language bucket whose lines map a word to its
 * translation as "word,translation". TranslateString splits its input into runs of letters or
 * digits and runs of other characters, sends only the letter runs through StrXlat and copies the
 * rest unchanged. TranslateWord sends a single word straight to StrXlat.
 */
using System.Text;

public class MLanguage
{
	/// <summary>
	/// Translates a string from one language to another.
	/// </summary>
	public static string TranslateString(string strLang, string strInput)
	{
		if ( string.IsNullOrEmpty(strInput) )
			return "";

		strInput = Madlib.Str(strInput);
		MBucket bucket = BucketFind(strLang);
		if ( bucket == null )
			return "[UNKNOWN LANGUAGE " + strLang + ":" + strInput + "]";

		// The builder is created at the first run boundary, and input that is one single run is
		// returned directly after the loop. Example: "hi, bob" splits into "hi", ", " and "bob",
		// and only "hi" and "bob" are translated.
		StringBuilder sb = null;
		int iStartWord = 0;
		bool fInWord = char.IsLetterOrDigit(strInput[0]);
		for ( int i = 1 ; i < strInput.Length ; i++ )
		{
			bool fIsWord = char.IsLetterOrDigit(strInput[i]);
			if ( fIsWord != fInWord )
			{
				if ( sb == null )
					sb = new StringBuilder();

				string str = strInput.Substring(iStartWord, i-iStartWord);
				if ( fInWord )
					str = StrXlat(strLang, str, bucket);
				sb.Append(str);
				iStartWord = i;
				fInWord = fIsWord;
			}
		}
		if ( sb == null )
		{
			if ( fInWord )
				return StrXlat(strLang, strInput, bucket);
			return strInput;
		}

		if ( iStartWord < strInput.Length )
		{
			string str = strInput.Substring(iStartWord, strInput.Length-iStartWord);
			if ( fInWord )
				str = StrXlat(strLang, str, bucket);
			sb.Append(str);
		}
		return sb.ToString();
	}

	/// <summary>
	/// Translates a single word; you shouldn't use this unless you have to.
	/// </summary>
	public static string TranslateWord(string strLang, string strWord)
	{
		// Unlike TranslateString, an empty word gives null rather than "", and the word is not
		// passed through Madlib.Str first.
		if ( string.IsNullOrEmpty(strWord) )
			return null;
		if ( string.IsNullOrEmpty(strLang) )
			return strWord;

		MBucket bucket = BucketFind(strLang);
		if ( bucket == null )
			return "[UNKNOWN LANGUAGE " + strLang + ":" + strWord + "]";

		return StrXlat(strLang, strWord, bucket);
	}

	private static MBucket BucketFind(string strLang)
	{
		MBucket bucket = ModelManager.GetBucket("language_" + strLang);
		if ( bucket == null || bucket.lines == null || bucket.lines.Count == 0)
			return null;
		return bucket;
	}

	private static string StrXlat(string strLang, string strWord, MBucket bucket)
	{
		// A true "word_<lang>_<word>" flag keeps this word untranslated.
		if (MEvalContext.GetBool("word_" + strLang + "_" + strWord, false, false))
			return strWord;

		for (int i = 0; i < bucket.lines.Count; i++)
		{
			string s = bucket.lines[i];
			// A match needs at least one character after the comma, so an entry like "cat," never
			// matches. The first matching line wins.
			if (s.Length > strWord.Length + 1 && s.StartsWith(strWord) && s[strWord.Length] == ',')
				return s.Substring(strWord.Length + 1);
		}

		return "[MISSING WORD IN " + strLang + ":" + strWord + "]";
	}
}
