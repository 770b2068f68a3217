// Stand-in for UnityEngine's Camera: settings kept and the engine's projection math for turning
// points between world, viewport and screen; nothing is rendered.
using System.Collections.Generic;

namespace UnityEngine
{
	public enum CameraClearFlags
	{
		Skybox = 1,
		SolidColor = 2,
	}

	public class Camera : Behaviour
	{
		static readonly List<Camera> s_rgcam = new List<Camera>();

		bool m_fCustomProjection;
		Matrix4x4 m_matProjection;

		public Camera()
		{
			s_rgcam.Add(this);
		}

		// The first live, enabled camera tagged "MainCamera".
		public static Camera main
		{
			get
			{
				s_rgcam.RemoveAll(cam => cam == null);
				foreach (Camera cam in s_rgcam)
				{
					if (cam.isActiveAndEnabled && cam.CompareTag("MainCamera"))
						return cam;
				}
				return null;
			}
		}

		public bool orthographic { get; set; }
		public float orthographicSize { get; set; } = 5f;
		public float fieldOfView { get; set; } = 60f;
		public float nearClipPlane { get; set; } = 0.3f;
		public float farClipPlane { get; set; } = 1000f;
		public int cullingMask { get; set; } = -1;
		public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
		public Color backgroundColor { get; set; } = new Color(0.192f, 0.302f, 0.475f, 0f);
		public RenderTexture targetTexture { get; set; }

		// The part of the target drawn to, in 0..1 of its size.
		public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);

		public Rect pixelRect
		{
			get
			{
				float dx = targetTexture != null ? targetTexture.width : Screen.width;
				float dy = targetTexture != null ? targetTexture.height : Screen.height;
				return new Rect(rect.x * dx, rect.y * dy, rect.width * dx, rect.height * dy);
			}
		}

		// Follows the pixel size.
		public float aspect
		{
			get
			{
				Rect rc = pixelRect;
				return rc.height > 0f ? rc.width / rc.height : 1f;
			}
		}

		public Matrix4x4 projectionMatrix
		{
			get
			{
				if (m_fCustomProjection)
					return m_matProjection;
				if (orthographic)
				{
					float dy = orthographicSize, dx = orthographicSize * aspect;
					return Matrix4x4.Ortho(-dx, dx, -dy, dy, nearClipPlane, farClipPlane);
				}
				return Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane);
			}
			set
			{
				m_matProjection = value;
				m_fCustomProjection = true;
			}
		}

		// Camera space looks down -z, as in the engine.
		public Matrix4x4 worldToCameraMatrix
		{
			get
			{
				Matrix4x4 matFlip = Matrix4x4.Scale(new Vector3(1f, 1f, -1f));
				return matFlip * Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;
			}
		}

		public Matrix4x4 cameraToWorldMatrix { get { return worldToCameraMatrix.inverse; } }

		public Vector3 WorldToViewportPoint(Vector3 position)
		{
			Vector3 posView = worldToCameraMatrix.MultiplyPoint3x4(position);
			Vector4 posClip = projectionMatrix * new Vector4(posView.x, posView.y, posView.z, 1f);
			float w = posClip.w != 0f ? posClip.w : 1f;
			return new Vector3((posClip.x / w + 1f) * 0.5f, (posClip.y / w + 1f) * 0.5f, -posView.z);
		}

		public Vector3 WorldToScreenPoint(Vector3 position)
		{
			return ViewportToScreenPoint(WorldToViewportPoint(position));
		}

		public Vector3 ViewportToScreenPoint(Vector3 position)
		{
			Rect rc = pixelRect;
			return new Vector3(rc.x + position.x * rc.width, rc.y + position.y * rc.height, position.z);
		}

		public Vector3 ScreenToViewportPoint(Vector3 position)
		{
			Rect rc = pixelRect;
			return new Vector3((position.x - rc.x) / rc.width, (position.y - rc.y) / rc.height, position.z);
		}

		// The ray from the near plane through the point, in world space.
		public Ray ViewportPointToRay(Vector3 position)
		{
			Vector3 posNear, posFar;
			ViewLine(position, out posNear, out posFar);
			Matrix4x4 mat = cameraToWorldMatrix;
			Vector3 posNearWorld = mat.MultiplyPoint3x4(posNear);
			return new Ray(posNearWorld, mat.MultiplyPoint3x4(posFar) - posNearWorld);
		}

		public Ray ScreenPointToRay(Vector3 position)
		{
			return ViewportPointToRay(ScreenToViewportPoint(position));
		}

		// The points of the near and far planes under a viewport point, in camera space.
		void ViewLine(Vector3 posViewport, out Vector3 posNear, out Vector3 posFar)
		{
			Matrix4x4 matInv = projectionMatrix.inverse;
			float x = posViewport.x * 2f - 1f, y = posViewport.y * 2f - 1f;
			posNear = matInv.MultiplyPoint(new Vector3(x, y, -1f));
			posFar = matInv.MultiplyPoint(new Vector3(x, y, 1f));
		}

		// Nothing is drawn.
		public void Render()
		{
		}
	}
}
