using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The game's particle emitter for non-beam MParticleSystems (BeamEmitter does the beams). While
/// triggered it spawns particles at a steady rate, plus an optional burst, inside the spawn radius,
/// the spawn box or the sprite it emits from; each one flies for its lifetime. It counts as running
/// while triggered or while any particle is still alive.
/// </summary>
public class MeshParticle : MonoBehaviour
{
	public string shader = "Default";
	public float rate = 10f;				// particles per second
	public float lifetime = 1f;
	public float duration;					// seconds of emission per trigger; 0 or less until Untrigger
	public float initialDelay;
	public int burstCount;					// spawned over burstTime after each trigger
	public float burstTime;
	/// <summary>
	/// Negative on both axes means unset, and the spawn box is used instead.
	/// </summary>
	public Vector2 spawnRadius = new Vector2(-1f, -1f);
	public Vector2 spawnBoxMin;
	public Vector2 spawnBoxMax;
	public Vector2 startSpeedRange;
	public Vector2 startAngleRange = new Vector2(0f, 360f);	// degrees
	public Vector2 acceleration;
	public bool emitFromSprite;
	/// <summary>
	/// Particles stay in this object's space and move with it; otherwise they stay where they were
	/// spawned in the world.
	/// </summary>
	public bool simulateLocal;
	public bool isFloor;
	public bool triggerOnSpawn = true;
	public bool unspawnOnUntrigger;
	/// <summary>
	/// An expression checked before each spawn; particles spawn only while it is not 0. Empty
	/// spawns always.
	/// </summary>
	public string spawnCondition;

	struct Particle
	{
		public Vector3 pos;
		public Vector3 vel;
		public double tDeath;
	}

	List<Particle> m_aryPart = new List<Particle>();
	bool m_fTriggered;
	bool m_fWasTriggered;
	double m_tStarted;
	double m_tStop = -1;					// negative: no timed stop
	float m_cPartOwed;
	int m_cBurstDone;
	Sprite m_sprEmit;
	GenericShaderParams m_gsp = GenericShaderParams.None;

	public void Init(MParticleSystem mpsys)
	{
		if (mpsys == null)
			return;
		shader = mpsys.GetString("shader", shader);
		rate = mpsys.GetFloat("rate", rate, false);
		lifetime = mpsys.GetFloat("lifetime", lifetime, false);
		duration = mpsys.GetFloat("duration", 0f, false);
		initialDelay = mpsys.GetFloat("initialDelay", 0f, false);
		burstCount = mpsys.burstCount;
		burstTime = mpsys.burstTime;
		spawnRadius = mpsys.spawnRadius;
		spawnBoxMin = mpsys.SpawnBoxMin(Vector3.zero);
		spawnBoxMax = mpsys.SpawnBoxMax(Vector3.zero);
		startSpeedRange = mpsys.StartSpeedRange(Vector2.zero);
		startAngleRange = mpsys.StartAngleRange(new Vector2(0f, 360f));
		acceleration = mpsys.Acceleration(Vector2.zero);
		emitFromSprite = mpsys.GetBool("emitFromSprite", false, false);
		simulateLocal = mpsys.GetBool("simulateLocal", false, false);
		triggerOnSpawn = mpsys.GetBool("triggerOnSpawn", true, false);
		unspawnOnUntrigger = mpsys.GetBool("unspawnOnUntrigger", unspawnOnUntrigger, false);
	}

	void Start()
	{
		if (triggerOnSpawn)
			Trigger();
	}

	/// <summary>
	/// A repeat trigger while already emitting is ignored.
	/// </summary>
	public void Trigger()
	{
		if (m_fTriggered)
			return;
		m_fTriggered = true;
		m_fWasTriggered = true;
		m_tStarted = ClockState.T(Clock.World) + initialDelay;
		m_tStop = duration > 0f ? m_tStarted + duration : -1;
		m_cPartOwed = 0f;
		m_cBurstDone = 0;
	}

	/// <summary>
	/// Emits for dT seconds, then stops by itself.
	/// </summary>
	public void TriggerTimed(float dT)
	{
		Trigger();
		m_tStop = ClockState.T(Clock.World) + dT;
	}

	/// <summary>
	/// Stops spawning; the live particles finish their lifetimes.
	/// </summary>
	public void Untrigger()
	{
		m_fTriggered = false;
	}

	public bool isRunning
	{
		get { return m_fTriggered || m_aryPart.Count > 0; }
	}

	/// <summary>
	/// Moves the world-space particles along with their teleported owner.
	/// </summary>
	public void Teleport(Vector3 dPos)
	{
		if (simulateLocal)
			return;
		for (int i = 0; i < m_aryPart.Count; i++)
		{
			Particle part = m_aryPart[i];
			part.pos += dPos;
			m_aryPart[i] = part;
		}
	}

	public void SetEmitFromSpriteSprite(Sprite spr)
	{
		m_sprEmit = spr;
	}

	public void SetGenericShaderParams(GenericShaderParams gsp)
	{
		m_gsp = gsp;
	}

	void Update()
	{
		float dT = ClockState.Dt(Clock.World);
		double tCur = ClockState.T(Clock.World);

		// Age and move the particles
		for (int i = m_aryPart.Count - 1; i >= 0; i--)
		{
			Particle part = m_aryPart[i];
			if (part.tDeath <= tCur)
			{
				m_aryPart.RemoveAt(i);
				continue;
			}
			part.vel += (Vector3)acceleration * dT;
			part.pos += part.vel * dT;
			m_aryPart[i] = part;
		}

		if (m_fTriggered && m_tStop >= 0 && tCur >= m_tStop)
			Untrigger();

		if (m_fTriggered && tCur >= m_tStarted)
		{
			int cPart = 0;
			// The burst is spread evenly over burstTime; a burstTime of 0 spawns it all at once.
			if (m_cBurstDone < burstCount)
			{
				float uBurst = burstTime > 0f ? (float)(tCur - m_tStarted) / burstTime : 1f;
				int cBurstDue = Mathf.Min(burstCount, Mathf.CeilToInt(uBurst * burstCount));
				cPart += cBurstDue - m_cBurstDone;
				m_cBurstDone = cBurstDue;
			}
			m_cPartOwed += rate * dT;
			cPart += (int)m_cPartOwed;
			m_cPartOwed -= (int)m_cPartOwed;

			if (cPart > 0 && FSpawnAllowed())
			{
				for (int i = 0; i < cPart; i++)
					Spawn(tCur);
			}
		}

		if (!isRunning && m_fWasTriggered && unspawnOnUntrigger)
			Destroy(gameObject);
	}

	bool FSpawnAllowed()
	{
		if (string.IsNullOrEmpty(spawnCondition))
			return true;
		return MExpression.Evaluate(spawnCondition) != 0;
	}

	void Spawn(double tCur)
	{
		Vector3 pos;
		if (emitFromSprite && m_sprEmit != null)
		{
			Bounds bnd = m_sprEmit.bounds;
			pos = new Vector3(Random.Range(bnd.min.x, bnd.max.x), Random.Range(bnd.min.y, bnd.max.y), 0f);
		}
		else if (spawnRadius.x >= 0f || spawnRadius.y >= 0f)
		{
			// A point inside the ellipse of the two radii
			float rad = Random.Range(0f, 2f * Mathf.PI);
			float u = Mathf.Sqrt(Random.Range(0f, 1f));
			pos = new Vector3(Mathf.Cos(rad) * Mathf.Abs(spawnRadius.x) * u, Mathf.Sin(rad) * Mathf.Abs(spawnRadius.y) * u, 0f);
		}
		else
		{
			pos = new Vector3(Random.Range(spawnBoxMin.x, spawnBoxMax.x), Random.Range(spawnBoxMin.y, spawnBoxMax.y), 0f);
		}

		float radDir = Random.Range(startAngleRange.x, startAngleRange.y) * Mathf.Deg2Rad;
		Vector3 vel = new Vector3(Mathf.Cos(radDir), Mathf.Sin(radDir), 0f) * Random.Range(startSpeedRange.x, startSpeedRange.y);

		Particle part;
		if (simulateLocal)
		{
			part.pos = pos;
			part.vel = vel;
		}
		else
		{
			part.pos = transform.TransformPoint(pos);
			part.vel = transform.TransformVector(vel);
		}
		part.tDeath = tCur + lifetime;
		m_aryPart.Add(part);
	}
}
