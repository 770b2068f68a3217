/*
 * Prompt for choosing an icon from a list. OnPush instantiates the icon-select dialog under the
 * dialog parent and hands it the list, labels, text and OnSubmit. A submission pops the state
 * first and then invokes the caller's callback with the chosen value. If the dialog object is
 * gone, OnUpdate pops the state without calling back.
 */
using UnityEngine;
using System;

public class PromptIconListState : PromptState
{
   /// <summary>
   /// Passes true to PromptState, so this prompt always keeps the DialogPrompt flag.
   /// </summary>
   public PromptIconListState(
      string strList,
      string strIcon,
      string strName,
      string strSubmit,
      string strCancel,
      string strText,
      DialogPrompt.PromptCallback onFilled) : base(NAME, true)
   {
      m_strList = strList;
      m_strIcon = strIcon;
      m_strName = strName;
      m_strText = strText;
      m_strSubmit = strSubmit;
      m_strCancel = strCancel;
      m_onFilled = onFilled;
   }

   public override void OnPush() {
      m_dpilist = UnityEngine.Object.Instantiate(PrefabLoader.Load<DialogPromptIconList>(PREFAB_NAME));
      m_dpilist.Init(m_strList, m_strIcon, m_strName, m_strSubmit, m_strCancel, m_strText, OnSubmit);
      m_dpilist.transform.SetParent(UI.dialogParent, false);
   }

   public override void OnUpdate() {
      if (m_dpilist == null) {
         PopSelf();
      }
   }

   public override void OnPop() {
      if (m_dpilist != null) {
         UnityEngine.Object.Destroy(m_dpilist.gameObject);
      }
   }

   void OnSubmit(string strValue) {
      PopSelf();
      if (m_onFilled != null) {
         m_onFilled(strValue);
      }
   }

   /// <summary>
   /// With the dialog gone, the default is a null submission, which still pops the state and calls
   /// the callback with null.
   /// </summary>
   public override void SelectDefault() {
      if (m_dpilist != null) {
         m_dpilist.SelectDefault();
      } else {
         OnSubmit(null);
      }
   }

   public const string NAME = "prompticons";
   const string PREFAB_NAME = "prefabs/ui/icon_select_ui";
   DialogPromptIconList m_dpilist;
   string m_strList;
   string m_strIcon;
   string m_strName;
   string m_strSubmit;
   string m_strCancel;
   string m_strText;
   DialogPrompt.PromptCallback m_onFilled;
}
