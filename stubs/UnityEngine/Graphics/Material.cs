// Stand-in for UnityEngine's Material, MaterialPropertyBlock and Shader: keyed stores of shader
// values; nothing is drawn.
using System.Collections.Generic;

namespace UnityEngine
{
	public sealed class Shader : Object
	{
		static readonly Dictionary<string, Shader> s_mpStrShader = new Dictionary<string, Shader>();

		public Shader()
		{
		}

		// One shader object per name, made on first request.
		public static Shader Find(string name)
		{
			// Unlike Unity, whose Find gives null when no shader has that name, this stub makes
			// and caches a shader for any name, so every lookup succeeds.
			Shader shader;
			if (!s_mpStrShader.TryGetValue(name, out shader))
			{
				shader = new Shader();
				shader.name = name;
				s_mpStrShader[name] = shader;
			}
			return shader;
		}
	}

	// The values shared by Material and MaterialPropertyBlock.
	internal class ShaderValues
	{
		internal readonly Dictionary<string, float> m_mpFloat = new Dictionary<string, float>();
		internal readonly Dictionary<string, Vector4> m_mpVector = new Dictionary<string, Vector4>();
		internal readonly Dictionary<string, Color> m_mpColor = new Dictionary<string, Color>();
		internal readonly Dictionary<string, Texture> m_mpTexture = new Dictionary<string, Texture>();
		internal readonly Dictionary<string, Matrix4x4> m_mpMatrix = new Dictionary<string, Matrix4x4>();

		internal bool isEmpty
		{
			get { return m_mpFloat.Count + m_mpVector.Count + m_mpColor.Count + m_mpTexture.Count + m_mpMatrix.Count == 0; }
		}

		internal bool Has(string name)
		{
			return m_mpFloat.ContainsKey(name) || m_mpVector.ContainsKey(name) || m_mpColor.ContainsKey(name)
				|| m_mpTexture.ContainsKey(name) || m_mpMatrix.ContainsKey(name);
		}

		internal void Clear()
		{
			m_mpFloat.Clear();
			m_mpVector.Clear();
			m_mpColor.Clear();
			m_mpTexture.Clear();
			m_mpMatrix.Clear();
		}

		internal void CopyFrom(ShaderValues other)
		{
			Clear();
			foreach (var kv in other.m_mpFloat)
				m_mpFloat[kv.Key] = kv.Value;
			foreach (var kv in other.m_mpVector)
				m_mpVector[kv.Key] = kv.Value;
			foreach (var kv in other.m_mpColor)
				m_mpColor[kv.Key] = kv.Value;
			foreach (var kv in other.m_mpTexture)
				m_mpTexture[kv.Key] = kv.Value;
			foreach (var kv in other.m_mpMatrix)
				m_mpMatrix[kv.Key] = kv.Value;
		}

		internal static T Get<T>(Dictionary<string, T> mp, string name, T tDefault)
		{
			T t;
			return mp.TryGetValue(name, out t) ? t : tDefault;
		}
	}

	public class Material : Object
	{
		internal readonly ShaderValues m_vals = new ShaderValues();

		public Material()
		{
		}

		public Material(Shader shader)
		{
			this.shader = shader;
		}

		public Material(Material source)
		{
			shader = source.shader;
			name = source.name;
			m_vals.CopyFrom(source.m_vals);
		}

		public Shader shader { get; set; }

		public Texture mainTexture
		{
			get { return GetTexture("_MainTex"); }
			set { SetTexture("_MainTex", value); }
		}

		public Vector2 mainTextureOffset
		{
			get { return GetTextureOffset("_MainTex"); }
			set { SetTextureOffset("_MainTex", value); }
		}

		public Vector2 mainTextureScale
		{
			get { return GetTextureScale("_MainTex"); }
			set { SetTextureScale("_MainTex", value); }
		}

		public Color color
		{
			get { return GetColor("_Color"); }
			set { SetColor("_Color", value); }
		}

		// Without shader sources, a material has the properties that were set on it.
		public bool HasProperty(string name) { return m_vals.Has(name); }

		public void SetFloat(string name, float value) { m_vals.m_mpFloat[name] = value; }
		public void SetColor(string name, Color value) { m_vals.m_mpColor[name] = value; }
		public Color GetColor(string name) { return ShaderValues.Get(m_vals.m_mpColor, name, new Color(0f, 0f, 0f, 0f)); }
		public void SetVector(string name, Vector4 value) { m_vals.m_mpVector[name] = value; }
		public void SetTexture(string name, Texture value) { m_vals.m_mpTexture[name] = value; }
		public Texture GetTexture(string name) { return ShaderValues.Get(m_vals.m_mpTexture, name, null); }
		public void SetMatrix(string name, Matrix4x4 value) { m_vals.m_mpMatrix[name] = value; }

		// Texture scale and offset live in the "<name>_ST" vector, as in the engine.
		public void SetTextureOffset(string name, Vector2 value)
		{
			Vector4 v = GetST(name);
			m_vals.m_mpVector[name + "_ST"] = new Vector4(v.x, v.y, value.x, value.y);
		}

		public void SetTextureScale(string name, Vector2 value)
		{
			Vector4 v = GetST(name);
			m_vals.m_mpVector[name + "_ST"] = new Vector4(value.x, value.y, v.z, v.w);
		}

		public Vector2 GetTextureOffset(string name)
		{
			Vector4 v = GetST(name);
			return new Vector2(v.z, v.w);
		}

		public Vector2 GetTextureScale(string name)
		{
			Vector4 v = GetST(name);
			return new Vector2(v.x, v.y);
		}

		Vector4 GetST(string name)
		{
			return ShaderValues.Get(m_vals.m_mpVector, name + "_ST", new Vector4(1f, 1f, 0f, 0f));
		}

		// Nothing is drawn; a pass is always ready.
		public bool SetPass(int pass)
		{
			return true;
		}
	}

	public sealed class MaterialPropertyBlock
	{
		internal readonly ShaderValues m_vals = new ShaderValues();

		public bool isEmpty { get { return m_vals.isEmpty; } }

		public void Clear() { m_vals.Clear(); }

		public void SetFloat(string name, float value) { m_vals.m_mpFloat[name] = value; }
		public void SetColor(string name, Color value) { m_vals.m_mpColor[name] = value; }
		public Color GetColor(string name) { return ShaderValues.Get(m_vals.m_mpColor, name, new Color(0f, 0f, 0f, 0f)); }
		public void SetVector(string name, Vector4 value) { m_vals.m_mpVector[name] = value; }
		public void SetTexture(string name, Texture value) { m_vals.m_mpTexture[name] = value; }
	}
}
