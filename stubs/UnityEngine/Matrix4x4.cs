// Stand-in for UnityEngine's Matrix4x4 (the engine can't be had here): plain math with Unity's conventions.
using System;
using System.Globalization;

namespace UnityEngine
{
    public struct Matrix4x4
    {
        public float m00, m10, m20, m30;
        public float m01, m11, m21, m31;
        public float m02, m12, m22, m32;
        public float m03, m13, m23, m33;

        public Matrix4x4(Vector4 column0, Vector4 column1, Vector4 column2, Vector4 column3)
        {
            m00 = column0.x; m10 = column0.y; m20 = column0.z; m30 = column0.w;
            m01 = column1.x; m11 = column1.y; m21 = column1.z; m31 = column1.w;
            m02 = column2.x; m12 = column2.y; m22 = column2.z; m32 = column2.w;
            m03 = column3.x; m13 = column3.y; m23 = column3.z; m33 = column3.w;
        }

        public static Matrix4x4 zero => new Matrix4x4();
        public static Matrix4x4 identity => new Matrix4x4 { m00 = 1f, m11 = 1f, m22 = 1f, m33 = 1f };

        public float this[int row, int column]
        {
            get => this[row + column * 4];
            set => this[row + column * 4] = value;
        }

        public float this[int index]
        {
            get
            {
                switch (index)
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
                switch (index)
                {
                    case 0: m00 = value; break; case 1: m10 = value; break; case 2: m20 = value; break; case 3: m30 = value; break;
                    case 4: m01 = value; break; case 5: m11 = value; break; case 6: m21 = value; break; case 7: m31 = value; break;
                    case 8: m02 = value; break; case 9: m12 = value; break; case 10: m22 = value; break; case 11: m32 = value; break;
                    case 12: m03 = value; break; case 13: m13 = value; break; case 14: m23 = value; break; case 15: m33 = value; break;
                    default: throw new IndexOutOfRangeException("Invalid matrix index!");
                }
            }
        }

        public Vector4 GetColumn(int index)
        {
            if (index < 0 || index > 3) throw new IndexOutOfRangeException("Invalid column index!");
            return new Vector4(this[0, index], this[1, index], this[2, index], this[3, index]);
        }

        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b)
        {
            var result = new Matrix4x4();
            for (int row = 0; row < 4; row++)
                for (int column = 0; column < 4; column++)
                    result[row, column] = a[row, 0] * b[0, column] + a[row, 1] * b[1, column]
                        + a[row, 2] * b[2, column] + a[row, 3] * b[3, column];
            return result;
        }

        public static Vector4 operator *(Matrix4x4 m, Vector4 v) => new Vector4(
            m.m00 * v.x + m.m01 * v.y + m.m02 * v.z + m.m03 * v.w,
            m.m10 * v.x + m.m11 * v.y + m.m12 * v.z + m.m13 * v.w,
            m.m20 * v.x + m.m21 * v.y + m.m22 * v.z + m.m23 * v.w,
            m.m30 * v.x + m.m31 * v.y + m.m32 * v.z + m.m33 * v.w);

        public Vector3 MultiplyPoint(Vector3 point)
        {
            Vector3 p = MultiplyPoint3x4(point);
            float w = 1f / (m30 * point.x + m31 * point.y + m32 * point.z + m33);
            return p * w;
        }

        public Vector3 MultiplyPoint3x4(Vector3 point) => new Vector3(
            m00 * point.x + m01 * point.y + m02 * point.z + m03,
            m10 * point.x + m11 * point.y + m12 * point.z + m13,
            m20 * point.x + m21 * point.y + m22 * point.z + m23);

        public Vector3 MultiplyVector(Vector3 vector) => new Vector3(
            m00 * vector.x + m01 * vector.y + m02 * vector.z,
            m10 * vector.x + m11 * vector.y + m12 * vector.z,
            m20 * vector.x + m21 * vector.y + m22 * vector.z);

        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s) => new Matrix4x4(
            (Vector4)(q * Vector3.right * s.x),
            (Vector4)(q * Vector3.up * s.y),
            (Vector4)(q * Vector3.forward * s.z),
            new Vector4(pos.x, pos.y, pos.z, 1f));

        public Matrix4x4 transpose
        {
            get
            {
                var result = new Matrix4x4();
                for (int row = 0; row < 4; row++)
                    for (int column = 0; column < 4; column++)
                        result[row, column] = this[column, row];
                return result;
            }
        }

        public Matrix4x4 inverse
        {
            get
            {
                double[] a = new double[16];
                for (int i = 0; i < 16; i++) a[i] = this[i];
                double[] c = new double[16];
                for (int row = 0; row < 4; row++)
                    for (int column = 0; column < 4; column++)
                        c[row + column * 4] = ((row + column) % 2 == 0 ? 1 : -1) * Minor(a, row, column);
                double determinant = a[0] * c[0] + a[4] * c[4] + a[8] * c[8] + a[12] * c[12];
                if (determinant == 0) return zero;
                var result = new Matrix4x4();
                for (int row = 0; row < 4; row++)
                    for (int column = 0; column < 4; column++)
                        result[row, column] = (float)(c[column + row * 4] / determinant);
                return result;
            }
        }

        private static double Minor(double[] a, int skipRow, int skipColumn)
        {
            double[] m = new double[9];
            int k = 0;
            for (int column = 0; column < 4; column++)
            {
                if (column == skipColumn) continue;
                for (int row = 0; row < 4; row++)
                    if (row != skipRow) m[k++] = a[row + column * 4];
            }
            return m[0] * (m[4] * m[8] - m[7] * m[5])
                - m[3] * (m[1] * m[8] - m[7] * m[2])
                + m[6] * (m[1] * m[5] - m[4] * m[2]);
        }

        public Quaternion rotation
        {
            get
            {
                Vector3 x = Vector3.Normalize(new Vector3(m00, m10, m20));
                Vector3 y = new Vector3(m01, m11, m21);
                y = Vector3.Normalize(y - x * Vector3.Dot(x, y));
                Vector3 z = Vector3.Cross(x, y);
                if (x == Vector3.zero || y == Vector3.zero) return Quaternion.identity;
                return Quaternion.FromBasis(x, y, z);
            }
        }

        public override string ToString() => string.Format(CultureInfo.InvariantCulture,
            "{0:F5}\t{1:F5}\t{2:F5}\t{3:F5}\n{4:F5}\t{5:F5}\t{6:F5}\t{7:F5}\n{8:F5}\t{9:F5}\t{10:F5}\t{11:F5}\n{12:F5}\t{13:F5}\t{14:F5}\t{15:F5}\n",
            m00, m01, m02, m03, m10, m11, m12, m13, m20, m21, m22, m23, m30, m31, m32, m33);
    }
}
