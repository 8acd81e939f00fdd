// Stand-in for UnityEngine.Quaternion and Matrix4x4: rotation and transform maths. Euler angles
// are applied z, then x, then y (degrees), as the engine does.
using System;
using System.Globalization;

namespace UnityEngine
{
    [Serializable]
    public struct Quaternion : IEquatable<Quaternion>, IFormattable
    {
        public const float kEpsilon = 1e-6f;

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

        public float this[int index]
        {
            get => index switch
            {
                0 => x,
                1 => y,
                2 => z,
                3 => w,
                _ => throw new IndexOutOfRangeException("Invalid Quaternion index!")
            };
            set
            {
                switch (index)
                {
                    case 0: x = value; break;
                    case 1: y = value; break;
                    case 2: z = value; break;
                    case 3: w = value; break;
                    default: throw new IndexOutOfRangeException("Invalid Quaternion index!");
                }
            }
        }

        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        public Quaternion normalized => Normalize(this);

        public void Normalize() => this = Normalize(this);

        public static Quaternion Normalize(Quaternion q)
        {
            float Length = MathF.Sqrt(Dot(q, q));
            return Length < Mathf.Epsilon ? identity : new Quaternion(q.x / Length, q.y / Length, q.z / Length, q.w / Length);
        }

        public void Set(float newX, float newY, float newZ, float newW)
        {
            x = newX;
            y = newY;
            z = newZ;
            w = newW;
        }

        public static float Dot(Quaternion a, Quaternion b) => a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;

        public static Quaternion Inverse(Quaternion rotation)
        {
            float Square = Dot(rotation, rotation);
            if (Square < Mathf.Epsilon)
                return identity;
            return new Quaternion(-rotation.x / Square, -rotation.y / Square, -rotation.z / Square, rotation.w / Square);
        }

        public static float Angle(Quaternion a, Quaternion b)
        {
            float Cosine = MathF.Min(MathF.Abs(Dot(a, b)), 1f);
            return Cosine > 1f - kEpsilon ? 0f : MathF.Acos(Cosine) * 2f * Mathf.Rad2Deg;
        }

        public static Quaternion AngleAxis(float angle, Vector3 axis)
        {
            Vector3 Unit = axis.normalized;
            if (Unit.sqrMagnitude < Mathf.Epsilon)
                return identity;
            float Half = angle * Mathf.Deg2Rad * 0.5f;
            float Sine = MathF.Sin(Half);
            return new Quaternion(Unit.x * Sine, Unit.y * Sine, Unit.z * Sine, MathF.Cos(Half));
        }

        public static Quaternion Euler(float x, float y, float z) =>
            AngleAxis(y, Vector3.up) * AngleAxis(x, Vector3.right) * AngleAxis(z, Vector3.forward);

        public static Quaternion Euler(Vector3 euler) => Euler(euler.x, euler.y, euler.z);

        public Vector3 eulerAngles
        {
            get
            {
                Matrix4x4 M = Matrix4x4.Rotate(this);
                float SinX = Math.Clamp(-M.m12, -1f, 1f);
                float X = MathF.Asin(SinX);
                float Y, Z;
                if (MathF.Abs(SinX) < 0.99999f)
                {
                    Y = MathF.Atan2(M.m02, M.m22);
                    Z = MathF.Atan2(M.m10, M.m11);
                }
                else
                {
                    Y = MathF.Atan2(-M.m20, M.m00);
                    Z = 0f;
                }
                return new Vector3(Wrap(X * Mathf.Rad2Deg), Wrap(Y * Mathf.Rad2Deg), Wrap(Z * Mathf.Rad2Deg));
            }
            set => this = Euler(value);
        }

        private static float Wrap(float degrees)
        {
            degrees %= 360f;
            return degrees < 0f ? degrees + 360f : degrees;
        }

        public static Quaternion LookRotation(Vector3 forward) => LookRotation(forward, Vector3.up);

        public static Quaternion LookRotation(Vector3 forward, Vector3 upwards)
        {
            Vector3 F = forward.normalized;
            // A zero forward vector gives identity here with no console message, whereas Unity
            // also logs that the look rotation viewing vector is zero.
            if (F.sqrMagnitude < Mathf.Epsilon)
                return identity;
            Vector3 R = Vector3.Cross(upwards, F);
            if (R.sqrMagnitude < 1e-10f)
                return FromToRotation(Vector3.forward, F);
            R = R.normalized;
            Vector3 U = Vector3.Cross(F, R);
            return FromBasis(R, U, F);
        }

        /// <summary>The rotation whose matrix has the given columns.</summary>
        internal static Quaternion FromBasis(Vector3 r, Vector3 u, Vector3 f)
        {
            float M00 = r.x, M01 = u.x, M02 = f.x;
            float M10 = r.y, M11 = u.y, M12 = f.y;
            float M20 = r.z, M21 = u.z, M22 = f.z;
            float Trace = M00 + M11 + M22;
            Quaternion Q;
            if (Trace > 0f)
            {
                float S = MathF.Sqrt(Trace + 1f) * 2f;
                Q = new Quaternion((M21 - M12) / S, (M02 - M20) / S, (M10 - M01) / S, 0.25f * S);
            }
            else if (M00 > M11 && M00 > M22)
            {
                float S = MathF.Sqrt(1f + M00 - M11 - M22) * 2f;
                Q = new Quaternion(0.25f * S, (M01 + M10) / S, (M02 + M20) / S, (M21 - M12) / S);
            }
            else if (M11 > M22)
            {
                float S = MathF.Sqrt(1f + M11 - M00 - M22) * 2f;
                Q = new Quaternion((M01 + M10) / S, 0.25f * S, (M12 + M21) / S, (M02 - M20) / S);
            }
            else
            {
                float S = MathF.Sqrt(1f + M22 - M00 - M11) * 2f;
                Q = new Quaternion((M02 + M20) / S, (M12 + M21) / S, 0.25f * S, (M10 - M01) / S);
            }
            return Normalize(Q);
        }

        public static Quaternion FromToRotation(Vector3 fromDirection, Vector3 toDirection)
        {
            Vector3 From = fromDirection.normalized, To = toDirection.normalized;
            if (From.sqrMagnitude < Mathf.Epsilon || To.sqrMagnitude < Mathf.Epsilon)
                return identity;
            float Cosine = Vector3.Dot(From, To);
            if (Cosine > 1f - kEpsilon)
                return identity;
            if (Cosine < -1f + kEpsilon)
            {
                Vector3 Axis = Vector3.Cross(Vector3.right, From);
                if (Axis.sqrMagnitude < 1e-6f)
                    Axis = Vector3.Cross(Vector3.up, From);
                return AngleAxis(180f, Axis);
            }
            return AngleAxis(Vector3.Angle(From, To), Vector3.Cross(From, To));
        }

        public static Quaternion Slerp(Quaternion a, Quaternion b, float t) => SlerpUnclamped(a, b, Mathf.Clamp01(t));

        public static Quaternion SlerpUnclamped(Quaternion a, Quaternion b, float t)
        {
            float Cosine = Dot(a, b);
            if (Cosine < 0f)
            {
                b = new Quaternion(-b.x, -b.y, -b.z, -b.w);
                Cosine = -Cosine;
            }
            if (Cosine > 0.9995f)
                return LerpUnclamped(a, b, t);
            float Theta = MathF.Acos(Cosine);
            float Sine = MathF.Sin(Theta);
            float WA = MathF.Sin((1f - t) * Theta) / Sine;
            float WB = MathF.Sin(t * Theta) / Sine;
            return Normalize(new Quaternion(a.x * WA + b.x * WB, a.y * WA + b.y * WB, a.z * WA + b.z * WB, a.w * WA + b.w * WB));
        }

        public static Quaternion Lerp(Quaternion a, Quaternion b, float t) => LerpUnclamped(a, b, Mathf.Clamp01(t));

        public static Quaternion LerpUnclamped(Quaternion a, Quaternion b, float t)
        {
            if (Dot(a, b) < 0f)
                b = new Quaternion(-b.x, -b.y, -b.z, -b.w);
            return Normalize(new Quaternion(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t, a.z + (b.z - a.z) * t, a.w + (b.w - a.w) * t));
        }

        public static Quaternion RotateTowards(Quaternion from, Quaternion to, float maxDegreesDelta)
        {
            float Total = Angle(from, to);
            return Total == 0f ? to : SlerpUnclamped(from, to, MathF.Min(1f, maxDegreesDelta / Total));
        }

        public static Quaternion operator *(Quaternion lhs, Quaternion rhs) => new Quaternion(
            lhs.w * rhs.x + lhs.x * rhs.w + lhs.y * rhs.z - lhs.z * rhs.y,
            lhs.w * rhs.y + lhs.y * rhs.w + lhs.z * rhs.x - lhs.x * rhs.z,
            lhs.w * rhs.z + lhs.z * rhs.w + lhs.x * rhs.y - lhs.y * rhs.x,
            lhs.w * rhs.w - lhs.x * rhs.x - lhs.y * rhs.y - lhs.z * rhs.z);

        public static Vector3 operator *(Quaternion rotation, Vector3 point)
        {
            float X2 = rotation.x * 2f, Y2 = rotation.y * 2f, Z2 = rotation.z * 2f;
            float XX = rotation.x * X2, YY = rotation.y * Y2, ZZ = rotation.z * Z2;
            float XY = rotation.x * Y2, XZ = rotation.x * Z2, YZ = rotation.y * Z2;
            float WX = rotation.w * X2, WY = rotation.w * Y2, WZ = rotation.w * Z2;
            return new Vector3(
                (1f - (YY + ZZ)) * point.x + (XY - WZ) * point.y + (XZ + WY) * point.z,
                (XY + WZ) * point.x + (1f - (XX + ZZ)) * point.y + (YZ - WX) * point.z,
                (XZ - WY) * point.x + (YZ + WX) * point.y + (1f - (XX + YY)) * point.z);
        }

        public static bool operator ==(Quaternion lhs, Quaternion rhs) => Dot(lhs, rhs) > 1f - kEpsilon;

        public static bool operator !=(Quaternion lhs, Quaternion rhs) => !(lhs == rhs);

        /// <summary>
        /// Components are compared with ==, so a quaternion holding NaN is not Equal to itself in
        /// this stub. Unity compares each component with float.Equals, under which NaN equals NaN.
        /// </summary>
        public bool Equals(Quaternion other) => x == other.x && y == other.y && z == other.z && w == other.w;
        public override bool Equals(object other) => other is Quaternion Q && Equals(Q);
        public override int GetHashCode() => HashCode.Combine(x, y, z, w);
        public override string ToString() => ToString(null, null);

        public string ToString(string format, IFormatProvider formatProvider)
        {
            format ??= "F5";
            formatProvider ??= CultureInfo.InvariantCulture.NumberFormat;
            return "(" + x.ToString(format, formatProvider) + ", " + y.ToString(format, formatProvider) + ", " +
                   z.ToString(format, formatProvider) + ", " + w.ToString(format, formatProvider) + ")";
        }
    }

    /// <summary>Column vectors: m[row][column]; the array index is row + column * 4.</summary>
    [Serializable]
    public struct Matrix4x4 : IEquatable<Matrix4x4>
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

        public float this[int row, int column]
        {
            get => this[row + column * 4];
            set => this[row + column * 4] = value;
        }

        public float this[int index]
        {
            get => index switch
            {
                0 => m00, 1 => m10, 2 => m20, 3 => m30,
                4 => m01, 5 => m11, 6 => m21, 7 => m31,
                8 => m02, 9 => m12, 10 => m22, 11 => m32,
                12 => m03, 13 => m13, 14 => m23, 15 => m33,
                _ => throw new IndexOutOfRangeException("Invalid matrix index!")
            };
            set
            {
                switch (index)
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

        public static Matrix4x4 zero => new Matrix4x4();

        public static Matrix4x4 identity => new Matrix4x4 { m00 = 1f, m11 = 1f, m22 = 1f, m33 = 1f };

        public Vector4 GetColumn(int index) => new Vector4(this[0, index], this[1, index], this[2, index], this[3, index]);

        public Vector4 GetRow(int index) => new Vector4(this[index, 0], this[index, 1], this[index, 2], this[index, 3]);

        public Vector3 GetPosition() => new Vector3(m03, m13, m23);

        public static Matrix4x4 Translate(Vector3 vector)
        {
            Matrix4x4 M = identity;
            M.m03 = vector.x;
            M.m13 = vector.y;
            M.m23 = vector.z;
            return M;
        }

        public static Matrix4x4 Scale(Vector3 vector) => new Matrix4x4 { m00 = vector.x, m11 = vector.y, m22 = vector.z, m33 = 1f };

        public static Matrix4x4 Rotate(Quaternion q)
        {
            float X2 = q.x * 2f, Y2 = q.y * 2f, Z2 = q.z * 2f;
            float XX = q.x * X2, YY = q.y * Y2, ZZ = q.z * Z2;
            float XY = q.x * Y2, XZ = q.x * Z2, YZ = q.y * Z2;
            float WX = q.w * X2, WY = q.w * Y2, WZ = q.w * Z2;
            return new Matrix4x4
            {
                m00 = 1f - (YY + ZZ), m01 = XY - WZ, m02 = XZ + WY,
                m10 = XY + WZ, m11 = 1f - (XX + ZZ), m12 = YZ - WX,
                m20 = XZ - WY, m21 = YZ + WX, m22 = 1f - (XX + YY),
                m33 = 1f
            };
        }

        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s) => Translate(pos) * Rotate(q) * Scale(s);

        public Vector3 lossyScale => new Vector3(
            new Vector3(m00, m10, m20).magnitude,
            new Vector3(m01, m11, m21).magnitude,
            new Vector3(m02, m12, m22).magnitude);

        public Quaternion rotation
        {
            get
            {
                Vector3 Scale = lossyScale;
                Vector3 R = new Vector3(m00, m10, m20) / (Scale.x == 0f ? 1f : Scale.x);
                Vector3 U = new Vector3(m01, m11, m21) / (Scale.y == 0f ? 1f : Scale.y);
                Vector3 F = new Vector3(m02, m12, m22) / (Scale.z == 0f ? 1f : Scale.z);
                return Quaternion.FromBasis(R, U, F);
            }
        }

        public Matrix4x4 transpose
        {
            get
            {
                var T = new Matrix4x4();
                for (int Row = 0; Row < 4; Row++)
                    for (int Column = 0; Column < 4; Column++)
                        T[Row, Column] = this[Column, Row];
                return T;
            }
        }

        public float determinant
        {
            get
            {
                Invert(this, out _, out float Determinant);
                return Determinant;
            }
        }

        public Matrix4x4 inverse
        {
            get
            {
                Invert(this, out Matrix4x4 Result, out _);
                return Result;
            }
        }

        public static Matrix4x4 Inverse(Matrix4x4 m) => m.inverse;

        private static void Invert(Matrix4x4 m, out Matrix4x4 result, out float determinant)
        {
            var A = new double[16];
            for (int Index = 0; Index < 16; Index++)
                A[Index] = m[Index / 4, Index % 4];
            var Inv = new double[16];
            Inv[0] = A[5] * A[10] * A[15] - A[5] * A[11] * A[14] - A[9] * A[6] * A[15] + A[9] * A[7] * A[14] + A[13] * A[6] * A[11] - A[13] * A[7] * A[10];
            Inv[4] = -A[4] * A[10] * A[15] + A[4] * A[11] * A[14] + A[8] * A[6] * A[15] - A[8] * A[7] * A[14] - A[12] * A[6] * A[11] + A[12] * A[7] * A[10];
            Inv[8] = A[4] * A[9] * A[15] - A[4] * A[11] * A[13] - A[8] * A[5] * A[15] + A[8] * A[7] * A[13] + A[12] * A[5] * A[11] - A[12] * A[7] * A[9];
            Inv[12] = -A[4] * A[9] * A[14] + A[4] * A[10] * A[13] + A[8] * A[5] * A[14] - A[8] * A[6] * A[13] - A[12] * A[5] * A[10] + A[12] * A[6] * A[9];
            Inv[1] = -A[1] * A[10] * A[15] + A[1] * A[11] * A[14] + A[9] * A[2] * A[15] - A[9] * A[3] * A[14] - A[13] * A[2] * A[11] + A[13] * A[3] * A[10];
            Inv[5] = A[0] * A[10] * A[15] - A[0] * A[11] * A[14] - A[8] * A[2] * A[15] + A[8] * A[3] * A[14] + A[12] * A[2] * A[11] - A[12] * A[3] * A[10];
            Inv[9] = -A[0] * A[9] * A[15] + A[0] * A[11] * A[13] + A[8] * A[1] * A[15] - A[8] * A[3] * A[13] - A[12] * A[1] * A[11] + A[12] * A[3] * A[9];
            Inv[13] = A[0] * A[9] * A[14] - A[0] * A[10] * A[13] - A[8] * A[1] * A[14] + A[8] * A[2] * A[13] + A[12] * A[1] * A[10] - A[12] * A[2] * A[9];
            Inv[2] = A[1] * A[6] * A[15] - A[1] * A[7] * A[14] - A[5] * A[2] * A[15] + A[5] * A[3] * A[14] + A[13] * A[2] * A[7] - A[13] * A[3] * A[6];
            Inv[6] = -A[0] * A[6] * A[15] + A[0] * A[7] * A[14] + A[4] * A[2] * A[15] - A[4] * A[3] * A[14] - A[12] * A[2] * A[7] + A[12] * A[3] * A[6];
            Inv[10] = A[0] * A[5] * A[15] - A[0] * A[7] * A[13] - A[4] * A[1] * A[15] + A[4] * A[3] * A[13] + A[12] * A[1] * A[7] - A[12] * A[3] * A[5];
            Inv[14] = -A[0] * A[5] * A[14] + A[0] * A[6] * A[13] + A[4] * A[1] * A[14] - A[4] * A[2] * A[13] - A[12] * A[1] * A[6] + A[12] * A[2] * A[5];
            Inv[3] = -A[1] * A[6] * A[11] + A[1] * A[7] * A[10] + A[5] * A[2] * A[11] - A[5] * A[3] * A[10] - A[9] * A[2] * A[7] + A[9] * A[3] * A[6];
            Inv[7] = A[0] * A[6] * A[11] - A[0] * A[7] * A[10] - A[4] * A[2] * A[11] + A[4] * A[3] * A[10] + A[8] * A[2] * A[7] - A[8] * A[3] * A[6];
            Inv[11] = -A[0] * A[5] * A[11] + A[0] * A[7] * A[9] + A[4] * A[1] * A[11] - A[4] * A[3] * A[9] - A[8] * A[1] * A[7] + A[8] * A[3] * A[5];
            Inv[15] = A[0] * A[5] * A[10] - A[0] * A[6] * A[9] - A[4] * A[1] * A[10] + A[4] * A[2] * A[9] + A[8] * A[1] * A[6] - A[8] * A[2] * A[5];
            double Det = A[0] * Inv[0] + A[1] * Inv[4] + A[2] * Inv[8] + A[3] * Inv[12];
            determinant = (float)Det;
            result = zero;
            if (Det == 0d)
                return;
            for (int Index = 0; Index < 16; Index++)
                result[Index / 4, Index % 4] = (float)(Inv[Index] / Det);
        }

        public Vector3 MultiplyPoint(Vector3 point)
        {
            Vector3 Result = MultiplyPoint3x4(point);
            float W = m30 * point.x + m31 * point.y + m32 * point.z + m33;
            // When W is zero, this stub returns the point without dividing it. Unity divides by W
            // anyway, which gives infinite or NaN components.
            return W == 0f ? Result : Result / W;
        }

        public Vector3 MultiplyPoint3x4(Vector3 point) => new Vector3(
            m00 * point.x + m01 * point.y + m02 * point.z + m03,
            m10 * point.x + m11 * point.y + m12 * point.z + m13,
            m20 * point.x + m21 * point.y + m22 * point.z + m23);

        public Vector3 MultiplyVector(Vector3 vector) => new Vector3(
            m00 * vector.x + m01 * vector.y + m02 * vector.z,
            m10 * vector.x + m11 * vector.y + m12 * vector.z,
            m20 * vector.x + m21 * vector.y + m22 * vector.z);

        public static Matrix4x4 operator *(Matrix4x4 lhs, Matrix4x4 rhs)
        {
            var Result = new Matrix4x4();
            for (int Row = 0; Row < 4; Row++)
            {
                for (int Column = 0; Column < 4; Column++)
                {
                    float Sum = 0f;
                    for (int K = 0; K < 4; K++)
                        Sum += lhs[Row, K] * rhs[K, Column];
                    Result[Row, Column] = Sum;
                }
            }
            return Result;
        }

        public static Vector4 operator *(Matrix4x4 lhs, Vector4 vector) => new Vector4(
            lhs.m00 * vector.x + lhs.m01 * vector.y + lhs.m02 * vector.z + lhs.m03 * vector.w,
            lhs.m10 * vector.x + lhs.m11 * vector.y + lhs.m12 * vector.z + lhs.m13 * vector.w,
            lhs.m20 * vector.x + lhs.m21 * vector.y + lhs.m22 * vector.z + lhs.m23 * vector.w,
            lhs.m30 * vector.x + lhs.m31 * vector.y + lhs.m32 * vector.z + lhs.m33 * vector.w);

        /// <summary>
        /// This checks that all sixteen floats are exactly equal. Unity instead compares the
        /// matrices column by column with Vector4 ==, which counts a tiny difference as equal. So
        /// matrices that differ only by rounding are equal in Unity but unequal here.
        /// </summary>
        public static bool operator ==(Matrix4x4 lhs, Matrix4x4 rhs) => lhs.Equals(rhs);

        public static bool operator !=(Matrix4x4 lhs, Matrix4x4 rhs) => !lhs.Equals(rhs);

        public bool Equals(Matrix4x4 other)
        {
            for (int Index = 0; Index < 16; Index++)
            {
                if (this[Index] != other[Index])
                    return false;
            }
            return true;
        }

        public override bool Equals(object other) => other is Matrix4x4 M && Equals(M);

        public override int GetHashCode() => HashCode.Combine(GetColumn(0), GetColumn(1), GetColumn(2), GetColumn(3));

        /// <summary>
        /// Each row is printed by Vector4's own ToString, in parentheses with commas. Unity prints
        /// each row as tab-separated values with five decimals.
        /// </summary>
        public override string ToString() => GetRow(0) + "\n" + GetRow(1) + "\n" + GetRow(2) + "\n" + GetRow(3);
    }
}
