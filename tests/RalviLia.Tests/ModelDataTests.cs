/*
 * Builds drawings with Advance Steel objects and runs ModelDataService and ModelCache over them.
 * The tests check how each object kind becomes an ElementRecord: its category, fields and unit
 * conversions, negative-mark filtering, grouping of shop-joined parts under one main part, the
 * conflict log when a group holds two main parts, picking objects through HostInput, and when
 * ModelCache reuses its list. Each test starts from a new document.
 */
using Autodesk.AdvanceSteel.CADAccess;
using Autodesk.AdvanceSteel.ConstructionTypes;
using Autodesk.AdvanceSteel.Modelling;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using RalviLia.Services;
using Xunit;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Loc = Autodesk.AdvanceSteel.ConstructionTypes.AtomicElement.eAssemblyLocation;

namespace RalviLia.Tests;

public class ModelDataTests
{
    /// <summary>
    /// Opens a new document and returns its database, so each test starts with no objects from
    /// other tests.
    /// </summary>
    internal static Database NewDrawing() => AcApp.DocumentManager.New("model-test.dwg").Database;

    /// <summary>
    /// Single fails if the handle has no record or more than one, so each lookup also asserts one
    /// record per object.
    /// </summary>
    private static ElementRecord Of(List<ElementRecord> recs, FilerObject o) => recs.Single(r => r.Handle == o.Handle);

    [Fact]
    public void CollectElements_ReadsEachKindIntoItsCategoryAndFields()
    {
        var db = NewDrawing();
        using (var tr = db.TransactionManager.StartTransaction())
        {
            // The layer is created and committed first so the beam can reference it and its ACI
            // color 1 can be read back as RGB (1, 0, 0).
            var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForWrite);
            lt.Add(new LayerTableRecord { Name = "Vigas", Color = Color.FromColorIndex(ColorMethod.ByAci, 1) });
            tr.Commit();
        }
        // Inputs are in millimetres and grams. Length 3000.04 comes back as 3000.0, weight per
        // metre stays 42.3, and paint area 3_500_000 mm² becomes 3.5 m².
        var beam = SteelModel.Add(db, new StraightBeam
        {
            Layer = "Vigas", ProfSectionName = "HEA200", Material = "S355", RoleDescription = "Coluna", PureRole = "Column",
            Note = "Nota", SinglePartMark = "P1", MainPartMark = "A1", IsMainPart = true, Length = 3000.04,
            Weights = new[] { 127_500.0, 130_000.0 }, WeightPerMeter = 42.3, PaintArea = 3_500_000,
            UserAttributes = { [1] = "Fase 1", [10] = "Lote" },
        });
        // The first weight is read as net and the second as gross, in grams: 14_100 gives 14.1 kg
        // and 14_200 gives 14.2 kg. Area 90_000 mm² gives 0.09 m² and paint area 180_000 gives
        // 0.18.
        var plate = SteelModel.Add(db, new Plate
        {
            Material = "S275", Name = "Chapa base", Thickness = 20, Width = 300, Area = 90_000,
            Weights = new[] { 14_100.0, 14_200.0 }, PaintArea = 180_000,
        });
        // Area 1_000_000 mm² gives 1.0 m², weights 20_000 and 21_000 give 20 and 21 kg, and the
        // grating type enum is reported by name as "kBar".
        var grating = SteelModel.Add(db, new Grating
        {
            GratingSize = "30x3", GratingClass = "Standard", GratingType = Grating.eGratingType.kBar, CrossBar = "5",
            BearingBarSpacingDistance = 30, CrossBarSpacingDistance = 100, Area = 1_000_000, Weights = new[] { 20_000.0, 21_000.0 },
        });
        // Weight 480 g gives 0.48 kg, and the assembly location enum is reported as "kInShop".
        var bolt = SteelModel.Add(db, new ScrewBoltPattern
        {
            Standard = "ISO 4017", Grade = "8.8", BoltAssembly = "SB", ScrewDiameter = 16, ScrewLength = 60,
            NumberOfScrews = 4, Weights = new[] { 480.0 }, AssemblyLocation = Loc.kInShop,
        });
        var anchor = SteelModel.Add(db, new AnchorPattern
        {
            Standard = "NBR", ScrewDiameter = 20, NumberOfScrews = 4, AnchorPartName = "J", AnchorType = AnchorPattern.eAnchorType.kCastInPlace,
            Nx = 2, Ny = 2, Length = 500, Height = 450, ThreadLength = 100, Weights = new[] { 6_000.0 },
        });
        // Weights 1_000 and 1_100 give 1.0 and 1.1 kg, and paint area 20_000 mm² gives 0.02 m².
        var special = SteelModel.Add(db, new SpecialPart { Weights = new[] { 1_000.0, 1_100.0 }, PaintArea = 20_000 });
        var wall = SteelModel.Add(db, new Wall { Thickness = 200, Width = 3000, Length = 5000 });
        // With no mark set, the single part mark is built from prefix and number: "GP" and 7 give
        // "GP7".
        var generic = SteelModel.Add(db, new GenericPart { Material = "C30", RoleDescription = "Bloco", SinglePartPrefix = "GP", SinglePartNumber = 7 });
        // Each of these kinds is only checked for its category; a BentBeam shares "Viga" with
        // StraightBeam.
        var others = new FilerObject[]
        {
            SteelModel.Add(db, new TimberBeam()), SteelModel.Add(db, new ConcreteBeam()), SteelModel.Add(db, new BentBeam()),
            SteelModel.Add(db, new Slab()), SteelModel.Add(db, new FootingIsolated()),
        };
        var conn = SteelModel.Connect(db, beam, plate);
        SteelModel.Add(db, new ConnectionElement { Connection = conn });

        var recs = ModelDataService.CollectElements();

        Assert.Equal(13, recs.Count);   // neither the connection nor its connection element gives a record
        Assert.Equal(new[] { "Madeira", "Concreto", "Viga", "Concreto - Laje", "Concreto - Fundação" },
            others.Select(o => Of(recs, o).Category));

        var b = Of(recs, beam);
        Assert.Equal(("Viga", "StraightBeam", "HEA200", "S355", "Vigas"), (b.Category, b.Type, b.Profile, b.Material, b.Layer));
        Assert.Equal(("Coluna", "Column", "Nota", "P1", "A1", true), (b.ModelRole, b.PureRole, b.ElementName, b.SinglePartMark, b.MainPartMark, b.IsMainPart));
        Assert.Equal((3000.0, 127.5, 127.5, 42.3), (b.LengthNet, b.WeightKgGross, b.WeightKg, b.WeightPerMeter));
        Assert.Equal(3.5, b.PaintAreaM2);
        // User attribute slots 1 and 10 map to UserAttr01 and UserAttr10; the unset slot 2 reads
        // as "".
        Assert.Equal(("Fase 1", "", "Lote"), (b.UserAttr01, b.UserAttr02, b.UserAttr10));
        Assert.Equal((1.0, 0.0, 0.0), (b.ColorR, b.ColorG, b.ColorB));
        Assert.Equal(beam.Handle, b.AsObjectId);

        var p = Of(recs, plate);
        Assert.Equal(("Chapa", "Chapa base", 14.1, 14.2, 0.18), (p.Category, p.ElementName, p.WeightKg, p.WeightKgGross, p.PaintAreaM2));
        Assert.Equal((20.0, 300.0, 0.09), (p.Thickness, p.Width, p.PlateAreaM2));

        var g = Of(recs, grating);
        Assert.Equal(("Grelha", "30x3", "Standard", "kBar", "5"), (g.Category, g.GratingSize, g.GratingClass, g.GratingType, g.GratingCrossBar));
        Assert.Equal((30.0, 100.0, 1.0, 20.0, 21.0), (g.GratingBearingBarSpacing, g.GratingCrossBarSpacing, g.PlateAreaM2, g.WeightKg, g.WeightKgGross));

        var f = Of(recs, bolt);
        Assert.Equal(("Parafuso", "ISO 4017", "8.8", "SB", "kInShop"), (f.Category, f.BoltStandard, f.BoltGrade, f.BoltAssembly, f.AssemblyLocation));
        Assert.Equal((16.0, 60.0, 4, 0.48), (f.BoltDiameter, f.BoltLength, f.BoltCount, f.WeightKg));

        var a = Of(recs, anchor);
        Assert.Equal(("Chumbador", "NBR", "J", "kCastInPlace", 6.0), (a.Category, a.BoltStandard, a.AnchorPartName, a.AnchorType, a.WeightKg));
        Assert.Equal((2, 2, 500.0, 450.0, 100.0), (a.AnchorNx, a.AnchorNy, a.AnchorLength, a.AnchorHeight, a.AnchorThreadLength));

        var s = Of(recs, special);
        Assert.Equal(("Peça Especial", 1.0, 1.1, 0.02), (s.Category, s.WeightKg, s.WeightKgGross, s.PaintAreaM2));
        var w = Of(recs, wall);
        Assert.Equal(("Concreto - Parede", 200.0, 3000.0, 5000.0), (w.Category, w.Thickness, w.Width, w.LengthNet));
        var gp = Of(recs, generic);
        Assert.Equal(("Outros", "GenericPart", "C30", "Bloco", "GP7"), (gp.Category, gp.Type, gp.Material, gp.ModelRole, gp.SinglePartMark));
    }

    /// <summary>
    /// Only marks that parse as negative integers after trimming are dropped: "-3" and " -1 ".
    /// "-A1" is not numeric and "-0" parses to zero, so both stay with "P30" and "". Records keep
    /// creation order.
    /// </summary>
    [Theory]
    [InlineData(false, new[] { "-A1", "P30", "-0", "" })]
    [InlineData(true, new[] { "-3", " -1 ", "-A1", "P30", "-0", "" })]
    public void CollectElements_DropsNegativeIntegerMarksUnlessAskedToKeepThem(bool includeNegatives, string[] expected)
    {
        var db = NewDrawing();
        foreach (var mark in new[] { "-3", " -1 ", "-A1", "P30", "-0", "" })
            SteelModel.Add(db, new Plate { SinglePartMark = mark });

        var marks = ModelDataService.CollectElements(includeNegatives).Select(r => r.SinglePartMark);

        Assert.Equal(expected, marks);
    }

    [Fact]
    public void CollectElements_GroupsShopAssembliesUnderOneMainPart()
    {
        var db = NewDrawing();
        // The column and its cap are joined by a shop connection element, and cap and rib by a
        // shop bolt. So col, cap, rib and the bolt itself all get the column as main part.
        var col = SteelModel.Add(db, new StraightBeam { IsMainPart = true });
        var cap = SteelModel.Add(db, new Plate());
        var rib = SteelModel.Add(db, new Plate());
        var shopWeld = SteelModel.Connect(db, col, cap);
        SteelModel.Add(db, new ConnectionElement { AssemblyLocation = Loc.kInShop, Connection = shopWeld });
        var shopBolted = SteelModel.Connect(db, cap, rib);
        var shopBolt = SteelModel.Add(db, new ScrewBoltPattern { AssemblyLocation = Loc.kInShop, Connection = shopBolted });
        var beam = SteelModel.Add(db, new StraightBeam { IsMainPart = true });
        var site = SteelModel.Connect(db, col, beam);
        // An on-site bolt does not join groups: beam keeps its own handle, and the site bolt
        // becomes its own main part.
        var siteBolt = SteelModel.Add(db, new ScrewBoltPattern { AssemblyLocation = Loc.kOnSite, Connection = site });
        var footing = SteelModel.Connect(db, beam);
        // A shop anchor on a connection of the beam alone joins the beam's group.
        var anchor = SteelModel.Add(db, new AnchorPattern { AssemblyLocation = Loc.kInShop, Connection = footing });
        var loose = SteelModel.Add(db, new Plate());

        var recs = ModelDataService.CollectElements();

        Assert.All(new FilerObject[] { col, cap, rib, shopBolt }, o => Assert.Equal(col.Handle, Of(recs, o).MainPartHandle));
        Assert.Equal(beam.Handle, Of(recs, beam).MainPartHandle);
        Assert.Equal(beam.Handle, Of(recs, anchor).MainPartHandle);
        Assert.Equal(siteBolt.Handle, Of(recs, siteBolt).MainPartHandle);
        Assert.Equal(loose.Handle, Of(recs, loose).MainPartHandle);
        // A single main part per group writes no conflict log, so the path stays null.
        Assert.Null(ModelDataService.LastConflictLogPath);
    }

    [Fact]
    public void CollectElements_LogsAGroupWithTwoMainParts()
    {
        var db = NewDrawing();
        // a and b each claim to be the main part, and the link plate joins them through two shop
        // connections, so one group ends up with two main parts.
        var a = SteelModel.Add(db, new StraightBeam { IsMainPart = true, SinglePartMark = "B1", MainPartMark = "A1" });
        var link = SteelModel.Add(db, new Plate());
        var b = SteelModel.Add(db, new StraightBeam { IsMainPart = true, SinglePartMark = "B2", MainPartMark = "A2" });
        SteelModel.Add(db, new ConnectionElement { AssemblyLocation = Loc.kInShop, Connection = SteelModel.Connect(db, a, link) });
        SteelModel.Add(db, new ConnectionElement { AssemblyLocation = Loc.kInShop, Connection = SteelModel.Connect(db, link, b) });

        var logDir = Path.Combine(Path.GetTempPath(), "RalviLia");
        // Records whether the log folder existed so cleanup removes it only if this test created
        // it.
        bool hadLogDir = Directory.Exists(logDir);
        var recs = ModelDataService.CollectElements();

        var log = ModelDataService.LastConflictLogPath;
        Assert.NotNull(log);
        try
        {
            var text = File.ReadAllText(log!);
            // Each conflicting main part is listed with its handle and both marks, and the log
            // names the link as indirect.
            Assert.Contains($"handle={a.Handle}  SinglePartMark=B1  AssemblyMark=A1", text);
            Assert.Contains($"handle={b.Handle}  SinglePartMark=B2  AssemblyMark=A2", text);
            Assert.Contains("conexão indireta", text);
            // Despite the conflict, every record still gets one common main-part handle.
            Assert.Single(recs.Select(r => r.MainPartHandle).Distinct());
        }
        finally
        {
            File.Delete(log!);
            if (!hadLogDir) Directory.Delete(logDir);
        }
    }

    [Fact]
    public void CollectFromAsSelection_ReadsOnlyThePickedObjects()
    {
        var db = NewDrawing();
        var parts = Enumerable.Range(0, 4).Select(i => SteelModel.Add(db, new Plate { SinglePartMark = $"C{i}" })).ToList();
        try
        {
            // The first call reads both handles from the first line. The blank second line is the
            // second call's answer.
            HostInput.Reader = new StringReader($"{parts[1].Handle} {parts[3].Handle}\n\n");
            Assert.Equal(new[] { "C1", "C3" }, ModelDataService.CollectFromAsSelection().Select(r => r.SinglePartMark));
            Assert.Empty(ModelDataService.CollectFromAsSelection());   // empty answer = cancel
        }
        finally { HostInput.Reader = new StringReader(""); }
    }

    [Fact]
    public void ModelCache_HitsOnlyWhileTheDrawingIsUnmodifiedSinceTheLastCollection()
    {
        // Clears any list cached by earlier tests so the first call below must collect.
        ModelCache.Invalidate();
        var doc = AcApp.DocumentManager.New("cache-test.dwg");
        var db = doc.Database;
        SteelModel.Add(db, new Plate { SinglePartMark = "-1" });
        SteelModel.Add(db, new Plate { SinglePartMark = "C2", MainPartMark = "-2" });
        var c3 = SteelModel.Add(db, new Plate { SinglePartMark = "C3" });
        db.Dbmod = 0;

        // All three plates are returned, while neg counts 2: the "-1" single part mark and the
        // "-2" main part mark.
        var first = ModelCache.GetOrCollect(doc, out bool hit, out int neg);
        Assert.Equal((false, 2, 3), (hit, neg, first.Count));
        // Writing to the cached records shows below that a hit returns the same list object, edits
        // included.
        first[0].DrawingNumber = "D-1";
        first[0].SpDrawingNumbers.Add("SP-1");

        Assert.Same(first, ModelCache.GetOrCollect(doc, out hit, out neg));
        Assert.Equal((true, 2), (hit, neg));

        // Any DBMOD change makes the next call collect afresh and return a new list.
        db.Dbmod = 1;                                    // an edit
        Assert.NotSame(first, ModelCache.GetOrCollect(doc, out hit, out _));
        Assert.False(hit);
        c3.SinglePartMark = "C4";                        // another edit: DBMOD and the handle seed stay as they were
        var second = ModelCache.GetOrCollect(doc, out hit, out _);
        Assert.Equal((false, "C4"), (hit, second.Single(r => r.Handle == c3.Handle).SinglePartMark));

        // Saving to a temporary path: the first call after the save collects, and the next call,
        // with nothing changed, hits.
        var dir = Directory.CreateTempSubdirectory("ralvilia-cache");
        var path = Path.Combine(dir.FullName, "cache-test.dwg");
        db.SaveAs(path, DwgVersion.Current);
        ModelCache.GetOrCollect(doc, out _, out _);
        ModelCache.GetOrCollect(doc, out hit, out _);
        Assert.True(hit);                                // saved and unmodified
        // Spaces the second save apart in time from the first before the saved edit.
        Thread.Sleep(50);
        c3.SinglePartMark = "C5";                        // an edit that is saved before the next collection
        db.SaveAs(path, DwgVersion.Current);
        var saved = ModelCache.GetOrCollect(doc, out hit, out _);
        Assert.Equal((false, "C5"), (hit, saved.Single(r => r.Handle == c3.Handle).SinglePartMark));

        // Adding an object with DBMOD forced back to 0 still causes a miss, and the new plate
        // raises the count to 4.
        SteelModel.Add(db, new Plate());                 // a new handle alone
        db.Dbmod = 0;
        var third = ModelCache.GetOrCollect(doc, out hit, out _);
        Assert.Equal((false, 4), (hit, third.Count));
        dir.Delete(true);

        // Clears drawing number and SP drawing numbers on the records, as checked on the list
        // edited earlier.
        ModelCache.ResetDrawingFields(first);
        Assert.Equal(("", 0), (first[0].DrawingNumber, first[0].SpDrawingNumbers.Count));
        // Leaves no list from this drawing cached for other tests.
        ModelCache.Invalidate();
    }
}
