using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace RalviLia.Services.Ifc;

/// <summary>
/// Buffers the DATA entities in memory and writes the ISO-10303-21 (IFC-SPF) file around the
/// header section that IfcHeaderBuilder builds. Entities are written one per line, in the order
/// they were added; ids start at 1.
/// </summary>
internal sealed class IfcStepWriter : IDisposable
{
    private const string GuidChars = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz_$";

    private readonly string _outputPath;
    private readonly StringBuilder _data = new();
    private int _lastId;

    public IfcStepWriter(string outputPath)
    {
        _outputPath = outputPath;
    }

    /// <summary>Reserves the next entity number.</summary>
    public int NextId() => ++_lastId;

    /// <summary>Adds "#id=KEYWORD(attributes);" — attributes are already formatted.</summary>
    public void AddEntity(int id, string entityKeyword, string attributes)
    {
        _data.Append('#').Append(id.ToString(CultureInfo.InvariantCulture))
             .Append('=').Append(entityKeyword)
             .Append('(').Append(attributes).Append(");\n");
    }

    /// <summary>Writes the whole file: ISO-10303-21; header; DATA; entities; ENDSEC; END-ISO-10303-21;</summary>
    public void WriteFile(string headerSection)
    {
        var sb = new StringBuilder();
        sb.Append("ISO-10303-21;\n");
        sb.Append(headerSection);
        sb.Append("DATA;\n");
        sb.Append(_data);
        sb.Append("ENDSEC;\n");
        sb.Append("END-ISO-10303-21;\n");
        File.WriteAllText(_outputPath, sb.ToString(), new UTF8Encoding(false));
    }

    public void Dispose() => _data.Clear();

    // ---- Value formatting ---------------------------------------------------

    /// <summary>
    /// STEP string with its quotes: ' and \ doubled, characters outside 0x20–0x7E as
    /// \X2\hhhh\X0\ (\X4\hhhhhhhh\X0\ beyond the BMP); null gives $.
    /// </summary>
    public static string Str(string? s)
    {
        if (s == null) return "$";
        var sb = new StringBuilder(s.Length + 2);
        sb.Append('\'');
        int i = 0;
        while (i < s.Length)
        {
            char c = s[i];
            if (c >= 0x20 && c <= 0x7E)
            {
                if (c == '\'') sb.Append("''");
                else if (c == '\\') sb.Append("\\\\");
                else sb.Append(c);
                i++;
                continue;
            }

            bool wide = char.IsHighSurrogate(c) && i + 1 < s.Length && char.IsLowSurrogate(s[i + 1]);
            sb.Append(wide ? "\\X4\\" : "\\X2\\");
            // Consecutive characters of the same width share one escape run.
            while (i < s.Length && (s[i] < 0x20 || s[i] > 0x7E))
            {
                bool pair = char.IsHighSurrogate(s[i]) && i + 1 < s.Length && char.IsLowSurrogate(s[i + 1]);
                if (pair != wide) break;
                if (pair)
                {
                    sb.Append(char.ConvertToUtf32(s[i], s[i + 1]).ToString("X8", CultureInfo.InvariantCulture));
                    i += 2;
                }
                else
                {
                    sb.Append(((int)s[i]).ToString("X4", CultureInfo.InvariantCulture));
                    i++;
                }
            }
            sb.Append("\\X0\\");
        }
        sb.Append('\'');
        return sb.ToString();
    }

    public static string Ref(int id) => "#" + id.ToString(CultureInfo.InvariantCulture);

    /// <summary>"(#a,#b,…)"; an empty list gives "()".</summary>
    public static string RefList(IEnumerable<int> ids) => "(" + string.Join(",", ids.Select(Ref)) + ")";

    /// <summary>".VALUE."</summary>
    public static string Enum(string v) => "." + v + ".";

    /// <summary>STEP REAL in invariant culture, always with a point: 0., 1.5, 1.0E-5.</summary>
    public static string Real(double v)
    {
        // NaN and infinities are not STEP reals; they are written as 0.
        if (double.IsNaN(v) || double.IsInfinity(v) || v == 0) return "0.";
        string s = v.ToString("R", CultureInfo.InvariantCulture);
        int e = s.IndexOfAny(new[] { 'E', 'e' });
        if (e < 0)
            return s.Contains('.') ? s : s + ".";
        string mantissa = s.Substring(0, e);
        int exponent = int.Parse(s.Substring(e + 1), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture);
        if (!mantissa.Contains('.')) mantissa += ".0";
        return mantissa + "E" + exponent.ToString(CultureInfo.InvariantCulture);
    }

    public static string Int(int v) => v.ToString(CultureInfo.InvariantCulture);

    /// <summary>"(x,y,z)" with each value as Real.</summary>
    public static string Tuple3(double x, double y, double z) => $"({Real(x)},{Real(y)},{Real(z)})";

    // ---- GlobalIds ------------------------------------------------------------

    /// <summary>A fresh 22-character IFC GlobalId (unquoted).</summary>
    public static string GlobalIdRandom() => Compress(Guid.NewGuid().ToByteArray(true));

    /// <summary>
    /// A 22-character IFC GlobalId derived from the text (MD5 of its UTF-8 bytes), so the same
    /// handle gives the same id in every export; null and "" give one shared value.
    /// </summary>
    public static string GlobalIdFromHandle(string? handle) =>
        Compress(MD5.HashData(Encoding.UTF8.GetBytes(handle ?? "")));

    /// <summary>128 bits → 22 characters: the first byte as 2 characters, then 5 groups of 3 bytes as 4 each.</summary>
    private static string Compress(byte[] b)
    {
        var sb = new StringBuilder(22);
        Append(sb, b[0], 2);
        for (int i = 1; i < 16; i += 3)
            Append(sb, (b[i] << 16) | (b[i + 1] << 8) | b[i + 2], 4);
        return sb.ToString();
    }

    private static void Append(StringBuilder sb, int value, int digits)
    {
        var buf = new char[digits];
        for (int k = digits - 1; k >= 0; k--)
        {
            buf[k] = GuidChars[value % 64];
            value /= 64;
        }
        sb.Append(buf);
    }
}
