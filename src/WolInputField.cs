using UnityEngine.UI;

// The game's input field, beside WolText, WolDropdown and WolScrollRect. It keeps the characters
// its prompt's style allows; the prompt's onValidateInput is what refuses the others.
public class WolInputField : InputField
{
	public string allowedCharacters { get; set; }
}
