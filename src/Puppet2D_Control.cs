using System;
using UnityEngine;

public class Puppet2D_Control : MonoBehaviour
{
	/* In derived classes , each of these methods must be redefined
	 * The principal method, which does all the work. */
	public virtual string StrType(){throw new NotImplementedException("All Puppet2D control types need a StrType() method");}
	public virtual void Run(){throw new NotImplementedException("All Puppet2D control types need a Run() method");}
	/// <summary>
	/// Must return null once iXfm passes the last controlled transform, because NCmpControls keeps
	/// asking until it gets null.
	/// </summary>
	public virtual Transform XfmControlled (int iXfm){throw new NotImplementedException("All Puppet2D control types need to describe which transforms they control");}

	/***********
	 * Utility method for ordering controls, from children to parents.
	 * If your control can't be innocently run before or after any other type of control, re-implement this function
	 * with knowledge of its transforms, to determine which to put it before.
	 *  For example, if your control only moves wrist without affecting forearm, you would NOT want to order it before the wrist control*/
	public static int NCmpControls(Puppet2D_Control controlA, Puppet2D_Control controlB)
	{
		// The first related pair of controlled transforms decides the result; 0 when no pair
		// relates.
		int iA=0;
		for (;;) {
			Transform xfmA = controlA.XfmControlled(iA);
			if (xfmA == null) break;
			int iB=0;
			for (;;) {
				Transform xfmB = controlB.XfmControlled(iB);
				if (xfmB == null) break;
				if (xfmA.HasChild(xfmB)) return 1;
				if (xfmB.HasChild(xfmA)) return -1;
				iB++;
			}
			iA++;
		}
		return 0;
	}
}
