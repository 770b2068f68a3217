/*
 * Scrolls a row of cloud sprites rightward across xRange, wrapping each back to the left edge with
 * a fresh random sprite once it passes the right edge. Init builds one GameObject per cloud and
 * keeps its state in aryCloud, a list of structs that the methods read and write back by index.
 * When shootableClouds is set, a hit schedules the cloud's removal shotDelay seconds later. Update
 * then plays a sound, bursts particles for large clouds and wraps the cloud like any other.
 */
using UnityEngine;

public class CloudSystem : MonoBehaviour
    {
    public Vector2 speedRange;
    public Vector2 xRange;
    public Vector2 yRange;
    public Vector2 zRange;
    public int cloudCountPer1024 = 5;
    public float shotDelay = 2f;
    public bool initSelf = false;
    public bool shootableClouds = false;
    public MeshParticle bigCloudParticles;
    public string bigCloudHitSound;
    public string smallCloudHitSound;
    public Sprite[] spritesSmall;
    public Sprite[] spritesLarge;

    // data per cloud
    private struct Cloud
    {
        public Transform xfm;
        public SpriteRenderer sprend;
        public Shootable shtable;
        public float speed;
        public bool isSmall;
        /// <summary>
        /// World time at which a pending hit takes effect; float.MaxValue means no hit is pending.
        /// </summary>
        public double tProcessShot;
    }

    /// <summary>
    /// Holds structs, so changes to any field other than the shared Transform's position must be
    /// written back with aryCloud[i] = cloud.
    /// </summary>
    private System.Collections.Generic.List <Cloud> aryCloud = new System.Collections.Generic.List <Cloud> ();

    private int cSprite {
        get {
            // Small and large sprites share one index space: with 3 small and 2 large, indices 0
            // to 2 are small and 3 and 4 map to spritesLarge[0] and [1].
            return spritesSmall.Length + spritesLarge.Length;
        }
    }

    private int iSpriteRandom {
        get {
            return Random.Range(0, cSprite);
        }
    }
    private Sprite Spr (int iSprite)
        {
        if (iSprite < 0)
            return null;
        if (iSprite < spritesSmall.Length)
            return spritesSmall [iSprite];
        if (iSprite < cSprite)
            return spritesLarge [iSprite - spritesSmall.Length];
        return null;
        }

    // Clear clouds
    public void Clear()
        {
        foreach (Cloud c in aryCloud)
            {
            Object.Destroy(c.xfm.gameObject);
            }
        aryCloud.Clear();
        }

    // Create a bunch of cloud objects to spawn sprites on
    public void Init (float xMin, float xMax)
        {
        Clear();
        xRange.x = xMin;
        xRange.y = xMax;
        // Cloud count scales with width: 5 per 1024 over 0 to 2048 gives 10 clouds spaced 204.8
        // apart, the first at x 102.4; a width too small for one cloud still gets one.
        int cCloud = Mathf.Max(1,  (int)(cloudCountPer1024 * (xMax - xMin) / 1024));
        float dX = (xRange.y - xRange.x) / (float)cCloud;
        for (int iCloud = 0; iCloud < cCloud; iCloud++)
            {
            var go = new GameObject ("cloud", new System.Type[]{typeof(SpriteRenderer)});
            var xfm = go.transform;
            xfm.position = new Vector3 ((0.5f + iCloud) * dX, Random.Range (yRange.x, yRange.y), Random.Range (zRange.x, zRange.y));
            xfm.SetParent (transform, true);
            Cloud cl;
            cl.xfm = xfm;
            cl.sprend = go.GetComponent<SpriteRenderer>();
            if (shootableClouds)
                {
                cl.shtable = go.AddComponent<Shootable> ();
                // Copies the index because a for-loop variable is shared across iterations, and
                // the lambdas would otherwise all see its final value.
                int iCloudClosure = iCloud;
                cl.shtable.onShoot += (Vector3) => {
                    OnShootCloud(iCloudClosure);
                };
                }
            else
                {
                cl.shtable = null;
                }
            cl.speed = Random.Range(speedRange.x, speedRange.y);
            cl.isSmall = false;
            cl.tProcessShot = float.MaxValue;
            aryCloud.Add (cl);

            // Runs after the Add because ChooseSprite reads and writes the struct by index.
            ChooseSprite(iCloud);
            }
        }

    // Initialize the clouds
    void Awake()
        {
        if (initSelf)
            {
            // Uses xRange as set in the inspector.
            Init(xRange.x, xRange.y);
            }
        }

    // Update cloud movement and sprite changes
    void Update()
        {
        float deltaTime = ClockState.Dt (Clock.World);
        if (deltaTime <= 0f)
            {
            return;
            }
        double totalTime = ClockState.T (Clock.World);
        for (int iCloud = 0; iCloud < aryCloud.Count; iCloud++)
            {
            Cloud cloud = aryCloud[iCloud];
            // The new position is applied only if the cloud stays within range; otherwise
            // ResetCloud moves it.
            Vector3 posNew = cloud.xfm.position + cloud.speed * Vector3.right * deltaTime;
            if (cloud.tProcessShot <= totalTime)
                {
                if (!cloud.isSmall && bigCloudParticles != null)
                    {
                    var particlebabe = Instantiate<MeshParticle> (bigCloudParticles);
                    var eepos = posNew;
                    // The particle spawn box matches the shot cloud's sprite size and sits at its
                    // new position.
                    Bounds bnd = cloud.sprend.sprite.bounds;
                    particlebabe.spawnBoxMin = Vector2.zero;
                    particlebabe.spawnBoxMax = bnd.size;
                    particlebabe.transform.position = eepos;
                    }
                // Pushing x past the right edge makes the check below wrap the cloud, so a shot
                // cloud reappears on the left with a new sprite.
                posNew.x = xRange.y + 1f; // destroy cloud
                SoundPlayer.instance.PlaySound(cloud.isSmall ? smallCloudHitSound : bigCloudHitSound);
                }
            if (posNew.x > xRange.y)
                {
                // reset back to edge of the world
                ResetCloud(iCloud);
                }
            else
                {
                cloud.xfm.position = posNew;
                }
            }
        }

    // Reset a cloud back to its origin
    private void ResetCloud (int iCloud)
        {
        Cloud cloud = aryCloud [iCloud];
        Vector3 posCloud = cloud.xfm.position;
        // Only x resets; the cloud keeps its y, z and speed, and any pending shot is cancelled.
        posCloud.x = xRange.x;
        cloud.xfm.position = posCloud;
        cloud.tProcessShot = float.MaxValue;
        aryCloud [iCloud] = cloud;
        ChooseSprite(iCloud);
        }

    // Determine a sprite for the cloud
    private void ChooseSprite (int iCloud)
        {
        Cloud cloud = aryCloud[iCloud];
        int iSprite = iSpriteRandom;
        cloud.sprend.sprite = Spr (iSprite);
        // Written back so Update picks the matching hit sound and knows whether to spawn
        // particles.
        cloud.isSmall = (iSprite < spritesSmall.Length);
        aryCloud [iCloud] = cloud;

        if (cloud.shtable != null)
            {
            // With no sprite the hit area is disabled; otherwise it is rebuilt from the new
            // sprite's mesh so hits follow the visible shape.
            if (cloud.sprend.sprite == null)
                {
                cloud.shtable.enabled = false;
                }
            else
                {
                cloud.shtable.enabled = true;
                cloud.shtable.SetTriangles (cloud.sprend.sprite.vertices, cloud.sprend.sprite.triangles);
                }
            }
        }

    // Cloud shoot cloud
    private void OnShootCloud (int iCloud)
        {
        // Indices outside the current list are ignored.
        if (aryCloud == null || iCloud < 0 || iCloud >= aryCloud.Count)
            return;
        Cloud cloud = aryCloud [iCloud];
        double tProcess = ClockState.T(Clock.World) + shotDelay;
        // Keeps the earliest pending time, so repeated hits before processing do not postpone it.
        if (tProcess < cloud.tProcessShot)
            {
            cloud.tProcessShot = tProcess;
            }
        aryCloud [iCloud] = cloud;
        }
    }
