// Stand-in for Steamworks.NET's Callback<T>: a handler registered for one kind of Steam event, called
// from SteamAPI.RunCallbacks for each such event that the stand-in has queued, until disposed.
using System;

namespace Steamworks
{
	public sealed class Callback<T> : IDisposable
	{
		public delegate void DispatchDelegate(T param);

		DispatchDelegate m_func;

		public static Callback<T> Create(DispatchDelegate func)
		{
			var callback = new Callback<T> { m_func = func };
			StandIn.s_aryCallback.Add(callback);
			return callback;
		}

		public void Dispose()
		{
			StandIn.s_aryCallback.Remove(this);
		}

		internal void Dispatch(T param)
		{
			m_func(param);
		}
	}
}
