/*
 * Runs a key-remapping screen as a small state machine. The first UpdateState moves from Nil to
 * Idle, and leaving Nil builds the UI: a clone of the current KeyMapping gets the " - Custom"
 * suffix, and a KeyInfo row is made for each key that has menu segments. In Idle a
 * SelectionManager handles navigation, and a row's map request switches to WaitForBinding, which
 * shows an overlay and captures the next keypress. Returning to Idle relinks the rows and rechecks
 * conflicts. Saving or closing asks for confirmation when there are conflicts or unsaved changes,
 * then invokes onClose.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class RemapKeys : MonoBehaviour
{
    public GameObject waitForBindingOverlay;
    public Text waitForBindingPrompt;
    public Transform keyListParent;
    public GameObject buttonParent;
    public KeyInfo keyInfoPrefab;
    public Button confirmButton;
    public Transform keyGroupPrefab;
    public Transform mainWindow;
    public Transform shroud;
    public RectTransform contextCursor; // the context cursor for SelectionManager
    const string CUSTOMIZED_SUFFIX = " - Custom";

    enum State {
        Nil,
        Idle,
        WaitForBinding,
    }

    public bool isWaitingForBinding {
        get { return m_state == State.WaitForBinding; }
    }
    List<KeyInfo> m_aryKi = new List<KeyInfo>();
    KeyMapping m_keymapCur;
    /// <summary>
    /// Set by a successful bind or any unbind; it decides whether saving writes the mapping and
    /// whether closing asks to discard.
    /// </summary>
    bool m_fChangesPending;
    /// <summary>
    /// Recomputed by CheckConflicts on every RefreshKeys; OnSave asks for confirmation while it is
    /// true.
    /// </summary>
    bool m_fAnyConflicts;
    string m_strWaitForBindingFormat = "Press the new key for {0}";
    int m_ctrlgrp; // the control group that was active when we were created

    SelectionManager m_selman;
    /// <summary>
    /// A selection queued while mappings change, applied on the next Idle update after the rows
    /// have been refreshed.
    /// </summary>
    Selectable m_selSelectNext;

    State m_state = State.Nil;
    KeyInfo m_kiWaitForBinding;

    public Action onClose;

    // Use this for initialization
    void Start () {
        // The looked-up format later receives the name of the key being bound as {0}.
        m_strWaitForBindingFormat = MBucket.Lookup("ui_generic.KEYMAP_WAITFORKEY");
        m_ctrlgrp = ControlLegend.activeGroup;
        m_selman = new SelectionManager(null);
        m_selman.onSelect = OnSelect;
        m_selman.onAction = OnAction;
        m_selman.tabBetweenGroups = true;
        UpdateState();
    }

    void Update () {
        if(ControlLegend.activeGroup != m_ctrlgrp)
            return; // we're not active. close soon.
        UpdateState();
    }

    /// <summary>
    /// Scrolls the selected control into view and places the context cursor at the left edge of its
    /// rect, centered vertically; a null selection hides the cursor.
    /// </summary>
    void OnSelect (Selectable sel) {
        if(sel != null) {
            RectTransform rectXfm = sel.transform as RectTransform;
            ScrollRect scrollRect = sel.GetComponentInParent<ScrollRect>();
            if(scrollRect != null)
                scrollRect.JumpTo(rectXfm);
            Rect rect = rectXfm.rect;
            contextCursor.position = rectXfm.TransformPoint(new Vector2(rect.min.x, rect.center.y));
            contextCursor.gameObject.SetActive(true);
        } else {
            contextCursor.gameObject.SetActive(false);
        }
    }
    void OnAction (Selectable sel) {
    }

    private void UpdateState () {
        switch (m_state) {
            // Nil lasts only until the first update; the Nil exit branch in SetState builds the
            // rows.
            case State.Nil:
                SetState (State.Idle);
                break;
            case State.Idle:
                if(m_selSelectNext != null) {
                    m_selman.SetSelected(m_selSelectNext);
                    m_selSelectNext = null;
                }
                m_selman.OnUpdate();
                break;
            case State.WaitForBinding:
                if (Input.GetKeyDown (KeyCode.Escape)) { //cancel capture
                    SetState (State.Idle);
                } else {
                    // Scans every KeyCode below Mouse0, skipping reserved codes and codes whose
                    // ToMeta is not None. The check with Shift held comes first, so Shift+K binds
                    // with MetaKey.Shift while plain K binds with MetaKey.Any. The first pressed
                    // code ends the capture and returns to Idle whether or not FMapKey accepted
                    // it.
                    for(int i = 0; i < (int)KeyCode.Mouse0; i++) {
                        KeyCode kc = (KeyCode)i;
                        if(!Controls.FIsReservedKeycode(kc) && kc.ToMeta() == MetaKey.None) {
                            if(Controls.ui.GetKeycodeDown(kc, MetaKey.Shift)) {
                                if(m_keymapCur.FMapKey(m_kiWaitForBinding.key, kc, MetaKey.Shift)) {
                                    m_selSelectNext = m_kiWaitForBinding.SelFirstInactive();
                                    m_fChangesPending = true;
                                    MKeyMapping.FixupMetaKeys(ref m_keymapCur);
                                }
                                SetState(State.Idle);
                                return;
                            } else if(Controls.ui.GetKeycodeDown(kc)) {
                                if(m_keymapCur.FMapKey(m_kiWaitForBinding.key, kc, MetaKey.Any)) {
                                    m_selSelectNext = m_kiWaitForBinding.SelFirstInactive();
                                    m_fChangesPending = true;
                                    MKeyMapping.FixupMetaKeys(ref m_keymapCur);
                                }
                                SetState(State.Idle);
                                return;
                            }
                        }
                    }
                }
                break;
        }
    }

    /// <summary>
    /// Runs the exit actions of the old state, then the enter actions of the new one; asking for
    /// the current state does nothing, so a transition from Idle to Idle never refreshes.
    /// </summary>
    private void SetState (State state) {
        if (m_state == state)
            return;

        switch (m_state) {
            case State.Nil:
                // Edits go to the result of Clone(), and KeyMapping.current is not written
                // anywhere on this path.
                m_keymapCur = KeyMapping.current.Clone();

                // Customized name suffix
                if(!m_keymapCur.name.EndsWith(CUSTOMIZED_SUFFIX))
                    m_keymapCur.name += CUSTOMIZED_SUFFIX;

                // -> make a row for each valid key
                for(int i = 0; i < (int)Key.MaxMappable; i++) {
                    Key key = (Key)i;
                    // also add a menutitle separator row if equipped
                    string[] segs;
                    // Only keys that split into menu segments get a row. Every segment except the
                    // last names a nested group, found or created by name; e.g. segments
                    // ["Combat", "Melee", "Swing"] put the row under keyListParent/Combat/Melee.
                    if(key.FTrySplitMenus(out segs)) {
                        Transform xfmGroup = keyListParent;
                        for(int iSeg = 0; iSeg < segs.Length - 1; iSeg++) {
                            Transform xfmSub = xfmGroup.Find(segs[iSeg]);
                            if(xfmSub == null) {
                                xfmSub = Transform.Instantiate(keyGroupPrefab);
                                xfmSub.SetParent(xfmGroup, false);
                                xfmSub.name = segs[iSeg];
                                Text text = xfmSub.GetComponent<WolText>();
                                if(text != null)
                                    text.text = segs[iSeg];
                            }
                            xfmGroup = xfmSub;
                        }
                        // -> make a row for each valid key
                        KeyInfo ki = Transform.Instantiate(keyInfoPrefab);
                        ki.key = key;
                        ki.kc1 = m_keymapCur.KcForKey(key, IK.Primary);
                        ki.kc2 = m_keymapCur.KcForKey(key, IK.Secondary);
                        ki.kc3 = m_keymapCur.KcForKey(key, IK.Tertiary);
                        // keycat is read by key index, so keys[i] has to line up with the Key enum
                        // value i.
                        ki.keycat = m_keymapCur.keys[i].keycat;
                        ki.onMapKey += OnMapKey;
                        ki.onUnmapKey += OnUnmapKey;
                        ki.transform.SetParent(xfmGroup, false);
                        m_aryKi.Add(ki);
                    }
                }
                waitForBindingOverlay.SetActive(false);
                // The selection groups are the key list and the button area, added after every row
                // exists.
                m_selman.Setup(this.gameObject);
                m_selman.AddGroup(keyListParent.gameObject);
                m_selman.AddGroup(buttonParent);
                break;
            case State.WaitForBinding:
                waitForBindingOverlay.SetActive(false);
                break;
        }
        m_state = state;
        switch (m_state) {
            case State.Idle:
                if (shroud != null)
                    shroud.SetAsFirstSibling();
                RefreshKeys();
                break;
            case State.WaitForBinding:
                mainWindow.SetAsFirstSibling(); //ensure overlay only covers window
                waitForBindingOverlay.SetActive(true);
                // The prompt shows the name of the key being bound.
                waitForBindingPrompt.text = String.Format(m_strWaitForBindingFormat, m_kiWaitForBinding.key.Str());
                break;
        }
    }

    /// <summary>
    /// Reloads each row's three bindings, then chains the rows for vertical navigation: each link
    /// points at the neighbor's first keycode button when it is active, otherwise at its
    /// add-mapping button. The last row leads down to confirmButton, and the first row has no
    /// previous line.
    /// </summary>
    void RefreshKeys() {
        KeyInfo kiPrev = null;
        foreach(KeyInfo ki in m_aryKi) {
            ki.kc1 = m_keymapCur.KcForKey(ki.key, IK.Primary);
            ki.kc2 = m_keymapCur.KcForKey(ki.key, IK.Secondary);
            ki.kc3 = m_keymapCur.KcForKey(ki.key, IK.Tertiary);
            if(kiPrev != null) {
                kiPrev.nextLine = ki.keycodeButton1.gameObject.activeInHierarchy ? ki.keycodeButton1 : ki.addMappingButton;
                ki.prevLine = kiPrev.keycodeButton1.gameObject.activeInHierarchy ? kiPrev.keycodeButton1 : kiPrev.addMappingButton;
            } else {
                ki.prevLine = null;
            }
            kiPrev = ki;
        }
        if(kiPrev != null)
            kiPrev.nextLine = confirmButton;
        CheckConflicts();
    }

    /// <summary>
    /// Compares each unordered pair of rows once (j &lt; i); e.g. four rows give six pairs.
    /// Bindings within a single row are not compared.
    /// </summary>
    void CheckConflicts() {
        m_fAnyConflicts = false;
        for(int i = 1; i < m_aryKi.Count; i++) {
            KeyInfo kiOuter = m_aryKi[i];
            for(int j = 0; j < i; j++) {
                KeyInfo kiInner = m_aryKi[j];
                CheckConflicts(kiOuter, kiInner);
            }
        }
    }
    /// <summary>
    /// Rows in different key categories may share a combo without conflicting.
    /// </summary>
    void CheckConflicts(KeyInfo ki, KeyInfo kiOther) {
        if(ki.keycat != kiOther.keycat)
            return;
        CheckConflicts(ki, IK.Primary, kiOther);
        CheckConflicts(ki, IK.Secondary, kiOther);
        CheckConflicts(ki, IK.Tertiary, kiOther);
    }
    /// <summary>
    /// Only set slots on the first row are compared, each against all three slots of the other row,
    /// so a pair takes up to nine comparisons.
    /// </summary>
    void CheckConflicts(KeyInfo ki, int iKi, KeyInfo kiOther) {
        if(!ki.KeyCombo(iKi).isSet)
            return;
        CheckConflict(ki, iKi, kiOther, IK.Primary);
        CheckConflict(ki, iKi, kiOther, IK.Secondary);
        CheckConflict(ki, iKi, kiOther, IK.Tertiary);
    }
    /// <summary>
    /// Equal combos flag both slots and mark the whole mapping as conflicting.
    /// </summary>
    void CheckConflict(KeyInfo ki, int iKi, KeyInfo kiOther, int iKiOther) {
        KeyCombo kcOuter = ki.KeyCombo(iKi);
        KeyCombo kcInner = kiOther.KeyCombo(iKiOther);
        if(kcOuter == kcInner) {
            ki.FlagConflict(iKi);
            kiOther.FlagConflict(iKiOther);
            m_fAnyConflicts = true;
        }
    }

    /// <summary>
    /// Ignored unless Idle, so a second request during capture cannot replace the row being bound.
    /// </summary>
    void OnMapKey (KeyInfo ki) {
        if (m_state == State.Idle) {
            m_kiWaitForBinding = ki;
            SetState(State.WaitForBinding);
        }
    }
    public void OnCancelMapKey () { //only called from the Cancel button on the Waiting For Key
        if (m_state == State.WaitForBinding) {
            SetState(State.Idle);
        }
    }
    /// <summary>
    /// Queues selection of the row's first active control, then refreshes the links and conflicts
    /// at once.
    /// </summary>
    void OnUnmapKey (KeyInfo ki, KeyCombo kc) { //only called from the buttons, so we can directly modify the mapping
        m_keymapCur.UnmapKey(ki.key, kc);
        ki.RemoveKeyCombo(kc);
        m_selSelectNext = ki.SelFirstActive();
        RefreshKeys();
        m_fChangesPending = true;
    }

    /// <summary>
    /// With conflicts it only asks; OnConfirmSaveWithConflicts saves only when the dialog reports
    /// true.
    /// </summary>
    public void OnSave () {
        if(m_fAnyConflicts) {
            GameStateMachine.Push(new ConfirmState("Save with conflicts?",
                "It looks like some keys will be used for two purposes at the same time.",
                "That's fine", "Let me fix it", OnConfirmSaveWithConflicts));
        } else {
            SaveChangesAndClose();
        }
    }
    void OnConfirmSaveWithConflicts(bool f) {
        if(f) {
            SaveChangesAndClose();
        }
    }
    /// <summary>
    /// Without pending changes nothing is written, but onClose still fires. With changes, the
    /// working mapping is added or updated, made active by its name and persisted through
    /// SavePermaflags.
    /// </summary>
    void SaveChangesAndClose () {
        if(m_fChangesPending) {
            MKeyMapping.AddOrUpdateMapping(m_keymapCur);
            Controls.SetKeyMapping(m_keymapCur.name);
            SavedGame.SavePermaflags();
        }
        onClose?.Invoke();
    }
    /// <summary>
    /// Discarding just invokes onClose; on this path the working mapping is never passed to
    /// MKeyMapping.
    /// </summary>
    public void OnClose () {
        if(m_fChangesPending) {
            GameStateMachine.Push(new ConfirmState("Discard your changes?",
                "You've changed some keys. Do you want to discard those changes and stop mapping keys?",
                "Yes", "No", OnConfirmDiscardChanges));
        } else {
            onClose?.Invoke();
        }
    }
    void OnConfirmDiscardChanges(bool f) {
        if(f) {
            onClose?.Invoke();
        }
    }
}
