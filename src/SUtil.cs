using System;
using System.Collections.Generic;

using UnityEngine;

public class SUtil
{
	public static void Shuffle<T>(List<T> deck)
	{
		for (int i=0; i<deck.Count; i++)
		{
			//	NOTE: Range(a, b) is inclusive on location a and exclusive on location b.
			int iOther = UnityEngine.Random.Range(i, deck.Count);
			if (i == iOther)
				continue;

			var tmp = deck[iOther];
			deck[iOther] = deck[i];
			deck[i] = tmp;
		}
	}
}
