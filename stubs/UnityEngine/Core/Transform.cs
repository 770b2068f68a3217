// Stand-in for UnityEngine's Transform: a plain parent/child tree holding local position, rotation
// and scale; world values are worked out through the parents. Nothing is drawn.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
	public class Transform : Component, IEnumerable
	{
		internal Transform m_transParent;
		internal List<Transform> m_rgtransChild = new List<Transform>();
		internal Vector3 m_vecLocalPos = Vector3.zero;
		internal Quaternion m_quatLocal = Quaternion.identity;
		internal Vector3 m_vecLocalScale = Vector3.one;

		internal virtual void CopyFrom(Transform trans)
		{
			m_vecLocalPos = trans.m_vecLocalPos;
			m_quatLocal = trans.m_quatLocal;
			m_vecLocalScale = trans.m_vecLocalScale;
		}

		// --- local

		public virtual Vector3 localPosition
		{
			get { return m_vecLocalPos; }
			set { m_vecLocalPos = value; }
		}

		public Quaternion localRotation
		{
			get { return m_quatLocal; }
			set { m_quatLocal = value; }
		}

		public Vector3 localEulerAngles
		{
			get { return m_quatLocal.eulerAngles; }
			set { m_quatLocal = Quaternion.Euler(value); }
		}

		public Vector3 localScale
		{
			get { return m_vecLocalScale; }
			set { m_vecLocalScale = value; }
		}

		// --- world

		public Vector3 position
		{
			get { return m_transParent == null ? localPosition : m_transParent.TransformPoint(localPosition); }
			set { localPosition = m_transParent == null ? value : m_transParent.InverseTransformPoint(value); }
		}

		public Quaternion rotation
		{
			get { return m_transParent == null ? m_quatLocal : m_transParent.rotation * m_quatLocal; }
			set { m_quatLocal = m_transParent == null ? value : Quaternion.Inverse(m_transParent.rotation) * value; }
		}

		public Vector3 eulerAngles
		{
			get { return rotation.eulerAngles; }
			set { rotation = Quaternion.Euler(value); }
		}

		// the world scale, leaving out any skew from rotated parents
		public Vector3 lossyScale
		{
			get { return m_transParent == null ? m_vecLocalScale : Vector3.Scale(m_transParent.lossyScale, m_vecLocalScale); }
		}

		public Vector3 right
		{
			get { return rotation * Vector3.right; }
		}

		public Vector3 up
		{
			get { return rotation * Vector3.up; }
		}

		public Vector3 forward
		{
			get { return rotation * Vector3.forward; }
		}

		public Matrix4x4 localToWorldMatrix
		{
			get
			{
				Matrix4x4 mat = Matrix4x4.TRS(localPosition, m_quatLocal, m_vecLocalScale);
				return m_transParent == null ? mat : m_transParent.localToWorldMatrix * mat;
			}
		}

		public Matrix4x4 worldToLocalMatrix
		{
			get { return localToWorldMatrix.inverse; }
		}

		public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
		{
			this.position = position;
			this.rotation = rotation;
		}

		public Vector3 TransformPoint(Vector3 position)
		{
			Vector3 vec = localPosition + m_quatLocal * Vector3.Scale(m_vecLocalScale, position);
			return m_transParent == null ? vec : m_transParent.TransformPoint(vec);
		}

		public Vector3 InverseTransformPoint(Vector3 position)
		{
			Vector3 vec = m_transParent == null ? position : m_transParent.InverseTransformPoint(position);
			return Unscale(Quaternion.Inverse(m_quatLocal) * (vec - localPosition));
		}

		public Vector3 TransformVector(Vector3 vector)
		{
			Vector3 vec = m_quatLocal * Vector3.Scale(m_vecLocalScale, vector);
			return m_transParent == null ? vec : m_transParent.TransformVector(vec);
		}

		public Vector3 InverseTransformVector(Vector3 vector)
		{
			Vector3 vec = m_transParent == null ? vector : m_transParent.InverseTransformVector(vector);
			return Unscale(Quaternion.Inverse(m_quatLocal) * vec);
		}

		public Vector3 TransformDirection(Vector3 direction)
		{
			return rotation * direction;
		}

		Vector3 Unscale(Vector3 vec)
		{
			return new Vector3(Div(vec.x, m_vecLocalScale.x), Div(vec.y, m_vecLocalScale.y), Div(vec.z, m_vecLocalScale.z));
		}

		static float Div(float f, float fBy)
		{
			return fBy == 0 ? 0 : f / fBy;
		}

		// along the transform's own axes
		public void Translate(Vector3 translation)
		{
			position += TransformDirection(translation);
		}

		public void LookAt(Vector3 worldPosition, Vector3 worldUp)
		{
			Vector3 vecDir = worldPosition - position;
			if (vecDir != Vector3.zero)
				rotation = Quaternion.LookRotation(vecDir, worldUp);
		}

		// --- tree

		public Transform parent
		{
			get { return m_transParent; }
			set { SetParent(value, true); }
		}

		public int childCount { get { return m_rgtransChild.Count; } }

		public Transform GetChild(int index)
		{
			return m_rgtransChild[index];
		}

		public void SetParent(Transform parent)
		{
			SetParent(parent, true);
		}

		public void SetParent(Transform parent, bool worldPositionStays)
		{
			if (parent == m_transParent)
				return;
			if (parent != null && parent.IsChildOf(this))
			{
				Debug.LogError("SetParent: " + name + " cannot be made a child of its own child " + parent.name);
				return;
			}
			GameObject gobj = gameObject;
			bool fWasLive = gobj.isLive;
			Vector3 vecPos = position;
			Quaternion quat = rotation;
			Vector3 vecScale = lossyScale;

			Transform transOld = m_transParent;
			if (transOld != null)
				transOld.m_rgtransChild.Remove(this);
			m_transParent = parent;
			if (parent != null)
				parent.m_rgtransChild.Add(this);

			if (worldPositionStays)
			{
				position = vecPos;
				rotation = quat;
				Vector3 vecScaleParent = parent == null ? Vector3.one : parent.lossyScale;
				m_vecLocalScale = new Vector3(Div(vecScale.x, vecScaleParent.x), Div(vecScale.y, vecScaleParent.y), Div(vecScale.z, vecScaleParent.z));
			}

			bool fLive = gobj.isLive;
			if (fLive && !fWasLive)
				Lifecycle.Activate(gobj);
			else if (fWasLive && !fLive)
				Lifecycle.Deactivate(gobj);
			Lifecycle.SendToTree(gobj, "OnTransformParentChanged", true);
			if (transOld != null && !transOld.m_fDestroyed)
				Lifecycle.SendToTree(transOld.gameObject, "OnTransformChildrenChanged", false);
			if (parent != null)
				Lifecycle.SendToTree(parent.gameObject, "OnTransformChildrenChanged", false);
		}

		public bool IsChildOf(Transform parent)
		{
			for (Transform trans = this; trans != null; trans = trans.m_transParent)
			{
				if (trans == parent)
					return true;
			}
			return false;
		}

		// A name or a path of names ("a/b") below this transform.
		public Transform Find(string n)
		{
			Transform trans = this;
			foreach (string strPart in n.Split('/'))
			{
				Transform transFound = null;
				foreach (Transform transChild in trans.m_rgtransChild)
				{
					if (transChild.name == strPart)
					{
						transFound = transChild;
						break;
					}
				}
				if (transFound == null)
					return null;
				trans = transFound;
			}
			return trans;
		}

		/// <summary>
		/// Every root gives 0 here, since roots are kept in no list; in Unity a root's index is its
		/// place among the scene's root objects.
		/// </summary>
		public int GetSiblingIndex()
		{
			return m_transParent == null ? 0 : m_transParent.m_rgtransChild.IndexOf(this);
		}

		/// <summary>
		/// On a root this does nothing, whereas Unity moves the root among the scene's root
		/// objects.
		/// </summary>
		public void SetSiblingIndex(int index)
		{
			if (m_transParent == null)
				return;
			List<Transform> rg = m_transParent.m_rgtransChild;
			rg.Remove(this);
			rg.Insert(index < 0 ? 0 : index > rg.Count ? rg.Count : index, this);
			Lifecycle.SendToTree(m_transParent.gameObject, "OnTransformChildrenChanged", false);
		}

		public void SetAsFirstSibling()
		{
			SetSiblingIndex(0);
		}

		/// <summary>
		/// A root stays where it is here too, unlike in Unity.
		/// </summary>
		public void SetAsLastSibling()
		{
			if (m_transParent != null)
				SetSiblingIndex(m_transParent.m_rgtransChild.Count - 1);
		}

		public IEnumerator GetEnumerator()
		{
			return m_rgtransChild.ToArray().GetEnumerator();
		}
	}
}
