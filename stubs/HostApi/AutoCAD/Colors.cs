// Stand-in for the CAD host's API: Autodesk.AutoCAD.Colors (true colours, colour-index colours and the
// index palette).
namespace Autodesk.AutoCAD.Colors;

public enum ColorMethod
{
    /// <summary>
    /// Only three methods are defined here. The public enum also has ByBlock (0xC1) and further
    /// members, and code built against this stub cannot name them.
    /// </summary>
    ByLayer = 0xC0,
    ByColor = 0xC2,
    ByAci = 0xC3,
}

public sealed class Color
{
    Color(ColorMethod method, short index, byte r, byte g, byte b) { ColorMethod = method; ColorIndex = index; Red = r; Green = g; Blue = b; }

    public static Color FromRgb(byte red, byte green, byte blue) => new(ColorMethod.ByColor, 0, red, green, blue);

    public static Color FromColorIndex(ColorMethod colorMethod, short colorIndex)
    {
        int rgb = colorMethod == ColorMethod.ByAci ? EntityColor.LookUpRgb((byte)colorIndex) : 0xFFFFFF;
        return new(colorMethod, colorIndex, (byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);
    }

    public ColorMethod ColorMethod { get; }
    public short ColorIndex { get; }
    public byte Red { get; }
    public byte Green { get; }
    public byte Blue { get; }

    internal string Encode() => ColorMethod == ColorMethod.ByColor ? $"rgb:{Red},{Green},{Blue}" : $"{(int)ColorMethod}:{ColorIndex}";
    internal static Color Decode(string s)
    {
        var parts = s.Split(':');
        if (parts[0] == "rgb") { var c = parts[1].Split(','); return FromRgb(byte.Parse(c[0]), byte.Parse(c[1]), byte.Parse(c[2])); }
        return FromColorIndex((ColorMethod)int.Parse(parts[0]), short.Parse(parts[1]));
    }
    public override string ToString() => ColorMethod == ColorMethod.ByColor ? $"{Red},{Green},{Blue}" : ColorMethod == ColorMethod.ByAci ? ColorIndex.ToString() : ColorMethod.ToString();
}

public static class EntityColor
{
    /// <summary>RGB (0xRRGGBB) of a colour index, from the standard 256-entry index palette.</summary>
    public static int LookUpRgb(byte colorIndex)
    {
        int i = colorIndex;
        switch (i)
        {
            case 0: return 0x000000;
            case 1: return 0xFF0000;
            case 2: return 0xFFFF00;
            case 3: return 0x00FF00;
            case 4: return 0x00FFFF;
            case 5: return 0x0000FF;
            case 6: return 0xFF00FF;
            case 7: return 0xFFFFFF;
            case 8: return 0x808080;
            case 9: return 0xC0C0C0;
        }
        if (i >= 250) { int v = 51 + (i - 250) * 41; if (i == 255) v = 255; return (v << 16) | (v << 8) | v; }
        // 10..249: 24 hues of 15°, each in 5 shades (full colour and a paler tint)
        double hue = (i / 10 - 1) * 15.0;
        int shade = i % 10;
        double value = new[] { 1.0, 1.0, 0.8, 0.8, 0.6, 0.6, 0.5, 0.5, 0.3, 0.3 }[shade];
        double sat = shade % 2 == 0 ? 1.0 : 0.5;
        double c = value * sat, x = c * (1 - Math.Abs(hue / 60 % 2 - 1)), m = value - c;
        (double r, double g, double b) = hue switch
        {
            < 60 => (c, x, 0.0), < 120 => (x, c, 0.0), < 180 => (0.0, c, x),
            < 240 => (0.0, x, c), < 300 => (x, 0.0, c), _ => (c, 0.0, x),
        };
        int R = (int)Math.Round((r + m) * 255), G = (int)Math.Round((g + m) * 255), B = (int)Math.Round((b + m) * 255);
        return (R << 16) | (G << 8) | B;
    }
}
