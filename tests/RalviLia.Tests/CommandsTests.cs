using Autodesk.AdvanceSteel.CADAccess;
using Autodesk.AdvanceSteel.Modelling;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using RalviLia.Commands;
using Xunit;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace RalviLia.Tests;

/// <summary>Commands that run without WPF, through the host stand-in: STEELXTRUSS and two probes.</summary>
public class CommandsTests
{
    // The probes end by opening their dump through the shell; with no file association here that
    // throws after the dump is written, which is what these tests read.
    private static void RunWithInput(string input, Action run)
    {
        HostInput.Reader = new StringReader(input);
        try { run(); }
        catch (System.ComponentModel.Win32Exception) { }
        finally { HostInput.Reader = TextReader.Null; }
    }

    /// <summary>A plain drawing solid with no steel object behind it.</summary>
    private static ObjectId AddSolid(Database db)
    {
        using var tr = db.TransactionManager.StartTransaction();
        var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
        var s = new Solid3d();
        s.GeometricExtents = new Extents3d(new Point3d(0, 0, 0), new Point3d(10, 10, 10));
        var id = ms.AppendEntity(s);
        tr.AddNewlyCreatedDBObject(s, true);
        tr.Commit();
        return id;
    }

    [Fact]
    public void Truss_SendsTheSteelAddOnsTrussCommand()
    {
        var doc = AcApp.DocumentManager.New("truss.dwg");
        TrussCommand.CreateTruss();
        Assert.Equal(new[] { "AstM4CrConByVb RalviLiaTruss\n" }, doc.SentStrings);
    }

    [Fact]
    public void ProbeXrecord_WritesTestXrecordAndXData_AndDumpsThemBeforeAndAfter()
    {
        var doc = AcApp.DocumentManager.New("probe-xrecord.dwg");
        var db = doc.Database;
        var id = AddSolid(db);
        var dumpPath = Path.Combine(Path.GetTempPath(), "ralvilia_xrecord.txt");
        File.Delete(dumpPath);
        try
        {
            RunWithInput(id.Resolve()!.Handle + "\n", () => new ProbeXrecordCommand().Run());

            var dump = File.ReadAllText(dumpPath);
            var before = dump.Substring(0, dump.IndexOf("=== Gravação ==="));
            var after = dump.Substring(dump.IndexOf("=== Leitura (depois) ==="));
            Assert.Contains("Sem ExtensionDictionary", before);
            Assert.Contains("XData 'RalviLia_AWP' não encontrado", before);
            Assert.Contains("✓ Xrecord gravado (6 campos", dump);
            Assert.Contains("✓ Xrecord encontrado! Dados:", after);
            Assert.Contains("Value=\"CWP=PKG-A\"", after);
            Assert.Contains("✓ XData encontrado! Dados:", after);
            Assert.Contains("Value=\"IWP=INST-001\"", after);
            Assert.Contains("Dump: " + dumpPath, doc.Editor.MessageLog);
        }
        finally { File.Delete(dumpPath); }

        // The transaction was committed: the Xrecord stays on the entity.
        using var tr = db.TransactionManager.StartTransaction();
        var ent = (Entity)tr.GetObject(id, OpenMode.ForRead);
        Assert.True(((DBDictionary)tr.GetObject(ent.ExtensionDictionary, OpenMode.ForRead)).Contains("RalviLia_AWP"));
    }

    [Fact]
    public void ProbeMainPart_PrintsThePickedPartsMainPartValues_OrSaysItHasNoSteelObject()
    {
        var doc = AcApp.DocumentManager.New("probe-mainpart.dwg");
        var beam = SteelModel.Add(doc.Database, new StraightBeam
        {
            ProfSectionName = "HEA200", SinglePartMark = "P1", MainPartMark = "A7", IsMainPart = true,
        });

        RunWithInput(beam.Handle + "\n", () => new ProbeMainPartCommand().Run());

        var log = doc.Editor.MessageLog;
        Assert.Contains("Classe: StraightBeam  Handle=" + beam.Handle, log);
        Assert.Contains("IsMainPart = TRUE", log);
        Assert.Contains("GetMainPartPositionNumber() = \"A7\"", log);
        Assert.DoesNotContain("SinglePart", log);

        RunWithInput(AddSolid(doc.Database).Resolve()!.Handle + "\n", () => new ProbeMainPartCommand().Run());
        Assert.EndsWith("Sem FilerObject.", doc.Editor.MessageLog);
    }
}
