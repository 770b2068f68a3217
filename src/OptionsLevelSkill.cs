/*
 * Adds a level-up message line that is hidden when the message is null or empty.
 */
using UnityEngine;
using UnityEngine.UI;

public class OptionsLevelSkill : OptionsIconAndSay
{
    [SerializeField]
    private Text levelUpText;

    public string levelUpMessage
    {
        set
        {
            if (string.IsNullOrEmpty(value))
            {
                levelUpText.gameObject.SetActive(false);
                return;
            }
            levelUpText.gameObject.SetActive(true);
            levelUpText.text = value;
        }
    }
}
