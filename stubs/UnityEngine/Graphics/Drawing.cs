// Stand-in for UnityEngine's immediate drawing (GL, Graphics, Gizmos): the calls are accepted and
// nothing is drawn.
namespace UnityEngine
{
	public static class GL
	{
		public const int QUADS = 7;

		public static void Begin(int mode) { }
		public static void End() { }
		public static void Flush() { }
		public static void PushMatrix() { }
		public static void PopMatrix() { }
		public static void LoadPixelMatrix(float left, float right, float bottom, float top) { }
		public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor) { }
		public static void Vertex(Vector3 v) { }
		public static void Vertex3(float x, float y, float z) { }
		public static void TexCoord(Vector3 v) { }
		public static void TexCoord2(float x, float y) { }
	}

	public static class Graphics
	{
		/// <summary>
		/// Blit leaves dest unchanged here; in Unity it copies source into dest, through the
		/// material's shader when one is given.
		/// </summary>
		public static void Blit(Texture source, RenderTexture dest) { }
		public static void Blit(Texture source, RenderTexture dest, Material mat) { }
	}

	public static class Gizmos
	{
		public static Color color { get; set; } = Color.white;

		public static void DrawLine(Vector3 from, Vector3 to) { }
		public static void DrawWireCube(Vector3 center, Vector3 size) { }
		public static void DrawWireSphere(Vector3 center, float radius) { }
		public static void DrawSphere(Vector3 center, float radius) { }
	}
}
