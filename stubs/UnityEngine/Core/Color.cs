// Stand-in for Unity's UnityEngine.Color, Color32 and ColorUtility (engine not rebuilt): colour math with the sRGB gamma curve, HTML colour strings.
using System;
using System.Globalization;

namespace UnityEngine;
public struct Color : IEquatable<Color> {
    public float r, g, b, a;
    public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    public Color(float r, float g, float b) : this(r, g, b, 1f) { }
    public static Color red => new Color(1, 0, 0, 1);
    public static Color white => new Color(1, 1, 1, 1);
    public static Color black => new Color(0, 0, 0, 1);
    public Color gamma => new Color(Mathf.LinearToGammaSpace(r), Mathf.LinearToGammaSpace(g), Mathf.LinearToGammaSpace(b), a);
    public static Color Lerp(Color a, Color b, float t) => LerpUnclamped(a, b, Mathf.Clamp01(t));
    public static Color LerpUnclamped(Color a, Color b, float t) => new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
    public static Color operator +(Color a, Color b) => new Color(a.r + b.r, a.g + b.g, a.b + b.b, a.a + b.a);
    public static bool operator ==(Color a, Color b) => (Vector4)a == (Vector4)b;
    public static bool operator !=(Color a, Color b) => !(a == b);
    public static implicit operator Vector4(Color c) => new Vector4(c.r, c.g, c.b, c.a);
    public bool Equals(Color o) => r == o.r && g == o.g && b == o.b && a == o.a;
    public override bool Equals(object o) => o is Color c && Equals(c);
    public override int GetHashCode() => HashCode.Combine(r, g, b, a);
    public override string ToString() => ToString(null);
    public string ToString(string format) {
        format = string.IsNullOrEmpty(format) ? "F3" : format;
        return $"RGBA({Vector3.F(r, format)}, {Vector3.F(g, format)}, {Vector3.F(b, format)}, {Vector3.F(a, format)})";
    }
}

public struct Color32 : IEquatable<Color32> {
    public byte r, g, b, a;
    public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    static byte B(float v) => (byte)MathF.Round(Mathf.Clamp01(v) * 255f);
    public static implicit operator Color32(Color c) => new Color32(B(c.r), B(c.g), B(c.b), B(c.a));
    public static implicit operator Color(Color32 c) => new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
    public bool Equals(Color32 o) => r == o.r && g == o.g && b == o.b && a == o.a;
    public override bool Equals(object o) => o is Color32 c && Equals(c);
    public override int GetHashCode() => HashCode.Combine(r, g, b, a);
    public override string ToString() => string.Format(CultureInfo.InvariantCulture, "RGBA({0}, {1}, {2}, {3})", r, g, b, a);
}

public static class ColorUtility {
    static readonly string[] names = { "red", "FF0000", "cyan", "00FFFF", "blue", "0000FF", "darkblue", "0000A0", "lightblue", "ADD8E6", "purple", "800080",
        "yellow", "FFFF00", "lime", "00FF00", "fuchsia", "FF00FF", "white", "FFFFFF", "silver", "C0C0C0", "grey", "808080", "gray", "808080", "black", "000000",
        "orange", "FFA500", "brown", "A52A2A", "maroon", "800000", "green", "008000", "olive", "808000", "navy", "000080", "teal", "008080", "aqua", "00FFFF", "magenta", "FF00FF" };
    // "#RGB", "#RGBA", "#RRGGBB", "#RRGGBBAA" or a colour name, as Unity accepts them.
    public static bool TryParseHtmlString(string htmlString, out Color color) {
        color = new Color(0, 0, 0, 1);
        if (string.IsNullOrEmpty(htmlString)) return false;
        string hex;
        if (htmlString[0] == '#') hex = htmlString.Substring(1);
        else { int i = Array.IndexOf(names, htmlString.ToLowerInvariant()); if (i < 0 || i % 2 != 0) return false; hex = names[i + 1]; }
        if (hex.Length == 3 || hex.Length == 4) { var sb = new System.Text.StringBuilder(); foreach (char ch in hex) sb.Append(ch).Append(ch); hex = sb.ToString(); }
        if (hex.Length != 6 && hex.Length != 8) return false;
        if (!uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint v)) return false;
        if (hex.Length == 6) v = (v << 8) | 0xFF;
        color = new Color32((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v);
        return true;
    }
}
