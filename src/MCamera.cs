/*
 * Defines the tunable camera settings with their defaults. It can read them from a data record,
 * keeping current values for missing keys, and write them into a record without replacing keys
 * already present. MCamera.BucketLookup combines these: it copies the "camera_"-prefixed bucket,
 * or makes an empty one, then fills every missing setting from the defaults, so the result always
 * carries the full set.
 */
using System;
using UnityEngine;

[Serializable]
public struct CameraParams
{
    /// <summary>
    /// Fallback values that BucketLookup writes into any camera bucket lacking a key.
    /// </summary>
    public static CameraParams Default = new CameraParams
    {
        moveSpring = 100f,
        tilt = 12f,
        roll = 0f,

        followX = true,
        middleSlack = 0.25f,
        edgeSlop = 0f,
        teleportRange = 100,
        
        interestSlack = 0.85f,
        interestSpeed = 600.0f,
        interestTime = 0.5f,
        
        yOffset = 0f,
        
        followZ = false,
        followZOffset = 96.0f,
        followZSlack = 96.0f,
        followZUnclamped = false,
        
        interior = false,
        cutsPreserveOffset = false,
    };

    public float moveSpring;
    public float tilt;
    public float roll;

    public bool followX;
    public float middleSlack;
    public float edgeSlop;
    public float teleportRange;

    public float interestSlack;
    public float interestSpeed;
    public float interestTime;

    public float yOffset;

    public bool followZ;
    public float followZOffset;
    public float followZSlack;
    public bool followZUnclamped;

    public bool interior;
    public bool cutsPreserveOffset;

    
    /// <summary>
    /// Each field keeps its current value when the key is absent, so starting from Default and
    /// calling Read layers the record over the defaults. The key strings match those in
    /// WriteNoOverwrite, so a write followed by a read returns the same values.
    /// </summary>
    public void Read (MData data)
    {
        moveSpring =        data.GetFloat("moveSpring", moveSpring, false);
        tilt =              data.GetFloat("tilt", tilt, false);
        roll =              data.GetFloat("roll", roll, false);
                            
        followX =           data.GetBool("followX", followX, false);
        middleSlack =       data.GetFloat("middleSlack", middleSlack, false);
        edgeSlop =          data.GetFloat("edgeSlop", edgeSlop, false);        
        teleportRange =     data.GetFloat("teleportRange", teleportRange, false);
                            
        interestSlack =     data.GetFloat("interestSlack", interestSlack, false);
        interestSpeed =     data.GetFloat("interestSpeed", interestSpeed, false);
        interestTime =      data.GetFloat("interestTime", interestTime, false);
                            
        yOffset =           data.GetFloat("yOffset", yOffset, false);
                            
        this.followZ =      data.GetBool("followZ", followZ, false);
        this.followZOffset= data.GetFloat("followZOffset", followZOffset, false);
        followZSlack =      data.GetFloat("followZSlack", followZSlack, false);
        followZUnclamped =  data.GetBool("followZUnclamped", followZUnclamped, false);

        interior =          data.GetBool("interior", interior, false);
        cutsPreserveOffset = data.GetBool("cutsPreserveOffset", cutsPreserveOffset, false);
    }

    /// <summary>
    /// Keys the record already holds are left alone, so values from the camera bucket win over
    /// these.
    /// </summary>
    public void WriteNoOverwrite (MData data)
    {
        data.SetFloatNoOverwrite("moveSpring",  moveSpring);
        data.SetFloatNoOverwrite("tilt",        tilt);
        data.SetFloatNoOverwrite("roll",        roll);
                                
        data.SetBoolNoOverwrite("followX",  followX);
        data.SetFloatNoOverwrite("middleSlack", middleSlack);
        data.SetFloatNoOverwrite("edgeSlop",    edgeSlop);
        data.SetFloatNoOverwrite("teleportRange", teleportRange);
                                
        data.SetFloatNoOverwrite("interestSlack", interestSlack);
        data.SetFloatNoOverwrite("interestSpeed", interestSpeed);
        data.SetFloatNoOverwrite("interestTime", interestTime);

        data.SetFloatNoOverwrite("yOffset", yOffset);
        
        data.SetBoolNoOverwrite("followZ", this.followZ);
        data.SetFloatNoOverwrite("followZOffset", this.followZOffset);
        data.SetFloatNoOverwrite("followZSlack", followZSlack);
        data.SetBoolNoOverwrite("followZUnclamped", followZUnclamped);
        
        data.SetBoolNoOverwrite("interior", interior);
        data.SetBoolNoOverwrite("cutsPreserveOffset", cutsPreserveOffset);
    }   
}

// Mad Lib Camera
public static class MCamera 
{
    public static MBucket BucketLookup(string strName) {
        // A null or empty name skips the lookup and yields an empty bucket, which then receives
        // every default.
        string key = "camera_" + strName;
        MBucket bucket = null; 
        if (!string.IsNullOrEmpty(strName)) {
            bucket = ModelManager.GetBucket(key);
        }
        if (bucket != null) {
            // The defaults are written into this copy rather than into the bucket GetBucket
            // returned.
            bucket = bucket.Clone();
        } else {
            bucket = new MBucket(key, null);
        }
        
        // Set before the defaults are written; several defaults, such as roll, edgeSlop and
        // yOffset, are zero.
        bucket.removeZeroes = false;
        CameraParams.Default.WriteNoOverwrite(bucket);

        return bucket;
    }
}
