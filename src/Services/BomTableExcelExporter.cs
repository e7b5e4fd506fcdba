using ClosedXML.Excel;

namespace RalviLia.Services;

/// <summary>
/// Grava as listas (BomTable) num .xlsx, uma abaixo da outra na mesma planilha: título,
/// cabeçalho, linhas, linha de total e nota de rodapé de cada tabela.
/// </summary>
internal static class BomTableExcelExporter
{
    public static void Export(string path, List<BomTable> tables)
    {
        using var wb = new XLWorkbook();
        var ws = wb.Worksheets.Add("Listas");
        int r = 1;
        foreach (var t in tables)
        {
            int cols = Math.Max(1, t.ColumnCount);

            ws.Cell(r, 1).Value = t.Title;
            var title = ws.Range(r, 1, r, cols);
            title.Merge();
            title.Style.Font.Bold = true;
            title.Style.Font.FontColor = XLColor.White;
            title.Style.Fill.BackgroundColor = XLColor.FromArgb(31, 73, 125);
            r++;

            WriteRow(ws, r, t.Headers.ToArray(), cols);
            var header = ws.Range(r, 1, r, cols);
            header.Style.Font.Bold = true;
            header.Style.Fill.BackgroundColor = XLColor.FromArgb(217, 225, 242);
            header.Style.Border.BottomBorder = XLBorderStyleValues.Medium;
            r++;

            foreach (var row in t.Rows)
            {
                WriteRow(ws, r, row, cols);
                ws.Range(r, 1, r, cols).Style.Border.BottomBorder = XLBorderStyleValues.Hair;
                r++;
            }

            if (t.TotalRow is not null)
            {
                WriteRow(ws, r, t.TotalRow, cols);
                var total = ws.Range(r, 1, r, cols);
                total.Style.Font.Bold = true;
                total.Style.Fill.BackgroundColor = XLColor.FromArgb(255, 240, 0);
                total.Style.Border.TopBorder = XLBorderStyleValues.Medium;
                r++;
            }

            if (!string.IsNullOrEmpty(t.Footnote))
            {
                ws.Cell(r, 1).Value = t.Footnote;
                ws.Range(r, 1, r, cols).Merge();
                ws.Cell(r, 1).Style.Font.Italic = true;
                r++;
            }

            // Uma linha em branco entre as tabelas.
            r++;
        }
        ws.Columns().AdjustToContents();
        wb.SaveAs(path);
    }

    private static void WriteRow(IXLWorksheet ws, int r, string[] cells, int cols)
    {
        for (int c = 0; c < cols && c < cells.Length; c++)
        {
            ws.Cell(r, c + 1).Value = cells[c] ?? "";
            ws.Cell(r, c + 1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
        }
    }
}
