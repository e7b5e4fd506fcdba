/*
 * Checks two pieces of the Excel export path that depend on files on disk. EnrichWithDrawingData
 * is given a list of ElementRecord objects and a drawing path, and fills in drawing number, type
 * and file name from a project folder next to that drawing. That folder holds either an XML
 * extract or a Details folder of DWG names, and the Theory runs the same expectations against
 * both. The second test saves WizardConfig, loads it back, and checks that Load returns null after
 * Reset or when the file is damaged.
 */
using RalviLia.Services;
using Xunit;

namespace RalviLia.Tests;

public class ExcelExportTests
{
    // Both layouts name the same drawings, so one set of expectations serves both.
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void EnrichWithDrawingData_FillsNumberTypeAndFile_FromXmlOrDetailsFolder(bool withXml)
    {
        using var tmp = new TempDir();
        // The drawing handed to EnrichWithDrawingData below is Root/PRJ.dwg, so this PRJ folder
        // next to it is where Details and Extracts are looked for.
        var project = Path.Combine(tmp.Root, "PRJ");
        var details = Path.Combine(project, "Details");
        Directory.CreateDirectory(details);
        if (withXml)
        {
            Directory.CreateDirectory(Path.Combine(project, "Extracts"));
            // drawingType "1" and "2" must come out as "SP" and "MP" in the asserts, and the
            // lowercase "b12" still has to match the record's "B12".
            File.WriteAllText(Path.Combine(project, "Extracts", "DetailDwgExtract.xml"), """
                <DetailDwgExtract>
                  <DetailFile drawingNumber="0012" fileName="PRJ-0012-SP-B12.dwg" drawingType="1">
                    <SingleParts><Item>b12</Item></SingleParts>
                  </DetailFile>
                  <DetailFile drawingNumber="0020" fileName="PRJ-0020-MP-A1.dwg" drawingType="2">
                    <MainParts><Item>A1</Item></MainParts>
                    <SingleParts><Item>B12</Item></SingleParts>
                  </DetailFile>
                </DetailDwgExtract>
                """);
            // With the XML present the folder is not read.
            File.WriteAllText(Path.Combine(details, "PRJ-9999-SP-B12.dwg"), "");
        }
        else
        {
            // Here the number and type are read from the dash-separated file names;
            // PRJ-0001-GA.dwg and SEMTIPO.dwg match none of the records.
            foreach (var f in new[] { "PRJ-0012-SP-B12.dwg", "PRJ-0020-MP-A1.dwg", "PRJ-0001-GA.dwg", "SEMTIPO.dwg" })
                File.WriteAllText(Path.Combine(details, f), "");
        }

        var bySinglePart = new ElementRecord { SinglePartMark = "B12", MainPartMark = "A1" };
        var byMainPart = new ElementRecord { SinglePartMark = "X9", MainPartMark = "A1" };
        // This record matches nothing, so the asserts show which fields an unmatched record keeps
        // and which it loses.
        var noMatch = new ElementRecord { SinglePartMark = "Z1", DrawingNumber = "old" };

        DrawingListService.EnrichWithDrawingData(
            new List<ElementRecord> { bySinglePart, byMainPart, noMatch }, Path.Combine(tmp.Root, "PRJ.dwg"));

        // B12 is also a single part of drawing 0020, yet the record whose single part is B12 is
        // expected to get the SP drawing 0012.
        Assert.Equal(("0012", "SP", "PRJ-0012-SP-B12.dwg"),
            (bySinglePart.DrawingNumber, bySinglePart.DrawingType, bySinglePart.DrawingFileName));
        Assert.Equal(("0020", "MP", "PRJ-0020-MP-A1.dwg"),
            (byMainPart.DrawingNumber, byMainPart.DrawingType, byMainPart.DrawingFileName));
        // The unmatched record keeps its earlier DrawingNumber "old" but ends up with an empty
        // DrawingFileName.
        Assert.Equal(("old", ""), (noMatch.DrawingNumber, noMatch.DrawingFileName));
    }

    [Fact]
    public void WizardConfig_SavedAndLoadedBack_ResetAndBrokenFileGiveNoConfig()
    {
        var path = Path.Combine(SettingsFilesAside.Dir, "config.xml");
        using var _ = new SettingsFilesAside(path);
        new WizardConfig
        {
            CheckedTypes = { "Viga", "Chapa" },
            CheckedColumns = { "SinglePartMark", "WeightKg" },
            FilterNegativeComposite = true,
        }.Save();

        var loaded = WizardConfig.Load();
        Assert.NotNull(loaded);
        Assert.Equal(new[] { "Viga", "Chapa" }, loaded!.CheckedTypes);
        Assert.Equal(new[] { "SinglePartMark", "WeightKg" }, loaded.CheckedColumns);
        Assert.True(loaded.FilterNegativeComposite);

        // Truncated XML overwrites the saved file, so Load must return null instead of throwing.
        File.WriteAllText(path, "<WizardConfig><CheckedTypes>");
        Assert.Null(WizardConfig.Load());

        WizardConfig.Reset();
        Assert.Null(WizardConfig.Load());
    }
}
