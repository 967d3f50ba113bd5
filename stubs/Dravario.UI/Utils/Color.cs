// Stand-in for the maker's Dravario.UI library (Utils): a packed 0xAARRGGBB colour.
using System.Globalization;

namespace Dravario.UI.Utils;

/// <summary>0xAARRGGBB; <c>(uint)color</c> is a Bgra8888 pixel on little-endian machines.</summary>
public readonly struct Color : IEquatable<Color>
{
    private readonly uint _argb;

    public Color(uint argb) => _argb = argb;

    internal static Color FromArgb(byte a, byte r, byte g, byte b) => new((uint)(a << 24 | r << 16 | g << 8 | b));

    /// <summary>Parses "#RRGGBB" (opaque) or "#AARRGGBB".</summary>
    public static Color Parse(string s)
    {
        var hex = s.TrimStart('#');
        if (hex.Length is not (6 or 8) || !uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var v))
            throw new FormatException($"Not a colour: {s}");
        return new(hex.Length == 6 ? 0xFF000000 | v : v);
    }

    public static implicit operator uint(Color c) => c._argb;
    public static implicit operator Color(string s) => Parse(s);

    public bool Equals(Color other) => _argb == other._argb;
    public override bool Equals(object? obj) => obj is Color c && Equals(c);
    public override int GetHashCode() => (int)_argb;
    public override string ToString() => $"#{_argb:X8}";
}
