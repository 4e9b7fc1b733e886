// Stand-in for SlimDX (not to be had here): the math types the demo calls, doing the real
// arithmetic. Row vectors times matrices, left-handed, as Direct3D uses them.
using System;
using System.Runtime.InteropServices;

namespace SlimDX
{
    [StructLayout(LayoutKind.Sequential)]
    public struct Vector2
    {
        public float X, Y;
        public Vector2(float x, float y) { X = x; Y = y; }
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct Vector3
    {
        public float X, Y, Z;
        public Vector3(float value) { X = Y = Z = value; }
        public Vector3(float x, float y, float z) { X = x; Y = y; Z = z; }

        public static Vector3 Zero { get { return new Vector3(0.0f); } }
        public static Vector3 UnitY { get { return new Vector3(0, 1, 0); } }

        public float LengthSquared() { return X * X + Y * Y + Z * Z; }
        public float Length() { return (float)Math.Sqrt(LengthSquared()); }

        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.X + b.X, a.Y + b.Y, a.Z + b.Z); }
        public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.X - b.X, a.Y - b.Y, a.Z - b.Z); }
        public static Vector3 operator *(Vector3 a, float s) { return new Vector3(a.X * s, a.Y * s, a.Z * s); }
        public static Vector3 operator *(float s, Vector3 a) { return a * s; }

        public static Vector3 Add(Vector3 a, Vector3 b) { return a + b; }
        public static Vector3 Subtract(Vector3 a, Vector3 b) { return a - b; }
        public static float Dot(Vector3 a, Vector3 b) { return a.X * b.X + a.Y * b.Y + a.Z * b.Z; }
        public static float Distance(Vector3 a, Vector3 b) { return (a - b).Length(); }
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) { return a + (b - a) * t; }

        // A zero vector has no direction: its components come out NaN.
        public static Vector3 Normalize(Vector3 v) { return v * (1.0f / v.Length()); }

        public static Vector3 Cross(Vector3 a, Vector3 b)
        {
            return new Vector3(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
        }

        public static Vector3 Minimize(Vector3 a, Vector3 b)
        {
            return new Vector3(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Min(a.Z, b.Z));
        }

        public static Vector3 Maximize(Vector3 a, Vector3 b)
        {
            return new Vector3(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y), Math.Max(a.Z, b.Z));
        }

        /// <summary>The point (v, 1) times the matrix.</summary>
        public static Vector4 Transform(Vector3 v, Matrix m)
        {
            return new Vector4(v.X * m.M11 + v.Y * m.M21 + v.Z * m.M31 + m.M41,
                               v.X * m.M12 + v.Y * m.M22 + v.Z * m.M32 + m.M42,
                               v.X * m.M13 + v.Y * m.M23 + v.Z * m.M33 + m.M43,
                               v.X * m.M14 + v.Y * m.M24 + v.Z * m.M34 + m.M44);
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct Vector4
    {
        public float X, Y, Z, W;
        public Vector4(float value) { X = Y = Z = W = value; }
        public Vector4(Vector3 v, float w) { X = v.X; Y = v.Y; Z = v.Z; W = w; }
        public Vector4(float x, float y, float z, float w) { X = x; Y = y; Z = z; W = w; }
    }

    /// <summary>Red, Green, Blue, Alpha in that order, as a float4 in a constant buffer.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Color4
    {
        public float Red, Green, Blue, Alpha;
        /// <summary>
        /// This constructor takes red first and alpha last, while SlimDX's four-float Color4
        /// constructor takes alpha first, so the same call gives different colors against the two.
        /// </summary>
        public Color4(float red, float green, float blue, float alpha) { Red = red; Green = green; Blue = blue; Alpha = alpha; }
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct Matrix
    {
        public float M11, M12, M13, M14;
        public float M21, M22, M23, M24;
        public float M31, M32, M33, M34;
        public float M41, M42, M43, M44;

        public static Matrix Identity
        {
            get { Matrix m = new Matrix(); m.M11 = m.M22 = m.M33 = m.M44 = 1.0f; return m; }
        }

        private float this[int i]
        {
            get { return get_Rows(i / 4).Get(i % 4); }
            set { Vector4 r = get_Rows(i / 4); r.Set(i % 4, value); set_Rows(i / 4, r); }
        }

        public Vector4 get_Rows(int row)
        {
            switch (row)
            {
                case 0: return new Vector4(M11, M12, M13, M14);
                case 1: return new Vector4(M21, M22, M23, M24);
                case 2: return new Vector4(M31, M32, M33, M34);
                case 3: return new Vector4(M41, M42, M43, M44);
                default: throw new ArgumentOutOfRangeException("row");
            }
        }

        public void set_Rows(int row, Vector4 v)
        {
            switch (row)
            {
                case 0: M11 = v.X; M12 = v.Y; M13 = v.Z; M14 = v.W; break;
                case 1: M21 = v.X; M22 = v.Y; M23 = v.Z; M24 = v.W; break;
                case 2: M31 = v.X; M32 = v.Y; M33 = v.Z; M34 = v.W; break;
                case 3: M41 = v.X; M42 = v.Y; M43 = v.Z; M44 = v.W; break;
                default: throw new ArgumentOutOfRangeException("row");
            }
        }

        public static Matrix Multiply(Matrix a, Matrix b)
        {
            Matrix r = new Matrix();
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                {
                    float s = 0.0f;
                    for (int k = 0; k < 4; k++) s += a[i * 4 + k] * b[k * 4 + j];
                    r[i * 4 + j] = s;
                }
            return r;
        }

        public static Matrix operator *(Matrix a, Matrix b) { return Multiply(a, b); }

        /// <summary>Inverts in place by Gauss-Jordan elimination; a singular matrix is left as it is.</summary>
        public void Invert()
        {
            double[,] a = new double[4, 8];
            for (int i = 0; i < 4; i++)
            {
                for (int j = 0; j < 4; j++) a[i, j] = this[i * 4 + j];
                a[i, 4 + i] = 1.0;
            }
            for (int c = 0; c < 4; c++)
            {
                int p = c;
                for (int r = c + 1; r < 4; r++) if (Math.Abs(a[r, c]) > Math.Abs(a[p, c])) p = r;
                if (a[p, c] == 0.0) return;
                for (int j = 0; j < 8; j++) { double t = a[c, j]; a[c, j] = a[p, j]; a[p, j] = t; }
                double inv = 1.0 / a[c, c];
                for (int j = 0; j < 8; j++) a[c, j] *= inv;
                for (int r = 0; r < 4; r++)
                {
                    if (r == c) continue;
                    double f = a[r, c];
                    for (int j = 0; j < 8; j++) a[r, j] -= f * a[c, j];
                }
            }
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++) this[i * 4 + j] = (float)a[i, 4 + j];
        }

        public static Matrix Translation(float x, float y, float z)
        {
            Matrix m = Identity;
            m.M41 = x; m.M42 = y; m.M43 = z;
            return m;
        }

        public static Matrix Translation(Vector3 v) { return Translation(v.X, v.Y, v.Z); }

        public static Matrix Scaling(float x, float y, float z)
        {
            Matrix m = Identity;
            m.M11 = x; m.M22 = y; m.M33 = z;
            return m;
        }

        public static Matrix RotationX(float angle)
        {
            float c = (float)Math.Cos(angle), s = (float)Math.Sin(angle);
            Matrix m = Identity;
            m.M22 = c; m.M23 = s; m.M32 = -s; m.M33 = c;
            return m;
        }

        public static Matrix RotationY(float angle)
        {
            float c = (float)Math.Cos(angle), s = (float)Math.Sin(angle);
            Matrix m = Identity;
            m.M11 = c; m.M13 = -s; m.M31 = s; m.M33 = c;
            return m;
        }

        public static Matrix RotationZ(float angle)
        {
            float c = (float)Math.Cos(angle), s = (float)Math.Sin(angle);
            Matrix m = Identity;
            m.M11 = c; m.M12 = s; m.M21 = -s; m.M22 = c;
            return m;
        }

        /// <summary>Roll about Z first, then pitch about X, then yaw about Y.</summary>
        public static Matrix RotationYawPitchRoll(float yaw, float pitch, float roll)
        {
            return RotationZ(roll) * RotationX(pitch) * RotationY(yaw);
        }

        public static Matrix LookAtLH(Vector3 eye, Vector3 target, Vector3 up)
        {
            Vector3 z = Vector3.Normalize(target - eye);
            Vector3 x = Vector3.Normalize(Vector3.Cross(up, z));
            Vector3 y = Vector3.Cross(z, x);
            Matrix m = Identity;
            m.set_Rows(0, new Vector4(x.X, y.X, z.X, 0));
            m.set_Rows(1, new Vector4(x.Y, y.Y, z.Y, 0));
            m.set_Rows(2, new Vector4(x.Z, y.Z, z.Z, 0));
            m.set_Rows(3, new Vector4(-Vector3.Dot(x, eye), -Vector3.Dot(y, eye), -Vector3.Dot(z, eye), 1));
            return m;
        }

        /// <summary>Maps depth zn..zf to 0..1, with w taking the view-space z.</summary>
        public static Matrix PerspectiveFovLH(float fov, float aspect, float zn, float zf)
        {
            float yScale = 1.0f / (float)Math.Tan(fov / 2.0f);
            Matrix m = new Matrix();
            m.M11 = yScale / aspect;
            m.M22 = yScale;
            m.M33 = zf / (zf - zn);
            m.M34 = 1.0f;
            m.M43 = -zn * zf / (zf - zn);
            return m;
        }
    }

    static class Vector4Components
    {
        public static float Get(this Vector4 v, int i) { return i == 0 ? v.X : i == 1 ? v.Y : i == 2 ? v.Z : v.W; }

        public static void Set(ref this Vector4 v, int i, float value)
        {
            if (i == 0) v.X = value; else if (i == 1) v.Y = value; else if (i == 2) v.Z = value; else v.W = value;
        }
    }

    public struct Ray
    {
        internal Vector3 Position, Direction;
        public Ray(Vector3 position, Vector3 direction) { Position = position; Direction = direction; }
    }

    public struct BoundingSphere
    {
        public Vector3 Center;
        public float Radius;
        public BoundingSphere(Vector3 center, float radius) { Center = center; Radius = radius; }

        /// <summary>The smallest sphere that holds both.</summary>
        public static BoundingSphere Merge(BoundingSphere a, BoundingSphere b)
        {
            Vector3 d = b.Center - a.Center;
            float dist = d.Length();
            if (dist + b.Radius <= a.Radius) return a;
            if (dist + a.Radius <= b.Radius) return b;
            float radius = (dist + a.Radius + b.Radius) / 2.0f;
            return new BoundingSphere(a.Center + d * ((radius - a.Radius) / dist), radius);
        }

        /// <summary>
        /// The distance along the ray (whose direction is a unit vector) to where it enters the
        /// sphere; 0 when it starts inside.
        /// </summary>
        public static bool Intersects(BoundingSphere sphere, Ray ray, out float distance)
        {
            distance = 0.0f;
            Vector3 m = ray.Position - sphere.Center;
            float b = Vector3.Dot(m, ray.Direction);
            float c = Vector3.Dot(m, m) - sphere.Radius * sphere.Radius;
            if (c > 0.0f && b > 0.0f) return false;
            float disc = b * b - c;
            if (disc < 0.0f) return false;
            distance = Math.Max(0.0f, -b - (float)Math.Sqrt(disc));
            return true;
        }
    }
}
