// Stand-in for the Unity engine: colours, vectors, matrices, Mathf and Time.
using System;

namespace UnityEngine;

[Serializable]
public struct Color
{
    public float r, g, b, a;
    public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
    public static Color white => new(1, 1, 1);
    public static Color black => new(0, 0, 0);

    // Equal within a small distance, as Unity compares colours.
    public static bool operator ==(Color x, Color y)
    {
        float dr = x.r - y.r, dg = x.g - y.g, db = x.b - y.b, da = x.a - y.a;
        return dr * dr + dg * dg + db * db + da * da < 9.99999944E-11f;
    }
    public static bool operator !=(Color x, Color y) => !(x == y);
    public override bool Equals(object o) => o is Color c && this == c;
    public override int GetHashCode() => (r, g, b, a).GetHashCode();

    public static void RGBToHSV(Color c, out float H, out float S, out float V)
    {
        float max = Math.Max(c.r, Math.Max(c.g, c.b)), min = Math.Min(c.r, Math.Min(c.g, c.b)), d = max - min;
        V = max;
        S = max > 0 ? d / max : 0;
        if (d <= 0) { H = 0; return; }
        H = max == c.r ? (c.g - c.b) / d : max == c.g ? (c.b - c.r) / d + 2 : (c.r - c.g) / d + 4;
        H /= 6;
        if (H < 0) H += 1;
    }

    public static Color HSVToRGB(float H, float S, float V, bool hdr = true)
    {
        var c = new Color(V, V, V);
        if (S > 0)
        {
            float h = (H - MathF.Floor(H)) * 6, f = h - MathF.Floor(h);
            float p = V * (1 - S), q = V * (1 - S * f), t = V * (1 - S * (1 - f));
            c = ((int)h % 6) switch
            {
                0 => new Color(V, t, p), 1 => new Color(q, V, p), 2 => new Color(p, V, t),
                3 => new Color(p, q, V), 4 => new Color(t, p, V), _ => new Color(V, p, q),
            };
        }
        if (!hdr) { c.r = Mathf.Clamp01(c.r); c.g = Mathf.Clamp01(c.g); c.b = Mathf.Clamp01(c.b); }
        return c;
    }
}

[Serializable]
public struct Color32
{
    public byte r, g, b, a;
    public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    public static implicit operator Color(Color32 c) => new(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
    public static implicit operator Color32(Color c) => new(Byte(c.r), Byte(c.g), Byte(c.b), Byte(c.a));
    static byte Byte(float v) => (byte)MathF.Round(Mathf.Clamp01(v) * 255f);
}

[Serializable]
public struct Vector2
{
    public float x, y;
    public Vector2(float x, float y) { this.x = x; this.y = y; }
    public float magnitude => MathF.Sqrt(x * x + y * y);
}

[Serializable]
public struct Vector3
{
    public float x, y, z;
    public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    public static Vector3 one => new(1, 1, 1);
    public static Vector3 operator *(Vector3 v, float f) => new(v.x * f, v.y * f, v.z * f);
    public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
}

public struct Bounds
{
    public Vector3 center;
    public Bounds(Vector3 center) => this.center = center;
}

public struct Rect
{
    public float x, y, width, height;
    public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
}

[Serializable]
public struct Matrix4x4
{
    /// <summary>
    /// Once this array exists, a copy of the struct shares it, so writing through one copy changes
    /// the other. Unity's Matrix4x4 holds sixteen float fields, so its copies stay independent.
    /// </summary>
    [SerializeField] private float[] values;
    public float this[int row, int column]
    {
        get => values == null ? 0 : values[row * 4 + column];
        set { values ??= new float[16]; values[row * 4 + column] = value; }
    }
    public static Matrix4x4 identity
    {
        get { var m = new Matrix4x4(); for (var i = 0; i < 4; i++) m[i, i] = 1; return m; }
    }
}

public static class Mathf
{
    public static float Min(float a, float b) => Math.Min(a, b);
    public static int Min(int a, int b) => Math.Min(a, b);
    public static float Max(float a, float b) => Math.Max(a, b);
    public static float Abs(float v) => Math.Abs(v);
    public static float Clamp(float v, float min, float max) => Math.Clamp(v, min, max);
    public static int Clamp(int v, int min, int max) => Math.Clamp(v, min, max);
    public static float Clamp01(float v) => Math.Clamp(v, 0f, 1f);
    public static int NextPowerOfTwo(int v) => v <= 0 ? 0 : (int)System.Numerics.BitOperations.RoundUpToPowerOf2((uint)v);
}

public static class Time
{
    public static float time { get; internal set; }
    public static float unscaledTime { get; internal set; }
}
