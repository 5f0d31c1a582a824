// A stand-in for the Irrlicht .NET CP engine wrapper: its value types, with only the members the demo calls.
using System;

namespace IrrlichtNETCP
{
    public struct Vector3D
    {
        public float X, Y, Z;

        public Vector3D(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public static Vector3D operator -(Vector3D a, Vector3D b)
        {
            return new Vector3D(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        }

        public static Vector3D operator /(Vector3D a, Vector3D b)
        {
            return new Vector3D(a.X / b.X, a.Y / b.Y, a.Z / b.Z);
        }

        public float DistanceFromSQ(Vector3D other)
        {
            Vector3D d = this - other;
            return d.X * d.X + d.Y * d.Y + d.Z * d.Z;
        }

        public float[] ToShader()
        {
            return new float[] { X, Y, Z };
        }
    }

    public struct Vector2D
    {
        public float X, Y;

        public Vector2D(float x, float y)
        {
            X = x;
            Y = y;
        }
    }

    public struct Line3D
    {
        public Vector3D Start, End;
    }

    public struct Box3D
    {
        public Vector3D MinEdge, MaxEdge;

        public Vector3D Center
        {
            get { return new Vector3D((MinEdge.X + MaxEdge.X) / 2, (MinEdge.Y + MaxEdge.Y) / 2, (MinEdge.Z + MaxEdge.Z) / 2); }
        }

        public void AddInternalPoint(Vector3D p)
        {
            MinEdge = new Vector3D(Math.Min(MinEdge.X, p.X), Math.Min(MinEdge.Y, p.Y), Math.Min(MinEdge.Z, p.Z));
            MaxEdge = new Vector3D(Math.Max(MaxEdge.X, p.X), Math.Max(MaxEdge.Y, p.Y), Math.Max(MaxEdge.Z, p.Z));
        }

        public bool IsPointInside(Vector3D p)
        {
            return p.X >= MinEdge.X && p.Y >= MinEdge.Y && p.Z >= MinEdge.Z && p.X <= MaxEdge.X && p.Y <= MaxEdge.Y && p.Z <= MaxEdge.Z;
        }

        public void GetEdges(ref Vector3D[] edges)
        {
            edges = new Vector3D[8];
            for (int i = 0; i < 8; i++)
                edges[i] = new Vector3D((i & 1) == 0 ? MinEdge.X : MaxEdge.X, (i & 2) == 0 ? MinEdge.Y : MaxEdge.Y, (i & 4) == 0 ? MinEdge.Z : MaxEdge.Z);
        }
    }

    /// <summary>
    /// 4x4 matrix M[row * 4 + column], applied to column vectors: (a * b) applies b first.
    /// </summary>
    public class Matrix4
    {
        /// <summary>
        /// Translation sits in M[3], M[7] and M[11] here; Irrlicht's own matrix keeps it in M[12],
        /// M[13] and M[14].
        /// </summary>
        internal float[] M = { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };

        public static Matrix4 Identity
        {
            get { return new Matrix4(); }
        }

        public static Matrix4 operator *(Matrix4 a, Matrix4 b)
        {
            Matrix4 r = new Matrix4();
            for (int i = 0; i < 16; i++)
            {
                int row = i / 4 * 4, col = i % 4;
                r.M[i] = a.M[row] * b.M[col] + a.M[row + 1] * b.M[col + 4] + a.M[row + 2] * b.M[col + 8] + a.M[row + 3] * b.M[col + 12];
            }
            return r;
        }

        /// <summary>
        /// Sets the rotation part: around X, then Y, then Z, in degrees.
        /// </summary>
        public Vector3D RotationDegrees
        {
            set
            {
                double x = value.X * Math.PI / 180, y = value.Y * Math.PI / 180, z = value.Z * Math.PI / 180;
                float cx = (float)Math.Cos(x), sx = (float)Math.Sin(x), cy = (float)Math.Cos(y), sy = (float)Math.Sin(y), cz = (float)Math.Cos(z), sz = (float)Math.Sin(z);
                M[0] = cy * cz; M[1] = sx * sy * cz - cx * sz; M[2] = cx * sy * cz + sx * sz;
                M[4] = cy * sz; M[5] = sx * sy * sz + cx * cz; M[6] = cx * sy * sz - sx * cz;
                M[8] = -sy; M[9] = sx * cy; M[10] = cx * cy;
            }
        }

        public Vector3D RotateVect(ref Vector3D v)
        {
            return new Vector3D(M[0] * v.X + M[1] * v.Y + M[2] * v.Z, M[4] * v.X + M[5] * v.Y + M[6] * v.Z, M[8] * v.X + M[9] * v.Y + M[10] * v.Z);
        }

        public Vector3D TransformVect(ref Vector3D v)
        {
            Vector3D r = RotateVect(ref v);
            return new Vector3D(r.X + M[3], r.Y + M[7], r.Z + M[11]);
        }

        public float[] ToShader()
        {
            return (float[])M.Clone();
        }
    }

    public struct Color
    {
        public int A, R, G, B;

        public Color(int a, int r, int g, int b)
        {
            A = a;
            R = r;
            G = g;
            B = b;
        }

        public static Color Red { get { return new Color(255, 255, 0, 0); } }
        public static Color Gray { get { return new Color(255, 128, 128, 128); } }
        public static Color White { get { return new Color(255, 255, 255, 255); } }
    }

    public struct Dimension2D
    {
        public int Width, Height;

        public Dimension2D(int width, int height)
        {
            Width = width;
            Height = height;
        }
    }

    public struct Dimension2Df
    {
        public float Width, Height;

        public Dimension2Df(float width, float height)
        {
            Width = width;
            Height = height;
        }
    }

    public struct Position2D
    {
        public int X, Y;

        public Position2D(int x, int y)
        {
            X = x;
            Y = y;
        }
    }

    public static class NewMath
    {
        public static float Sqr(float v)
        {
            return v * v;
        }

        public static int Floor(float v)
        {
            return (int)Math.Floor(v);
        }

        public static float Lerp(float a, float b, float t)
        {
            return a + (b - a) * t;
        }
    }
}
