using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using System.IO;
using RalviLia.UI.Localization;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace RalviLia.Services;

/// <summary>
/// Inserts (or places onto a sheet) a BOM <see cref="BomTable"/> as a native
/// AutoCAD TABLE object — a real, editable AutoCAD table in either a standalone
/// DWG or a layout. Not bound to the Excel export.
/// </summary>
internal static class BomTableService
{
    private const string DefaultLayerName = "RalviLia_Tables";

    /// <summary>
    /// <paramref name="preset"/>: visual preset to apply (colors, borders).
    /// <c>null</c> → palette of each table.
    /// </summary>
    public static int Insert(Document doc, List<BomTable> tables, TableStylePreset? preset = null)
    {
        // Returns the number of tables placed; 0 when there is nothing to insert or the point pick
        // is cancelled, and then nothing is written to the drawing.
        if (doc is null || tables is null || tables.Count == 0) { return 0; }
        Editor editor = doc.Editor;
        Database db = doc.Database;
        string layer = preset?.LayerName ?? DefaultLayerName;

        // The point is picked before the document is locked and the transaction is opened, so a
        // cancelled pick leaves the database untouched.
        PromptPointResult ppr = editor.GetPoint("\n" + LocalizationManager.Get("Cmd_InsertionPoint"));
        if (ppr.Status != PromptStatus.OK) { return 0; }
        Point3d origin = ppr.Value;
        int count = 0;

        using (doc.LockDocument())
        using (Transaction tr = db.TransactionManager.StartTransaction())
        {
            // The layer is ensured once per call, so every table in this batch shares one layer
            // id.
            ObjectId layerId = EnsureLayer(db, tr, layer);
            BlockTableRecord space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
            double cursorY = origin.Y;

            foreach (BomTable bt in tables)
            {
                Table tb = BuildTable(db, bt, preset: preset);
                tb.LayerId = layerId;
                tb.Position = new Point3d(origin.X, cursorY, origin.Z);
                space.AppendEntity(tb);
                tr.AddNewlyCreatedDBObject(tb, true);
                // After appending: regenerate the layout and the underlying table block.
                try { tb.GenerateLayout(); } catch { }
                try { tb.RecomputeTableBlock(true); } catch { }
                // Each next table starts 12% of the previous height further down; a 50 high table
                // moves the cursor down by 56, leaving a 6 gap.
                cursorY -= tb.Height + tb.Height * 0.12; // stack the next table below
                count++;
            }
            tr.Commit();
        }

        editor.WriteMessage("\n" + string.Format(LocalizationManager.Get("Cmd_ListsInserted"), count, layer));
        return count;
    }

    // ======================================================================
    // Inserting onto an open sheet (non-interactive, export path)
    // ======================================================================

    /// <summary>Anchor to which the FIRST inserted table lands. Used
    /// only when the caller leaves the anchor null.</summary>
    public static readonly Point3d DefaultSheetAnchor = new(10, 200, 0);

    /// <summary>
    /// Inserts the <paramref name="tables"/> onto the sheet DWG at
    /// <paramref name="dwgPath"/>, WITHOUT interactive picks. Mirrors the Insert
    /// engine — identical table builder and <see cref="EnsureLayer"/> — but targets
    /// the sheet's first layout paper space (model space if it has no layout).
    ///
    /// The <paramref name="anchor"/> is where the first table lands on this sheet;
    /// further tables are stacked below it. When <paramref name="anchor"/> is null
    /// falls back to <see cref="DefaultSheetAnchor"/>.
    ///
    /// After inserting, the document is made ACTIVE, the DWG is saved and the
    /// document is left open in AutoCAD. Do NOT close the document here.
    /// Returns false if the file does not exist or there is an error.
    /// </summary>
    /// <param name="preset">Visual preset to apply (colors, borders).
    /// <c>null</c> → default preset.</param>
    public static bool InsertIntoSheet(string dwgPath, List<BomTable> tables, Editor masterEditor, string sheetLabel, Point3d? anchor = null, TableStylePreset? preset = null)
    {
        // An empty list returns false without opening the sheet, so the file is never touched.
        if (tables is null || tables.Count == 0) { return false; }
        if (!File.Exists(dwgPath))
        {
            masterEditor.WriteMessage("\n" + string.Format(LocalizationManager.Get("Cmd_SheetFileNotFound"), sheetLabel, dwgPath));
            return false;
        }
        // The anchor is in the coordinates of the target space, which is paper space whenever the
        // sheet has a layout.
        Point3d origin = anchor ?? DefaultSheetAnchor;

        try
        {
            // The sheet is opened writable; DocumentManager.Open normally throws on failure, so
            // the null check is a second guard, and exceptions fall to the catch below.
            Document sheetDoc = Application.DocumentManager.Open(dwgPath, false);
            if (sheetDoc is null)
            {
                masterEditor.WriteMessage("\n" + string.Format(LocalizationManager.Get("Cmd_SheetOpenError"), sheetLabel));
                return false;
            }

            Database sheetDb = sheetDoc.Database;
            // ObjectIds of the tables on that layout.
            List<ObjectId> sheetTableIds = [];
            int placed = 0;
            string targetSpaceName;

            using (sheetDoc.LockDocument())
            using (Transaction tr = sheetDb.TransactionManager.StartTransaction())
            {
                // First layout paper space; fallback to model if none exists.
                DBDictionary layoutDict = (DBDictionary)tr.GetObject(sheetDb.LayoutDictionaryId, OpenMode.ForRead);
                Layout? target = null;
                var seenLayouts = new List<string>();
                // The layout picked is the non-model one with the lowest TabOrder, whatever its
                // dictionary position; every name is still recorded for the diagnostic message.
                foreach (DBDictionaryEntry entry in layoutDict)
                {
                    Layout l = (Layout)tr.GetObject(entry.Value, OpenMode.ForRead);
                    seenLayouts.Add($"{l.LayoutName}#{l.TabOrder}");
                    // The model layout is skipped by name, case-insensitively, so it is only used
                    // through the fallback branch.
                    if (string.Equals(l.LayoutName, "Model", StringComparison.OrdinalIgnoreCase)) { continue; }
                    if (target is null || l.TabOrder < target.TabOrder) { target = l; }
                }
                ObjectId spaceId;
                if (target is not null)
                { spaceId = target.BlockTableRecordId; targetSpaceName = target.LayoutName; }
                else
                { spaceId = SymbolUtilityServices.GetBlockModelSpaceId(sheetDb); targetSpaceName = "Model (fallback)"; }

                masterEditor.WriteMessage("\n" + string.Format(LocalizationManager.Get("Cmd_SheetLayoutInfo"), sheetLabel, string.Join(",", seenLayouts), targetSpaceName));

                BlockTableRecord space = (BlockTableRecord)tr.GetObject(spaceId, OpenMode.ForWrite);
                string layerName = preset?.LayerName ?? DefaultLayerName;
                ObjectId tableLayerId = EnsureLayer(sheetDb, tr, layerName);

                double cursorY = origin.Y;
                // Unlike Insert, a null preset here still gets the default preset, so sheet tables
                // never take the list palette.
                TableStylePreset p = preset ?? TableStylePreset.Default();
                // The sheet is made the working database while the tables are built,
                // and the previous one is restored afterward.
                Database previousDb = HostApplicationServices.WorkingDatabase;
                try
                {
                    // BuildTable and SetDatabaseDefaults run while the sheet database is the
                    // working one; the finally block restores the previous database even if a
                    // table fails.
                    HostApplicationServices.WorkingDatabase = sheetDb;
                    foreach (BomTable bt in tables)
                    {
                        Table tb = BuildTable(sheetDb, bt, blackGrid: true, preset: p);
                        tb.LayerId = tableLayerId;
                        // Z is forced to 0 so tables sit flat on the layout, whatever the anchor's
                        // Z.
                        tb.Position = new Point3d(origin.X, cursorY, 0);
                        ObjectId newId = space.AppendEntity(tb);
                        tr.AddNewlyCreatedDBObject(tb, true);
                        // See Insert: regenerate after append + recreate the block.
                        try { tb.GenerateLayout(); } catch { }
                        try { tb.RecomputeTableBlock(true); } catch { }
                        sheetTableIds.Add(newId);
                        // Same 12% gap rule as in Insert.
                        cursorY -= tb.Height + tb.Height * 0.12;
                        placed++;
                    }
                }
                finally
                {
                    HostApplicationServices.WorkingDatabase = previousDb;
                }
                tr.Commit();
            }

            // Make the sheet's document ACTIVE and leave it OPEN — we do NOT close
            // the document here.
            try
            {
                // Activation and regen are best effort; a failure here does not stop the save.
                Application.DocumentManager.MdiActiveDocument = sheetDoc;
                sheetDoc.Editor.Regen();
            }
            catch { }
            // Saving happens after the transaction is committed; a save error goes to the catch
            // and returns false even though the tables were already added.
            sheetDoc.Database.SaveAs(dwgPath, DwgVersion.Current);
            masterEditor.WriteMessage("\n" + string.Format(LocalizationManager.Get("Cmd_SheetTablesInserted"), sheetLabel, placed, targetSpaceName));
            return true;
        }
        catch (System.Exception ex)
        {
            masterEditor.WriteMessage("\n" + string.Format(LocalizationManager.Get("Cmd_SheetError"), sheetLabel, ex.GetType().Name, ex.Message));
            return false;
        }
    }

    /// <summary>
    /// Opens the composed sheet in AutoCAD so the generated tables can be reviewed.
    /// It does NOT close it and does NOT modify or save anything.
    /// </summary>
    public static void OpenSheetForPreview(string dwgPath, Editor masterEditor)
    {
        try
        {
            Application.DocumentManager.Open(dwgPath, false);
            masterEditor.WriteMessage("\n" + string.Format(LocalizationManager.Get("Cmd_SheetPreviewOpened"), Path.GetFileName(dwgPath)));
        }
        catch (System.Exception ex)
        {
            masterEditor.WriteMessage("\n" + string.Format(LocalizationManager.Get("Cmd_SheetPreviewError"), ex.Message));
        }
    }

    /// <summary>
    /// Returns the existing layer unchanged when the name is present; only a missing layer is
    /// created, with ACI colour 7.
    /// </summary>
    private static ObjectId EnsureLayer(Database db, Transaction tr, string layerName)
    {
        LayerTable lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
        if (lt.Has(layerName)) { return lt[layerName]; }
        // Upgraded to write only on the create path, so an existing layer needs only a read open.
        lt.UpgradeOpen();
        var ltr = new LayerTableRecord { Name = layerName, Color = Color.FromColorIndex(ColorMethod.ByAci, 7) };
        ObjectId id = lt.Add(ltr);
        tr.AddNewlyCreatedDBObject(ltr, true);
        return id;
    }

    /// <summary>
    /// Sets the border color on all the grid cells — each side of each cell is set.
    /// </summary>
    private static void SetAllGridColors(Table tb, Color color)
    {
        int rows = tb.Rows.Count, cols = tb.Columns.Count;
        for (int r = 0; r < rows; r++)
        {
            for (int c = 0; c < cols; c++)
            {
                CellBorders borders = tb.Cells[r, c].Borders;
                try { borders.Top.Color = color; } catch { }
                try { borders.Bottom.Color = color; } catch { }
                try { borders.Left.Color = color; } catch { }
                try { borders.Right.Color = color; } catch { }
            }
        }
    }

    /// <summary>
    /// Hides the vertical borders — only the horizontal lines remain.
    /// Applied to all cells.
    /// </summary>
    private static void HideVerticalGrid(Table tb)
    {
        int rows = tb.Rows.Count, cols = tb.Columns.Count;
        for (int r = 0; r < rows; r++)
        {
            for (int c = 0; c < cols; c++)
            {
                CellBorders borders = tb.Cells[r, c].Borders;
                try { borders.Left.IsVisible = false; } catch { }
                try { borders.Right.IsVisible = false; } catch { }
                // The inner vertical border is hidden as well as the left and right edges, so
                // merged rows show no dividers either.
                try { borders.Vertical.IsVisible = false; } catch { }
            }
        }
    }

    /// <summary>
    /// Builds an AutoCAD table ONLY for the columns/rows visible in the <see cref="BomTable"/>.
    /// Text height 2.5, title/header/data/total centered, footnote left.
    /// blackGrid (sheet export): taller rows and preset colors.
    /// </summary>
    /// <param name="preset">Visual preset (all colors come from here;
    /// blackGrid alone uses the default preset).</param>
    private static Table BuildTable(Database db, BomTable bt, bool blackGrid = false, TableStylePreset? preset = null)
    {
        // Headers and every row are indexed only up to this count; a row with fewer values leaves
        // its trailing cells empty.
        int cols = bt.ColumnCount;                           // only visible columns
        int dataRows = bt.Rows.Count;
        bool hasTotal = bt.TotalRow is not null;             // the total is the table's last data ROW
        bool hasFootnote = !string.IsNullOrEmpty(bt.Footnote);
        // Example: 5 data rows plus a total and a footnote give 2 + 5 + 1 + 1 = 9 rows.
        int rows = 2 + dataRows + (hasTotal ? 1 : 0) + (hasFootnote ? 1 : 0); // title+header+data [+total][+footnote]

        // Black-grid style uses taller rows (6) → the table clearly stands out.
        // Otherwise 4.75.
        double rowHeightMm = blackGrid ? 6.0 : 4.75;

        var tb = new Table();
        // Defaults have to be taken from the target database so layer, style and units come from
        // that drawing and not from the active one.
        tb.SetDatabaseDefaults(db);
        tb.TableStyle = db.Tablestyle;                       // current table style

        tb.SetSize(rows, cols);
        // All table text sized uniformly: 2.5.
        tb.Cells.TextHeight = 2.5;

        // Row colors are applied AFTER GenerateLayout.

        // Font: force the DB text style.
        try { tb.Cells.TextStyleId = db.Textstyle; } catch { }

        // ── Title ───────────────────────────────────────────────────────────
        tb.Cells[0, 0].TextString = bt.Title;
        // With cols equal to 1 the merge covers a single cell.
        tb.MergeCells(CellRange.Create(tb, 0, 0, 0, cols - 1));

        // ── Header (visible columns) ──────────────────────────────────
        for (int c = 0; c < cols; c++) { tb.Cells[1, c].TextString = bt.Headers[c]; }

        // ── Data (visible cells) ───────────────────────────────────────────
        for (int r = 0; r < dataRows; r++)
        {
            string[] row = bt.Rows[r];
            for (int c = 0; c < cols; c++)
            {
                if (c >= row.Length) { break; }
                tb.Cells[2 + r, c].TextString = row[c] ?? "";
            }
        }

        // ── Total (visible columns) ─────────────────────────────────────
        int totalRowIdx = 2 + dataRows;
        if (hasTotal)
        {
            for (int c = 0; c < cols; c++)
            {
                if (c >= bt.TotalRow!.Length) { break; }
                tb.Cells[totalRowIdx, c].TextString = bt.TotalRow[c] ?? "";
            }
        }

        // ── Footnote (merged across the table width) ───────
        int fnRowIdx = totalRowIdx + (hasTotal ? 1 : 0);
        if (hasFootnote)
        {
            tb.Cells[fnRowIdx, 0].TextString = bt.Footnote!;
            tb.MergeCells(CellRange.Create(tb, fnRowIdx, 0, fnRowIdx, cols - 1));
        }

        // ── Width per column (approx. text length × size) ────────────────────
        for (int c = 0; c < cols; c++)
        {
            int maxLen = bt.Headers[c].Length;
            foreach (string[] row in bt.Rows)
            {
                if (c < row.Length && row[c] is not null) { maxLen = System.Math.Max(maxLen, row[c].Length); }
            }
            if (hasTotal && c < bt.TotalRow!.Length && bt.TotalRow[c] is not null)
            { maxLen = System.Math.Max(maxLen, bt.TotalRow[c].Length); }
            // Example: 12 characters give 12 × 2.5 × 0.75 + 3.75 = 26.25; anything under 4
            // characters is raised to the minimum of 10.
            double w = maxLen * 2.5 * 0.75 + 3.75;            // ≈ text width + margins
            if (w < 10) { w = 10; }                           // legible minimum
            tb.Columns[c].Width = w;
        }

        // GenerateLayout runs AFTER the structure/content is filled.
        tb.GenerateLayout();

        // Row heights, alignment and colours are set after GenerateLayout, since generating the
        // layout can reset them.
        for (int r = 0; r < rows; r++)
        {
            tb.Rows[r].Height = rowHeightMm;

            // Cell alignment: title/header/data/total → middle-center; footnote →
            // middle-left with a smaller text height (2.0). Set AFTER GenerateLayout.
            for (int c = 0; c < cols; c++)
            {
                try
                {
                    bool fn = hasFootnote && r == fnRowIdx;
                    tb.Cells[r, c].Alignment = (fn ? CellAlignment.MiddleLeft : CellAlignment.MiddleCenter);
                    // Only the footnote row gets the smaller text; every other row keeps 2.5.
                    if (fn) { tb.Cells[r, c].TextHeight = 2.0; }
                }
                catch { }
            }
        }

        // Theme colors: from the preset (or the default preset for blackGrid),
        // otherwise from the table's own palette.
        if (preset is not null || blackGrid)
        {
            TableStylePreset p = preset ?? TableStylePreset.Default();
            SetRowContentColor(tb, 0, cols, p.TitleFg);              // title
            if (p.TitleBgEnabled) { SetRowBackground(tb, 0, cols, p.TitleBg); }
            SetRowContentColor(tb, 1, cols, p.HeaderFg);             // header
            if (p.HeaderBgEnabled) { SetRowBackground(tb, 1, cols, p.HeaderBg); }
            for (int r = 0; r < dataRows; r++) { SetRowContentColor(tb, 2 + r, cols, p.DataFg); } // data
            if (hasTotal)
            {
                SetRowContentColor(tb, totalRowIdx, cols, p.TotalFg); // total
                if (p.TotalBgEnabled) { SetRowBackground(tb, totalRowIdx, cols, p.TotalBg); }
            }
            // The footnote uses the data text colour and never gets a background fill.
            if (hasFootnote) { SetRowContentColor(tb, fnRowIdx, cols, p.DataFg); } // footnote
            // Grid: all sides of all cells.
            SetAllGridColors(tb, Color.FromRgb(p.BorderColor.r, p.BorderColor.g, p.BorderColor.b));
            // Vertical borders are hidden after the colours are set, so only horizontal lines keep
            // the border colour.
            if (p.HorizontalLinesOnly) { HideVerticalGrid(tb); }
        }
        else
        {
            // The palette branch sets text colours only; there is no background, border or
            // footnote colour here.
            BomPalette pal = bt.Palette;
            SetRowColor(tb, 0, cols, pal.Title);
            SetRowColor(tb, 1, cols, pal.Header);
            for (int r = 0; r < dataRows; r++) { SetRowColor(tb, 2 + r, cols, pal.Data); }
            if (hasTotal) { SetRowColor(tb, totalRowIdx, cols, pal.Total); }
        }

        // Regenerate the table block so the visual changes reach it.
        try { tb.RecomputeTableBlock(true); } catch { }
        return tb;
    }

    /// <summary>
    /// Background color (cell fill) for a single cell.
    /// </summary>
    private static void SetCellBackground(Table tb, int row, int col, (byte R, byte G, byte B) c)
    {
        try { tb.Cells[row, col].BackgroundColor = Color.FromRgb(c.R, c.G, c.B); } catch { }
    }

    /// <summary>
    /// Content color (text) for a single cell.
    /// </summary>
    private static void SetCellContentColor(Table tb, int row, int col, (byte R, byte G, byte B) c)
    {
        try { tb.Cells[row, col].ContentColor = Color.FromRgb(c.R, c.G, c.B); } catch { }
    }

    /// <summary>
    /// Text color for an entire row (title, header, data or total),
    /// set cell by cell across every column.
    /// </summary>
    private static void SetRowColor(Table tb, int row, int cols, (byte R, byte G, byte B) c)
    {
        Color color = Color.FromRgb(c.R, c.G, c.B);
        for (int col = 0; col < cols; col++)
            tb.Cells[row, col].ContentColor = color;
    }

    /// <summary>
    /// Same as <see cref="SetRowColor"/> but for the cell background.
    /// </summary>
    private static void SetRowBackground(Table tb, int row, int cols, (byte R, byte G, byte B) c)
    {
        Color color = Color.FromRgb(c.R, c.G, c.B);
        for (int col = 0; col < cols; col++)
        {
            try { tb.Cells[row, col].BackgroundColor = color; } catch { }
        }
    }

    /// <summary>
    /// Same as <see cref="SetRowColor"/>, but a failing cell is skipped.
    /// </summary>
    private static void SetRowContentColor(Table tb, int row, int cols, (byte R, byte G, byte B) c)
    {
        Color color = Color.FromRgb(c.R, c.G, c.B);
        for (int col = 0; col < cols; col++)
            try { tb.Cells[row, col].ContentColor = color; } catch { }
    }
}
