// Stand-in for UnityEngine.UI's Toggle and ToggleGroup: isOn changes raise onValueChanged, and a
// group keeps at most one toggle on.
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
	/// <summary>
	/// Toggle holds an on/off value, reported through onValueChanged unless set without notify, and
	/// flipped by a left click; while active it registers with its group, which turns the others
	/// off.
	/// </summary>
	public class Toggle : Selectable, IPointerClickHandler
	{
		[System.Serializable]
		public class ToggleEvent : UnityEvent<bool> {}

		public ToggleEvent onValueChanged = new ToggleEvent();

		[SerializeField] ToggleGroup m_Group;
		[SerializeField] bool m_IsOn;

		public bool isOn
		{
			get { return m_IsOn; }
			set { Set(value, true); }
		}

		public void SetIsOnWithoutNotify(bool value)
		{
			Set(value, false);
		}

		protected override void OnEnable()
		{
			base.OnEnable();
			SetToggleGroup(m_Group);
		}

		protected override void OnDisable()
		{
			SetToggleGroup(null);
			base.OnDisable();
		}

		// joins newGroup (or none) without changing m_Group
		void SetToggleGroup(ToggleGroup newGroup)
		{
			if (m_Group != null)
				m_Group.UnregisterToggle(this);
			if (newGroup != null && IsActive())
				newGroup.RegisterToggle(this);
			if (newGroup != null && isOn && IsActive())
				newGroup.NotifyToggleOn(this);
		}

		void Set(bool value, bool sendCallback)
		{
			if (m_IsOn == value)
				return;
			m_IsOn = value;
			// in a group, the last toggle on stays on unless the group allows none
			if (m_Group != null && m_Group.isActiveAndEnabled && IsActive())
			{
				if (m_IsOn || (!m_Group.AnyTogglesOn() && !m_Group.m_AllowSwitchOff))
				{
					m_IsOn = true;
					m_Group.NotifyToggleOn(this, sendCallback);
				}
			}
			if (sendCallback)
				onValueChanged.Invoke(m_IsOn);
		}

		void InternalToggle()
		{
			if (!IsActive() || !IsInteractable())
				return;
			isOn = !isOn;
		}

		public virtual void OnPointerClick(PointerEventData eventData)
		{
			if (eventData.button != PointerEventData.InputButton.Left)
				return;
			InternalToggle();
		}
	}

	public class ToggleGroup : UIBehaviour
	{
		[SerializeField] internal bool m_AllowSwitchOff;
		readonly List<Toggle> m_aryToggle = new List<Toggle>();

		/// <summary>
		/// Unity throws for a toggle not in this group; this stub takes any.
		/// </summary>
		public void NotifyToggleOn(Toggle toggle, bool sendCallback = true)
		{
			foreach (Toggle t in m_aryToggle.ToArray())
			{
				if (t == toggle)
					continue;
				if (sendCallback)
					t.isOn = false;
				else
					t.SetIsOnWithoutNotify(false);
			}
		}

		public void UnregisterToggle(Toggle toggle)
		{
			m_aryToggle.Remove(toggle);
		}

		public void RegisterToggle(Toggle toggle)
		{
			if (!m_aryToggle.Contains(toggle))
				m_aryToggle.Add(toggle);
		}

		public bool AnyTogglesOn()
		{
			return m_aryToggle.Find(t => t.isOn) != null;
		}
	}
}
