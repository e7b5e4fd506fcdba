/*
 * Holds a bill-of-materials table as plain data: a title, header names, string rows, an optional
 * total row and footnote, and a palette of RGB colours for the title, header, data and total rows.
 */
using System.Collections.Generic;

namespace RalviLia.Services;

public sealed class BomPalette
{
    public (byte R, byte G, byte B) Title  = (0, 255, 255);
    public (byte R, byte G, byte B) Header = (255, 255, 255);
    public (byte R, byte G, byte B) Data   = (0, 255, 0);
    public (byte R, byte G, byte B) Total  = (255, 255, 0);
}

public sealed class BomTable
{
    public string Title { get; set; } = "";
    public List<string> Headers { get; } = new();
    public List<string[]> Rows { get; } = new();
    /// <summary>Optional pinned last row shown with Total color (e.g. "Wait").</summary>
    public string[]? TotalRow { get; set; }
    public string? Footnote { get; set; }
    public BomPalette Palette { get; set; } = new();
    public int ColumnCount => Headers.Count;
}
