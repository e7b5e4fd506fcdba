using Autodesk.AdvanceSteel.CADAccess;
using Autodesk.AdvanceSteel.Modelling;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using RalviLia.Commands;
using System.Reflection;
using Xunit;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace RalviLia.Tests;

/// <summary>Commands that run without WPF, through the host stand-in: STEELXTRUSS, the Cotar chains and two probes.</summary>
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
    private static ObjectId AddSolid(Database db, Point3d? min = null, Point3d? max = null)
    {
        using var tr = db.TransactionManager.StartTransaction();
        var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
        var s = new Solid3d();
        s.GeometricExtents = new Extents3d(min ?? new Point3d(0, 0, 0), max ?? new Point3d(10, 10, 10));
        var id = ms.AppendEntity(s);
        tr.AddNewlyCreatedDBObject(s, true);
        tr.Commit();
        return id;
    }

    /// <summary>Boxes drawn as solids, read back as the Cotar commands read their selection.</summary>
    private static List<Extents3d> DrawnExtents(params (double X0, double Y0, double X1, double Y1)[] boxes)
    {
        var db = AcApp.DocumentManager.New("cotar.dwg").Database;
        var ids = boxes.Select(b => AddSolid(db, new Point3d(b.X0, b.Y0, 0), new Point3d(b.X1, b.Y1, 0))).ToList();
        using var tr = db.TransactionManager.StartTransaction();
        return ids.Select(id => ((Entity)tr.GetObject(id, OpenMode.ForRead)).GeometricExtents).ToList();
    }

    /// <summary>A command's private static method, called with its private CotarMode by name.</summary>
    private static object Call(Type command, string method, params object[] args)
    {
        const BindingFlags priv = BindingFlags.NonPublic | BindingFlags.Static;
        var mode = command.GetNestedType("CotarMode", BindingFlags.NonPublic)!;
        args = args.Select(a => a is string name ? Enum.Parse(mode, name) : a).ToArray();
        return command.GetMethod(method, priv)!.Invoke(null, args)!;
    }

    [Fact]
    public void Cotar_BebChainOfThreeBoxes_GivesTheDetailDimensionString()
    {
        var extents = DrawnExtents((0, 0, 10, 5), (20, 0, 30, 5), (40, 0, 50, 5));
        var dimPt = new Point3d(25, -20, 0);
        var pts = Call(typeof(CotarCommand), "ComputePoints", extents, "BEB", true, dimPt);
        Assert.Equal("_AstM16CommDetAddUCSLinearDim 1.0000,2.0000 0.0000,0.0000 5.0000,0.0000 25.0000,-20.0000 " +
            "25.0000,0.0000 45.0000,0.0000 50.0000,0.0000 \n\n", Call(typeof(CotarCommand), "BuildCommand", new Point3d(1, 2, 0), pts, dimPt));
    }

    [Fact]
    public void CotarInclinada_DentroChainOfTwoBoxes_GivesTheSlopeDimensionString()
    {
        var extents = DrawnExtents((0, 0, 10, 10), (100, 100, 110, 110));
        var (slope, chain) = ((List<Point3d>, List<Point3d>))Call(typeof(CotarInclinadaCommand), "ComputeSlopeAndChain", extents, "Dentro");
        var cmd = Call(typeof(CotarInclinadaCommand), "BuildCommand", new Point3d(1, 2, 0), slope, chain, new Point3d(50, 60, 0));
        Assert.Equal("_AstM4CommDetAddSlopeLinearDim 1.0000,2.0000 5.0000,5.0000 105.0000,105.0000 0.0000,0.0000 10.0000,10.0000 " +
            "50.0000,60.0000 100.0000,100.0000 110.0000,110.0000 \n\n", cmd);
    }

    [Fact]
    public void Truss_SendsTheSteelAddOnsTrussCommand()
    {
        var doc = AcApp.DocumentManager.New("truss.dwg");
        TrussCommand.CreateTruss();
        Assert.Equal(new[] { "AstM4CrConByVb RalviLiaTruss\n" }, doc.SentStrings);
    }

    [Fact]
    public void ProbeXrecord_WritesTestXrecord_AndDumpsItBeforeAndAfter()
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
