// Stand-in for UnityEngine's textures (Texture, Texture2D, RenderTexture and their settings):
// sizes and settings are kept; no pixels are drawn.
namespace UnityEngine
{
	public enum TextureWrapMode
	{
		Repeat = 0,
		Clamp = 1,
	}

	public enum RenderTextureFormat
	{
		ARGB32 = 0,
		RGB565 = 4,
		ARGB4444 = 5,
		ARGB1555 = 6,
		Default = 7,
		RGFloat = 12,
		R8 = 16,
		BGRA32 = 20,
		RG32 = 23,
		R16 = 28,
	}

	public enum RenderTextureReadWrite
	{
		Linear = 1,
	}

	public class Texture : Object
	{
		internal int m_dx;
		internal int m_dy;

		public int width { get { return m_dx; } }
		public int height { get { return m_dy; } }
		public TextureWrapMode wrapMode { get; set; }
	}

	public class Texture2D : Texture
	{
		// A blank placeholder: a small empty texture.
		public Texture2D() : this(4, 4)
		{
		}

		public Texture2D(int width, int height)
		{
			m_dx = width;
			m_dy = height;
		}
	}

	public struct RenderTextureDescriptor
	{
		public RenderTextureDescriptor(int width, int height) : this(width, height, RenderTextureFormat.Default, 0)
		{
		}

		public RenderTextureDescriptor(int width, int height, RenderTextureFormat colorFormat, int depthBufferBits)
		{
			this.width = width;
			this.height = height;
			this.colorFormat = colorFormat;
			this.depthBufferBits = depthBufferBits;
			msaaSamples = 1;
			useMipMap = false;
			autoGenerateMips = true;
		}

		public int width { get; set; }
		public int height { get; set; }
		public RenderTextureFormat colorFormat { get; set; }
		public int depthBufferBits { get; set; }
		public int msaaSamples { get; set; }
		public bool useMipMap { get; set; }
		public bool autoGenerateMips { get; set; }
	}

	public class RenderTexture : Texture
	{
		bool m_fCreated;

		public RenderTexture() : this(4, 4, 0, RenderTextureFormat.Default)
		{
		}

		public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
			: this(new RenderTextureDescriptor(width, height, format, depth))
		{
		}

		/// <summary>
		/// The readWrite argument is dropped here; Unity uses it to choose between linear and sRGB
		/// color conversion.
		/// </summary>
		public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
			: this(width, height, depth, format)
		{
		}

		public RenderTexture(RenderTextureDescriptor desc)
		{
			m_dx = desc.width;
			m_dy = desc.height;
			format = desc.colorFormat;
			depth = desc.depthBufferBits;
			antiAliasing = desc.msaaSamples;
			useMipMap = desc.useMipMap;
			autoGenerateMips = desc.autoGenerateMips;
		}

		public RenderTextureFormat format { get; set; }
		public int depth { get; set; }
		public int antiAliasing { get; set; }
		public bool useMipMap { get; set; }
		public bool autoGenerateMips { get; set; }

		// The texture that rendering goes to; null is the screen.
		public static RenderTexture active { get; set; }

		public bool Create()
		{
			m_fCreated = true;
			return true;
		}

		public bool IsCreated()
		{
			return m_fCreated;
		}

		public void Release()
		{
			m_fCreated = false;
		}

		public void GenerateMips()
		{
		}

		public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format)
		{
			// Always a new texture here; Unity keeps a pool and may hand back one released earlier
			// with matching settings.
			RenderTexture rt = new RenderTexture(width, height, depthBuffer, format);
			rt.Create();
			return rt;
		}

		public static void ReleaseTemporary(RenderTexture temp)
		{
			if (temp != null)
				temp.Release();
		}
	}
}
