// Stand-in for the Unity engine's value types (Vector2, Vector3, Color, Color32, Rect, Bounds, Mathf,
// ColorUtility): the real arithmetic, without the engine.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine;

public struct Vector2
{
    public float x, y;
    public Vector2(float x, float y) { this.x = x; this.y = y; }
    public static Vector2 zero => new Vector2(0f, 0f);
    public static Vector2 one => new Vector2(1f, 1f);
    public float sqrMagnitude => x * x + y * y;
    public float magnitude => (float)Math.Sqrt(sqrMagnitude);
    public static float Dot(Vector2 a, Vector2 b) => a.x * b.x + a.y * b.y;
    public static Vector2 Scale(Vector2 a, Vector2 b) => new Vector2(a.x * b.x, a.y * b.y);
    public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
    public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
    public static Vector2 operator *(Vector2 a, float d) => new Vector2(a.x * d, a.y * d);
    public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);
    public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y, 0f);
    /// <summary>
    /// Trailing zeros are dropped, so x = 1 and y = 2.5 print as "(1, 2.5)"; Unity's Vector2 prints
    /// a fixed number of decimals.
    /// </summary>
    public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:0.##}, {1:0.##})", x, y);
}

/// <summary>
/// There is no ToString override here, so a Vector3 prints its type name, whereas Unity's prints
/// its coordinates.
/// </summary>
public struct Vector3
{
    public float x, y, z;
    public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    public static Vector3 zero => new Vector3(0f, 0f, 0f);
    public static Vector3 one => new Vector3(1f, 1f, 1f);
    public float sqrMagnitude => x * x + y * y + z * z;
    public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
}

public struct Color
{
    public float r, g, b, a;
    public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    public Color(float r, float g, float b) : this(r, g, b, 1f) { }
    public static Color white => new Color(1f, 1f, 1f, 1f);
    public static Color clear => new Color(0f, 0f, 0f, 0f);
}

public struct Color32
{
    public byte r, g, b, a;
    public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
}

public struct Rect
{
    public float x, y, width, height;
    public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    public float xMin => x;
    public float yMin => y;
    public float xMax => x + width;
    public float yMax => y + height;
    public bool Contains(Vector2 point) => point.x >= xMin && point.x < xMax && point.y >= yMin && point.y < yMax;
}

public struct Bounds
{
    public Vector3 min, max;
    public Bounds(Vector3 center, Vector3 size) { min = center - size * .5f; max = center + size * .5f; }
    public void Encapsulate(Vector3 point)
    {
        min = new Vector3(Math.Min(min.x, point.x), Math.Min(min.y, point.y), Math.Min(min.z, point.z));
        max = new Vector3(Math.Max(max.x, point.x), Math.Max(max.y, point.y), Math.Max(max.z, point.z));
    }
}

public static class Mathf
{
    public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
    public static float Clamp01(float value) => Clamp(value, 0f, 1f);
    public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
    public static float Min(float a, float b) => a < b ? a : b;
    public static float Max(float a, float b) => a > b ? a : b;
    public static int RoundToInt(float f) => (int)Math.Round(f, MidpointRounding.ToEven);
}

public static class ColorUtility
{
    private static readonly Dictionary<string, string> Names = new Dictionary<string, string>
    {
        ["red"] = "ff0000ff", ["cyan"] = "00ffffff", ["blue"] = "0000ffff", ["darkblue"] = "0000a0ff",
        ["lightblue"] = "add8e6ff", ["purple"] = "800080ff", ["yellow"] = "ffff00ff", ["lime"] = "00ff00ff",
        ["fuchsia"] = "ff00ffff", ["white"] = "ffffffff", ["silver"] = "c0c0c0ff", ["grey"] = "808080ff",
        ["black"] = "000000ff", ["orange"] = "ffa500ff", ["brown"] = "a52a2aff", ["maroon"] = "800000ff",
        ["green"] = "008000ff", ["olive"] = "808000ff", ["navy"] = "000080ff", ["teal"] = "008080ff",
        ["aqua"] = "00ffffff", ["magenta"] = "ff00ffff",
    };

    /// <summary>'#' with 3, 4, 6 or 8 hex digits (RGB, RGBA, RRGGBB, RRGGBBAA), or a colour name.</summary>
    public static bool TryParseHtmlString(string htmlString, out Color color)
    {
        color = new Color(0f, 0f, 0f, 1f);
        if (string.IsNullOrEmpty(htmlString)) return false;
        string hex;
        if (htmlString[0] == '#') hex = htmlString.Substring(1);
        else if (!Names.TryGetValue(htmlString.ToLowerInvariant(), out hex)) return false;
        if (hex.Length == 3 || hex.Length == 4)
        {
            string wide = "";
            foreach (char c in hex) wide += new string(c, 2);
            hex = wide;
        }
        if (hex.Length == 6) hex += "ff";
        if (hex.Length != 8 || !uint.TryParse(hex, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out uint value)) return false;
        color = new Color((value >> 24) / 255f, ((value >> 16) & 255) / 255f, ((value >> 8) & 255) / 255f, (value & 255) / 255f);
        return true;
    }
}
