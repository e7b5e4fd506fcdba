using Microsoft.Data.Sqlite;
using RalviLia.Services;
using Xunit;
using Tpl = RalviLia.Services.BomAggregator.BomCategoryTemplate;

namespace RalviLia.Tests;

public class BomAggregatorTests
{
    private static ElementRecord Beam(string name, string mark, string main, bool isMain, double len, double gross, double paint, string mat) =>
        new() { Category = "Viga", Type = "StraightBeam", ElementName = name, SinglePartMark = mark, MainPartMark = main,
                IsMainPart = isMain, LengthNet = len, WeightKgGross = gross, PaintAreaM2 = paint, Material = mat };

    private static ElementRecord Plate(string name, double t, string mark, string main, double w, double gross, double area, double paint) =>
        new() { Category = "Chapa", Type = "Plate", ElementName = name, Thickness = t, SinglePartMark = mark, MainPartMark = main,
                WeightKg = w, WeightKgGross = gross, PlateAreaM2 = area, PaintAreaM2 = paint, Material = "A36" };

    private static ElementRecord Bolt(double dia, double len, int count, string main, double w) =>
        new() { Category = "Parafuso", BoltStandard = "ISO 4014", BoltDiameter = dia, BoltLength = len, BoltGrade = "8.8",
                BoltCount = count, MainPartMark = main, WeightKg = w };

    private static ElementRecord Anchor() =>
        new() { Category = "Chumbador", AnchorPartName = "CHB-1", BoltStandard = "ASTM F1554", BoltDiameter = 25.4,
                BoltLength = 600, AnchorNx = 2, AnchorNy = 2, BoltCount = 4 };

    /// <summary>Three assemblies (A3 has two main parts), loose bolts and a grating without assembly.</summary>
    private static List<ElementRecord> Model()
    {
        var b1 = Beam("W200x26", "10", "A1", true, 3000, 78.5, 2.5, "A572");
        b1.ModelRole = "Viga";
        return new List<ElementRecord>
        {
            b1,
            Beam("W200x26", "10", "A2", true, 3000, 78.5, 2.5, "A572"),
            Beam("HEA100", "11", "A1", false, 1500.4, 25.2, 1.0, "A36"),
            Beam("IPE200", "20", "A3", true, 2000, 50, 1.25, "A572"),
            Beam("IPE200", "20", "A3", true, 2000, 50, 1.25, "A572"),
            Plate("CH 12", 12.5, "2", "A1", 10, 11, 0.25, 0.5),
            Plate("CH 12", 12.5, "2", "A2", 10, 11, 0.25, 0.5),
            Plate("CH 8", 8, "3", "A1", 4.2, 4.5, 0.1, 0.2),
            Plate("CH 8", 8, "7", "A3", 1.5, 1.6, 0.05, 0.1),
            Plate("CH 8", 8, "7", "A3", 1.5, 1.6, 0.05, 0.1),
            Plate("CH 8", 8, "7", "A3", 1.5, 1.6, 0.05, 0.1),
            Plate("CH 8", 8, "7", "A3", 1.5, 1.6, 0.05, 0.1),
            Bolt(16, 60, 4, "A1", 0.5),
            Bolt(16, 60, 2, "A2", 0.25),
            Bolt(12, 40, 8, "", 0.8),
            Anchor(), Anchor(),
            new() { Category = "Grelha", SinglePartMark = "5", WeightKg = 30 },
        };
    }

    private static BomTable Single(Tpl tpl, List<ElementRecord> records) => Assert.Single(BomAggregator.BuildForCategory(tpl, records));

    [Fact]
    public void TemplatesFor_MainFirst_NoTableLast_AndNoTableBuildsNothing()
    {
        foreach (var cat in Enum.GetValues<BomAggregator.BomCategory>())
        {
            var defs = BomAggregator.TemplatesFor(cat);
            Assert.NotEqual(Tpl.NaoInserir, defs[0].Tpl);
            Assert.Equal(Tpl.NaoInserir, defs[^1].Tpl);
        }
        Assert.Empty(BomAggregator.BuildForCategory(Tpl.None, Model()));
        // a category with no record gives no table at all (not an empty one)
        Assert.Empty(BomAggregator.BuildForCategory(Tpl.Perfis_PorNome, Model().Where(r => r.Category != "Viga").ToList()));
    }

    [Fact]
    public void Perfis_GroupsBeamsByNameWithLengthWeightPaintAndTotal()
    {
        var t = Single(Tpl.Perfis_PorNome, Model());
        Assert.Equal(5, t.Headers.Count);
        Assert.Equal(new[]
        {
            new[] { "HEA100", "1", "1.500", "25.20", "1.000" },
            new[] { "IPE200", "2", "4.000", "100.00", "2.500" },
            new[] { "W200x26", "2", "6.000", "157.00", "5.000" },
        }, t.Rows);
        Assert.Equal(new[] { "TOTAL", "5", "11.500", "282.20", "8.500" }, t.TotalRow);
    }

    [Fact]
    public void Chapas_GroupsPlatesByThickness()
    {
        var t = Single(Tpl.Chapas_PorEspessura, Model());
        Assert.Equal(new[]
        {
            new[] { "8", "5", "10.20", "10.90", "0.300", "0.600" },
            new[] { "12.5", "2", "20.00", "22.00", "0.500", "1.000" },
        }, t.Rows);
        Assert.Equal(new[] { "TOTAL", "7", "30.20", "32.90", "0.800", "1.600" }, t.TotalRow);
    }

    [Fact]
    public void Parafusos_And_Chumbadores_SumBoltCountPerKey()
    {
        var bolts = Single(Tpl.Parafusos_Resumo, Model());
        Assert.Equal(new[]
        {
            new[] { "ISO 4014", "12", "0.4724", "40", "1.5748", "8.8", "8" },
            new[] { "ISO 4014", "16", "0.6299", "60", "2.3622", "8.8", "6" },
        }, bolts.Rows);
        Assert.Equal(new[] { "TOTAL", "", "", "", "", "", "14" }, bolts.TotalRow);

        var anchors = Single(Tpl.Chumbadores_Resumo, Model());
        Assert.Equal(new[] { new[] { "CHB-1", "ASTM F1554", "25.4", "1", "600", "23.622", "2", "2", "8" } }, anchors.Rows);
        Assert.Equal("8", anchors.TotalRow![8]);
    }

    [Fact]
    public void Geral_PorPosicao_OneTablePerBlock_BeamsWeighFromGross()
    {
        var tables = BomAggregator.BuildForCategory(Tpl.Geral_PorPosicao, Model());
        Assert.Equal(new[] { "VIGAS — por Posição da Peça", "CHAPAS — por Posição da Peça", "PARAFUSOS — por Posição da Peça" },
            tables.Select(t => t.Title));
        Assert.Equal(new[]
        {
            new[] { "10", "W200x26", "A572", "2", "157.00", "157.00", "6.000", "5.000", "A1, A2" },
            new[] { "11", "HEA100", "A36", "1", "25.20", "25.20", "1.500", "1.000", "A1" },
            new[] { "20", "IPE200", "A572", "2", "100.00", "100.00", "4.000", "2.500", "A3" },
        }, tables[0].Rows);
        Assert.Equal(new[] { "TOTAL", "", "", "5", "282.20", "282.20", "11.500", "8.500", "" }, tables[0].TotalRow);
        Assert.Equal("14", tables[2].TotalRow![3]);   // bolts count by BoltCount
    }

    [Fact]
    public void Geral_PorConjunto_OneTablePerAssembly_QuantitiesPerAssembly()
    {
        var tables = BomAggregator.BuildForCategory(Tpl.Geral_PorConjunto, Model());
        Assert.Equal(new[] { "SEM SUBCONJUNTO", "A1", "A2", "A3" }, tables.Select(t => t.Title));

        var a3 = tables[3];
        Assert.Equal(new[]
        {
            new[] { "A3", "2", "A3", "", "", "53.00", "106.00" },      // 2 main parts; no role → the mark
            new[] { "7", "2", "CH 8", "", "A36", "1.500", "3.00" },    // 4 plates over 2 assemblies
            new[] { "20", "1", "IPE200", "2000", "A572", "50.000", "50.00" },
        }, a3.Rows);
        Assert.Equal(new[] { "TOTAL EM UM CONJUNTO", "", "", "", "", "", "53.00" }, a3.TotalRow);

        Assert.Equal(new[] { "A1", "1", "Viga", "", "", "118.40", "118.40" }, tables[1].Rows[0]);
        Assert.Equal(new[] { "5", "" }, tables[0].Rows.Select(r => r[0]));  // no assembly row without a mark
    }

    [Fact]
    public void Geral_PorConjunto_BoltRowWeighsOneBoltPerUnit()
    {
        var records = new List<ElementRecord>
        {
            Beam("W200x26", "10", "C1", true, 3000, 100, 2.5, "A572"),
            Bolt(16, 60, 4, "C1", 1.08),
            Bolt(16, 60, 6, "C1", 1.62),
        };
        records[1].SinglePartMark = records[2].SinglePartMark = "P1";
        var t = Single(Tpl.Geral_PorConjunto, records);
        Assert.Equal(new[] { "C1", "1", "C1", "", "", "102.70", "102.70" }, t.Rows[0]);
        Assert.Equal(new[] { "P1", "10", "", "", "", "0.270", "2.70" }, t.Rows[2]);
        Assert.Equal("102.70", t.TotalRow![6]);
    }

    [Fact]
    public void Geral_ListaDesenhos_JoinsDrawingNumbersPerMark()
    {
        var model = Model();
        model[0].DrawingNumber = "12, 15";
        model[1].DrawingNumber = "15,3";
        var t = Single(Tpl.Geral_ListaDesenhos, model);
        Assert.Equal(new[] { "2", "3", "5", "7", "10", "11", "20" }, t.Rows.Select(r => r[0]));
        Assert.Equal(new[] { "10", "2", "W200x26", "3, 12, 15" }, t.Rows[4]);
        Assert.Equal("—", t.Rows[0][3]);
        Assert.Equal("13", t.TotalRow![1]);
    }

    [Theory]
    [InlineData(false, false, "B,C,P,K1,K2,K3")]
    [InlineData(true, false, "P,K1,K2,K3")]
    [InlineData(false, true, "B,C,K1,K2,K3")]
    public void ApplyNegativeFilter_CompositeAndGeneralFlags(bool composite, bool general, string kept)
    {
        var records = new List<ElementRecord>
        {
            new() { Handle = "B", Type = "StraightBeam", SinglePartMark = "-2" },
            new() { Handle = "C", Type = "CompoundStraightBeam", SinglePartMark = "-3" },
            new() { Handle = "P", Type = "Plate", SinglePartMark = " -1 ", MainPartMark = "A1" },
            new() { Handle = "K1", Type = "Plate", SinglePartMark = "5", MainPartMark = "-4" },  // only the part mark counts
            new() { Handle = "K2", Type = "StraightBeam", SinglePartMark = "-A" },
            new() { Handle = "K3", Type = "Plate", SinglePartMark = "-0" },
        };
        var result = BomAggregator.ApplyNegativeFilter(records, composite, general);
        Assert.Equal(kept, string.Join(",", result.Select(r => r.Handle)));
        Assert.NotSame(records, result);
        Assert.All(result, r => Assert.Contains(records, x => ReferenceEquals(x, r)));
    }

    [Fact]
    public void DrawingLists_FromSpMpTagsReadOutOfRevisionDatabases()
    {
        using var tmp = new TempDir();
        string dbDir = Path.Combine(tmp.Root, "Proj", "Databases");
        Directory.CreateDirectory(dbDir);
        Directory.CreateDirectory(Path.Combine(tmp.Root, "Proj", "Details"));
        File.WriteAllText(Path.Combine(tmp.Root, "Proj", "Details", "PRJ-001_1_SP.dwg"), "");

        void Db(string name, params string[] handles)
        {
            using var c = new SqliteConnection("Data Source=" + Path.Combine(dbDir, name));
            c.Open();
            using (var create = c.CreateCommand())
            {
                create.CommandText = "CREATE TABLE tObjDimPts (Id INTEGER PRIMARY KEY, Handle TEXT, X REAL)";
                create.ExecuteNonQuery();
            }
            foreach (var h in handles)
            {
                using var ins = c.CreateCommand();
                ins.CommandText = "INSERT INTO tObjDimPts (Handle, X) VALUES ($h, $x)";
                ins.Parameters.AddWithValue("$h", h);
                ins.Parameters.AddWithValue("$x", 1.0);
                ins.ExecuteNonQuery();
                ins.ExecuteNonQuery();   // a handle cited twice in one drawing
            }
        }
        Db("revision_PRJ-001_1_SP_20250101.db", "1a", "2A");
        Db("revision_PRJ-001_2_SP_20250101.db", "1B", "1C");
        Db("revision_PRJ-001_7_MP_20250101.db", "1A", "1C", "2A");
        Db("revision_PRJ-001_8_MP_20250101.db", "1B");
        Db("revision_PRJ-001_9_GA_20250101.db", "1A", "1B", "FF");

        string model = Path.Combine(tmp.Root, "Proj.dwg");
        var drawings = DrawingScopeService.ListDrawings(model);
        Assert.Equal(new[] { "9 GA", "7 MP", "8 MP", "1 SP", "2 SP" }, drawings.Select(d => d.Number + " " + d.Type));
        Assert.EndsWith("PRJ-001_1_SP.dwg", drawings[3].DwgPath);
        Assert.Equal("", drawings[4].DwgPath);

        var records = new List<ElementRecord>
        {
            new() { Handle = "1A", SinglePartMark = "10", MainPartMark = "A1", IsMainPart = true, ModelRole = "Viga", Assembly = "Pórtico 1" },
            new() { Handle = "1B", SinglePartMark = "10", MainPartMark = "A2", IsMainPart = true, ModelRole = "Viga", Assembly = "Pórtico 2" },
            new() { Handle = "1C", SinglePartMark = "11", MainPartMark = "A1", ModelRole = "Diagonal" },
            new() { Handle = "2A", SinglePartMark = "2", MainPartMark = "A1" },
            new() { Handle = "FF", SinglePartMark = "3", ModelRole = "Montante" },
        };
        Assert.Empty(BomAggregator.BuildDrawingListPecas(records, BomAggregator.DrawingListDescKind.ModelRole));

        DrawingScopeService.EnrichSpMpNumbers(records, model);

        var pecas = Assert.Single(BomAggregator.BuildDrawingListPecas(records, BomAggregator.DrawingListDescKind.ModelRole));
        Assert.Equal(new[] { "POS", "QTD", "DESCRIÇÃO", "Nº DO DESENHO SP", "Nº DO DESENHO MP" }, pecas.Headers);
        Assert.Equal(new[]
        {
            new[] { "2", "1", "—", "PRJ-001_1_SP", "PRJ-001_7_MP" },
            new[] { "3", "1", "Montante", "—", "—" },              // only in a GA drawing
            new[] { "10", "2", "Viga", "PRJ-001_1_SP, PRJ-001_2_SP", "PRJ-001_7_MP, PRJ-001_8_MP" },
            new[] { "11", "1", "Diagonal", "PRJ-001_2_SP", "PRJ-001_7_MP" },
        }, pecas.Rows);

        var conj = Assert.Single(BomAggregator.BuildDrawingsTab(BomAggregator.DrawingListKind.Conjuntos,
            BomAggregator.DrawingListDescKind.Assembly, records));
        Assert.Equal(new[]
        {
            new[] { "A1", "1", "Pórtico 1", "PRJ-001_1_SP, PRJ-001_2_SP", "PRJ-001_7_MP" },
            new[] { "A2", "1", "Pórtico 2", "PRJ-001_2_SP", "PRJ-001_8_MP" },
        }, conj.Rows);
        SqliteConnection.ClearAllPools();   // before the folder goes
    }
}
