using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Assertions;
/// <summary>
/// Update and LateUpdate also run in the editor, so the rig responds to edit-mode changes.
/// </summary>
[ExecuteInEditMode]

public class Puppet2D_GlobalControl : MonoBehaviour
{
	/* Editor utility defines */
	public const string TAG_EDITOR_ONLY_SPRITE = "Puppet2D";
	
	/* The lists of all the Puppet2D controls in the rig. */
	public List<Puppet2D_SplineControl> _SplineControls = new List<Puppet2D_SplineControl>();
	public List<Puppet2D_IKHandle> _Ikhandles = new List<Puppet2D_IKHandle>();
	public List<Puppet2D_ParentControl> _ParentControls = new List<Puppet2D_ParentControl>();
	public List<Puppet2D_FFDLineDisplay> _ffdControls = new List<Puppet2D_FFDLineDisplay>();
	public List<Puppet2D_SoloControl> _SoloControls = new List<Puppet2D_SoloControl>();
	public List<Puppet2D_Control> updateOrder = new List<Puppet2D_Control>(); // the controls, in the order they are run.

	/* Accessors for inspector buttons */
	public bool HandlesVisibility = true;
	public bool BonesVisiblity = true;
	public bool FFD_Visiblity = true;
	public bool ControlsEnabled = true;

	public float startRotationY;

	
	public bool setUpdateOrderManually;

	public bool lateUpdate = true;

	/* setting this member will combine meshes and help with drawcall batching. Manual update order
	 * must be paired with this. */
	public bool CombineMeshes;

	// Flip handling
	public bool flip;
	[HideInInspector]
	public int _flipCorrection = 1;		// OBSOLETE member from old versions
	/// <summary>
	/// Flip state last applied to the transform; a mismatch with flip mirrors the rig once.
	/// </summary>
	private bool internalFlip;

	private Transform m_xfm;
	private bool m_fRunOnce;

	private struct CombineMeshesSorter
	{
		public int sortingOrder;
		public float z;
		public SkinnedMeshRenderer smr;
	}

	public bool flipEnacted
	{
		get{return internalFlip;}
	}

	private void Awake()
	{
		m_xfm=transform;
		// Treat the saved flip as already applied so the first frame does not mirror it again.
		internalFlip=flip;
		// Play mode only, because combining removes the source renderer objects with Destroy.
		if (Application.isPlaying && CombineMeshes) CombineAllMeshes();	
		FFD_Visiblity =false;	// turn off invisible debug controls in the scene view before we ever start
		BonesVisiblity =false;
		m_fRunOnce = true;
	}

	private void Update()
	{	// choose when to run
		if (!lateUpdate) ActuallyUpdate();
	}
	private void LateUpdate()
	{	// choose when to run
		if (lateUpdate) ActuallyUpdate();
	}
	private void ActuallyUpdate()
	{
		// The first call always runs, even with the world clock paused.
		if (m_fRunOnce)
		{	// for editor 'always redraw' mode, this will let us skip a spurious first modification of rig for empty movie.                
			m_fRunOnce = false; 
		}
		else if (ClockState.IsPaused(Clock.World))
		{
			return;
		}
		// assert: controls are operating by editor input (drag s, r, or f) or under game state
		bool fRunControls = ControlsEnabled;
		// handle the 'flip' button
		if (internalFlip != flip) 
		{
			// Mirror by negating z scale and x rotation, then set y from startRotationY.
			Vector3 v3Scale=m_xfm.localScale;
			v3Scale.z = -v3Scale.z;
			m_xfm.localScale = v3Scale;
			Vector3 v3Rot=m_xfm.localEulerAngles;
			v3Rot.x = -v3Rot.x;
			// flip=true allows flipping with any start value, when not 0 or 180 degree startY. But want this gizmo in degrees
			v3Rot.y = flip? startRotationY+180 : startRotationY;
			m_xfm.localEulerAngles = v3Rot;
			internalFlip = flip;
			// A flip runs the controls even when ControlsEnabled is false, so bones follow the new
			// orientation.
			fRunControls = true;
		}
		// run controls
		if (fRunControls) Run();
	}
	public void Run()
	{	// run all controls in the rig, in sequence, from children to parents/root
		// Run order is list order; children must come before parents, as NCmpControls sorts them.
		foreach (Puppet2D_Control control in updateOrder) control.Run();
	}
	private void CombineAllMeshes()
	{
        /* Make sure that the global control's transform doesn't affect the SkinnedMeshRenderers we want to combine. We'll need to restore these 
         * values. */
        Vector3 v3Scale = transform.localScale;
        // World rotation and position are saved and zeroed so each localToWorldMatrix below holds
        // only placement inside the rig; all three are restored at the end.
        Quaternion qRot = transform.rotation;
        Vector3 v3Pos = transform.position;
        transform.localScale = Vector3.one;
        transform.rotation = Quaternion.identity;
        transform.position = Vector3.zero;
        
        /* Find the list of all our meshes */
		SkinnedMeshRenderer[] allRenderers = GetComponentsInChildren<SkinnedMeshRenderer>();
		List<Transform> allBones = new List<Transform>();

		List<BoneWeight> allWeights = new List<BoneWeight>();
		List<CombineInstance> combine = new List<CombineInstance>();
		List<Texture2D> textures = new List<Texture2D>();

		Material material = null;
		bool updateWhenOffscreen = false;

        /* Meshes need to be sorted by z order before we combine each submesh into a whole. */
        if (allRenderers != null && allRenderers.Length > 0)
        {
            List<CombineMeshesSorter> allCombineSorted = new List<CombineMeshesSorter>();
            int nSubMeshes = 0;
            foreach (SkinnedMeshRenderer renderer in allRenderers)
            {
                CombineMeshesSorter cms;
                cms.smr = renderer;
                cms.sortingOrder = renderer.sortingOrder;
                cms.z = renderer.transform.position.z;
                allCombineSorted.Add(cms);
                updateWhenOffscreen = updateWhenOffscreen || renderer.updateWhenOffscreen;
                // Submesh total is at least one slot per renderer, enough to size rgNVerts.
                nSubMeshes += renderer.sharedMesh.subMeshCount;
            }
            // Ascending sortingOrder, then larger z first; at equal order, z 2 comes before z 1.
            allCombineSorted.Sort((CombineMeshesSorter cms0, CombineMeshesSorter cms1) =>
            {
                int i = cms0.sortingOrder - cms1.sortingOrder;
                if (0!=i) return i;
                float f= cms0.z-cms1.z;
                // camera facing negative z. larger z is further from camera
                if (f < 0.0f) return 1;
                if (f > 0.0f) return -1;
                return 0;
            });
            // need an array to track how many vertices are in each submesh
            int[] rgNVerts = new int[nSubMeshes];
            int basePointer = 0;
            int i_rgNVerts = 0;
            foreach (CombineMeshesSorter cms in allCombineSorted)
            {
                SkinnedMeshRenderer renderer = cms.smr;
                // The first renderer sets the material; later ones with a different main texture
                // are skipped and keep rendering on their own. A null texture on either side never
                // causes a skip.
                if (material == null)
                    material = renderer.sharedMaterial;
                else if (material.mainTexture && renderer.sharedMaterial.mainTexture && material.mainTexture != renderer.sharedMaterial.mainTexture)
                    continue;
                // Renderers bound to an FFD bone that outputs to another renderer are left
                // uncombined.
                bool fSeenFFD = false;
                foreach (Transform bone in renderer.bones)
                {
                    Puppet2D_FFDLineDisplay lc = bone.GetComponent<Puppet2D_FFDLineDisplay>();
                    if (lc && lc.outputSkinnedMesh != renderer)
                        fSeenFFD = true;
                }
                if (!fSeenFFD)
                {
                    foreach (BoneWeight bw in renderer.sharedMesh.boneWeights)
                    {
                        /* make a copy, because it's a struct - it's value type, not a reference type */
                        BoneWeight bw1 = bw;

                        // Shift indices past the bones already appended, e.g. with 12 earlier
                        // bones, index 3 becomes 15.
                        bw1.boneIndex0 += basePointer;
                        bw1.boneIndex1 += basePointer;
                        bw1.boneIndex2 += basePointer;
                        bw1.boneIndex3 += basePointer;
                        allWeights.Add(bw1);
                    }
                    // Must grow by exactly the number of bones appended below, or later weights
                    // point at the wrong bones.
                    basePointer += renderer.bones.Length;
                    foreach (Transform bone in renderer.bones)
                    {
                        /* we don't need to use DistinctArray or Linq.Distinct because each bone is only allocate for a specific prefab */
                        allBones.Add(bone);
                    }
                    if (renderer.material.mainTexture != null)
                        textures.Add(renderer.GetComponent<Renderer>().material.mainTexture as Texture2D);
                    CombineInstance ci = new CombineInstance();
                    ci.mesh = renderer.sharedMesh;
                    rgNVerts[i_rgNVerts++] = ci.mesh.vertexCount;		// track the vertex count in sequence
                    ci.transform = renderer.transform.localToWorldMatrix;
                    combine.Add(ci);
                    // Only merged renderers are destroyed; skipped ones stay in the scene.
                    Destroy(renderer.gameObject);
                }
            }
        }
        /* compute the inverse bind poses for every one of our bones. We need this for the GPU to do bone animation. */
        List<Matrix4x4> bindPoses = new List<Matrix4x4>();
		for (int i=0;i<allBones.Count;++i)
        {	// for these bones, local->world transform does not modify vertex positions, if we will send localToWorld to GPU
            // FFD bones take their bind pose with the grandparent zeroed, then it is restored; a
            // grandparent must exist.
            if (allBones[i].GetComponent<Puppet2D_FFDLineDisplay>())
            {
                Vector3 v3 = allBones[i].transform.parent.parent.position;
                Quaternion q = allBones[i].transform.parent.parent.rotation;
                allBones[i].transform.parent.parent.position = Vector3.zero;
                allBones[i].transform.parent.parent.rotation = Quaternion.identity;
                // Taken while the rig is still reset, so poses match the matrices captured for
                // combine.
                bindPoses.Add(allBones[i].worldToLocalMatrix * transform.worldToLocalMatrix);
                allBones[i].transform.parent.parent.position = v3;
                allBones[i].transform.parent.parent.rotation = q;
            }
            else
                bindPoses.Add(allBones[i].worldToLocalMatrix * transform.worldToLocalMatrix);
        }
        /* Here begins the real work. */
		SkinnedMeshRenderer combined = gameObject.AddComponent<SkinnedMeshRenderer>();
		combined.updateWhenOffscreen = updateWhenOffscreen;
		combined.sharedMesh = new Mesh();
		// Merges into one submesh and bakes each ci.transform into the vertices.
		combined.sharedMesh.CombineMeshes(combine.ToArray(), true, true);
		// invent a material if we didn't find one in initial search
		if (material != null)
			combined.sharedMaterial = material;
		else
		{
			Material mat = new Material(Shader.Find("Unlit/Transparent"));
			combined.sharedMaterial = mat;
		}
		// Needs at least one merged renderer with a main texture; otherwise the index is out of
		// range.
		combined.sharedMaterial.mainTexture = textures[0];
		combined.sharedMesh.uv = combined.sharedMesh.uv;
		combined.bones = allBones.ToArray();
		// Weights follow the combine order and bind poses follow allBones, so both line up with
		// bones.
		combined.sharedMesh.boneWeights = allWeights.ToArray();
		combined.sharedMesh.bindposes = bindPoses.ToArray();
		combined.sharedMesh.RecalculateBounds();
        /* Now that our meshes have been combined (using the original mesh transforms) we'll restore our global parent's transform */
        transform.localScale = v3Scale;
        transform.rotation = qRot;
        transform.position = v3Pos;

    }
    /* We would like to use a GlobalControl as a USER container for animation markers.
	 * But, all of the controls that matter reside in the bodyBuilder. */
	[System.Diagnostics.Conditional("PROFILE_PUPPET")]	// PROFILE PUPPET ON switch here
	protected void ProfBegin(string str)
	{
	}
	[System.Diagnostics.Conditional("PROFILE_PUPPET")]	// PROFILE PUPPET ON switch here
	protected void ProfEnd()
	{
	}

    /// <summary>
    /// Looks on this object and its parents; does nothing when no BodyBuilder is found.
    /// </summary>
    public void AnimationMarker(string name)
    {
		// re-map the marker onto the body's level control. This communication is uselessly indirect.
		BodyBuilder bb = GetComponentInParent<BodyBuilder>();
		if (bb != null)
			bb.OnAnimationMarker(name);
    }
}
