/*
 * Wraps one skill's key/value data, built from JSON, and serializes it back. Typed properties read
 * and set individual flags. Descriptions are produced by running a description script with a label
 * and collecting the text of its say and alert commands through a static builder.
 */
using System.Collections.Generic;
using System;
using System.Text;

public class MSkill : MData
{
	public const string KEY_IS_NEW = "new";
	public const string KEY_IS_USABLE = "usable";
	public const string DESC_SKILL_SCRIPT					= "ui_descskill";
	public const string DESC_SKILL_ADDSKILL_LABEL 			= "addskill";
	public const string DESC_SKILL_CHARSHEET_LABEL			= "charsheet";
	public const string DESC_SKILL_CHARSHEET_CARD_LABEL		= "charsheetcard";

	public MSkill( string id, JSONObject js ) : base( Category.SKILL, id, js.ToDictionary() ) {}
	private MSkill( string id, Dictionary<speedstr,string> data ) : base( Category.SKILL, id, data ) {}
	public MSkill Clone()
	{
		return new MSkill( id, data.Clone() );
	}

	public JSONObject Serialize()
	{
		return JSONObject.Create( data );
	}

	/// <summary>
	/// isStat compares the skill's id against these six names, ignoring case.
	/// </summary>
	private static string[] s_aStrStatIds = {
		"muscle",
		"mysticality",
		"moxie",
		"glamour",
		"grit",
		"gumption",
	};

	public int xpcost
	{
		get {
			return GetInt( "xpcost", 0 );
		}
	}

	public string column
	{
		get {
			return GetString( "column" );
		}
	}

	public string StrBlueText()
	{
		StringBuilder sb = new StringBuilder();
		string strBlue = GetString("bluetext");
		if( !string.IsNullOrEmpty( strBlue ) ) {
			sb.AppendLine( strBlue );
		}

		// Enchantment lines follow any blue text; when both add nothing the method returns null
		// rather than an empty string.
		MStatAdjustments.FormatEnchantments( this, sb, 1 );

		if( sb.Length == 0 ) {
			return null;
		}
		return sb.ToString();
	}

	public bool isNew
	{
		get {
			return GetBool( KEY_IS_NEW, false );
		}
		set {
			SetBool( KEY_IS_NEW, value );
		}
	}

	public bool isUsable
	{
		get {
			return GetBool( KEY_IS_USABLE, false );
		}
		set {
			SetBool( KEY_IS_USABLE, value );
		}
	}

	public bool isStat
	{
		get {
			for( int i = 0 ; i < s_aStrStatIds.Length ; i++ ) {
				if( string.Equals(s_aStrStatIds[i],id,StringComparison.OrdinalIgnoreCase) ) {
					return true;
				}
			}
			return false;
		}
	}

	public bool isCombat
	{
		get {
			return GetBool("combat");
		}
	}

	public bool isPerk
	{
		get {
			return GetBool( "perk" );
		}
	}

	public int GetDelta( speedstr str )
	{
		return GetInt( str, 0 );
	}

	public bool isNotOnCharacterSheet
	{
		get {
			return GetBool( "notoncharsheet" );
		}
	}

	public string StrIcon()
	{
		return GetString("icon");
	}

	public override string StrDescribe()
	{
		return StrDescAdd();
	}

	public string StrDescAdd()
	{
		return StrDesc( DESC_SKILL_ADDSKILL_LABEL );
	}

	public string StrDescCharsheet()
	{
		return StrDesc( DESC_SKILL_CHARSHEET_LABEL );
	}

	public string StrDescCharsheetCard()
	{
		return StrDesc( DESC_SKILL_CHARSHEET_CARD_LABEL );
	}

	private string StrDesc( string strLabel )
	{
		// The static callback cannot reach this instance, so the shared builder has to exist while
		// the script runs and is dropped afterward.
		s_strbDesc = new StringBuilder();
		// The label and this skill, under the name "skill", are handed to the script run.
		ScriptContext.RunScriptDesc( DESC_SKILL_SCRIPT, strLabel, DescSkillScriptCallback, "skill", this );
		string str = s_strbDesc.ToString();
		s_strbDesc = null;
		return str;
	}

	private static StringBuilder s_strbDesc;
	/// <summary>
	/// For the eight say and alert ops the callback appends the command's text, with a newline
	/// between entries, and returns true; two SAY commands "A" and "B" give "A\nB". Any other op
	/// returns false.
	/// </summary>
	private static bool DescSkillScriptCallback( MEvalContext ectx, MCommand cmd )
	{
		switch( cmd.op ) {
		case MCommand.Op.SAY:
		case MCommand.Op.SAYHOLD:
		case MCommand.Op.SAYCHOICE:
		case MCommand.Op.SAYCHOICEHOLD:
		case MCommand.Op.ALERT:
		case MCommand.Op.ALERTHOLD:
		case MCommand.Op.ALERTCHOICE:
		case MCommand.Op.ALERTCHOICEHOLD:
			if( s_strbDesc.Length > 0 ) {
				s_strbDesc.Append('\n');
			}
			s_strbDesc.Append( cmd.StrArgSay(" ") );
			break;
		default:
			return false;
		}
		return true;
	}
}
