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
        var root = Path.Combine(Path.GetTempPath(), "ralvilia_dl_" + Guid.NewGuid().ToString("N"));
        var project = Path.Combine(root, "PRJ");
        var details = Path.Combine(project, "Details");
        Directory.CreateDirectory(details);
        try
        {
            if (withXml)
            {
                Directory.CreateDirectory(Path.Combine(project, "Extracts"));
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
                foreach (var f in new[] { "PRJ-0012-SP-B12.dwg", "PRJ-0020-MP-A1.dwg", "PRJ-0001-GA.dwg", "SEMTIPO.dwg" })
                    File.WriteAllText(Path.Combine(details, f), "");
            }

            var bySinglePart = new ElementRecord { SinglePartMark = "B12", MainPartMark = "A1" };
            var byMainPart = new ElementRecord { SinglePartMark = "X9", MainPartMark = "A1" };
            var noMatch = new ElementRecord { SinglePartMark = "Z1", DrawingNumber = "old" };

            DrawingListService.EnrichWithDrawingData(
                new List<ElementRecord> { bySinglePart, byMainPart, noMatch }, Path.Combine(root, "PRJ.dwg"));

            Assert.Equal(("0012", "SP", "PRJ-0012-SP-B12.dwg"),
                (bySinglePart.DrawingNumber, bySinglePart.DrawingType, bySinglePart.DrawingFileName));
            Assert.Equal(("0020", "MP", "PRJ-0020-MP-A1.dwg"),
                (byMainPart.DrawingNumber, byMainPart.DrawingType, byMainPart.DrawingFileName));
            Assert.Equal(("old", ""), (noMatch.DrawingNumber, noMatch.DrawingFileName));
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }

    [Fact]
    public void WizardConfig_SavedAndLoadedBack_ResetAndBrokenFileGiveNoConfig()
    {
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "RalviLia", "config.xml");
        var saved = File.Exists(path) ? File.ReadAllBytes(path) : null;
        try
        {
            new WizardConfig
            {
                CheckedTypes = { "Viga", "Chapa" },
                CheckedColumns = { "SinglePartMark", "WeightKg" },
                FilterNegativeComposite = true,
            }.Save();

            Assert.True(WizardConfig.HasSavedConfig);
            var loaded = WizardConfig.Load();
            Assert.NotNull(loaded);
            Assert.Equal(new[] { "Viga", "Chapa" }, loaded!.CheckedTypes);
            Assert.Equal(new[] { "SinglePartMark", "WeightKg" }, loaded.CheckedColumns);
            Assert.True(loaded.FilterNegativeComposite);
            Assert.False(loaded.FilterNegativeGeneral);

            File.WriteAllText(path, "<WizardConfig><CheckedTypes>");
            Assert.Null(WizardConfig.Load());

            WizardConfig.Reset();
            Assert.False(WizardConfig.HasSavedConfig);
            Assert.Null(WizardConfig.Load());
        }
        finally
        {
            if (saved != null) File.WriteAllBytes(path, saved);
            else if (File.Exists(path)) File.Delete(path);
        }
    }
}
