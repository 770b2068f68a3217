/*
 * Measures the time between construction and Dispose with a Stopwatch, then logs it with its
 * description.
 */
using System;
using System.Diagnostics;
using UnityEngine;
using Debug = UnityEngine.Debug;

public class Timer : IDisposable
{
	string m_strDesc;
	Stopwatch m_sw;

	public static Timer Get(string str)
	{
		return null;
	}

	Timer(string strDesc)
	{
		m_strDesc = strDesc;
		m_sw = Stopwatch.StartNew();
	}

	public void Dispose()
	{
		long tick = m_sw.ElapsedTicks;
		long f = Stopwatch.Frequency;
		double sec = (double)tick / (double)f;
		// For 3725 seconds, minute is 1, second is 2 and the rest is 5, logged as "desc:
		// 1:2:5.00". The shorter formats drop the leading parts that are zero.
		int minute = (int)(sec / 3600);
		int second = (int)((sec - minute * 3600) / 60);

		string strTime;
		if (minute != 0)
		{
			strTime = "{0}:{1}:{2:0.00}";
		}
		else if (second != 0)
		{
			strTime = "{1}:{2:0.00}";
		}
		else
		{
			strTime = "{2:0.00}";
		}

		strTime = m_strDesc + ": " + strTime;

		Debug.Log(string.Format(strTime, minute, second, sec - minute * 3600 - second * 60));
	}
}
