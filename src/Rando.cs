/*
 * Seeded pseudo-random generator whose two state words are each stepped by multiplying the low
 * half and adding the high half; equal seeds give equal sequences.
 */
using UnityEngine;

public class Rando
{
	const uint SEED_W = 0x3bb015d8;

	public uint seed { get; private set; }

	uint m_w;
	uint m_z;

	public void Seed(uint z) { seed = z; m_w = SEED_W; m_z = z; }

	public uint UNRand()
	{
		return rand();
	}
	public int NRand(int nMax)
	{
		return nrand() % nMax;
	}
	int nrand()
	{
		int n = (int)rand();
		if (n < 0)
			return -n;
		return n;
	}

	uint rand()
	{
	    m_z = 36969 * (m_z & 65535) + (m_z >> 16);
	    m_w = 18000 * (m_w & 65535) + (m_w >> 16);
	    return (m_z << 16) + m_w;  /* 32-bit result */
	}
}
