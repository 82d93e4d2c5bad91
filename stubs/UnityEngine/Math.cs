// Stands in for Unity's maths types (Vector2/3, Vector2Int/3Int, Quaternion, Matrix4x4, Bounds, Rect, Color, Mathf),
// following Unity's rules where they differ from System.Math.
using System;
using System.Globalization;

namespace UnityEngine
{
    /// <summary>Unity's 2D vector: mutable fields, Unity's equality tolerance.</summary>
    public struct Vector2
    {
        /// <summary>Components.</summary>
        public float x, y;

        /// <summary>Makes a vector.</summary>
        public Vector2(float x, float y) { this.x = x; this.y = y; }

        /// <summary>(0, 0).</summary>
        public static Vector2 zero => new Vector2(0f, 0f);
        /// <summary>(1, 1).</summary>
        public static Vector2 one => new Vector2(1f, 1f);

        /// <summary>Length.</summary>
        public float magnitude => (float)Math.Sqrt(x * x + y * y);
        /// <summary>Squared length.</summary>
        public float sqrMagnitude => x * x + y * y;
        /// <summary>Unit copy; zero below Unity's 1e-5 length.</summary>
        public Vector2 normalized { get { var v = this; v.Normalize(); return v; } }

        /// <summary>Makes this a unit vector, or zero when shorter than 1e-5 (Unity's threshold).</summary>
        public void Normalize()
        {
            float m = magnitude;
            if (m > 1e-5f) { x /= m; y /= m; }
            else { x = 0f; y = 0f; }
        }

        /// <summary>Dot product.</summary>
        public static float Dot(Vector2 a, Vector2 b) => a.x * b.x + a.y * b.y;
        /// <summary>Distance between points.</summary>
        public static float Distance(Vector2 a, Vector2 b) => (a - b).magnitude;
        /// <summary>Interpolates without clamping t.</summary>
        public static Vector2 LerpUnclamped(Vector2 a, Vector2 b, float t) => new Vector2(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t);

        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public static Vector2 operator -(Vector2 a) => new Vector2(-a.x, -a.y);
        public static Vector2 operator *(Vector2 a, float d) => new Vector2(a.x * d, a.y * d);
        public static Vector2 operator /(Vector2 a, float d) => new Vector2(a.x / d, a.y / d);
        // Unity compares vectors with a small tolerance.
        public static bool operator ==(Vector2 a, Vector2 b) => (a - b).sqrMagnitude < 9.99999944e-11f;
        public static bool operator !=(Vector2 a, Vector2 b) => !(a == b);
        public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y, 0f);
        public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);

        /// <summary>Exact equality.</summary>
        public override bool Equals(object o) => o is Vector2 v && x.Equals(v.x) && y.Equals(v.y);
        /// <summary>Hash of the components.</summary>
        public override int GetHashCode() => HashCode.Combine(x, y);
        /// <summary>"(x.xx, y.yy)" as Unity prints it.</summary>
        public override string ToString() => "(" + Mathf.F2(x) + ", " + Mathf.F2(y) + ")";
    }

    /// <summary>Unity's 3D vector.</summary>
    public struct Vector3
    {
        /// <summary>Components.</summary>
        public float x, y, z;

        /// <summary>Makes a vector.</summary>
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        /// <summary>(0, 0, 0).</summary>
        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        /// <summary>(1, 1, 1).</summary>
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        /// <summary>(0, 1, 0).</summary>
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        /// <summary>(0, 0, -1).</summary>
        public static Vector3 back => new Vector3(0f, 0f, -1f);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);

        /// <summary>"(x.xx, y.yy, z.zz)".</summary>
        public override string ToString() => "(" + Mathf.F2(x) + ", " + Mathf.F2(y) + ", " + Mathf.F2(z) + ")";
    }

    /// <summary>Unity's integer 2D vector.</summary>
    public struct Vector2Int
    {
        /// <summary>Components.</summary>
        public int x, y;
        /// <summary>Makes a vector.</summary>
        public Vector2Int(int x, int y) { this.x = x; this.y = y; }
    }

    /// <summary>Unity's integer 3D vector (tile keys).</summary>
    public struct Vector3Int : IEquatable<Vector3Int>
    {
        /// <summary>Components.</summary>
        public int x, y, z;
        /// <summary>Makes a vector.</summary>
        public Vector3Int(int x, int y, int z) { this.x = x; this.y = y; this.z = z; }
        /// <summary>Equality (tile keys).</summary>
        public bool Equals(Vector3Int o) => x == o.x && y == o.y && z == o.z;
        /// <summary>Equality.</summary>
        public override bool Equals(object o) => o is Vector3Int v && Equals(v);
        /// <summary>Hash.</summary>
        public override int GetHashCode() => HashCode.Combine(x, y, z);
    }

    /// <summary>Unity's rotation; only built from Euler angles here (visual only).</summary>
    public struct Quaternion
    {
        // Components.
        internal float x, y, z, w;
        // No rotation.
        internal static Quaternion identity => new Quaternion { w = 1f };

        /// <summary>Rotation by z, then x, then y degrees, as Unity composes it.</summary>
        public static Quaternion Euler(float ex, float ey, float ez)
        {
            double r = Math.PI / 360.0;
            double cx = Math.Cos(ex * r), sx = Math.Sin(ex * r), cy = Math.Cos(ey * r), sy = Math.Sin(ey * r), cz = Math.Cos(ez * r), sz = Math.Sin(ez * r);
            return new Quaternion
            {
                x = (float)(sx * cy * cz + cx * sy * sz),
                y = (float)(cx * sy * cz - sx * cy * sz),
                z = (float)(cx * cy * sz - sx * sy * cz),
                w = (float)(cx * cy * cz + sx * sy * sz),
            };
        }
    }

    /// <summary>Unity's 4x4 matrix, held as the scale src builds it from (IMGUI maps the mouse through its inverse).</summary>
    public struct Matrix4x4
    {
        // Scale minus one, so that the default value is the identity.
        private Vector3 _s1;

        // The identity.
        internal static Matrix4x4 identity => new Matrix4x4();

        /// <summary>A scaling matrix.</summary>
        public static Matrix4x4 Scale(Vector3 s) => new Matrix4x4 { _s1 = s - Vector3.one };

        // Transforms a point.
        internal Vector3 MultiplyPoint3x4(Vector3 p) => new Vector3(p.x * (_s1.x + 1f), p.y * (_s1.y + 1f), p.z * (_s1.z + 1f));

        // The inverse.
        internal Matrix4x4 inverse => Scale(new Vector3(1f / (_s1.x + 1f), 1f / (_s1.y + 1f), 1f / (_s1.z + 1f)));
    }

    /// <summary>Unity's axis-aligned box.</summary>
    public struct Bounds
    {
        internal Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
        /// <summary>Centre.</summary>
        public Vector3 center { get; }
        /// <summary>Full size.</summary>
        public Vector3 size { get; }
        /// <summary>Minimum corner.</summary>
        public Vector3 min => center - size * 0.5f;
    }

    /// <summary>Unity's rectangle: min edge inclusive, max edge exclusive in Contains.</summary>
    public struct Rect
    {
        private float _x, _y, _w, _h;

        /// <summary>Makes a rect.</summary>
        public Rect(float x, float y, float width, float height) { _x = x; _y = y; _w = width; _h = height; }

        /// <summary>Left.</summary>
        public float x { get => _x; set => _x = value; }
        /// <summary>Top (GUI) or bottom (world).</summary>
        public float y { get => _y; set => _y = value; }
        /// <summary>Width.</summary>
        public float width { get => _w; set => _w = value; }
        /// <summary>Height.</summary>
        public float height { get => _h; set => _h = value; }
        /// <summary>Left edge (x; a negative width is not flipped, so such a rect contains nothing).</summary>
        public float xMin => _x;
        /// <summary>Right edge (x + width).</summary>
        public float xMax => _x + _w;
        /// <summary>Top (GUI) or bottom (world) edge.</summary>
        public float yMin => _y;
        /// <summary>y + height.</summary>
        public float yMax => _y + _h;
        // (x, y).
        internal Vector2 position => new Vector2(_x, _y);
        // (width, height).
        internal Vector2 size => new Vector2(_w, _h);
        /// <summary>Centre point.</summary>
        public Vector2 center => new Vector2(_x + _w / 2f, _y + _h / 2f);

        /// <summary>True when the point lies inside (min inclusive, max exclusive).</summary>
        public bool Contains(Vector2 p) => p.x >= xMin && p.x < xMax && p.y >= yMin && p.y < yMax;
    }

    /// <summary>Unity's RGBA colour with mutable fields.</summary>
    public struct Color
    {
        /// <summary>Channels, 0..1.</summary>
        public float r, g, b, a;

        /// <summary>Opaque colour.</summary>
        public Color(float r, float g, float b) : this(r, g, b, 1f) { }
        /// <summary>Colour with alpha.</summary>
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }

        /// <summary>Named colours.</summary>
        public static Color white => new Color(1f, 1f, 1f);
        public static Color black => new Color(0f, 0f, 0f);
        public static Color clear => new Color(0f, 0f, 0f, 0f);
        public static Color cyan => new Color(0f, 1f, 1f);
        public static Color green => new Color(0f, 1f, 0f);
        public static Color yellow => new Color(1f, 0.92156863f, 0.015686275f);

        /// <summary>Interpolates with t clamped to [0, 1].</summary>
        public static Color Lerp(Color x, Color y, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color(x.r + (y.r - x.r) * t, x.g + (y.g - x.g) * t, x.b + (y.b - x.b) * t, x.a + (y.a - x.a) * t);
        }
    }

    /// <summary>Unity's colour parsing.</summary>
    public static class ColorUtility
    {
        /// <summary>Parses "#RGB", "#RGBA", "#RRGGBB" or "#RRGGBBAA" (the '#' may be omitted for hex).</summary>
        public static bool TryParseHtmlString(string s, out Color c)
        {
            c = Color.white;
            if (string.IsNullOrEmpty(s)) return false;
            string h = s[0] == '#' ? s.Substring(1) : s;
            if (h.Length == 3 || h.Length == 4)
            {
                string e = "";
                foreach (char ch in h) e += new string(ch, 2);
                h = e;
            }
            if ((h.Length != 6 && h.Length != 8) || !uint.TryParse(h, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint v)) return false;
            if (h.Length == 6) v = (v << 8) | 0xFF;
            c = new Color((v >> 24) / 255f, ((v >> 16) & 0xFF) / 255f, ((v >> 8) & 0xFF) / 255f, (v & 0xFF) / 255f);
            return true;
        }
    }

    /// <summary>Unity's float maths, with Unity's rules (Sign(0) = 1, Clamp never throws, banker's rounding).</summary>
    public static class Mathf
    {
        /// <summary>Constants.</summary>
        public const float PI = (float)Math.PI;
        public const float Rad2Deg = 57.29578f;

        internal static string F2(float v) => v.ToString("F2", CultureInfo.InvariantCulture);

        /// <summary>Absolute value.</summary>
        public static float Abs(float f) => Math.Abs(f);
        /// <summary>Absolute value.</summary>
        public static int Abs(int i) => Math.Abs(i);
        /// <summary>1 for zero or positive, -1 for negative.</summary>
        public static float Sign(float f) => f >= 0f ? 1f : -1f;
        /// <summary>Smaller value (no NaN propagation).</summary>
        public static float Min(float a, float b) => a < b ? a : b;
        /// <summary>Smaller value.</summary>
        public static int Min(int a, int b) => a < b ? a : b;
        /// <summary>Larger value (no NaN propagation).</summary>
        public static float Max(float a, float b) => a > b ? a : b;
        /// <summary>Larger value.</summary>
        public static int Max(int a, int b) => a > b ? a : b;
        /// <summary>Clamps; never throws when min > max (min wins).</summary>
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        /// <summary>Clamps; never throws when min > max (min wins).</summary>
        public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
        /// <summary>Clamps to [0, 1].</summary>
        public static float Clamp01(float v) => v < 0f ? 0f : v > 1f ? 1f : v;
        /// <summary>Interpolates with t clamped.</summary>
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        /// <summary>Floor-based wrap of t into [0, length].</summary>
        public static float Repeat(float t, float length) => Clamp(t - (float)Math.Floor(t / length) * length, 0f, length);
        /// <summary>Square root.</summary>
        public static float Sqrt(float f) => (float)Math.Sqrt(f);
        /// <summary>Power.</summary>
        public static float Pow(float f, float p) => (float)Math.Pow(f, p);
        /// <summary>Sine.</summary>
        public static float Sin(float f) => (float)Math.Sin(f);
        /// <summary>Cosine.</summary>
        public static float Cos(float f) => (float)Math.Cos(f);
        /// <summary>Angle of (x, y).</summary>
        public static float Atan2(float y, float x) => (float)Math.Atan2(y, x);
        /// <summary>Rounds half to even.</summary>
        public static float Round(float f) => (float)Math.Round(f);
        /// <summary>Rounds half to even.</summary>
        public static int RoundToInt(float f) => (int)Math.Round(f);
        /// <summary>Floor as int.</summary>
        public static int FloorToInt(float f) => (int)Math.Floor(f);
        /// <summary>Ceiling as int.</summary>
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
    }
}
