using ClosedXML.Excel;
using RalviLia.Services;
using Xunit;

namespace RalviLia.Tests;

public class BomPersistenceTests
{
    [Fact]
    public void ExcelExporter_WritesTitleHeadersRowsTotalAndFootnote_TablesStacked()
    {
        var first = new BomTable { Title = "PARAFUSOS", TotalRow = new[] { "TOTAL", "", "14" }, Footnote = "Nota: qtd por conjunto" };
        first.Headers.AddRange(new[] { "NORMA", "DIÂM. (mm)", "QTD" });
        first.Rows.Add(new[] { "ISO 4014", "12", "8" });
        first.Rows.Add(new[] { "ISO 4014", "16" });                  // a short row leaves the cell empty
        var second = new BomTable { Title = "LISTA DE DESENHOS" };
        second.Headers.Add("POS");
        second.Rows.Add(new[] { "10" });

        using var tmp = new TempDir();
        string path = Path.Combine(tmp.Root, "bom.xlsx");
        BomTableExcelExporter.Export(path, new List<BomTable> { first, second });

        using var wb = new XLWorkbook(path);
        var ws = Assert.Single(wb.Worksheets);
        string S(int r, int c) => ws.Cell(r, c).GetString();
        Assert.Equal("PARAFUSOS", S(1, 1));
        Assert.True(ws.Cell(1, 1).IsMerged());
        Assert.Equal(new[] { "NORMA", "DIÂM. (mm)", "QTD" }, new[] { S(2, 1), S(2, 2), S(2, 3) });
        Assert.Equal(new[] { "ISO 4014", "12", "8" }, new[] { S(3, 1), S(3, 2), S(3, 3) });
        Assert.Equal(new[] { "ISO 4014", "16", "" }, new[] { S(4, 1), S(4, 2), S(4, 3) });
        Assert.Equal(new[] { "TOTAL", "", "14" }, new[] { S(5, 1), S(5, 2), S(5, 3) });
        Assert.Equal("Nota: qtd por conjunto", S(6, 1));
        Assert.Equal("", S(7, 1));                               // one blank row between tables
        Assert.Equal(new[] { "LISTA DE DESENHOS", "POS", "10" }, new[] { S(8, 1), S(9, 1), S(10, 1) });
        Assert.Equal("", S(11, 1));                              // no total, no footnote
    }

    [Fact]
    public void BomListConfig_NullWhenNothingSaved_SavesAndLoadsBack()
    {
        string path = Path.Combine(SettingsFilesAside.Dir, "bom-list-config.xml");
        using var _ = new SettingsFilesAside(path);
        Assert.Null(BomListConfig.Load());

        new BomListConfig
        {
            Scope = "Drawing", TabIndex = 1, CmbGeral = 2, CmbChapas = 1, CmbParafusos = -1, CmbChumbadores = 0,
            CmbPerfis = 1, DrawList = "Conjuntos", DrawListDescIndex = 1, SheetFilter = "SP <&>",
        }.Save();
        var c = BomListConfig.Load();
        Assert.NotNull(c);
        Assert.Equal(("Drawing", 1, "Conjuntos", 1, "SP <&>"), (c!.Scope, c.TabIndex, c.DrawList, c.DrawListDescIndex, c.SheetFilter));
        Assert.Equal(new[] { 2, 1, -1, 0, 1 }, new[] { c.CmbGeral, c.CmbChapas, c.CmbParafusos, c.CmbChumbadores, c.CmbPerfis });

        File.WriteAllText(path, "not xml");
        Assert.Null(BomListConfig.Load());
    }

    [Fact]
    public void TableStylePreset_SavesAndLoadsBack_BadValuesFallBackToDefaults()
    {
        using var _ = new SettingsFilesAside(TableStylePreset.PresetPath);
        var p = TableStylePreset.Default();
        p.TitleBg = (1, 2, 3);
        p.LayerName = "LISTAS=BOM";
        p.TitleBgEnabled = true;
        p.Save();

        var back = TableStylePreset.Load();
        Assert.Equal(((byte)1, (byte)2, (byte)3), back.TitleBg);
        Assert.Equal("LISTAS=BOM", back.LayerName);
        Assert.True(back.TitleBgEnabled);

        File.WriteAllLines(TableStylePreset.PresetPath, new[] { "TitleBg=256,0,0", "TotalFg=1,2", "LayerName=  ", "TotalBgEnabled=yes", "garbage" });
        var def = TableStylePreset.Default();
        var bad = TableStylePreset.Load();
        Assert.Equal((def.TitleBg, def.TotalFg, def.LayerName, false), (bad.TitleBg, bad.TotalFg, bad.LayerName, bad.TotalBgEnabled));
    }
}
