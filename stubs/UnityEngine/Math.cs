// Stand-in for the Unity engine's math types (UnityEngine): more Mathf (with a gradient PerlinNoise), Rect, Color and Color32.
using System;

namespace UnityEngine
{
    public static partial class Mathf
    {
        public static float InverseLerp(float a, float b, float value) => a == b ? 0f : Clamp01((value - a) / (b - a));
        public static float Floor(float f) => (float)Math.Floor(f);
        public static float Ceil(float f) => (float)Math.Ceiling(f);
        // Halves go to the even number, as Unity's Mathf.Round does.
        public static float Round(float f) => (float)Math.Round(f);

        // Permutation table of the noise lattice, shuffled once from a fixed seed so the noise is the same every run.
        private static readonly int[] perm = BuildPermutation();
        private static int[] BuildPermutation()
        {
            var p = new int[512];
            var rng = new System.Random(20240601);
            for (int i = 0; i < 256; i++) p[i] = i;
            for (int i = 255; i > 0; i--) { int j = rng.Next(i + 1); (p[i], p[j]) = (p[j], p[i]); }
            for (int i = 0; i < 256; i++) p[256 + i] = p[i];
            return p;
        }

        /// <summary>2D gradient noise in 0..1: unit gradients at lattice points, blended with the quintic fade.</summary>
        public static float PerlinNoise(float x, float y)
        {
            int xi = (int)Math.Floor(x), yi = (int)Math.Floor(y);
            float fx = x - xi, fy = y - yi;
            xi &= 255; yi &= 255;
            float n00 = Grad(perm[perm[xi] + yi], fx, fy), n10 = Grad(perm[perm[xi + 1] + yi], fx - 1f, fy);
            float n01 = Grad(perm[perm[xi] + yi + 1], fx, fy - 1f), n11 = Grad(perm[perm[xi + 1] + yi + 1], fx - 1f, fy - 1f);
            float u = Fade(fx), v = Fade(fy);
            float n = Mix(Mix(n00, n10, u), Mix(n01, n11, u), v);
            // Unit gradients keep n within +-sqrt(1/2).
            return Clamp01(0.5f + n * 0.70710678f);
        }

        private static float Fade(float t) => t * t * t * (t * (t * 6f - 15f) + 10f);
        private static float Mix(float a, float b, float t) => a + (b - a) * t;
        private static float Grad(int hash, float x, float y)
        {
            double angle = (hash & 7) * Math.PI / 4.0;
            return (float)(Math.Cos(angle) * x + Math.Sin(angle) * y);
        }
    }

    [Serializable]
    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float xMin => x;
        public float yMin => y;
        public float xMax => x + width;
        public float yMax => y + height;
        public override string ToString() => $"(x:{x:F2}, y:{y:F2}, width:{width:F2}, height:{height:F2})";
    }

    [Serializable]
    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1f, 1f, 1f, 1f);
        public static Color Lerp(Color a, Color b, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        }
        public override string ToString() => $"RGBA({r:F3}, {g:F3}, {b:F3}, {a:F3})";
    }

    [Serializable]
    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static implicit operator Color(Color32 c) => new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
    }
}
