using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Straight-line variant: chunks are placed evenly along the start-to-end segment in local space,
/// with no arc, endpoint caching or script events.
/// </summary>
public class BeamEmitter2 : MonoBehaviour {
    public float spacing = 100f;
    public float travelSpeed = -1f;
    public float duration = 1f;
    public float lifetime = 0.1f;
    public float fadeInTime;
    public float fadeOutTime;
    public float fadeOutTimeFinal;
    public bool triggerOnSpawn = true;
    public string[] spriteNames;
    public Sprite[] sprites;

    /// <summary>
    /// What mode should the sprite alpha animate?
    /// None - No animation
    /// Random - A random alpha each time
    /// Ordered - Different alpha channels if sprite is a spritesheet
    /// </summary>
    public enum AnimType {
        None,
        Random,
        Ordered,
    };
    public AnimType animationType = AnimType.None;

    /// <summary>
    /// Enable if the beam prefab should be automatically destroyed when it is triggered then untriggered.
    /// </summary>
    public bool unspawnOnUntrigger = false;

    /// <summary>
    /// Transform of emitter relative start point, or null if using local space.
    /// </summary>
    public Transform startTransform;
    public Vector3 startPosition;
    /// <summary>
    /// Transform of emitter relative end point, or null if using local space.
    /// </summary>
    public Transform endTransform;
    public Vector3 endPosition;

    public void Init(MParticleSystem mpsys) {
        if (mpsys == null) return;
        var arySprNames = mpsys.GetArray("spriteNames");
        this.spriteNames = new string[arySprNames.Count];
        for (int i = 0; i < arySprNames.Count; i++) {
            this.spriteNames[i] = (string)arySprNames[i];
        }
        this.spacing = mpsys.GetFloat("spacing", 10f);
        this.travelSpeed = mpsys.GetFloat("speed", 100f);
        this.duration = mpsys.GetFloat("duration", 1f);
        this.lifetime = mpsys.GetFloat("lifetime", 1f);
        this.fadeInTime = mpsys.GetFloat("fadeInTime", 0f);
        this.fadeOutTime = mpsys.GetFloat("fadeOutTime", 0f);
        this.fadeOutTimeFinal = mpsys.GetFloat("fadeOutTimeFinal", this.fadeOutTime);
        string strAnim = mpsys.GetString("animation");
        if (strAnim == "ordered") {
            this.animationType = AnimType.Ordered;
        } else if (strAnim == "random") {
            this.animationType = AnimType.Random;
        } else {
            this.animationType = AnimType.None;
        }
        this.triggerOnSpawn = mpsys.GetBool("triggerOnSpawn", this.triggerOnSpawn);
        this.unspawnOnUntrigger = mpsys.GetBool("unspawnOnUntrigger", this.unspawnOnUntrigger);
    }

    void Start() {
        if (this.sprites == null || this.sprites.Length == 0) {
            if (this.spriteNames != null && this.spriteNames.Length > 0) {
                this.sprites = new Sprite[this.spriteNames.Length];
                for (int i = 0; i < this.spriteNames.Length; i++) {
                    this.sprites[i] = SpriteLoader.SpriteCenteredForName(this.spriteNames[i]);
                }
            }
        }

        if (this.triggerOnSpawn) this.Trigger();
    }

    bool m_fTriggered = false;
    bool m_fWasTriggered = false;
    double m_tStarted = -1;
    List<Chunk> m_aryChunk = new List<Chunk>();
    List<Chunk> m_aryChunkFadeOut = new List<Chunk>();
    float m_sStartCur;
    float m_sEndCur;

    /// <summary>
    /// Gets the local space start point for the beam.
    /// </summary>
    public Vector3 start {
        get {
            if (startTransform == null) return startPosition;
            // Transformed endpoints are mapped back into this object's local space, because chunks
            // are positioned in local space.
            return transform.InverseTransformPoint(this.startTransform.TransformPoint(this.startPosition));
        }
    }

    /// <summary>
    /// Gets the local space end point for the beam.
    /// </summary>
    public Vector3 end {
        get {
            if (endTransform == null) return endPosition;
            return transform.InverseTransformPoint(this.endTransform.TransformPoint(this.endPosition));
        }
    }

    /// <summary>
    /// Notifies the beam that it should start firing.
    /// </summary>
    public void Trigger() {
        if (m_fTriggered) return;
        m_fTriggered = true;
        m_fWasTriggered = true;
        this.hitEnd = false;
        m_tStarted = ClockState.T(Clock.World);
        m_sStartCur = 0f;
        m_sEndCur = 0f;
    }

    /// <summary>
    /// Notifies the beam that it should stop firing.  Any in-flight chunks will stop traveling and fade out.
    /// </summary>
    public void Untrigger() {
        // This only clears the flag. Update then moves the tail, so the chunks clear and fade out.
        m_fTriggered = false;
    }

    /// <summary>
    /// Flag indicating that the beam has a running trigger and/or still has particle chunks left to travel.
    /// </summary>
    public bool isRunning {
        get {
            return m_fTriggered || (m_aryChunk.Count > 0 || m_aryChunkFadeOut.Count > 0);
        }
    }

    /// <summary>
    /// Flag indicating that the beam has traveled to the end of its reach.
    /// </summary>
    public bool hitEnd { get; private set; }

    void Update() {
        if (this.sprites == null || this.sprites.Length == 0) {
            // It's actively trying to do something, but it has no sprites at all?  Give up.
            if (m_fTriggered) {
                this.hitEnd = true;
                this.Untrigger();
            }
            return;
        }
        if (!this.isRunning) return;
        float dT = ClockState.Dt(Clock.World);

        Vector3 posStart = this.start;
        Vector3 delta = this.end - posStart;
        float sTotal = delta.magnitude;
        float radTravel;
        if (this.travelSpeed <= 0f) {
            radTravel = sTotal + 1f;
        } else {
            radTravel = this.travelSpeed * dT;
        }

        // Update extend of beam and check if endpoint was reached
        if (m_sEndCur + radTravel < sTotal) {
            m_sEndCur += radTravel;
        } else {
            m_sEndCur = sTotal + 1f; // +1 ensures all chunks travel to the end, instead of stopping just shy of it
            this.hitEnd = true;
        }

        // Check if trigger has timed out
        double tCur = ClockState.T(Clock.World);
        if (!m_fTriggered || (this.duration > 0f && tCur - m_tStarted >= this.duration)) {
            if (m_sStartCur + radTravel < sTotal) {
                m_sStartCur += radTravel;
            } else {
                m_sStartCur = sTotal + 1f;
            }
        }

        // Unlike BeamEmitter, spacing is used here unclamped.
        int cSpriteChunk = Mathf.Max(1, Mathf.RoundToInt(sTotal / spacing));
        float widChunk = sTotal / cSpriteChunk;
        Vector3 scaleChunk = new Vector3(widChunk / spacing, 1f, 1f);

        Vector3 rot;
        // Rotation around X cancels this object's own tilt against the camera tilt. Z aligns the
        // chunk's X axis with the segment in the XY plane.
        rot.x = WorldConstants.CAMERA_TILT - transform.eulerAngles.x;
        rot.y = 0f;
        rot.z = Mathf.Atan2(delta.y, delta.x) * Mathf.Rad2Deg;

        Chunk chunk;

        bool fUpdateChunkXfm = (this.startTransform != null || this.endTransform != null);
        int iChunkVisibleStart = Mathf.Clamp(Mathf.FloorToInt(m_sStartCur / widChunk), 0, cSpriteChunk);
        int iChunkVisibleEnd = Mathf.Clamp(Mathf.CeilToInt(m_sEndCur / widChunk), 0, cSpriteChunk);

        // Pop off chunks that are no longer visible, they will be faded out
        for (int i = m_aryChunk.Count - 1; i >= 0; i--) {
            int iChunk = m_aryChunk[i].index;
            if (iChunk < iChunkVisibleStart || iChunk >= iChunkVisibleEnd) {
                m_aryChunkFadeOut.Add(m_aryChunk[i]);
                m_aryChunk.RemoveAt(i);
            }
        }

        fUpdateChunkXfm = true;
        for (int i = iChunkVisibleStart; i < iChunkVisibleEnd; i++) {
            float dcur = i * widChunk;

            bool fUpdateChunk = fUpdateChunkXfm;
            if (i - iChunkVisibleStart >= m_aryChunk.Count) {
                fUpdateChunk = true;
                GameObject goChunk = new GameObject("chunk_" + i.ToString(), typeof(SpriteRenderer));
                goChunk.transform.SetParent(transform, false);
                chunk.index = i;
                chunk.lastSpawnTime = tCur;
                switch (this.animationType) {
                    case AnimType.Ordered:
                        chunk.spriteIndex = i % this.sprites.Length;
                        break;
                    case AnimType.Random:
                    default:
                        chunk.spriteIndex = Random.Range(0, this.sprites.Length);
                        break;
                }
                chunk.sprend = goChunk.GetComponent<SpriteRenderer>();
                chunk.sprend.sprite = this.sprites[chunk.spriteIndex];

                m_aryChunk.Add(chunk);
            } else {
                chunk = m_aryChunk[i - iChunkVisibleStart];
            }

            // Update transform if something changed
            if (fUpdateChunk) {
                // Each chunk sits at its midpoint along the segment. Dividing by at least 1 keeps
                // a zero-length beam at the start point.
                chunk.sprend.transform.localPosition = this.start + delta * (dcur + widChunk * 0.5f) / Mathf.Max(1, sTotal);
                chunk.sprend.transform.localEulerAngles = rot;
                chunk.sprend.transform.localScale = scaleChunk;
            }

            FadeChunk(ref chunk, tCur, false);
            m_aryChunk[i - iChunkVisibleStart] = chunk;
        }

        for (int i = m_aryChunkFadeOut.Count - 1; i >= 0; i--) {
            chunk = m_aryChunkFadeOut[i];
            if (this.FadeChunk(ref chunk, tCur, true)) {
                m_aryChunkFadeOut.RemoveAt(i);
            } else {
                m_aryChunkFadeOut[i] = chunk;
            }
        }

        if (m_aryChunk.Count == 0) {
            // The trigger is cleared without calling Untrigger. In this class the two have the
            // same effect.
            m_fTriggered = false;
        }

        if (!this.isRunning && unspawnOnUntrigger && m_fWasTriggered) {
            GameObject.Destroy(this.gameObject);
        }
    }

    struct Chunk {
        public int index;
        public double lastSpawnTime;
        public SpriteRenderer sprend;
        public int spriteIndex;
    }

    bool FadeChunk(ref Chunk chunk, double tCur, bool unspawn) {
        float t = (float)(tCur - chunk.lastSpawnTime);

        if (!unspawn && t >= lifetime) {
            chunk.lastSpawnTime += lifetime;
            t = (float)(tCur - chunk.lastSpawnTime);
            switch (this.animationType) {
                case AnimType.Ordered:
                    chunk.spriteIndex = (chunk.spriteIndex + 1) % this.sprites.Length;
                    break;
                case AnimType.Random:
                    chunk.spriteIndex = (chunk.spriteIndex + Random.Range(1, this.sprites.Length)) % this.sprites.Length;
                    break;
                case AnimType.None:
                default:
                    break;
            }
            if (this.animationType != AnimType.None) {
                chunk.sprend.sprite = this.sprites[chunk.spriteIndex];
            }
        }

        float uOut;
        if (unspawn) {
            // The fade-out divides by the fade times without guarding against zero, unlike
            // BeamEmitter.
            uOut = (chunk.sprend.color.a * fadeOutTimeFinal - ClockState.Dt(Clock.World)) / fadeOutTimeFinal;
        } else {
            uOut = (lifetime - t) / fadeOutTime;
        }
        // With fadeInTime 0, t/0 gives infinity or NaN. The alpha then depends on how Min treats
        // those values.
        float uIn = t / this.fadeInTime;
        float uAlpha = Mathf.Min(1f, Mathf.Min(uIn, uOut));
        if (unspawn && uAlpha <= 0.0001f) {
            GameObject.Destroy(chunk.sprend.gameObject);
            return true;
        } else {
            chunk.sprend.color = chunk.sprend.color.WithAlpha(uAlpha);
            return false;
        }
    }
}
