/*
 * Text-entry prompt. OnPush picks the plain dialog prompt when a keyboard is present and no
 * gamepad is in use, and the gamepad prefab otherwise. It then sets the style, default output,
 * optional button label and text. When the prompt is filled, the state pops first and then passes
 * the value to the caller's callback; if the prompt object is gone, OnUpdate pops without calling
 * back.
 */
using System;
using UnityEngine;

public class TextInputState : PromptState
{
   const string PREFAB_NAME = "prefabs/ui/dialog_prompt";
   const string GAMEPAD_PREFAB_NAME = "prefabs/ui/dialog_prompt_osk";

   /// <summary>
   /// fRequireDialog defaults to true, which keeps the DialogPrompt flag set by PromptState.
   /// </summary>
   public TextInputState(
      string strStyle,
      string strDefault,
      string strButton,
      string strText,
      DialogPrompt.PromptCallback onFilled,
      bool fRequireDialog = true) : base(NAME, fRequireDialog)
   {
      m_strStyle = strStyle;
      m_strDefault = strDefault;
      m_strButton = strButton;
      m_strText = strText;
      m_onFilled = onFilled;
   }

   public override void OnPush() {
      string strPath;
      if (Controls.hasKeyboard && !Controls.usingGamepad) {
         strPath = PREFAB_NAME;
      } else {
         strPath = GAMEPAD_PREFAB_NAME;
      }
      m_prompt = UnityEngine.Object.Instantiate(PrefabLoader.Load<DialogPrompt>(strPath));
      m_prompt.transform.SetParent(UI.dialogParent, false);
      m_prompt.Configure(m_strStyle);
      m_prompt.defaultOutput = m_strDefault;
      // A null or empty button string keeps the prefab's own button label.
      if (!string.IsNullOrEmpty(m_strButton)) {
         m_prompt.buttonText = m_strButton;
      }
      m_prompt.text = m_strText;
      m_prompt.onFilled += OnFilled;
   }

   public override void OnUpdate() {
      if (m_prompt == null) {
         PopSelf();
         return;
      }
      base.OnUpdate();
   }

   public override void OnPop() {
      if (m_prompt != null) {
         UnityEngine.Object.Destroy(m_prompt.gameObject);
      }
   }

   void OnFilled(string strValue) {
      PopSelf();
      if (m_onFilled != null) {
         m_onFilled(strValue);
      }
   }

   /// <summary>
   /// Submits m_strDefault right away, even if the prompt is still open; the pop then destroys the
   /// prompt in OnPop.
   /// </summary>
   public override void SelectDefault() {
      OnFilled(m_strDefault);
   }

   public const string NAME = "prompt";
   DialogPrompt m_prompt;
   string m_strStyle;
   string m_strButton;
   string m_strDefault;
   string m_strText;
   DialogPrompt.PromptCallback m_onFilled;
}
