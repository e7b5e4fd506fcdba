// Stand-in for the CAD host's API: Autodesk.AutoCAD.DatabaseServices drawing table (size, cells with text,
// height, alignment, colours and borders, merges, rows and columns, layout).
using System.Text.Json;
using System.Text.Json.Nodes;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices;

public enum CellAlignment
{
    MiddleLeft = 4,
    MiddleCenter = 5,
}

public sealed class Table : Entity
{
    internal sealed class BorderData { public string? Color { get; set; } public bool? Visible { get; set; } }
    internal sealed class CellData
    {
        public string Text { get; set; } = "";
        public double? TextHeight { get; set; }
        public CellAlignment? Alignment { get; set; }
        public string? Background { get; set; }
        public string? Content { get; set; }
        public string? TextStyle { get; set; }
        public Dictionary<string, BorderData> Borders { get; set; } = new();
    }
    internal sealed class State
    {
        public double[] Position { get; set; } = new double[3];
        public string? Style { get; set; }
        public List<double> RowHeights { get; set; } = new();
        public List<double> ColumnWidths { get; set; } = new();
        public List<List<CellData>> Cells { get; set; } = new();
        public List<int[]> Merges { get; set; } = new();
    }

    internal const double DefaultRowHeight = 9.0, DefaultColumnWidth = 63.5;
    internal State S = new();

    public Table() { Rows = new RowsCollection(this); Columns = new ColumnsCollection(this); }

    internal override string DxfName => "ACAD_TABLE";

    public ObjectId TableStyle { get; set; }
    public Point3d Position { get; set; }
    public RowsCollection Rows { get; }
    public ColumnsCollection Columns { get; }
    public CellRange Cells => new(this, 0, 0, S.RowHeights.Count - 1, S.ColumnWidths.Count - 1);
    public double Height => S.RowHeights.Sum();
    internal double Width => S.ColumnWidths.Sum();

    /// <summary>Takes layer and table style from the database.</summary>
    public void SetDatabaseDefaults(Database db)
    {
        // Only the table style comes from the database here. The layer is always "0", whereas the
        // host's SetDatabaseDefaults takes the database's current layer and its other current
        // defaults.
        TableStyle = db.Tablestyle;
        Layer = "0";
    }

    public void SetSize(int numRows, int numColumns)
    {
        if (numRows < 1 || numColumns < 1) throw new ArgumentOutOfRangeException(nameof(numRows));
        while (S.RowHeights.Count > numRows) { S.RowHeights.RemoveAt(S.RowHeights.Count - 1); S.Cells.RemoveAt(S.Cells.Count - 1); }
        while (S.RowHeights.Count < numRows) { S.RowHeights.Add(DefaultRowHeight); S.Cells.Add(new()); }
        while (S.ColumnWidths.Count > numColumns) S.ColumnWidths.RemoveAt(S.ColumnWidths.Count - 1);
        while (S.ColumnWidths.Count < numColumns) S.ColumnWidths.Add(DefaultColumnWidth);
        foreach (var row in S.Cells)
        {
            while (row.Count > numColumns) row.RemoveAt(row.Count - 1);
            while (row.Count < numColumns) row.Add(new CellData());
        }
        S.Merges.RemoveAll(m => m[2] >= numRows || m[3] >= numColumns);
    }

    public void MergeCells(CellRange range)
    {
        if (range.Table != this) throw new ArgumentException("eInvalidInput");
        var m = new[] { range.TopRow, range.LeftColumn, range.BottomRow, range.RightColumn };
        if (S.Merges.Any(x => x[0] <= m[2] && m[0] <= x[2] && x[1] <= m[3] && m[1] <= x[3]))
            throw new InvalidOperationException("eInvalidInput: cells already merged");
        S.Merges.Add(m);
    }

    /// <summary>Grows each row to the height its text needs.</summary>
    public void GenerateLayout()
    {
        for (int r = 0; r < S.Cells.Count; r++)
        {
            // This stub measures no text. A row needs its largest cell text height times 1.5 plus
            // 1.5, and a cell with no height counts as 0, so every row needs at least 1.5. A
            // height of 2.5 needs 5.25, which is below the default 9, so the row keeps 9. A height
            // of 6 needs 10.5, so the row grows to 10.5. Rows only ever grow here.
            double need = S.Cells[r].Select(c => (c.TextHeight ?? 0) * 1.5 + 1.5).DefaultIfEmpty(0).Max();
            if (S.RowHeights[r] < need) S.RowHeights[r] = need;
        }
    }

    /// <summary>
    /// No block graphics are built in this stub: forceUpdate is ignored and the call only reruns
    /// GenerateLayout.
    /// </summary>
    public void RecomputeTableBlock(bool forceUpdate) => GenerateLayout();

    internal CellData CellAt(int row, int column)
    {
        if (row < 0 || row >= S.Cells.Count || column < 0 || column >= S.ColumnWidths.Count)
            throw new ArgumentOutOfRangeException(nameof(row), $"eInvalidIndex: [{row},{column}]");
        return S.Cells[row][column];
    }

    internal override Extents3d? ComputeExtents()
        => S.Cells.Count == 0 ? null
           : new Extents3d(new Point3d(Position.X, Position.Y - Height, Position.Z), new Point3d(Position.X + Width, Position.Y, Position.Z));

    internal override void Write(JsonObject o, JsonCtx c)
    {
        base.Write(o, c);
        S.Position = new[] { Position.X, Position.Y, Position.Z };
        S.Style = c.H(TableStyle);
        o["table"] = JsonSerializer.SerializeToNode(S);
    }

    internal override void Read(JsonObject o, JsonCtx c)
    {
        base.Read(o, c);
        S = o["table"]?.Deserialize<State>() ?? new State();
        Position = new Point3d(S.Position[0], S.Position[1], S.Position[2]);
        TableStyle = c.Id(S.Style);
    }

    public sealed class RowsCollection
    {
        readonly Table _t;
        internal RowsCollection(Table t) { _t = t; }
        public int Count => _t.S.RowHeights.Count;
        public Row this[int index] => index >= 0 && index < Count ? new Row(_t, index) : throw new ArgumentOutOfRangeException(nameof(index));
    }

    public sealed class ColumnsCollection
    {
        readonly Table _t;
        internal ColumnsCollection(Table t) { _t = t; }
        public int Count => _t.S.ColumnWidths.Count;
        public Column this[int index] => index >= 0 && index < Count ? new Column(_t, index) : throw new ArgumentOutOfRangeException(nameof(index));
    }
}

public sealed class Row
{
    readonly Table _t; readonly int _i;
    internal Row(Table t, int i) { _t = t; _i = i; }
    public double Height { get => _t.S.RowHeights[_i]; set => _t.S.RowHeights[_i] = value > 0 ? value : throw new ArgumentOutOfRangeException(nameof(value)); }
}

public sealed class Column
{
    readonly Table _t; readonly int _i;
    internal Column(Table t, int i) { _t = t; _i = i; }
    public double Width { get => _t.S.ColumnWidths[_i]; set => _t.S.ColumnWidths[_i] = value > 0 ? value : throw new ArgumentOutOfRangeException(nameof(value)); }
}

/// <summary>A rectangular range of a table's cells; setting a property sets it on every cell of the range.</summary>
public sealed class CellRange
{
    internal readonly Table Table;
    internal readonly int TopRow, LeftColumn, BottomRow, RightColumn;
    internal CellRange(Table table, int topRow, int leftColumn, int bottomRow, int rightColumn)
    {
        Table = table; TopRow = topRow; LeftColumn = leftColumn; BottomRow = bottomRow; RightColumn = rightColumn;
    }

    public static CellRange Create(Table table, int topRow, int leftColumn, int bottomRow, int rightColumn)
    {
        table.CellAt(topRow, leftColumn); table.CellAt(bottomRow, rightColumn);
        return new(table, Math.Min(topRow, bottomRow), Math.Min(leftColumn, rightColumn), Math.Max(topRow, bottomRow), Math.Max(leftColumn, rightColumn));
    }

    public Cell this[int row, int column] { get { Table.CellAt(row, column); return new Cell(Table, row, column); } }

    IEnumerable<Table.CellData> All()
    {
        for (int r = TopRow; r <= BottomRow; r++)
            for (int c = LeftColumn; c <= RightColumn; c++) yield return Table.CellAt(r, c);
    }

    public double? TextHeight
    {
        set { foreach (var c in All()) c.TextHeight = value; }
    }

    public ObjectId TextStyleId
    {
        set
        {
            var h = value.Resolve() is { } o ? o.HandleValue.ToString("X") : null;
            foreach (var c in All()) c.TextStyle = h;
        }
    }
}

public sealed class Cell
{
    readonly Table _t; readonly int _r, _c;
    internal Cell(Table t, int r, int c) { _t = t; _r = r; _c = c; }
    Table.CellData D => _t.CellAt(_r, _c);

    public string TextString { get => D.Text; set => D.Text = value ?? ""; }
    public double? TextHeight { get => D.TextHeight; set => D.TextHeight = value; }
    public CellAlignment? Alignment { get => D.Alignment; set => D.Alignment = value; }
    public Color? BackgroundColor { get => D.Background is { } s ? Color.Decode(s) : null; set => D.Background = value?.Encode(); }
    public Color? ContentColor { get => D.Content is { } s ? Color.Decode(s) : null; set => D.Content = value?.Encode(); }
    public CellBorders Borders => new(D);
}

public sealed class CellBorders
{
    readonly Table.CellData _d;
    internal CellBorders(Table.CellData d) { _d = d; }
    CellBorder B(string side) => new(_d, side);
    public CellBorder Top => B("Top");
    public CellBorder Bottom => B("Bottom");
    public CellBorder Left => B("Left");
    public CellBorder Right => B("Right");
    public CellBorder Vertical => B("Vertical");
}

public sealed class CellBorder
{
    readonly Table.CellData _d; readonly string _side;
    internal CellBorder(Table.CellData d, string side) { _d = d; _side = side; }
    Table.BorderData D => _d.Borders.TryGetValue(_side, out var b) ? b : _d.Borders[_side] = new Table.BorderData();
    public Color? Color { get => D.Color is { } s ? Colors.Color.Decode(s) : null; set => D.Color = value?.Encode(); }
    public bool? IsVisible { get => D.Visible; set => D.Visible = value; }
}
