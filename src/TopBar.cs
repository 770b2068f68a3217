/*
 * Turns the lines of the "ui_topbar" bucket into a bar of text, icon and divider objects under
 * contentParent, and slides the bar sideways to collapse it and vertically to hide it. LateUpdate
 * drives everything: a change in ModelManager.loadCount re-parses the bucket through Load, and
 * that change, a new script run or RequestUpdate makes UpdateContent rebuild or refresh the
 * objects. Button clicks only record a script in m_strScriptClicked; HandleKeys runs it, or one
 * bound to a pressed key, in the same LateUpdate. The open state is saved through MPlayer under
 * KEY_CLOSED.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using System.Collections.Generic;

public class TopBar : MonoBehaviour
{
	public Transform contentParent;
	public GameObject textTemplate;
	public GameObject iconTemplate;
	public GameObject expandedImage;
	public GameObject collapsedImage;
	public float showHideTime = 0.5f;
	public float expandCollapseTime = 0.5f;
	public float hideOffset;
	public float collapseOffset; // World Coords to add to w.x of TOPMOST-LEFT point

	public const string BUCKET_NAME = "ui_topbar";
	public const string KEY_CLOSED = "__UI_TOP_BAR_CLOSED";
	public static Action<bool> onToggleOpen;
	/// <summary>
	/// Entries in bucket order; ContentInfo is a struct, so a changed copy must be written back
	/// into the list.
	/// </summary>
	private List<ContentInfo> m_aryCi = new List<ContentInfo>();
	/// <summary>
	/// Static and shared by every TopBar; the first LateUpdate that sees it set clears it.
	/// </summary>
	public static bool s_fUpdateInternal = false;

	private bool m_fShow;
	private float m_uShow; // 0 == hidden, 1 == showing
	private bool m_fExpand;
	private float m_uExpand; // 0 == collapsed 1 == expanded
	/// <summary>
	/// Becomes true only after a frame in which menu input was allowed, so HandleKeys first runs on
	/// the second such frame in a row.
	/// </summary>
	private bool m_fHandleKeys;
	private RectTransform m_rt;
	private Vector3 m_posBase;
	/// <summary>
	/// Index of the first visible divider entry, or -1; its right edge decides how far the bar
	/// slides when collapsed.
	/// </summary>
	private int m_iCiDivider;

	private int m_loadcount;
	private int m_scriptCount;
	/// <summary>
	/// Number of children contentParent had in Awake, so generated objects are placed after them.
	/// </summary>
	private int m_iXfmFirstCi;
	private int m_nGroup;
	/// <summary>
	/// Set by button listeners during input handling, and cleared at the end of input processing in
	/// every LateUpdate, so a click not handled in that frame is dropped.
	/// </summary>
	private string m_strScriptClicked;
	
	public static void RequestUpdate()
	{
		s_fUpdateInternal = true;
	}

	void Load()
	{
		// Old objects are destroyed first because a reload can change the number and order of
		// entries.
		using (Lc.ErrorFrame("parsing bucket [" + BUCKET_NAME + "]")) {
			// Cleanup last load of the bucket
			foreach (var ci in m_aryCi)
				if (ci.gobj != null)
					Destroy(ci.gobj);

			m_aryCi.Clear();

			var bk = ModelManager.GetBucket(BUCKET_NAME);
			if (bk == null || bk.lines == null)
				return;

			// Each line splits into up to six arguments: content, condition, script, tooltip, key
			// and "new" condition; missing trailing ones become null or Key.None.
			foreach (var strLine in bk.lines) {
				if (string.IsNullOrEmpty(strLine) || strLine.StartsWith("//")) continue;

				speedstr[] ary;
				// Lines that fail to split are skipped.
				if (!Arguments.FTrySplitArgs(strLine, out ary))
					continue;

				var ci = new ContentInfo();
				ci.contentText = ary[0];
				ci.condition = ary.Length > 1 ? ary[1] : null;
				ci.script = ary.Length > 2 ? ary[2] : null;
				ci.tooltip = ary.Length > 3 ? ary[3] : null;
				ci.key = ary.Length > 4 ? KeyMapping.KeyFromString(ary[4], true) : Key.None; // fIgnoreNotFound since old saves may have copies of the string.
				ci.conditionNew = ary.Length > 5 ? ary[5] : null;
				ci.gobj = null;

				m_aryCi.Add(ci);
			}
		}
	}

	void UpdateContent()
	{
		using (Madlib.SuppressHistory()) {
			// Reset on each refresh so a divider whose condition turned false stops setting the
			// collapse distance.
			m_iCiDivider = -1;
			// Templates are kept inactive; clones start inactive and are switched on once placed.
			textTemplate.SetActive(false);
			iconTemplate.SetActive(false);

			var iSibling = m_iXfmFirstCi;
			for (int iCi = 0; iCi < m_aryCi.Count; iCi++) {
				var ci = m_aryCi[iCi];

				// A condition evaluating to 0 hides the entry by destroying its object.
				if (ci.condition != null && MExpression.EvaluateNoContext(ci.condition) == 0) {
					if (ci.gobj != null)
						Destroy(ci.gobj);
					continue;
				}

				// For "divider(40)", Substring(8, len - 9) yields "40", giving minWidth 40; a
				// plain "divider" or an unparsable width leaves 0.
				if (ci.contentText.StartsWith("divider")) {
					if (m_iCiDivider < 0)
						m_iCiDivider = iCi;

					float w = 0;
					if (ci.contentText.StartsWith("divider(") && ci.contentText.EndsWith(")"))
						float.TryParse(ci.contentText.Substring(8, ci.contentText.Length - 9), out w);

					if (ci.gobj == null)
						ci.gobj = new GameObject(ci.contentText, typeof(RectTransform), typeof(LayoutElement));
					ci.gobj.GetComponent<LayoutElement>().minWidth = w;
				} else if (ci.contentText.StartsWith("text(")) {
					Text text = null;
					// An object of another kind, such as a former icon, is destroyed so a text
					// object is made in its place.
					if (ci.gobj != null) {
						text = ci.gobj.GetComponent<Text>();
						if (text == null) {
							Destroy(ci.gobj);
							ci.gobj = null;
						}
					}

					if (ci.gobj == null) {
						ci.gobj = Instantiate(textTemplate);
						text = ci.gobj.GetComponent<WolText>();
					}

					// For "text(Hi)", Substring(5, len - 6) yields "Hi", which goes through
					// Madlib.Str.
					text.text = Madlib.Str(ci.contentText.Substring(5, ci.contentText.Length - 6));
				} else {
					Image image = null;

					if (ci.gobj != null) {
						image = ci.gobj.GetComponent<Image>();
						if (image == null) {
							Destroy(ci.gobj);
							ci.gobj = null;
						}
					}

					if (ci.gobj == null) {
						ci.gobj = Instantiate(iconTemplate);
						image = ci.gobj.GetComponent<Image>();
					}

					image.sprite = SpriteLoader.SpriteDontCareForName(Madlib.Str(ci.contentText), 200);
				}

				// The key is used only when the entry has a script, so keycaps and glyphs of
				// non-clickable entries show Key.None.
				var key = Key.None;
				if (!string.IsNullOrEmpty(ci.script)) {
					var button = ci.gobj.GetComponent<Button>();
					if (button == null) {
						button = ci.gobj.AddComponent<Button>();
						button.transition = Selectable.Transition.None;
					}
					// Objects are reused across refreshes, so old listeners are removed to stop
					// clicks firing once per past refresh.
					button.onClick.RemoveAllListeners();
					button.onClick.AddListener(() => {
						m_strScriptClicked = ci.script;
					});

					key = ci.key;
				}
				
				var keycap = ci.gobj.GetComponentInChildren<Keycap>(true);
				if (keycap != null) {
					keycap.SetKey(key);
					var controlLegend = keycap.GetComponent<ControlLegend>();
					if (controlLegend != null)
						controlLegend.group = m_nGroup;
				}

				var glyph = ci.gobj.GetComponentInChildren<GamepadGlyph>(true);
				if (glyph != null) {
					glyph.SetKey(key);
					var controlLegend = glyph.GetComponent<ControlLegend>();
					if (controlLegend != null)
						controlLegend.group = m_nGroup;
				}
				
				var imageNew = ci.gobj.GetComponentInChildrenNamed<Image>("new");
				if (imageNew != null) {
					var f = MExpression.EvaluateNoContext(ci.conditionNew) != 0;
					imageNew.gameObject.SetActive(f);
				}

				// Reparenting and the sibling index keep visible entries in bucket order after the
				// pre-existing children.
				ci.gobj.transform.SetParent(contentParent, false);
				ci.gobj.transform.SetSiblingIndex(iSibling);
				ci.gobj.SetActive(true);
				++iSibling;

				// Writes the updated struct, with its new gobj, back into the list.
				m_aryCi[iCi] = ci;
			}

			foreach (var ci in m_aryCi) {
				if (ci.gobj == null)
					continue;

				var link = ci.gobj.GetComponentInChildren<Link>();
				if (link == null)
					continue;

				// An empty tooltip disables the Link instead of leaving an old href.
				if (string.IsNullOrEmpty(ci.tooltip)) {
					link.enabled = false;
				} else {
					link.href = "literal:" + Madlib.Str(ci.tooltip);
					link.enabled = true;
				}
			}
		}
	}

	void RunScript(string strScript)
	{
		ScriptContext.RunScript("topbar_button", ScriptRunFlags.None, strScript, null);
		// Forces a refresh next frame, since the script may change conditions or labels.
		RequestUpdate();
	}

	public void ToggleOpen()
	{
		SetOpen(!m_fExpand);
	}

	private void SetOpen(bool fOpen)
	{
		m_fExpand = fOpen;

		// Stored inverted as a "closed" flag; Start reads it back.
		MPlayer.instance.SetBool(KEY_CLOSED, !m_fExpand);

		if (expandedImage != null)
			expandedImage.SetActive(fOpen);

		if (collapsedImage != null)
			collapsedImage.SetActive(!fOpen);
	}

	void Awake()
	{
		// Counted before any content is added.
		m_iXfmFirstCi = contentParent.childCount;

		m_nGroup = ControlLegend.activeGroup;
	}

	void Start()
	{
		m_rt = transform as RectTransform;
		m_posBase = m_rt.localPosition;

		m_fExpand = !MPlayer.instance.GetBool(KEY_CLOSED);
		// Snaps the expand amount so the bar does not animate to its saved state at start-up.
		m_uExpand = (m_fExpand ? 1f : 0f);
		SetOpen(m_fExpand);

		m_fShow = true; // will fade it out in a bit, but we want to know if it's changed.
	}

	void LateUpdate()
	{
		bool changed = false;

		bool layoutDirty = false;
		// A model reload needs a re-parse, which makes a content refresh necessary too.
		if (m_loadcount != ModelManager.loadCount) {
			m_loadcount = ModelManager.loadCount;
			changed = true;
			layoutDirty = true;
		}

		if (m_scriptCount != ScriptContext.HOW_MANY_SCRIPTS_HAVE_RUN_LIKE_EVER) {
			m_scriptCount = ScriptContext.HOW_MANY_SCRIPTS_HAVE_RUN_LIKE_EVER;
			changed = true;
		}

		if (s_fUpdateInternal) {
			s_fUpdateInternal = false;
			changed = true;
		}

		// Load must come before UpdateContent because it destroys the objects and replaces the
		// list.
		if (layoutDirty)
			Load();

		if (changed)
			UpdateContent();

		if (Controls.player.GetKeyDown(Key.Menus_ShowHideOverlay)) {
			ToggleOpen();
			if (onToggleOpen != null)
				onToggleOpen(m_fExpand);
		}

		// Keys and clicks are handled only while menus are allowed, player input is enabled and no
		// fade or load is under way.
		if (!Controls.isPlayerInputDisabled && GameStateMachine.FAny(GameStateFlags.AllowMenuKeys) &&
			(Waa.instance == null || (Waa.instance.hidePlayer == false && Waa.instance.isLoadingOrGoingToLoad == false)) &&
			!FadeState.isFading) {
			if (m_fHandleKeys)
				HandleKeys();
			m_fHandleKeys = true;
		} else {
			m_fHandleKeys = false;
		}

		m_strScriptClicked = null;

		// A paused world clock (zero delta), hidden UI, combat or the "delay" state also hide the
		// bar.
		var fShow =
			(Waa.instance == null || (Waa.instance.hideOverlays == false && !Waa.instance.isLoadingOrGoingToLoad)) &&
			ClockExtensions.Dt(Clock.World) != 0 &&
			SWOLE.instance != null && !SWOLE.instance.hideUI &&
			(GameStateMachine.state == null || (GameStateMachine.state.name != "combat" && GameStateMachine.state.name != "delay"));

		if (fShow != m_fShow) {
			m_fShow = fShow;

			// Buttons are disabled while hidden so clicks cannot reach an off-screen bar.
			foreach (var btn in GetComponentsInChildren<Button>())
				btn.enabled = fShow;
		}

		var dtRaw = ClockExtensions.Dt(Clock.Dialog);
		// With expandCollapseTime 0.5 and a 0.016 delta, each frame moves the value by 0.032, so a
		// full slide takes about 16 frames.
		m_uExpand = UNext(m_uExpand, m_fExpand ? 1f : 0f, (dtRaw / expandCollapseTime));
		m_uShow = UNext(m_uShow, m_fShow ? 1f : 0f, (dtRaw / showHideTime));

		// The rect's local minimum gives the bottom-left corner; x is then replaced by the
		// divider's right edge when a divider is shown.
		var w = m_rt.rect.min;
		if (m_iCiDivider >= 0 && m_iCiDivider < m_aryCi.Count) {
			var ci = m_aryCi[m_iCiDivider];
			if (ci.gobj != null) {
				var rt = ci.gobj.transform as RectTransform;
				if (rt != null) {
					var maxLocal = rt.rect.max;
					w.x = m_rt.InverseTransformPoint(rt.TransformPoint(maxLocal)).x;
				}
			}
		}

		// When fully collapsed, an x of 300 at the divider's edge shifts the bar by -300 +
		// collapseOffset; when fully hidden, a bottom edge at y = -40 shifts it up by 40 +
		// hideOffset.
		var posBaseOffset = new Vector3(
			(-w.x + collapseOffset) * (1f - m_uExpand),
			(-w.y + hideOffset) * (1f - m_uShow),
			0
			);
		transform.localPosition = m_posBase + posBaseOffset;
	}

	private void HandleKeys()
	{
		// A click takes precedence over key presses; if several bound keys go down together, the
		// last matching entry wins.
		var strScript = m_strScriptClicked;
		m_strScriptClicked = null;
		if (string.IsNullOrEmpty(strScript)) {
			for (int i = 0; i < m_aryCi.Count; i++) {
				var ci = m_aryCi[i];
				if (ci.key == Key.None) continue;
				if (ci.gobj == null) continue;
				if (string.IsNullOrEmpty(ci.script)) continue;

				// Escape also triggers the entry bound to Menus_Options.
				if (Controls.ui.GetKeyDown(ci.key) || (ci.key == Key.Menus_Options && Controls.ui.GetKeycodeDown(KeyCode.Escape)))
					strScript = ci.script;
			}
		}

		if (!string.IsNullOrEmpty(strScript))
			RunScript(strScript);
	}

	/// <summary>
	/// Steps uCur toward uTarget by dU without overshooting: 0.9 toward 1 by 0.2 gives 1.
	/// </summary>
	static float UNext(float uCur, float uTarget, float dU)
	{
		if (uCur < uTarget) {
			uCur += dU;
			if (uCur > uTarget)
				uCur = uTarget;
		} else if (uCur > uTarget) {
			uCur -= dU;
			if (uCur < uTarget)
				uCur = uTarget;
		}

		return uCur;
	}

	private struct ContentInfo
	{
		public string contentText;
		public string condition;
		public string conditionNew;
		public string script;
		public string tooltip;
		public Key key;
		public GameObject gobj;
	}
}
