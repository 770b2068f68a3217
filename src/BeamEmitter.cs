using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Renders a beam as a row of sprite chunks along a parabolic arc in this object's local space. The
/// head (m_sEndCur) and tail (m_sStartCur) advance along the arc length, and only chunks whose
/// index lies between them stay alive.
/// </summary>
public class BeamEmitter : MonoBehaviour {
    /// <summary>
    /// Beam source object transform
    /// 
    /// This can be null, in which case startPosition is used directly
    /// </summary>
    public Transform startTransform;

    /// <summary>
    /// Transformed with startTransform, uses world space if startTransform null
    /// 
    /// Usually need original position, but might include offset?
    /// 
    /// Note that the beam emitter caches this position when startTransform is valid, and continues to use the cached value if the object is destroyed.
    /// </summary>
    public Vector3 startPosition;

    /// <summary>
    /// Beam target object transform
    /// 
    /// This can be null, in which case endPosition is used directly
    /// </summary>
    public Transform endTransform;

    /// <summary>
    /// Transformed with endTransform, uses world space if endTransform null
    /// 
    /// Usually need original position, but might include offset?
    /// 
    /// Note that the beam emitter caches this position when endTransform is valid, and continues to use the cached value if the object is destroyed.
    /// Also note that this cached position is not updated when keeping beams alive after destruction.
    /// </summary>
    public Vector3 endPosition;

    /// <summary>
    /// Reference frame to use for interpreting arcHeight offsets.
    /// </summary>
    public enum ArcReference {
        center,
        start,
        end,
        top,
        bottom,
        Default = center,
    };

    public ArcReference arcReference;

    public float arcHeight;

    Vector3 m_posStartCache;
    bool m_fCachedStart;

    /// <summary>
    /// Gets the world space start point for the beam.
    /// </summary>
    Vector3 start {
        // Once a start transform has been seen, its world point is cached. If the transform is
        // later destroyed, the beam keeps using the last world point instead of falling back to
        // startPosition.
        get {
            if (startTransform == null) {
                if (m_fCachedStart) return m_posStartCache;
                return startPosition;
            }
            m_fCachedStart = true;
            m_posStartCache = startTransform.TransformPoint(startPosition);
            return m_posStartCache;
        }
    }

    Vector3 m_posEndCache;
    bool m_fCachedEnd;

    /// <summary>
    /// Gets the world space end point for the beam.
    /// </summary>
    Vector3 end {
        // This mirrors start: the last world point of a destroyed end transform is kept, and
        // endPosition alone is used only if no transform was ever set.
        get {
            if (endTransform == null) {
                if (m_fCachedEnd) return m_posEndCache;
                return endPosition;
            }
            m_fCachedEnd = true;
            m_posEndCache = endTransform.TransformPoint(endPosition);
            return m_posEndCache;
        }
    }

    public string shader = "Default";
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
    public float spriteAngle;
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

    public bool untriggerOnLostEndpoint = false;

    /// <summary>
    /// Create a beam emitter from an mpsys structure.
    /// </summary>
    public static BeamEmitter Create(MParticleSystem mpsys) {
        if (mpsys == null) return null;
        if (!mpsys.isBeam) return null;
        GameObject go = new GameObject(mpsys.id, typeof(BeamEmitter), typeof(DepthSortingElement));
        BeamEmitter emitter = go.GetComponent<BeamEmitter>();
        emitter.Init(mpsys);
        Transform xfm = emitter.transform;
        // The tilt is applied before parenting. The chunks lie in this object's local XY plane, so
        // they face the tilted camera.
        xfm.eulerAngles = new Vector3(WorldConstants.CAMERA_TILT, 0f, 0f);
        xfm.SetParent(Waa.instance.elementParent);

        DepthSortingElement el = emitter.GetComponent<DepthSortingElement>();
        el.alwaysUpdate = true;

        return emitter;
    }

    /// <summary>
    /// Re-initialize a beam emitter from data in an mpsys structure.
    /// </summary>
    public void Init(MParticleSystem mpsys) {
        if (mpsys == null) return;
        var arySprNames = mpsys.GetArray("spriteNames");
        this.spriteNames = new string[arySprNames.Count];
        for (int i = 0; i < arySprNames.Count; i++) {
            this.spriteNames[i] = (string)arySprNames[i];
        }
        this.spriteAngle = mpsys.GetFloat("spriteAngle", 0f);
        this.shader = mpsys.GetString("shader", this.shader);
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
        this.untriggerOnLostEndpoint = mpsys.GetBool("untriggerOnLostEndpoint", this.untriggerOnLostEndpoint);

        // arcHeight is taken once per Init from a range, so each Init can give a different arc.
        this.arcHeight = mpsys.GetVector2("arcHeight", Vector2.zero).Rand();
        string strArcRef = mpsys.GetString("arcReference");
        if (!System.String.IsNullOrEmpty(strArcRef)) {
            // A name that does not match an ArcReference member falls back to center, the same as
            // an empty or missing name.
            if (!System.Enum.TryParse(strArcRef, out this.arcReference)) {
                this.arcReference = ArcReference.center;
            }
        } else {
            this.arcReference = ArcReference.center;
        }
    }

    Transform m_xfm;

    void Awake() {
        m_xfm = this.transform;
    }

    void Start() {
        if (this.sprites == null || this.sprites.Length == 0) {
            if (this.spriteNames != null && this.spriteNames.Length > 0) {
                this.sprites = new Sprite[this.spriteNames.Length];
                for (int i = 0; i < this.spriteNames.Length; i++) {
                    this.sprites[i] = SpriteLoader.SpriteCenteredForName(this.spriteNames[i]);
                }
            }
        } else { 
            // Assigned sprites whose pivot is off center by a pixel or more are rebuilt with a
            // centered pivot. Chunks are placed by their midpoint, so an off-center pivot would
            // shift every segment.
            for (int i = 0; i < this.sprites.Length; i++) {
                Sprite spr = this.sprites[i];
                var rc = spr.rect;
                var pivot = spr.pivot;
                var pivotNew = rc.size / 2f;

                // Fix sprite if pivot is not center
                if (Mathf.Abs(pivotNew.x - pivot.x) >= 1f || Mathf.Abs(pivotNew.y - pivot.y) >= 1f) {
                    Sprite sprNew = Sprite.Create(spr.texture, rc, new Vector2(0.5f, 0.5f), spr.pixelsPerUnit);
                    this.sprites[i] = sprNew;
                }
            }
        }

        if (this.triggerOnSpawn) this.Trigger(ScriptQueue.EventID.None);
    }

    bool m_fTriggered = false;
    bool m_fWasTriggered = false;
    double m_tStarted = -1;
    List<Chunk> m_aryChunk = new List<Chunk>();
    List<Chunk> m_aryChunkFadeOut = new List<Chunk>();
    float m_sStartCur;
    float m_sEndCur;
    /// <summary>
    /// Notifies the beam that it should start firing.
    /// </summary>
    public void Trigger(ScriptQueue.EventID eid) {
        // A repeat trigger while already firing is ignored, so it neither restarts the timer nor
        // replaces the pending event id.
        if (m_fTriggered) return;
        m_fTriggered = true;
        m_fWasTriggered = true;
        this.hitEnd = false;
        m_tStarted = ClockState.T(Clock.World);
        m_sStartCur = 0f;
        m_sEndCur = 0f;
        m_eid = eid;
        // The event is ended exactly once, through EndEvent, by Untrigger or OnDestroy, whichever
        // comes first.
        ScriptQueue.HandleStartEvent(m_eid);
    }

    /// <summary>
    /// Notifies the beam that it should stop firing.  Any in-flight chunks will stop traveling and fade out.
    /// </summary>
    public void Untrigger() {
        m_fTriggered = false;
        this.EndEvent();
    }

    /// <summary>
    /// Flag indicating that the beam has a running trigger and/or still has particle chunks left to travel.
    /// </summary>
    public bool isRunning {
        get {
            // After a trigger, the beam counts as running until the head reaches the end, even
            // with no chunks yet. This keeps LateUpdate from stopping before the first chunk
            // spawns.
            return m_fTriggered || (m_aryChunk.Count > 0 || m_aryChunkFadeOut.Count > 0 || (m_fWasTriggered && !this.hitEnd));
        }
    }

    /// <summary>
    /// Flag indicating that the beam has traveled to the end of its reach.
    /// </summary>
    public bool hitEnd { get; private set; }

    void OnDestroy() {
        this.EndEvent();
    }

    ScriptQueue.EventID m_eid = ScriptQueue.EventID.None;

    void EndEvent() {
        if (m_eid.IsValid()) {
            ScriptQueue.HandleEndEvent(m_eid);
            m_eid = ScriptQueue.EventID.None;
        }
    }

    void LateUpdate() {
        // With no sprites, the beam is marked as having hit its end so that callers waiting on
        // hitEnd are released.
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

        // Position transform if an endpoint moves.
        if (startTransform != null || m_fCachedStart) {
            if (endTransform != null || m_fCachedEnd) {
                m_xfm.position = (start + end) * 0.5f; // Recenter origin relative to endpoints.
            } else {
                m_xfm.position = start;
            }
        } else if (endTransform != null || m_fCachedEnd) {
            m_xfm.position = end;
        }

        Vector3 posStart = m_xfm.InverseTransformPoint(start);
        Vector3 posEnd = m_xfm.InverseTransformPoint(end);
        double tCur = ClockState.T(Clock.World);

        /// () Untrigger when owner lost endpoints, this matters for freeze beam 
        if (m_fTriggered && untriggerOnLostEndpoint) {
            if (startTransform == null && m_fCachedStart ||
                endTransform == null && m_fCachedEnd) {
                this.Untrigger();
                // Back-dating the start time makes the duration check below fire at once, so the
                // tail starts retracting this frame.
                m_tStarted = tCur - this.duration;
            }
        }

        // Spacing is clamped to at least 0.1 so the chunk count and arc sampling cannot divide by
        // zero or loop without bound.
        float radStep = Mathf.Abs(spacing);
        if (radStep < 0.1f) radStep = 0.1f;

        float dYMid = GArcHeight(posStart, posEnd, this.arcHeight, this.arcReference);
        float sArcLength = SArcLength(posStart, posEnd, dYMid, radStep);

        float radTravel;
        if (this.travelSpeed <= 0f) {
            // A speed of zero or less reaches the full length in one frame.
            radTravel = sArcLength + 1f;
        } else {
            radTravel = this.travelSpeed * dT;
        }

        // Update extend of beam and check if endpoint was reached
        if (m_sEndCur + radTravel < sArcLength) {
            m_sEndCur += radTravel;
        } else {
            m_sEndCur = sArcLength + 1f; // +1 ensures all chunks travel to the end, instead of stopping just shy of it
            this.hitEnd = true;
        }

        // Check if trigger has timed out
        if (!m_fTriggered || (this.duration > 0f && tCur - m_tStarted >= this.duration)) {
            if (m_sStartCur + radTravel < sArcLength) {
                m_sStartCur += radTravel;
            } else {
                m_sStartCur = sArcLength + 1f;
            }
        }

        // The chunk count is rounded so chunks stretch evenly to fill the arc. For example, an arc
        // of 250 with spacing 100 gives 2 chunks of 125 each, scaled 1.25 on X.
        int cSpriteChunk = Mathf.Max(1, Mathf.RoundToInt(sArcLength / radStep));
        float widChunk = sArcLength / cSpriteChunk;
        Vector3 scaleChunk = new Vector3(widChunk / spacing, 1f, 1f);
        Chunk chunk;

        bool fUpdateChunkXfm = (this.startTransform != null || this.endTransform != null);
        // Visible chunk indices cover the range [start, end). Floor on the tail and ceil on the
        // head keep any partly covered chunk visible.
        int iChunkVisibleStart = Mathf.Clamp(Mathf.FloorToInt(m_sStartCur / widChunk), 0, cSpriteChunk);
        int iChunkVisibleEnd = Mathf.Clamp(Mathf.CeilToInt(m_sEndCur / widChunk), 0, cSpriteChunk);

        /// Pop off chunks that are no longer visible, they will be faded out
        for (int i = m_aryChunk.Count - 1; i >= 0; i--) {
            int iChunk = m_aryChunk[i].index;
            if (iChunk < iChunkVisibleStart || iChunk >= iChunkVisibleEnd) {

                // () freezebeam grows from the middle out, so this will freeze a beam in one direction
                //      while still allowing it to travel to the opposite end

                // () details, have the chunks we are fading out freeze their position in place
                // () prevents sloppy graphical mistakes that would occur if we tried
                // () to move fading out chunks along with the pack

                chunk = m_aryChunk[i];
                m_aryChunk.RemoveAt(i);

                // () freeze position
                chunk.holdPosition = true;
                chunk.posWorld = chunk.xfm.position;

                // () if fading out because freeze beam grows away from us
                // () make sure we kill it
                if (iChunk >= iChunkVisibleEnd) {
                    // Chunks past the head are hidden at once instead of faded, since the head
                    // cannot have drawn them yet.
                    chunk.sprend.color = chunk.sprend.color.WithAlpha(0f);
                }

                m_aryChunkFadeOut.Add(chunk);
            }
        }

        // This overrides the flag above, so every live chunk is repositioned every frame.
        fUpdateChunkXfm = true;
        float sCur = 0f;
        Vector3 posLast = posStart;
        Quaternion quatSprAngle = Quaternion.AngleAxis(this.spriteAngle, Vector3.forward);
        // The walk starts from chunk 0 even when the tail has moved on. Each step advances along
        // the arc from the last one, so skipped chunks still set the position of the next.
        for (int i = 0; i < iChunkVisibleEnd; i++) {
            sCur = UStepByDistance(posStart, posEnd, dYMid, sCur, widChunk);
            Vector3 posCur = PosEval(posStart, posEnd, dYMid, sCur);

            if (i >= iChunkVisibleStart) {
                bool fUpdateChunk = fUpdateChunkXfm;

                // m_aryChunk holds the live chunks in index order, starting at iChunkVisibleStart.
                // A slot past its count means a new chunk at the head.
                if (i - iChunkVisibleStart >= m_aryChunk.Count) {
                    fUpdateChunk = true;
                    GameObject goChunk = new GameObject("chunk_" + i.ToString(), typeof(SpriteRenderer));
                    chunk.xfm = goChunk.transform;
                    chunk.xfm.SetParent(m_xfm, false);
                    chunk.index = i;
                    chunk.lastSpawnTime = tCur;
                    switch (this.animationType) {
                        case AnimType.Ordered:
                            chunk.spriteIndex = i % this.sprites.Length;
                            break;
                        case AnimType.Random:
                        // Unknown modes choose a random first sprite, the same as Random.
                        default:
                            chunk.spriteIndex = Random.Range(0, this.sprites.Length);
                            break;
                    }
                    chunk.sprend = goChunk.GetComponent<SpriteRenderer>();
                    Shaderer.SetSpriteShader(chunk.sprend, this.shader);
                    chunk.sprend.sprite = this.sprites[chunk.spriteIndex];

                    chunk.holdPosition = false;
                    chunk.posWorld = Vector3.zero;

                    m_aryChunk.Add(chunk);
                } else {
                    chunk = m_aryChunk[i - iChunkVisibleStart];
                }

                // Update transform if something changed
                if (fUpdateChunk) {
                    chunk.xfm.localPosition = (posLast + posCur) * 0.5f;

                    Vector3 delta = posCur - posLast;
                    // The chunk's forward axis is perpendicular to the segment and to world up,
                    // and its X axis runs along the segment. A vertical segment makes that cross
                    // product zero, so Z is used instead.
                    Vector3 toward = Vector3.Cross(delta, Vector3.up);
                    Vector3 up;
                    if (toward.sqrMagnitude < 0.0001f) {
                        // going straight down/up, fall back on X axis for toward-camera direction.
                        up = Vector3.Cross(Vector3.forward, delta);
                        toward = Vector3.Cross(delta, up);
                    } else {
                        up = Vector3.Cross(toward, delta);
                    }
                    chunk.xfm.localRotation = Quaternion.LookRotation(toward, up) * quatSprAngle;
                    chunk.xfm.localScale = scaleChunk;
                }

                FadeChunk(ref chunk, tCur, false);
                m_aryChunk[i - iChunkVisibleStart] = chunk;
            }

            posLast = posCur;
        }

        for (int i = m_aryChunkFadeOut.Count - 1; i >= 0; i--) {
            chunk = m_aryChunkFadeOut[i];
            if (this.FadeChunk(ref chunk, tCur, true)) {
                m_aryChunkFadeOut.RemoveAt(i);
            } else {
                m_aryChunkFadeOut[i] = chunk;
            }
        }

        // Once the tail passes the head, no live chunks are left, and the trigger and its event
        // end.
        if (m_aryChunk.Count == 0) {
            this.Untrigger();
        }

        if (!this.isRunning && m_fWasTriggered && unspawnOnUntrigger) {
            GameObject.Destroy(this.gameObject);
        }
    }

    struct Chunk {
        public int index;
        public double lastSpawnTime;
        public SpriteRenderer sprend;
        public Transform xfm;
        public int spriteIndex;

        // () let's the chunk know that it should freeze it's position
        public bool holdPosition;
        public Vector3 posWorld;
    }

    /// <summary>
    /// Returns true only when a fading-out chunk reaches zero alpha and its object is destroyed, so
    /// the caller must drop it from the list.
    /// </summary>
    bool FadeChunk(ref Chunk chunk, double tCur, bool unspawn) {
        float t = (float)(tCur - chunk.lastSpawnTime);

        // Each lifetime period restarts the fade-in and fade-out cycle and moves to the next
        // sprite. Adding lifetime, instead of resetting to tCur, keeps the cycle free of frame
        // drift.
        if (!unspawn && t >= lifetime) {
            chunk.lastSpawnTime += lifetime;
            t = (float)(tCur - chunk.lastSpawnTime);
            switch (this.animationType) {
                case AnimType.Ordered:
                    chunk.spriteIndex = (chunk.spriteIndex + 1) % this.sprites.Length;
                    break;
                case AnimType.Random:
                    // Adding an offset from 1 up to Length-1 guarantees a different sprite. With a
                    // single sprite the offset is 0, which keeps the same one.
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
            if (this.fadeOutTimeFinal < 0.000001f) {
                uOut = 0f;
            } else {
                // Alpha drops linearly from its current value. For example, with fadeOutTimeFinal
                // 0.5 and dt 0.1, alpha 1 becomes 0.8.
                uOut = (chunk.sprend.color.a * fadeOutTimeFinal - ClockState.Dt(Clock.World)) / fadeOutTimeFinal;
            }
        } else {
            if (this.fadeOutTime < 0.000001f) {
                if (this.lifetime < t) {
                    uOut = 0f;
                } else {
                    uOut = 1f;
                }
            } else {
                uOut = (lifetime - t) / fadeOutTime;
            }
        }
        float uIn;
        if (this.fadeInTime < 0.000001f) {
            uIn = 1f;
        } else {
            uIn = t / fadeInTime;
        }
        // Alpha is the smaller of the fade-in ramp and the fade-out ramp, capped at 1.
        float uAlpha = Mathf.Min(1f, Mathf.Min(uIn, uOut));
        if (unspawn && uAlpha <= 0.0001f) {
            GameObject.Destroy(chunk.sprend.gameObject);
            return true;
        } else {
            chunk.sprend.color = chunk.sprend.color.WithAlpha(uAlpha);
            // Frozen chunks are pinned to their world position, so they stay put while the origin
            // moves with the endpoints.
            if (chunk.holdPosition) {
                chunk.xfm.position = chunk.posWorld;
            }
            return false;
        }
    }

    /// <summary>
    /// Lerps along the chord and adds a parabola in y that is 0 at the ends and dYMid at u=0.5. For
    /// example, at u=0.25 the offset is 0.75*dYMid. Values near 0 or 1 snap to the exact endpoints.
    /// </summary>
    static Vector3 PosEval(Vector3 pos0, Vector3 pos1, float dYMid, float u) {
        Vector3 pos;
        if (u < 0.0001f) {
            pos = pos0;
        } else if (u > 0.9999f) {
            pos = pos1;
        } else {
            pos = Vector3.Lerp(pos0, pos1, u);
            pos.y += dYMid * (1f - (u - 0.5f) * (u - 0.5f) * 4f);
        }
        return pos;
    }

    /// <summary>
    /// Shifts the peak by a quarter of the rise so the arc's highest point rests at the chosen
    /// reference. A center reference returns the raw height.
    /// </summary>
    static float GArcHeight(Vector3 pos0, Vector3 pos1, float dYMid, ArcReference arcref) {
        if (arcref == ArcReference.center) {
            return dYMid;
        }

        float vZY = (pos1.y - pos0.y) * 0.25f;
        switch (arcref) {
            case ArcReference.start: vZY = -vZY; break;
            case ArcReference.bottom: if (pos0.y < pos1.y) vZY = -vZY; break;
            case ArcReference.top: if (pos1.y < pos0.y) vZY = -vZY; break;
        }
        vZY += dYMid;
        return vZY;
    }

    static float UStepByDistance(Vector3 pos0, Vector3 pos1, float dYMid, float uStart, float sStep) {
        if (sStep < 0.0001f) {
            return uStart;
        }

        Vector3 posStart = PosEval(pos0, pos1, dYMid, uStart);
        // The first guess treats the curve as straight. The search then halves its step on each
        // overshoot or undershoot until the chord length is within 0.0001 of sStep, with at most
        // 100 passes.
        float uWidth = sStep / (pos1 - pos0).magnitude;

        float uDelta = uWidth * 0.5f;
        float uEnd = uStart + uWidth;

        // Iterate float-binary search to find curved offset distance to reach X distance from the start
        bool valid = true;
        for (int i = 0; i < 100; i++) {
            float dActual = (PosEval(pos0, pos1, dYMid, uEnd) - posStart).magnitude;
            bool nextvalid;
            if (dActual > sStep + 0.0001f) {
                nextvalid = false;
            } else if (dActual < sStep - 0.0001f) {
                nextvalid = true;
            } else {
                break;
            }

            if (valid != nextvalid) {
                uDelta *= 0.5f;
                valid = nextvalid;
            }
            if (valid) {
                uEnd += uDelta;
            } else {
                uEnd -= uDelta;
            }
        }

        // Always moves forward by at least 0.01 in u, so the chunk walk cannot stall on a
        // degenerate step.
        return Mathf.Max(uStart + 0.01f, uEnd);
    }

    static float SArcLength(Vector3 pos0, Vector3 pos1, float dYMid, float sStep) {
        // Arcs shorter than two sample steps are measured as a straight line. Longer ones sum the
        // chords at steps+1 points.
        float sTotal = (pos1 - pos0).magnitude;
        if (sTotal < 0.0001f) {
            return sTotal;
        }
        int steps = Mathf.CeilToInt(sTotal / sStep);
        if (steps < 2) {
            return sTotal;
        }
        float sCurved = 0f;
        Vector3 posLast = pos0;
        for (int i = 0; i < steps; i++) {
            Vector3 pos = PosEval(pos0, pos1, dYMid, (float)i / (float)steps);
            sCurved += (pos - posLast).magnitude;
            posLast = pos;
        }
        sCurved += (pos1 - posLast).magnitude;
        return sCurved;
    }
}
