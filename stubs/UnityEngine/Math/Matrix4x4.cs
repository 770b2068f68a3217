// Stand-in for UnityEngine's Matrix4x4: a 4x4 float matrix (mRC = row R, column C), column vectors,
// with the engine's formulas.
using System;

namespace UnityEngine
{
	[Serializable]
	public struct Matrix4x4 : IEquatable<Matrix4x4>
	{
		public float m00, m10, m20, m30;
		public float m01, m11, m21, m31;
		public float m02, m12, m22, m32;
		public float m03, m13, m23, m33;

		public float this[int nRow, int nCol]
		{
			get { return this[nRow + nCol * 4]; }
			set { this[nRow + nCol * 4] = value; }
		}

		// Index in column order, as the engine stores it.
		public float this[int i]
		{
			get
			{
				switch (i)
				{
					case 0: return m00;
					case 1: return m10;
					case 2: return m20;
					case 3: return m30;
					case 4: return m01;
					case 5: return m11;
					case 6: return m21;
					case 7: return m31;
					case 8: return m02;
					case 9: return m12;
					case 10: return m22;
					case 11: return m32;
					case 12: return m03;
					case 13: return m13;
					case 14: return m23;
					case 15: return m33;
					default: throw new IndexOutOfRangeException("Invalid matrix index!");
				}
			}
			set
			{
				switch (i)
				{
					case 0: m00 = value; break;
					case 1: m10 = value; break;
					case 2: m20 = value; break;
					case 3: m30 = value; break;
					case 4: m01 = value; break;
					case 5: m11 = value; break;
					case 6: m21 = value; break;
					case 7: m31 = value; break;
					case 8: m02 = value; break;
					case 9: m12 = value; break;
					case 10: m22 = value; break;
					case 11: m32 = value; break;
					case 12: m03 = value; break;
					case 13: m13 = value; break;
					case 14: m23 = value; break;
					case 15: m33 = value; break;
					default: throw new IndexOutOfRangeException("Invalid matrix index!");
				}
			}
		}

		public static Matrix4x4 zero { get { return new Matrix4x4(); } }

		public static Matrix4x4 identity
		{
			get
			{
				Matrix4x4 m = new Matrix4x4();
				m.m00 = m.m11 = m.m22 = m.m33 = 1f;
				return m;
			}
		}

		public Vector4 GetColumn(int i) { return new Vector4(this[0, i], this[1, i], this[2, i], this[3, i]); }

		public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b)
		{
			Matrix4x4 m = new Matrix4x4();
			for (int r = 0; r < 4; r++)
			{
				for (int c = 0; c < 4; c++)
					m[r, c] = a[r, 0] * b[0, c] + a[r, 1] * b[1, c] + a[r, 2] * b[2, c] + a[r, 3] * b[3, c];
			}
			return m;
		}

		public static Vector4 operator *(Matrix4x4 m, Vector4 v)
		{
			return new Vector4(
				m.m00 * v.x + m.m01 * v.y + m.m02 * v.z + m.m03 * v.w,
				m.m10 * v.x + m.m11 * v.y + m.m12 * v.z + m.m13 * v.w,
				m.m20 * v.x + m.m21 * v.y + m.m22 * v.z + m.m23 * v.w,
				m.m30 * v.x + m.m31 * v.y + m.m32 * v.z + m.m33 * v.w);
		}

		// Full projective transform of a point (divides by w).
		public Vector3 MultiplyPoint(Vector3 v)
		{
			Vector3 r = MultiplyPoint3x4(v);
			float w = m30 * v.x + m31 * v.y + m32 * v.z + m33;
			// A w of exactly zero returns the undivided point in this stub, unlike Unity, which
			// always multiplies by 1/w and so gives infinite or NaN components.
			if (w == 0f || w == 1f)
				return r;
			return r / w;
		}

		public Vector3 MultiplyPoint3x4(Vector3 v)
		{
			return new Vector3(
				m00 * v.x + m01 * v.y + m02 * v.z + m03,
				m10 * v.x + m11 * v.y + m12 * v.z + m13,
				m20 * v.x + m21 * v.y + m22 * v.z + m23);
		}

		public static Matrix4x4 Scale(Vector3 v)
		{
			Matrix4x4 m = new Matrix4x4();
			m.m00 = v.x;
			m.m11 = v.y;
			m.m22 = v.z;
			m.m33 = 1f;
			return m;
		}

		public static Matrix4x4 Rotate(Quaternion q)
		{
			float x = q.x, y = q.y, z = q.z, w = q.w;
			Matrix4x4 m = identity;
			m.m00 = 1f - 2f * (y * y + z * z);
			m.m01 = 2f * (x * y - z * w);
			m.m02 = 2f * (x * z + y * w);
			m.m10 = 2f * (x * y + z * w);
			m.m11 = 1f - 2f * (x * x + z * z);
			m.m12 = 2f * (y * z - x * w);
			m.m20 = 2f * (x * z - y * w);
			m.m21 = 2f * (y * z + x * w);
			m.m22 = 1f - 2f * (x * x + y * y);
			return m;
		}

		public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s)
		{
			Matrix4x4 m = Rotate(q);
			m.m00 *= s.x; m.m10 *= s.x; m.m20 *= s.x;
			m.m01 *= s.y; m.m11 *= s.y; m.m21 *= s.y;
			m.m02 *= s.z; m.m12 *= s.z; m.m22 *= s.z;
			m.m03 = pos.x;
			m.m13 = pos.y;
			m.m23 = pos.z;
			return m;
		}

		public static Matrix4x4 Ortho(float fLeft, float fRight, float fBottom, float fTop, float fNear, float fFar)
		{
			Matrix4x4 m = identity;
			m.m00 = 2f / (fRight - fLeft);
			m.m11 = 2f / (fTop - fBottom);
			m.m22 = -2f / (fFar - fNear);
			m.m03 = -(fRight + fLeft) / (fRight - fLeft);
			m.m13 = -(fTop + fBottom) / (fTop - fBottom);
			m.m23 = -(fFar + fNear) / (fFar - fNear);
			return m;
		}

		public static Matrix4x4 Perspective(float fFov, float fAspect, float fNear, float fFar)
		{
			float f = 1f / (float)Math.Tan(fFov * Mathf.Deg2Rad * 0.5f);
			Matrix4x4 m = new Matrix4x4();
			m.m00 = f / fAspect;
			m.m11 = f;
			m.m22 = (fFar + fNear) / (fNear - fFar);
			m.m23 = 2f * fFar * fNear / (fNear - fFar);
			m.m32 = -1f;
			return m;
		}

		public Matrix4x4 inverse { get { return Inverse(this); } }

		// General inverse by cofactors; a singular matrix gives zero, as in the engine.
		public static Matrix4x4 Inverse(Matrix4x4 a)
		{
			float s0 = a.m00 * a.m11 - a.m10 * a.m01, s1 = a.m00 * a.m12 - a.m10 * a.m02, s2 = a.m00 * a.m13 - a.m10 * a.m03;
			float s3 = a.m01 * a.m12 - a.m11 * a.m02, s4 = a.m01 * a.m13 - a.m11 * a.m03, s5 = a.m02 * a.m13 - a.m12 * a.m03;
			float c5 = a.m22 * a.m33 - a.m32 * a.m23, c4 = a.m21 * a.m33 - a.m31 * a.m23, c3 = a.m21 * a.m32 - a.m31 * a.m22;
			float c2 = a.m20 * a.m33 - a.m30 * a.m23, c1 = a.m20 * a.m32 - a.m30 * a.m22, c0 = a.m20 * a.m31 - a.m30 * a.m21;
			float fDet = s0 * c5 - s1 * c4 + s2 * c3 + s3 * c2 - s4 * c1 + s5 * c0;
			if (fDet == 0f)
				return zero;
			float f = 1f / fDet;
			Matrix4x4 m = new Matrix4x4();
			m.m00 = (a.m11 * c5 - a.m12 * c4 + a.m13 * c3) * f;
			m.m01 = (-a.m01 * c5 + a.m02 * c4 - a.m03 * c3) * f;
			m.m02 = (a.m31 * s5 - a.m32 * s4 + a.m33 * s3) * f;
			m.m03 = (-a.m21 * s5 + a.m22 * s4 - a.m23 * s3) * f;
			m.m10 = (-a.m10 * c5 + a.m12 * c2 - a.m13 * c1) * f;
			m.m11 = (a.m00 * c5 - a.m02 * c2 + a.m03 * c1) * f;
			m.m12 = (-a.m30 * s5 + a.m32 * s2 - a.m33 * s1) * f;
			m.m13 = (a.m20 * s5 - a.m22 * s2 + a.m23 * s1) * f;
			m.m20 = (a.m10 * c4 - a.m11 * c2 + a.m13 * c0) * f;
			m.m21 = (-a.m00 * c4 + a.m01 * c2 - a.m03 * c0) * f;
			m.m22 = (a.m30 * s4 - a.m31 * s2 + a.m33 * s0) * f;
			m.m23 = (-a.m20 * s4 + a.m21 * s2 - a.m23 * s0) * f;
			m.m30 = (-a.m10 * c3 + a.m11 * c1 - a.m12 * c0) * f;
			m.m31 = (a.m00 * c3 - a.m01 * c1 + a.m02 * c0) * f;
			m.m32 = (-a.m30 * s3 + a.m31 * s1 - a.m32 * s0) * f;
			m.m33 = (a.m20 * s3 - a.m21 * s1 + a.m22 * s0) * f;
			return m;
		}

		public bool Equals(Matrix4x4 other)
		{
			for (int i = 0; i < 16; i++)
			{
				if (!this[i].Equals(other[i]))
					return false;
			}
			return true;
		}

		public override bool Equals(object other) { return other is Matrix4x4 && Equals((Matrix4x4)other); }
		public override int GetHashCode() { return GetColumn(0).GetHashCode() ^ (GetColumn(1).GetHashCode() << 2) ^ (GetColumn(2).GetHashCode() >> 2) ^ (GetColumn(3).GetHashCode() >> 1); }
	}
}
