/*
 * Positions a side-view camera each LateUpdate. It reloads its tuning from the level's named
 * camera bucket and picks a target x from the player, nearby interest points and the level edges.
 * It turns that x into a 3D position along a tilted corner ray, optionally follows the player's
 * depth, and then moves there with a critically damped spring or a snap. m_posBaseLast is the
 * unshaken position each update starts from, so shake is added only at the end. Cut marks the next
 * update to snap, and CutImmediate also runs that update at once, even while the world clock is
 * paused.
 */
using System;
using UnityEngine;
using UnityEngine.SceneManagement;
using Random = UnityEngine.Random;

[RequireComponent(typeof(Camera))]
public class FollowCamera : MonoBehaviour {
	private const float MAX_CAMERA_SPEED = 100000f; /// In theory, there should be no upper limit, because the game should run fine with constant infinities. But in practice it certainly wouldn’t.

	public MBucket parameters { get; private set; }
	public CameraParams camp = CameraParams.Default;
	public Vector2 obliqueness;

	private Transform m_xfm;
	private Camera m_cam;
	private CameraShake m_camshake = new CameraShake();
	private string m_strCampPrev;
	/// <summary>
	/// A value of -1 means unread, which forces the next version check to load the bucket.
	/// </summary>
	private int m_versionCamp;
	/// <summary>
	/// This is the position before shake, and each update starts from it so shake offsets never
	/// feed into the spring.
	/// </summary>
	private Vector3 m_posBaseLast;
	private Vector3 m_posLast;
	private Vector3 m_v;
	private bool m_fHadInterest;
	private float m_xInterest;
	private float m_uInterest;
	private bool m_fSuppressTeleportDueToInterest;
	private bool m_fCut;
	private float m_dXTargetLast;
	private float m_yCameraWaa;

	public void Cut() {
		m_fCut = true;
	}

	public void CutImmediate() {
		m_fCut = true;
		UpdatePosition();
	}

	/// <summary>
	/// The bucket is looked up again, with camp reset to defaults, when the level's camera name
	/// changes or fForce is set. After that, camp is re-read only when the bucket's version
	/// changes, and with no bucket camp keeps its defaults.
	/// </summary>
	private void AutoConfigure(bool fForce) {
		string strCamp;
		if (Waa.instance != null && Waa.instance.waa != null) {
			strCamp = Waa.instance.waa.GetString("camera");
			m_yCameraWaa = Waa.instance.waa.GetFloat("cameraheight", 0f);
		} else {
			strCamp = null;
			m_yCameraWaa = 0f;
		}

		if (strCamp != m_strCampPrev || fForce) {
			m_strCampPrev = strCamp;
			m_versionCamp = -1;
			parameters = MCamera.BucketLookup(strCamp);

			camp = CameraParams.Default;
		}
		if (parameters == null) {
			return;
		}
		if (m_versionCamp == parameters.version) {
			return;
		}
		m_versionCamp = parameters.version;
		camp.Read(parameters);
	}

	private void Awake() {
		m_xfm = transform;
		m_cam = GetComponent<Camera>();
		AutoConfigure(true);
	}

	private void Start() {
		m_posBaseLast = m_xfm.position;
		m_posLast = m_posBaseLast;
	}

	private void LateUpdate() {
		// A pending cut still runs while the world clock is paused.
		if (!m_fCut && ClockState.IsPaused(Clock.World)) {
			return;
		}
		AutoConfigure(false);
		UpdatePosition();
	}

	private void UpdatePosition() {
		float dt = ClockState.Dt(Clock.World);

		Vector3 posCurrent = m_posBaseLast;

		Vector3 posTarget = posCurrent;

		Waa waa = Waa.instance;
		float xLeftEdgeWaa = waa != null ? Waa.instance.leftEdge : 0f;
		float xRightEdgeWaa = waa != null ? Waa.instance.rightEdge : 1024f;

		Vector3 posDelta = -posCurrent;
		posDelta.x = 0f;
		float dDepth = Vector3.Dot(m_xfm.forward, posDelta);
		float xLeftBound = xLeftEdgeWaa - camp.edgeSlop;
		float xRightBound = xRightEdgeWaa + camp.edgeSlop;
		float dXSideSize = 0f;
		// This is half the visible width at the depth of the y=0, z=0 line. For example, fov 60,
		// aspect 1.5 and depth 1000 give about 866, and the bounds shrink by it so the screen
		// edges stay within the level edges plus edgeSlop.
		dXSideSize = Mathf.Tan(m_cam.fieldOfView * Mathf.Deg2Rad * 0.5f)*m_cam.aspect * dDepth;
		{
			// Shifts the projection centre by obliqueness without moving the camera, and is
			// rewritten every update.
			Matrix4x4 matProjection = m_cam.projectionMatrix;
			matProjection[0, 2] = obliqueness.x;
			matProjection[1, 2] = obliqueness.y;
			m_cam.projectionMatrix = matProjection;
		}
		xLeftBound += dXSideSize;
		xRightBound -= dXSideSize;

		float zPlayer = 0f;
		// If the level is narrower than the view, the bounds cross and the else branch centres the
		// view instead.
		if (camp.followX && xLeftBound < xRightBound) {
			float xMiddle = posCurrent.x;
			float xPlayer = xMiddle;
			bool fHavePlayer = false;
			Element elePlayer = null;
			if (PlayerController.instance != null) {
				Transform playerxfm = PlayerController.instance.transform;
				elePlayer = playerxfm.GetComponentInParent<Element>();
				xPlayer = playerxfm.position.x;
				if (elePlayer == null || elePlayer.element == null || elePlayer.element.interesting) {
					xMiddle = xPlayer;
					zPlayer = playerxfm.position.z;
					fHavePlayer = true;
				}
			}
			if (waa != null && waa.hidePlayer || Controls.isPlayerInputDisabled) {
				fHavePlayer = false;
			}

			bool fNudgedTowardInterestTarget = false;
			Vector3 posInterest;
			if (waa != null && waa.FGetNearestInterestPosition(xPlayer, elePlayer, out posInterest)) {
				float xDelta = posInterest.x - xMiddle;
				float xSlackInterest = dXSideSize*2f*camp.interestSlack;
				// Interest counts only within interestSlack of the full view width, or always when
				// there is no usable player. With a player the target is halfway, so player 100
				// and interest 300 give 200.
				if (Mathf.Abs(xDelta) < xSlackInterest || !fHavePlayer) {
					if (fHavePlayer) {
						xDelta *= 0.5f;
					}
					float xTarget = Mathf.Clamp(xMiddle + xDelta, xLeftBound, xRightBound);
					// m_xInterest moves at most interestSpeed*dt per update, and snaps on a cut or
					// on fresh interest.
					if (!m_fCut && m_fHadInterest) {
						float dXInterest = xTarget - m_xInterest;
						float dXMax = camp.interestSpeed*dt;
						if (Mathf.Abs(dXInterest) < dXMax) {
							m_xInterest = xTarget;
						} else {
							m_xInterest += dXMax*Mathf.Sign(dXInterest);
						}
					} else {
						m_xInterest = xTarget;
					}
					fNudgedTowardInterestTarget = true;
				}
			}

			// The blend weight ramps over interestTime seconds, so 0.5 s at dt 0.02 takes 25
			// updates.
			if (m_fCut || camp.interestTime < 0.000001f) {
				m_uInterest = (fNudgedTowardInterestTarget ? 1f : 0f);
			} else if (fNudgedTowardInterestTarget) {
				m_uInterest = Mathf.Min(1f, m_uInterest + dt/camp.interestTime);
			} else {
				m_uInterest = Mathf.Max(0f, m_uInterest - dt/camp.interestTime);
			}
			if (fNudgedTowardInterestTarget) {
				m_fHadInterest = true;
			} else if (m_uInterest < 0.00000001f) {
				m_fHadInterest = false;
			}

			bool fRetry = m_fCut;
			// A cut with cutsPreserveOffset starts from the previous update's camera-to-player
			// offset. A first pass whose target lies beyond teleportRange is rerun the same way,
			// so at most two passes run.
			for (int cIter = 0; cIter < 2; cIter++) {
				if (fRetry && camp.cutsPreserveOffset) {
					m_fCut = false;
					posCurrent.x = xMiddle + m_dXTargetLast;
				}

				float dXTarget = xMiddle - posCurrent.x;
				if (!m_fCut) {
					// This is a dead zone of middleSlack half-widths: with half-width 866 and
					// slack 0.25, a player 300 ahead moves the target 83.5. A cut skips the dead
					// zone and centres on the player.
					if (dXTarget < -dXSideSize*camp.middleSlack) {
						dXTarget += dXSideSize*camp.middleSlack;
					} else if (dXTarget > dXSideSize*camp.middleSlack) {
						dXTarget -= dXSideSize*camp.middleSlack;
					} else {
						dXTarget = 0f;
					}
				}
				float xTargetNormal = Mathf.Clamp(posCurrent.x + dXTarget, xLeftBound, xRightBound);

				posTarget.x = Mathf.Lerp(xTargetNormal, m_xInterest, m_uInterest);

				if (camp.cutsPreserveOffset && !m_fSuppressTeleportDueToInterest
						&& Mathf.Abs(posTarget.x - posCurrent.x) > camp.teleportRange) {
					fRetry = true;
				} else {
					break;
				}
			}
			m_dXTargetLast = posCurrent.x - xMiddle;
		} else {
			Element elePlayer = null;
			if (PlayerController.instance != null) {
				Transform playerxfm = PlayerController.instance.transform;
				elePlayer = playerxfm.GetComponentInParent<Element>();
				if (elePlayer == null || elePlayer.element == null || elePlayer.element.GetBool("interesting")) {
					zPlayer = playerxfm.position.z;
				}
			}
			posTarget.x = (xLeftBound + xRightBound)*0.5f;
		}

		{
			// The corner ray is taken at the tilt alone, so roll doesn't change placement. The
			// camera is set back along the bottom-left screen ray from (x - xSideT, 0, 0) by the
			// distance whose x travel is xSideT. xSideT is 256 at 4:3 and about 341 at 16:9.
			Vector3 eulersOrig = new Vector3(camp.tilt, 0f, 0f);
			m_xfm.eulerAngles = eulersOrig;
			Ray rayOrig = m_cam.ScreenPointToRay(Vector3.zero);
			m_xfm.eulerAngles = eulersOrig.WithZ(camp.roll);
			float xSideT = 512f * m_cam.aspect / 1.33333f * 0.5f;
			float dDepthT = xSideT / Mathf.Abs(rayOrig.direction.x);
			posTarget = new Vector3(posTarget.x - xSideT, 0f, 0f) - rayOrig.direction*dDepthT;
			posTarget.y += m_yCameraWaa + camp.yOffset;
		}

		if (camp.followZ) {
			float zTarget = posTarget.z + zPlayer - camp.followZOffset;
			// This is a dead band: slack 50, last z 0 and zTarget 80 give 30.
			if (camp.followZSlack > 0f) {
				float dZTarget = zTarget - m_posBaseLast.z;
				if (dZTarget > camp.followZSlack) {
					zTarget = m_posBaseLast.z + (dZTarget - camp.followZSlack);
				} else if (dZTarget < -camp.followZSlack) {
					zTarget = m_posBaseLast.z + (dZTarget + camp.followZSlack);
				} else {
					zTarget = m_posBaseLast.z;
				}
			}
			float dZTargetToPos = zTarget - posTarget.z;
			// Unless followZUnclamped is set, z only moves toward +z from the ray-based position.
			if (!camp.followZUnclamped) {
				dZTargetToPos = Mathf.Max(0f, dZTargetToPos);
			}
			posTarget.z += dZTargetToPos;
		}

		Vector3 posNext;
		float dTeleport = camp.teleportRange;
		// Once interest is active, teleports stay off until the target comes within 80% of
		// teleportRange, which gives a hysteresis band.
		if (m_fHadInterest) {
			m_fSuppressTeleportDueToInterest = true;
		} else if (m_fSuppressTeleportDueToInterest && Mathf.Abs(posTarget.x - posCurrent.x) < dTeleport*0.8f) {
			m_fSuppressTeleportDueToInterest = false;
		}
		// Cuts and far jumps snap to the target and zero the velocity.
		if (m_fCut
			|| !m_fSuppressTeleportDueToInterest && (posTarget - posCurrent).magnitude > dTeleport)
		{
			m_fCut = false;
			posNext = posTarget;
			m_v = Vector3.zero;
		} else {
			float wSpring = Mathf.Sqrt(camp.moveSpring) * 2f; /// 2 is the critical damping coefficient.
			// The spring damping is 2√k, so a moveSpring of 16 gives 8.
			Vector3 acc = (posTarget - posCurrent)*camp.moveSpring - m_v*wSpring;
			m_v += acc*dt;
			m_v = Vector3.ClampMagnitude(m_v, MAX_CAMERA_SPEED);

			var vDelta = m_v * dt;
			float dDelta = vDelta.magnitude;
			var posDeltaDelta = posTarget - posCurrent;
			float dDeltaDelta = posDeltaDelta.magnitude;
			// A step longer than the remaining distance lands on the target instead of
			// overshooting.
			if (dDelta > dDeltaDelta) {
				posNext = posTarget;
			} else {
				posNext = posCurrent + vDelta;
			}
		}
		m_posBaseLast = posNext;

		// Shake is added to the shown position only.
		Vector3 dposShake = m_camshake.DposUpdateShake();
		m_posLast = m_posBaseLast + dposShake;

		m_xfm.position = m_posLast;
	}
}
