/*
 * Each frame, LateUpdate reads darkness, HDR, washout and colour-inversion settings from the
 * current Waa's data, falling back to indoor or outdoor defaults. It eases a stored HDR value
 * toward the target and writes the results into a private copy of the material. Run then blits the
 * lighting texture through that copy. isRunning is cleared whenever the pass would leave the image
 * unchanged, and the static needsToRun reports it through the instance set in Start.
 */
using UnityEngine;

public class LightingPostProcess : PostProcessEffect {
	public const string KEY_DARKNESS = "darkness";
	public const string KEY_NOHDR = "nohdr";
	public const string KEY_HDR = "hdr";
	public const string KEY_WASHOUT = "washout";
	public const string KEY_HDR_INHIBIT = "hdr_inhibit";
	public const string KEY_INVERT = "invertcolors";

	public Material material;
	public float hdrDefaultOutdoor;

	public static LightingPostProcess instance { get; private set; }
	public static bool needsToRun {
		get {
			if(instance==null) return false;
			return instance.isRunning;
		}
	}

	#region MonoBehaviour CallBacks
	void Start() {
		instance = this;
		// Property writes in LateUpdate go to this copy rather than to the assigned material
		// asset.
		m_mat = new Material(material);
	}
	public override void OnEnable() {}
	void LateUpdate() {
		float darkness = 0;
		float hdrTarget = darkness;
		float washout = 0;
		bool nohdr = false;
		bool invert = false;
		if(Waa.instance!=null) {
			if(Waa.instance.waa!=null && Waa.instance.isDark) {
				darkness = Waa.instance.waa.GetFloat(KEY_DARKNESS, 1);
				hdrTarget = darkness;
			} else {
				hdrTarget = Waa.instance.isInterior ? hdrDefaultIndoor : hdrDefaultOutdoor;
			}
		}
		if(Waa.instance!=null && Waa.instance.waa!=null) {
			nohdr = Waa.instance.waa.GetBool(KEY_NOHDR, MPlayer.instance.GetBool(KEY_HDR_INHIBIT, false));
			string hdr = Waa.instance.waa.GetString(KEY_HDR);
			if(!string.IsNullOrEmpty(hdr)) { float hdrF; if(hdr.TryParseFloat(out hdrF)) hdrTarget = hdrF; }
			washout = Waa.instance.waa.GetFloat(KEY_WASHOUT, 0);
			invert = Waa.instance.waa.GetBool(KEY_INVERT, false);
		}
		if(nohdr) {
			// With HDR disabled the value snaps straight to the target, with no easing.
			m_uHdr = hdrTarget + washout;
		} else {
			m_uHdr = m_uHdr.FadeTo(hdrTarget + washout, Clock.World.Dt()*hdrFadeRate);
		}
		// m_uHdr includes washout, so once settled the offset equals minus the washout. For
		// example, target 0.5 and washout 0.2 settle at m_uHdr 0.7, giving an offset of -0.2.
		float hdrOffset = hdrTarget - m_uHdr;
		// The pass is skipped only when there is no darkness, no HDR offset and no inversion.
		if(m_mat==null || (darkness<0.0001f && Mathf.Abs(hdrOffset)<0.0001f && !invert)) { isRunning = false; return; }
		isRunning = true;
		// Darkness travels to the shader as the alpha of a black colour.
		m_mat.color = Color.black.WithAlpha(darkness);
		m_mat.SetFloat("_HdrOffset", hdrOffset);
		m_mat.SetFloat("_BlackLevel", invert ? 1 : 0);
		m_mat.SetFloat("_WhiteLevel", invert ? 0 : 1);
	}
	#endregion
	#region Run
	public override void Run(RenderTexture rtLighting, RenderTexture rtTarget) {
		Graphics.Blit(rtLighting, rtTarget, m_mat);
	}
	#endregion

	public float hdrFadeRate = 0.3f;
	public float hdrDefaultIndoor = 0.5f;
	Material m_mat;
	float m_uHdr;
}
