// Stand-in for UnityEngine's Quaternion: unit rotations with the engine's conventions
// (Euler angles in degrees, applied z, then x, then y).
using System;

namespace UnityEngine
{
	[Serializable]
	public struct Quaternion : IEquatable<Quaternion>
	{
		public float x;
		public float y;
		public float z;
		public float w;

		public Quaternion(float x, float y, float z, float w)
		{
			this.x = x;
			this.y = y;
			this.z = z;
			this.w = w;
		}

		public static Quaternion identity { get { return new Quaternion(0f, 0f, 0f, 1f); } }

		public Vector3 eulerAngles
		{
			get
			{
				// Undo R = Ry * Rx * Rz from the rotation matrix.
				Matrix4x4 m = Matrix4x4.Rotate(this);
				float fSinX = Mathf.Clamp(-m.m12, -1f, 1f);
				float fX = (float)Math.Asin(fSinX);
				float fY, fZ;
				if (Math.Abs(fSinX) < 0.99999f)
				{
					fY = (float)Math.Atan2(m.m02, m.m22);
					fZ = (float)Math.Atan2(m.m10, m.m11);
				}
				else
				{
					fY = (float)Math.Atan2(-m.m20, m.m00);
					fZ = 0f;
				}
				return new Vector3(Angle360(fX * Mathf.Rad2Deg), Angle360(fY * Mathf.Rad2Deg), Angle360(fZ * Mathf.Rad2Deg));
			}
			set
			{
				this = Euler(value);
			}
		}

		static float Angle360(float f)
		{
			f %= 360f;
			if (f < 0f)
				f += 360f;
			if (f >= 360f)
				f -= 360f;
			return f;
		}

		public static Quaternion Euler(float fX, float fY, float fZ)
		{
			return AngleAxis(fY, Vector3.up) * AngleAxis(fX, Vector3.right) * AngleAxis(fZ, Vector3.forward);
		}

		public static Quaternion Euler(Vector3 v)
		{
			return Euler(v.x, v.y, v.z);
		}

		public static Quaternion AngleAxis(float fAngle, Vector3 axis)
		{
			Vector3 n = axis.normalized;
			if (n.sqrMagnitude == 0f)
				return identity;
			float fHalf = fAngle * Mathf.Deg2Rad * 0.5f;
			float s = (float)Math.Sin(fHalf);
			return new Quaternion(n.x * s, n.y * s, n.z * s, (float)Math.Cos(fHalf));
		}

		public static Quaternion LookRotation(Vector3 forward, Vector3 upwards)
		{
			Vector3 vecZ = forward.normalized;
			// A zero forward gives identity here without any message, unlike Unity, which also
			// logs that the look rotation viewing vector is zero.
			if (vecZ.sqrMagnitude == 0f)
				return identity;
			Vector3 vecX = Vector3.Cross(upwards, vecZ).normalized;
			if (vecX.sqrMagnitude == 0f)
			{
				// Up lies along forward: pick any axis across it.
				vecX = Vector3.Cross(Math.Abs(vecZ.x) < 0.9f ? Vector3.right : Vector3.up, vecZ).normalized;
			}
			Vector3 vecY = Vector3.Cross(vecZ, vecX);
			return FromBasis(vecX, vecY, vecZ);
		}

		// The rotation whose matrix has the columns x, y, z.
		internal static Quaternion FromBasis(Vector3 vecX, Vector3 vecY, Vector3 vecZ)
		{
			float m00 = vecX.x, m10 = vecX.y, m20 = vecX.z;
			float m01 = vecY.x, m11 = vecY.y, m21 = vecY.z;
			float m02 = vecZ.x, m12 = vecZ.y, m22 = vecZ.z;
			float fTrace = m00 + m11 + m22;
			Quaternion q;
			if (fTrace > 0f)
			{
				float s = (float)Math.Sqrt(fTrace + 1f) * 2f;
				q = new Quaternion((m21 - m12) / s, (m02 - m20) / s, (m10 - m01) / s, 0.25f * s);
			}
			else if (m00 > m11 && m00 > m22)
			{
				float s = (float)Math.Sqrt(1f + m00 - m11 - m22) * 2f;
				q = new Quaternion(0.25f * s, (m01 + m10) / s, (m02 + m20) / s, (m21 - m12) / s);
			}
			else if (m11 > m22)
			{
				float s = (float)Math.Sqrt(1f + m11 - m00 - m22) * 2f;
				q = new Quaternion((m01 + m10) / s, 0.25f * s, (m12 + m21) / s, (m02 - m20) / s);
			}
			else
			{
				float s = (float)Math.Sqrt(1f + m22 - m00 - m11) * 2f;
				q = new Quaternion((m02 + m20) / s, (m12 + m21) / s, 0.25f * s, (m10 - m01) / s);
			}
			return Normalize(q);
		}

		public static Quaternion Inverse(Quaternion q)
		{
			return new Quaternion(-q.x, -q.y, -q.z, q.w);
		}

		public static Quaternion Normalize(Quaternion q)
		{
			float f = (float)Math.Sqrt(Dot(q, q));
			if (f < Mathf.Epsilon)
				return identity;
			return new Quaternion(q.x / f, q.y / f, q.z / f, q.w / f);
		}

		public static float Dot(Quaternion a, Quaternion b)
		{
			return a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;
		}

		public static Quaternion operator *(Quaternion a, Quaternion b)
		{
			return new Quaternion(
				a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
				a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
				a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
				a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
		}

		public static Vector3 operator *(Quaternion q, Vector3 v)
		{
			// v + 2w(u x v) + 2u x (u x v), u the vector part.
			Vector3 u = new Vector3(q.x, q.y, q.z);
			Vector3 t = Vector3.Cross(u, v) * 2f;
			return v + t * q.w + Vector3.Cross(u, t);
		}

		public bool Equals(Quaternion other) { return x.Equals(other.x) && y.Equals(other.y) && z.Equals(other.z) && w.Equals(other.w); }
		public override bool Equals(object other) { return other is Quaternion && Equals((Quaternion)other); }
		public override int GetHashCode() { return x.GetHashCode() ^ (y.GetHashCode() << 2) ^ (z.GetHashCode() >> 2) ^ (w.GetHashCode() >> 1); }

		public override string ToString()
		{
			return string.Format(System.Globalization.CultureInfo.InvariantCulture, "({0:F1}, {1:F1}, {2:F1}, {3:F1})", x, y, z, w);
		}
	}
}
