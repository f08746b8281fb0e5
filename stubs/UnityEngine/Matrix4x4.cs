// Stand-in for UnityEngine.Matrix4x4: a 4x4 transform matrix (fields mRowColumn) with TRS, a general inverse and products.
using System;

namespace UnityEngine
{
    public partial struct Matrix4x4
    {
        public float m00, m10, m20, m30;
        public float m01, m11, m21, m31;
        public float m02, m12, m22, m32;
        public float m03, m13, m23, m33;

        public static Matrix4x4 zero => default;

        public static Matrix4x4 identity => new Matrix4x4 { m00 = 1f, m11 = 1f, m22 = 1f, m33 = 1f };

        /// <summary>The element at the given row and column.</summary>
        public float this[int row, int column]
        {
            get
            {
                switch (row + column * 4)
                {
                    case 0: return m00; case 1: return m10; case 2: return m20; case 3: return m30;
                    case 4: return m01; case 5: return m11; case 6: return m21; case 7: return m31;
                    case 8: return m02; case 9: return m12; case 10: return m22; case 11: return m32;
                    case 12: return m03; case 13: return m13; case 14: return m23; case 15: return m33;
                    default: throw new IndexOutOfRangeException("Invalid matrix index!");
                }
            }
            set
            {
                switch (row + column * 4)
                {
                    case 0: m00 = value; break; case 1: m10 = value; break; case 2: m20 = value; break; case 3: m30 = value; break;
                    case 4: m01 = value; break; case 5: m11 = value; break; case 6: m21 = value; break; case 7: m31 = value; break;
                    case 8: m02 = value; break; case 9: m12 = value; break; case 10: m22 = value; break; case 11: m32 = value; break;
                    case 12: m03 = value; break; case 13: m13 = value; break; case 14: m23 = value; break; case 15: m33 = value; break;
                    default: throw new IndexOutOfRangeException("Invalid matrix index!");
                }
            }
        }

        /// <summary>The matrix that scales by s, then rotates by q, then moves by pos.</summary>
        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s)
        {
            Vector3 ax = q * Vector3.right * s.x;
            Vector3 ay = q * Vector3.up * s.y;
            Vector3 az = q * Vector3.forward * s.z;
            return new Matrix4x4
            {
                m00 = ax.x, m10 = ax.y, m20 = ax.z,
                m01 = ay.x, m11 = ay.y, m21 = ay.z,
                m02 = az.x, m12 = az.y, m22 = az.z,
                m03 = pos.x, m13 = pos.y, m23 = pos.z,
                m33 = 1f
            };
        }

        /// <summary>The general inverse; the zero matrix when this one cannot be inverted.</summary>
        public Matrix4x4 inverse
        {
            get
            {
                // Gauss-Jordan elimination with partial pivoting on row-major copies (element row * 4 + col).
                double[] m = new double[16];
                double[] r = new double[16];
                for (int i = 0; i < 16; i++)
                {
                    m[i] = this[i / 4, i % 4];
                    r[i] = i % 5 == 0 ? 1.0 : 0.0;
                }
                for (int col = 0; col < 4; col++)
                {
                    int pivot = col;
                    for (int row = col + 1; row < 4; row++)
                    {
                        if (Math.Abs(m[row * 4 + col]) > Math.Abs(m[pivot * 4 + col]))
                        {
                            pivot = row;
                        }
                    }
                    if (Math.Abs(m[pivot * 4 + col]) < 1e-30)
                    {
                        return zero;
                    }
                    if (pivot != col)
                    {
                        for (int k = 0; k < 4; k++)
                        {
                            (m[col * 4 + k], m[pivot * 4 + k]) = (m[pivot * 4 + k], m[col * 4 + k]);
                            (r[col * 4 + k], r[pivot * 4 + k]) = (r[pivot * 4 + k], r[col * 4 + k]);
                        }
                    }
                    double p = m[col * 4 + col];
                    for (int k = 0; k < 4; k++)
                    {
                        m[col * 4 + k] /= p;
                        r[col * 4 + k] /= p;
                    }
                    for (int row = 0; row < 4; row++)
                    {
                        if (row == col)
                        {
                            continue;
                        }
                        double f = m[row * 4 + col];
                        if (f == 0.0)
                        {
                            continue;
                        }
                        for (int k = 0; k < 4; k++)
                        {
                            m[row * 4 + k] -= f * m[col * 4 + k];
                            r[row * 4 + k] -= f * r[col * 4 + k];
                        }
                    }
                }
                Matrix4x4 result = default;
                for (int row = 0; row < 4; row++)
                {
                    for (int col = 0; col < 4; col++)
                    {
                        result[row, col] = (float)r[row * 4 + col];
                    }
                }
                return result;
            }
        }

        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b)
        {
            Matrix4x4 r = default;
            for (int row = 0; row < 4; row++)
            {
                for (int col = 0; col < 4; col++)
                {
                    r[row, col] = a[row, 0] * b[0, col] + a[row, 1] * b[1, col] + a[row, 2] * b[2, col] + a[row, 3] * b[3, col];
                }
            }
            return r;
        }

        /// <summary>Transforms a point with the full matrix, dividing by w.</summary>
        public Vector3 MultiplyPoint(Vector3 p)
        {
            float w = m30 * p.x + m31 * p.y + m32 * p.z + m33;
            Vector3 v = MultiplyPoint3x4(p);
            // When w is zero this stub returns the point undivided, unlike Unity, which always
            // divides by w, so a zero w gives infinite or NaN components there.
            return w != 0f ? v / w : v;
        }

        /// <summary>Transforms a point by the rotation, scale and translation parts.</summary>
        public Vector3 MultiplyPoint3x4(Vector3 p) => new Vector3(
            m00 * p.x + m01 * p.y + m02 * p.z + m03,
            m10 * p.x + m11 * p.y + m12 * p.z + m13,
            m20 * p.x + m21 * p.y + m22 * p.z + m23);

        /// <summary>Transforms a direction by the rotation and scale parts only.</summary>
        public Vector3 MultiplyVector(Vector3 v) => new Vector3(
            m00 * v.x + m01 * v.y + m02 * v.z,
            m10 * v.x + m11 * v.y + m12 * v.z,
            m20 * v.x + m21 * v.y + m22 * v.z);
    }
}
