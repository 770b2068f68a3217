// Stand-in for the engine's player loop: sends the MonoBehaviour messages (found by name by
// reflection, in any base class, any access), steps coroutines, and destroys
// objects at the end of the frame. StandIn.Frame runs one frame of it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
	internal static class Lifecycle
	{
		// behaviours that got Awake and are not destroyed: by execution order, then in the order they woke
		static List<MonoBehaviour> s_rgmb = new List<MonoBehaviour>();
		// The project's Script Execution Order settings (kept with the project, not in its scripts):
		// Controls reads the input first each frame, so a press that one script uses is used for all
		// the others in that frame. A script not listed runs at 0.
		static Dictionary<string, int> s_mpStrNOrder = new Dictionary<string, int> { { "Controls", -100 } };
		static List<Coroutine> s_rgco = new List<Coroutine>();
		static List<Object> s_rgobjDestroy = new List<Object>();
		static Dictionary<(Type, string), MethodInfo> s_mpMethod = new Dictionary<(Type, string), MethodInfo>();

		// --- messages

		static MethodInfo FindMethod(Type type, string strName)
		{
			MethodInfo mi;
			if (s_mpMethod.TryGetValue((type, strName), out mi))
				return mi;
			for (Type t = type; t != null && mi == null; t = t.BaseType)
				mi = t.GetMethod(strName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
			s_mpMethod[(type, strName)] = mi;
			return mi;
		}

		static void Send(MonoBehaviour mb, string strName)
		{
			MethodInfo mi = FindMethod(mb.GetType(), strName);
			if (mi == null)
				return;
			try
			{
				object result = mi.Invoke(mb, null);
				// a message written as a coroutine (IEnumerator Start) runs as one
				if (result is IEnumerator ien)
					mb.StartCoroutine(ien);
			}
			catch (TargetInvocationException e)
			{
				Debug.LogException(e.InnerException);
			}
		}

		static int NOrder(MonoBehaviour mb)
		{
			int n;
			return s_mpStrNOrder.TryGetValue(mb.GetType().FullName, out n) ? n : 0;
		}

		static bool FRunning(MonoBehaviour mb)
		{
			return !mb.m_fDestroyed && mb.m_fEnableSent;
		}

		// A component on a live object: Awake once, then OnEnable when enabled.
		internal static void Awaken(Component comp)
		{
			MonoBehaviour mb = comp as MonoBehaviour;
			if (mb == null || mb.m_fDestroyed)
				return;
			if (!mb.m_fAwoken)
			{
				mb.m_fAwoken = true;
				int nOrder = NOrder(mb);
				s_rgmb.Insert(s_rgmb.FindLastIndex(mbPrev => NOrder(mbPrev) <= nOrder) + 1, mb);
				Send(mb, "Awake");
			}
			if (mb.m_fEnabled && !mb.m_fEnableSent && !mb.m_fDestroyed && mb.m_gobj.isLive)
			{
				mb.m_fEnableSent = true;
				Send(mb, "OnEnable");
			}
		}

		internal static void Disable(MonoBehaviour mb)
		{
			if (!mb.m_fEnableSent)
				return;
			mb.m_fEnableSent = false;
			Send(mb, "OnDisable");
		}

		// The object has become active in the hierarchy: wake it and its active children.
		internal static void Activate(GameObject gobj)
		{
			foreach (Component comp in gobj.m_rgcomp.ToArray())
			{
				if (!gobj.isLive)
					return;
				Awaken(comp);
			}
			foreach (Transform transChild in gobj.transform.m_rgtransChild.ToArray())
			{
				if (transChild.gameObject.isLive)
					Activate(transChild.gameObject);
			}
		}

		// The object is no longer active in the hierarchy: OnDisable, and its coroutines end.
		internal static void Deactivate(GameObject gobj)
		{
			foreach (Component comp in gobj.m_rgcomp.ToArray())
			{
				if (comp is MonoBehaviour mb)
				{
					Disable(mb);
					StopCoroutines(mb);
				}
			}
			foreach (Transform transChild in gobj.transform.m_rgtransChild.ToArray())
			{
				if (transChild.gameObject.m_fActiveSelf)
					Deactivate(transChild.gameObject);
			}
		}

		internal static void SendAll(string strName)
		{
			foreach (MonoBehaviour mb in s_rgmb.ToArray())
			{
				if (!mb.m_fDestroyed)
					Send(mb, strName);
			}
		}

		// Sends a message to the running behaviours of an object and, if asked, of its children.
		internal static void SendToTree(GameObject gobj, string strName, bool fChildren)
		{
			if (!gobj.isLive)
				return;
			foreach (Component comp in gobj.m_rgcomp.ToArray())
			{
				if (comp is MonoBehaviour mb && FRunning(mb))
					Send(mb, strName);
			}
			if (!fChildren)
				return;
			foreach (Transform transChild in gobj.transform.m_rgtransChild.ToArray())
				SendToTree(transChild.gameObject, strName, true);
		}

		// --- frame

		internal static void RunFrame()
		{
			MonoBehaviour[] rgmb = s_rgmb.ToArray();
			foreach (MonoBehaviour mb in rgmb)
			{
				if (FRunning(mb) && !mb.m_fStarted)
				{
					mb.m_fStarted = true;
					Send(mb, "Start");
				}
			}
			foreach (MonoBehaviour mb in rgmb)
			{
				if (FRunning(mb) && mb.m_fStarted)
					Send(mb, "Update");
			}
			StepCoroutines();
			foreach (MonoBehaviour mb in s_rgmb.ToArray())
			{
				if (FRunning(mb) && mb.m_fStarted)
					Send(mb, "LateUpdate");
			}
			FlushDestroy();
		}

		// --- coroutines

		internal static Coroutine StartCoroutine(MonoBehaviour mb, IEnumerator ien)
		{
			Coroutine co = new Coroutine();
			co.m_mb = mb;
			co.m_rgien.Add(ien);
			s_rgco.Add(co);
			Step(co);
			return co;
		}

		internal static void StopCoroutines(MonoBehaviour mb)
		{
			foreach (Coroutine co in s_rgco)
			{
				if (co.m_mb == mb)
					co.m_fDone = true;
			}
		}

		static void StepCoroutines()
		{
			foreach (Coroutine co in s_rgco.ToArray())
			{
				// one step a frame: a coroutine started this frame goes on in the next
				if (!co.m_fDone && !co.m_mb.m_fDestroyed && co.m_mb.m_gobj.activeInHierarchy && co.m_nFrame != Time.frameCount)
					Step(co);
			}
			s_rgco.RemoveAll(co => co.m_fDone || co.m_mb.m_fDestroyed);
		}

		// Runs the coroutine to its next yield. A nested IEnumerator runs first, to its end;
		// a yielded Coroutine or AsyncOperation is waited for; anything else waits one frame.
		static void Step(Coroutine co)
		{
			if (co.m_objWait is Coroutine coWait && !coWait.m_fDone)
				return;
			if (co.m_objWait is AsyncOperation op && !op.isDone)
				return;
			co.m_objWait = null;
			co.m_nFrame = Time.frameCount;
			while (!co.m_fDone)
			{
				if (co.m_rgien.Count == 0)
				{
					co.m_fDone = true;
					return;
				}
				IEnumerator ien = co.m_rgien[co.m_rgien.Count - 1];
				bool fMore;
				try
				{
					fMore = ien.MoveNext();
				}
				catch (Exception e)
				{
					Debug.LogException(e);
					co.m_fDone = true;
					return;
				}
				if (!fMore)
				{
					co.m_rgien.RemoveAt(co.m_rgien.Count - 1);
					continue;
				}
				object objCur = ien.Current;
				if (objCur is IEnumerator ienNested)
				{
					co.m_rgien.Add(ienNested);
					continue;
				}
				if ((objCur is Coroutine coNested && !coNested.m_fDone) || (objCur is AsyncOperation opNested && !opNested.isDone))
					co.m_objWait = objCur;
				return;
			}
		}

		// --- destroy

		internal static void QueueDestroy(Object obj)
		{
			if (!s_rgobjDestroy.Contains(obj))
				s_rgobjDestroy.Add(obj);
		}

		static void FlushDestroy()
		{
			while (s_rgobjDestroy.Count > 0)
			{
				Object[] rgobj = s_rgobjDestroy.ToArray();
				s_rgobjDestroy.Clear();
				foreach (Object obj in rgobj)
				{
					if (!obj.m_fDestroyed)
						DestroyNow(obj);
				}
			}
		}

		internal static void DestroyNow(Object obj)
		{
			if (obj is GameObject gobj)
			{
				if (gobj.isLive)
					Deactivate(gobj);
				Transform transParent = gobj.transform.m_transParent;
				SendDestroy(gobj);
				if (transParent != null)
				{
					transParent.m_rgtransChild.Remove(gobj.transform);
					gobj.transform.m_transParent = null;
					if (!transParent.m_fDestroyed)
						SendToTree(transParent.gameObject, "OnTransformChildrenChanged", false);
				}
			}
			else if (obj is Transform)
			{
				Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
			}
			else if (obj is Component comp)
			{
				if (comp is MonoBehaviour mb)
				{
					Disable(mb);
					if (mb.m_fAwoken)
						Send(mb, "OnDestroy");
					StopCoroutines(mb);
					s_rgmb.Remove(mb);
				}
				comp.m_fDestroyed = true;
				if (comp.m_gobj != null)
					comp.m_gobj.m_rgcomp.Remove(comp);
			}
			else
			{
				obj.m_fDestroyed = true;
			}
		}

		static void SendDestroy(GameObject gobj)
		{
			foreach (Component comp in gobj.m_rgcomp.ToArray())
			{
				if (comp is MonoBehaviour mb)
				{
					if (mb.m_fAwoken && !mb.m_fDestroyed)
						Send(mb, "OnDestroy");
					StopCoroutines(mb);
					s_rgmb.Remove(mb);
				}
				comp.m_fDestroyed = true;
			}
			gobj.m_fDestroyed = true;
			GameObject.s_rggobjScene.Remove(gobj);
			foreach (Transform transChild in gobj.transform.m_rgtransChild.ToArray())
				SendDestroy(transChild.gameObject);
		}

		// Drops the whole scene without messages (StandIn.Reset).
		internal static void Reset()
		{
			foreach (GameObject gobj in GameObject.s_rggobjScene)
			{
				foreach (Component comp in gobj.m_rgcomp)
					comp.m_fDestroyed = true;
				gobj.m_fDestroyed = true;
			}
			GameObject.s_rggobjScene.Clear();
			s_rgmb.Clear();
			s_rgco.Clear();
			s_rgobjDestroy.Clear();
		}
	}
}
