/*
 * Exposes icon glyphs as one-character strings built from Private Use Area codepoints, so they
 * only show as icons in a font that defines those codepoints.
 */
namespace RalviLia.UI;

public static class LucideIcons
{
    /// <summary>
    /// The int is cast to a single UTF-16 char, so only values up to 0xFFFF fit; every value below
    /// is in that range, giving strings of length one.
    /// </summary>
    private static string C(int cp) => ((char)cp).ToString();

    // PUA codepoints
    public static readonly string Wand = C(0xE357);
    public static readonly string FileSpreadsheet = C(0xE326);
    public static readonly string List = C(0xE106);
    public static readonly string Info = C(0xE0F9);
    public static readonly string LayoutGrid = C(0xE0FF);
    public static readonly string Bolt = C(0xE58C);
    public static readonly string Anchor = C(0xE03F);
    public static readonly string Box = C(0xE061);
    public static readonly string Search = C(0xE151);
    public static readonly string FileText = C(0xE0CC);
    public static readonly string HelpCircle = C(0xE082);
    public static readonly string AlertTriangle = C(0xE01F);
    public static readonly string Check = C(0xE065);
    public static readonly string RefreshCw = C(0xE12F);
    public static readonly string Download = C(0xE0ED);
    public static readonly string X = C(0xE035);
    public static readonly string ChevronsUpDown = C(0xE211);
    public static readonly string ChevronLeft = C(0xE06E);
    public static readonly string ChevronRight = C(0xE06F);
    public static readonly string ChevronDown = C(0xE06D);
}
