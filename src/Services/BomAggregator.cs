using System.Globalization;

namespace RalviLia.Services;

/// <summary>
/// Monta as listas (BomTable) de cada categoria a partir dos ElementRecord, com os mesmos
/// agrupamentos, colunas e somas das seções do ExcelExportService. Não altera os registros.
/// </summary>
public static class BomAggregator
{
    public enum BomCategory { Geral, Chapas, Parafusos, Chumbadores, Perfis }

    public enum DrawingListKind { Pecas, Conjuntos }

    /// <summary>Coluna DESCRIÇÃO: ModelRole ("Função no modelo") ou Assembly ("Conjunto").</summary>
    public enum DrawingListDescKind { ModelRole, Assembly }

    /// <summary>Templates por categoria. NaoInserir (= None) não gera tabela.</summary>
    public enum BomCategoryTemplate
    {
        NaoInserir = 0,
        None = NaoInserir,
        Geral_PorPosicao,
        Geral_PorConjunto,
        Geral_ListaDesenhos,
        Chapas_PorEspessura,
        Chapas_PorNome,
        Parafusos_Resumo,
        Chumbadores_Resumo,
        Perfis_PorNome,
    }

    private const string NaoInserirLabel = "Não inserir";
    private const string Empty = "—";
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Templates da categoria, o principal primeiro e "Não inserir" por último. A ordem é fixa:
    /// a janela guarda o índice do combo.
    /// </summary>
    public static (BomCategoryTemplate Tpl, string Label)[] TemplatesFor(BomCategory cat) => cat switch
    {
        BomCategory.Geral => new[]
        {
            (BomCategoryTemplate.Geral_PorPosicao,    "Por posição da peça"),
            (BomCategoryTemplate.Geral_PorConjunto,   "Por subconjunto"),
            (BomCategoryTemplate.Geral_ListaDesenhos, "Lista de desenhos"),
            (BomCategoryTemplate.NaoInserir,          NaoInserirLabel),
        },
        BomCategory.Chapas => new[]
        {
            (BomCategoryTemplate.Chapas_PorEspessura, "Por espessura"),
            (BomCategoryTemplate.Chapas_PorNome,      "Por nome"),
            (BomCategoryTemplate.NaoInserir,          NaoInserirLabel),
        },
        BomCategory.Parafusos => new[]
        {
            (BomCategoryTemplate.Parafusos_Resumo,    "Por norma, diâmetro, comprimento e grau"),
            (BomCategoryTemplate.NaoInserir,          NaoInserirLabel),
        },
        BomCategory.Chumbadores => new[]
        {
            (BomCategoryTemplate.Chumbadores_Resumo,  "Por peça, diâmetro e comprimento"),
            (BomCategoryTemplate.NaoInserir,          NaoInserirLabel),
        },
        BomCategory.Perfis => new[]
        {
            (BomCategoryTemplate.Perfis_PorNome,      "Por nome"),
            (BomCategoryTemplate.NaoInserir,          NaoInserirLabel),
        },
        _ => new[] { (BomCategoryTemplate.NaoInserir, NaoInserirLabel) },
    };

    /// <summary>
    /// Tabelas do template, filtrando a categoria dos registros; lista vazia quando nada casa ou
    /// para NaoInserir.
    /// </summary>
    public static List<BomTable> BuildForCategory(BomCategoryTemplate tpl, List<ElementRecord> records) => tpl switch
    {
        BomCategoryTemplate.Geral_PorPosicao    => PositionTables(records),
        BomCategoryTemplate.Geral_PorConjunto   => SubAssemblyTables(records),
        BomCategoryTemplate.Geral_ListaDesenhos => DrawingNumberTable(records),
        BomCategoryTemplate.Chapas_PorEspessura => PlateTable(records, byThickness: true),
        BomCategoryTemplate.Chapas_PorNome      => PlateTable(records, byThickness: false),
        BomCategoryTemplate.Parafusos_Resumo    => BoltTable(records),
        BomCategoryTemplate.Chumbadores_Resumo  => AnchorTable(records),
        BomCategoryTemplate.Perfis_PorNome      => BeamTable(records),
        _ => new List<BomTable>(),
    };

    public static List<BomTable> BuildDrawingsTab(DrawingListKind kind, DrawingListDescKind desc, List<ElementRecord> records) =>
        kind == DrawingListKind.Conjuntos
            ? BuildDrawingListConjuntos(records, desc)
            : BuildDrawingListPecas(records, desc);

    /// <summary>
    /// Uma linha por marca de peça, com os desenhos SP e MP em colunas separadas; vazia quando
    /// nenhum registro tem desenho SP/MP.
    /// </summary>
    public static List<BomTable> BuildDrawingListPecas(List<ElementRecord> records, DrawingListDescKind desc)
    {
        if (!records.Any(HasDrawingLabel)) return new List<BomTable>();
        var t = NewTable("LISTA DE DESENHOS — PEÇAS", "POS", "QTD", "DESCRIÇÃO", "Nº DO DESENHO SP", "Nº DO DESENHO MP");
        foreach (var g in ByMark(records.Where(x => !string.IsNullOrWhiteSpace(x.SinglePartMark)), x => x.SinglePartMark.Trim()))
        {
            string d = DescOf(g.First(), desc);
            t.Rows.Add(new[]
            {
                g.Key, Int(Qty(g)), string.IsNullOrWhiteSpace(d) ? Empty : d,
                Union(g, x => x.SpDrawingNumbers), Union(g, x => x.MpDrawingNumbers),
            });
        }
        return t.Rows.Count == 0 ? new List<BomTable>() : new List<BomTable> { t };
    }

    /// <summary>
    /// Uma linha por marca de conjunto (QTD = nº de peças principais, mínimo 1), com os desenhos
    /// SP e MP do grupo; vazia quando não há marcas ou nenhum desenho SP/MP.
    /// </summary>
    public static List<BomTable> BuildDrawingListConjuntos(List<ElementRecord> records, DrawingListDescKind desc)
    {
        if (!records.Any(HasDrawingLabel)) return new List<BomTable>();
        var t = NewTable("LISTA DE DESENHOS — CONJUNTOS", "POS", "QTD", "DESCRIÇÃO", "Nº DO DESENHO SP", "Nº DO DESENHO MP");
        foreach (var g in ByMark(records.Where(x => !string.IsNullOrWhiteSpace(x.MainPartMark)), x => x.MainPartMark.Trim()))
        {
            var main = g.FirstOrDefault(x => x.IsMainPart);
            string d = main == null ? "" : DescOf(main, desc);
            t.Rows.Add(new[]
            {
                g.Key, Int(Math.Max(1, g.Count(x => x.IsMainPart))), string.IsNullOrWhiteSpace(d) ? g.Key : d,
                Union(g, x => x.SpDrawingNumbers), Union(g, x => x.MpDrawingNumbers),
            });
        }
        return t.Rows.Count == 0 ? new List<BomTable>() : new List<BomTable> { t };
    }

    /// <summary>
    /// Remove as peças de marca negativa (SinglePartMark inteiro &lt; 0): as compostas
    /// (StraightBeam / CompoundStraightBeam) com <paramref name="filterNegComposite"/>, as demais
    /// com <paramref name="filterNegGeneral"/>. Devolve uma lista nova com os mesmos objetos.
    /// </summary>
    public static List<ElementRecord> ApplyNegativeFilter(List<ElementRecord> records, bool filterNegComposite, bool filterNegGeneral)
    {
        if (!filterNegComposite && !filterNegGeneral) return records.ToList();
        return records.Where(r =>
        {
            if (!IsNegativeMark(r.SinglePartMark)) return true;
            bool isComposite = r.Type == "StraightBeam" || r.Type == "CompoundStraightBeam";
            return isComposite ? !filterNegComposite : !filterNegGeneral;
        }).ToList();
    }

    // ====================================================== templates

    private static List<BomTable> BeamTable(List<ElementRecord> all)
    {
        var t = NewTable("PERFIS / VIGAS (por Nome)", "NOME", "QTD", "COMP. TOTAL (m)", "PESO BRUTO TOTAL (kg)", "ÁREA PINTURA (m²)");
        foreach (var g in all.Where(x => x.Category == "Viga").GroupBy(x => x.ElementName ?? "").OrderBy(g => g.Key))
            t.Rows.Add(new[]
            {
                g.Key, Int(g.Count()), N(g.Sum(x => x.LengthNet) / 1000.0, 3),
                N(g.Sum(x => x.WeightKgGross), 2), N(g.Sum(x => x.PaintAreaM2), 3),
            });
        return Finish(t, (1, 0), (2, 3), (3, 2), (4, 3));
    }

    private static List<BomTable> PlateTable(List<ElementRecord> all, bool byThickness)
    {
        var t = NewTable(byThickness ? "CHAPAS (por Espessura)" : "CHAPAS (por Nome)",
            byThickness ? "ESPESSURA (mm)" : "NOME", "QTD", "PESO C/ PROCESSAMENTOS (kg)", "PESO BRUTO (kg)",
            "ÁREA CHAPA (m²)", "ÁREA PINTURA (m²)");
        var plates = all.Where(x => x.Category == "Chapa");
        var groups = byThickness
            ? plates.GroupBy(x => x.Thickness).OrderBy(g => g.Key).Select(g => (Key: Num(g.Key), Items: g.ToList()))
            : plates.GroupBy(x => x.ElementName ?? "").OrderBy(g => g.Key).Select(g => (Key: g.Key, Items: g.ToList()));
        foreach (var (key, g) in groups)
            t.Rows.Add(new[]
            {
                key, Int(g.Count), N(g.Sum(x => x.WeightKg), 2), N(g.Sum(x => x.WeightKgGross), 2),
                N(g.Sum(x => x.PlateAreaM2), 3), N(g.Sum(x => x.PaintAreaM2), 3),
            });
        return Finish(t, (1, 0), (2, 2), (3, 2), (4, 3), (5, 3));
    }

    private static List<BomTable> BoltTable(List<ElementRecord> all)
    {
        var t = NewTable("PARAFUSOS", "NORMA", "DIÂM. (mm)", "DIÂM. (pol)", "COMPR. (mm)", "COMPR. (pol)", "GRAU", "QTD TOTAL");
        var groups = all.Where(x => x.Category == "Parafuso")
            .GroupBy(x => (x.BoltStandard, x.BoltDiameter, x.BoltLength, x.BoltGrade))
            .OrderBy(g => g.Key.BoltStandard).ThenBy(g => g.Key.BoltDiameter).ThenBy(g => g.Key.BoltLength);
        foreach (var g in groups)
            t.Rows.Add(new[]
            {
                g.Key.BoltStandard ?? "", Num(g.Key.BoltDiameter), Num(ToInch(g.Key.BoltDiameter)),
                Num(g.Key.BoltLength), Num(ToInch(g.Key.BoltLength)), g.Key.BoltGrade ?? "",
                Int(g.Sum(x => x.BoltCount)),
            });
        return Finish(t, (6, 0));
    }

    private static List<BomTable> AnchorTable(List<ElementRecord> all)
    {
        var t = NewTable("CHUMBADORES", "NOME DA PEÇA", "NORMA", "DIÂM. (mm)", "DIÂM. (pol)", "COMPR. (mm)", "COMPR. (pol)", "NX", "NY", "QTD TOTAL");
        var groups = all.Where(x => x.Category == "Chumbador")
            .GroupBy(x => (x.AnchorPartName, x.BoltStandard, x.BoltDiameter, x.BoltLength, x.AnchorNx, x.AnchorNy))
            .OrderBy(g => g.Key.AnchorPartName).ThenBy(g => g.Key.BoltDiameter);
        foreach (var g in groups)
            t.Rows.Add(new[]
            {
                g.Key.AnchorPartName ?? "", g.Key.BoltStandard ?? "", Num(g.Key.BoltDiameter), Num(ToInch(g.Key.BoltDiameter)),
                Num(g.Key.BoltLength), Num(ToInch(g.Key.BoltLength)), Int(g.Key.AnchorNx), Int(g.Key.AnchorNy),
                Int(g.Sum(x => x.BoltCount)),
            });
        return Finish(t, (8, 0));
    }

    /// <summary>Uma tabela por bloco da aba "Por Posição": vigas, chapas e parafusos.</summary>
    private static List<BomTable> PositionTables(List<ElementRecord> all)
    {
        var result = new List<BomTable>();
        foreach (var (cat, title) in new[]
                 {
                     ("Viga", "VIGAS — por Posição da Peça"),
                     ("Chapa", "CHAPAS — por Posição da Peça"),
                     ("Parafuso", "PARAFUSOS — por Posição da Peça"),
                 })
        {
            var t = NewTable(title, "POS. PEÇA", "NOME", "MATERIAL", "QTD", "PESO C/ PROC. TOTAL (kg)",
                "PESO BRUTO TOTAL (kg)", "COMP. TOTAL (m)", "ÁREA PINTURA TOTAL (m²)", "SUBCONJUNTOS");
            foreach (var g in ByMark(all.Where(x => x.Category == cat), x => x.SinglePartMark ?? ""))
            {
                var first = g.First();
                string subs = string.Join(", ", g.Select(x => x.MainPartMark)
                    .Where(m => !string.IsNullOrWhiteSpace(m)).Distinct().OrderBy(m => m));
                t.Rows.Add(new[]
                {
                    g.Key, first.ElementName ?? "", first.Material ?? "", Int(Qty(g)),
                    N(g.Sum(Weight), 2), N(g.Sum(x => x.WeightKgGross), 2),
                    N(g.Sum(x => x.LengthNet) / 1000.0, 3), N(g.Sum(x => x.PaintAreaM2), 3), subs,
                });
            }
            result.AddRange(Finish(t, (3, 0), (4, 2), (5, 2), (6, 3), (7, 3)));
        }
        return result;
    }

    /// <summary>
    /// Uma tabela por marca de conjunto, como a aba "Por Subconjunto": a linha do conjunto, as
    /// peças por conjunto e o total de um conjunto.
    /// </summary>
    private static List<BomTable> SubAssemblyTables(List<ElementRecord> all)
    {
        const string noMark = "(sem subconjunto)";
        var result = new List<BomTable>();
        var groups = ByMark(all.Where(x => x.Category is "Viga" or "Chapa" or "Parafuso" or "Grelha"),
            x => string.IsNullOrWhiteSpace(x.MainPartMark) ? noMark : x.MainPartMark);
        foreach (var mg in groups)
        {
            bool noMainMark = mg.Key == noMark;
            var rows = mg.ToList();
            int assemblyCount = noMainMark ? 1 : Math.Max(1, rows.Count(x => x.IsMainPart));
            string role = noMainMark ? "" : rows.FirstOrDefault(x => x.IsMainPart)?.ModelRole ?? "";
            var posGroups = ByMark(rows, x => x.SinglePartMark ?? "").ToList();
            double single = Math.Round(posGroups.Sum(pg => pg.Sum(Weight) / assemblyCount), 2);

            var t = NewTable(noMainMark ? "SEM SUBCONJUNTO" : mg.Key,
                "POS", "QTD", "DESCRICAO", "COMP. (mm)", "MATERIAL", "PESO UNIT. (kgf)", "PESO TOTAL (kgf)");
            if (!noMainMark)
                t.Rows.Add(new[]
                {
                    mg.Key, Int(assemblyCount), string.IsNullOrWhiteSpace(role) ? mg.Key : role, "", "",
                    N(single, 2), N(single * assemblyCount, 2),
                });

            double total = 0;
            foreach (var pg in posGroups)
            {
                var first = pg.First();
                int qty = (int)Math.Max(1.0, Math.Round((double)Qty(pg) / assemblyCount));
                // Um registro de parafuso pesa o padrão inteiro: a unidade é o peso de um parafuso.
                double unit = Math.Round(Weight(first) / (first.Category == "Parafuso" ? Math.Max(1, first.BoltCount) : 1), 3);
                double rowTotal = Math.Round(unit * qty, 2);
                total += rowTotal;
                t.Rows.Add(new[]
                {
                    first.SinglePartMark ?? "", Int(qty), first.ElementName ?? "",
                    first.Category == "Viga" ? Math.Round(first.LengthNet, 0).ToString("0", Inv) : "",
                    first.Material ?? "", N(unit, 3), N(rowTotal, 2),
                });
            }
            t.TotalRow = new[] { "TOTAL EM UM CONJUNTO", "", "", "", "", "", N(total, 2) };
            result.Add(t);
        }
        return result;
    }

    /// <summary>
    /// Peças por marca com os números de desenho (DrawingNumber, "12, 15") reunidos numa coluna.
    /// </summary>
    private static List<BomTable> DrawingNumberTable(List<ElementRecord> all)
    {
        var t = NewTable("LISTA DE DESENHOS", "POS", "QTD", "DESCRIÇÃO", "Nº DO DESENHO");
        foreach (var g in ByMark(all.Where(x => !string.IsNullOrWhiteSpace(x.SinglePartMark)), x => x.SinglePartMark.Trim()))
        {
            var numbers = g.SelectMany(x => (x.DrawingNumber ?? "").Split(','))
                .Select(s => s.Trim()).Where(s => s.Length > 0).Distinct()
                .OrderBy(MarkSort).ThenBy(s => s, StringComparer.Ordinal).ToList();
            t.Rows.Add(new[]
            {
                g.Key, Int(Qty(g)), g.First().ElementName ?? "",
                numbers.Count == 0 ? Empty : string.Join(", ", numbers),
            });
        }
        return Finish(t, (1, 0));
    }

    // ====================================================== helpers

    private static BomTable NewTable(string title, params string[] headers)
    {
        var t = new BomTable { Title = title };
        t.Headers.AddRange(headers);
        return t;
    }

    /// <summary>
    /// Sem linhas: nenhuma tabela. Senão a linha TOTAL soma as colunas pedidas (índice, casas),
    /// a partir dos valores já arredondados de cada linha, como o SUM da planilha.
    /// </summary>
    private static List<BomTable> Finish(BomTable t, params (int Col, int Dp)[] sums)
    {
        if (t.Rows.Count == 0) return new List<BomTable>();
        var total = Enumerable.Repeat("", t.ColumnCount).ToArray();
        total[0] = "TOTAL";
        foreach (var (col, dp) in sums)
            total[col] = N(t.Rows.Sum(r => double.Parse(r[col], Inv)), dp);
        t.TotalRow = total;
        return new List<BomTable> { t };
    }

    /// <summary>Grupos por marca, numéricas primeiro (por valor), depois as demais por texto.</summary>
    private static IEnumerable<IGrouping<string, ElementRecord>> ByMark(IEnumerable<ElementRecord> records, Func<ElementRecord, string> key) =>
        records.GroupBy(key).OrderBy(g => MarkSort(g.Key)).ThenBy(g => g.Key, StringComparer.Ordinal);

    private static double MarkSort(string s) =>
        double.TryParse(s, NumberStyles.Float, Inv, out var v) ? v : double.MaxValue;

    /// <summary>Parafusos contam BoltCount; as demais peças, uma por registro.</summary>
    private static int Qty(IEnumerable<ElementRecord> g) => g.Sum(x => x.Category == "Parafuso" ? x.BoltCount : 1);

    /// <summary>Peso unitário: WeightKg; um registro sem ele usa WeightKgGross.</summary>
    private static double Weight(ElementRecord r) => r.WeightKg > 0 ? r.WeightKg : r.WeightKgGross;

    private static string DescOf(ElementRecord r, DrawingListDescKind desc) =>
        (desc == DrawingListDescKind.Assembly ? r.Assembly : r.ModelRole)?.Trim() ?? "";

    private static bool HasDrawingLabel(ElementRecord r) =>
        (r.SpDrawingNumbers?.Count ?? 0) > 0 || (r.MpDrawingNumbers?.Count ?? 0) > 0;

    private static string Union(IEnumerable<ElementRecord> g, Func<ElementRecord, List<string>> bag)
    {
        var labels = g.SelectMany(x => bag(x) ?? new List<string>())
            .Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(s => s, StringComparer.OrdinalIgnoreCase).ToList();
        return labels.Count == 0 ? Empty : string.Join(", ", labels);
    }

    private static bool IsNegativeMark(string? mark)
    {
        if (string.IsNullOrWhiteSpace(mark)) return false;
        var m = mark.Trim();
        return m.StartsWith("-") && int.TryParse(m, out int n) && n < 0;
    }

    private static double ToInch(double mm) => Math.Round(mm / 25.4, 4);

    private static string N(double v, int dp) => Math.Round(v, dp).ToString("F" + dp, Inv);

    private static string Num(double v) => v.ToString("0.####", Inv);

    private static string Int(int v) => v.ToString(Inv);
}
