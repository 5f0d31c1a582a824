// A stand-in for the Irrlicht .NET CP engine wrapper's noise extension: 2D simplex noise, written here.
using System;

namespace IrrlichtNETCP.Extensions.Other
{
    public static class PerlinSimplexNoise
    {
        static readonly float _skew = (float)(0.5 * (Math.Sqrt(3) - 1));
        static readonly float _unskew = (float)((3 - Math.Sqrt(3)) / 6);
        static readonly int[,] _gradients = { { 1, 1 }, { -1, 1 }, { 1, -1 }, { -1, -1 }, { 1, 0 }, { -1, 0 }, { 0, 1 }, { 0, -1 } };

        /// <summary>
        /// Smooth noise from -1 to 1, the same for the same point.
        /// </summary>
        public static float noise(float x, float y)
        {
            // The simplex cell: skew the plane so that its triangles become half squares.
            float s = (x + y) * _skew;
            int i = (int)Math.Floor(x + s);
            int j = (int)Math.Floor(y + s);
            float t = (i + j) * _unskew;
            float x0 = x - (i - t);
            float y0 = y - (j - t);
            int i1 = x0 > y0 ? 1 : 0;
            int j1 = 1 - i1;
            return 70 * (Corner(i, j, x0, y0)
                + Corner(i + i1, j + j1, x0 - i1 + _unskew, y0 - j1 + _unskew)
                + Corner(i + 1, j + 1, x0 - 1 + 2 * _unskew, y0 - 1 + 2 * _unskew));
        }

        static float Corner(int i, int j, float x, float y)
        {
            float t = 0.5f - x * x - y * y;
            if (t < 0)
                return 0;
            uint h = (uint)(i * 73856093 ^ j * 19349663);
            h = (h ^ (h >> 13)) * 1274126177;
            int g = (int)((h ^ (h >> 16)) & 7);
            t *= t;
            return t * t * (_gradients[g, 0] * x + _gradients[g, 1] * y);
        }
    }
}
