/*
 * Builds a small Advance Steel model in a new document, exports it with IfcExportService and
 * parses the written STEP text back into a dictionary of entities. ExportModel builds the model,
 * Split breaks an entity's arguments into top-level attributes, and R, Refs, OfType and
 * ProductsByName follow the references between entities. Each test then walks the IFC relations by
 * attribute position: spatial containment, aggregation, property sets, materials, geometry and
 * GlobalIds. Other tests check GlobalIds for records that have no handle and culture-independent
 * header timestamps. Two more check face winding in the solid and SAT geometry extractors, the
 * solid one reached through reflection.
 */
using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;
using Autodesk.AdvanceSteel.CADAccess;
using Autodesk.AdvanceSteel.ConstructionTypes;
using Autodesk.AdvanceSteel.Modelling;
using Autodesk.AutoCAD.Geometry;
using RalviLia.Models;
using RalviLia.Services;
using RalviLia.Services.Ifc;
using Xunit;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace RalviLia.Tests;

/// <summary>IfcExportService.ExportModel over a small stand-in model, read back from the written file.</summary>
public class IfcExportTests
{
    /// <summary>
    /// One parsed data line: its #id, its entity type, and its top-level attributes as raw STEP
    /// text.
    /// </summary>
    private sealed record Ent(int Id, string Type, List<string> A);

    /// <summary>
    /// Column P1 + base plate C1 + shop bolts (assembly A1), beam B2, and two parts with negative
    /// marks: a beam "-5" and a plate "-7".
    /// </summary>
    private static (string Text, Dictionary<int, Ent> Ents) ExportModel(IfcExportOptions options, string basePlateMaterial = "S275")
    {
        using var roles = new SettingsFilesAside(IfcRoleMapping.ConfigPath);   // the default role mapping
        var dir = Directory.CreateTempSubdirectory("ralvilia-ifc");
        // The document and temp folder are released in the finally block even when the export or
        // the asserts throw.
        var doc = AcApp.DocumentManager.New(Path.Combine(dir.FullName, "model.dwg"));
        try
        {
            var db = doc.Database;
            var col = SteelModel.Add(db, new StraightBeam { ProfSectionName = "HEA200", Material = "S355", PureRole = "Column",
                SinglePartMark = "P1", MainPartMark = "A1", IsMainPart = true, Length = 3000, Weights = new[] { 127_500.0 },
                Min = new Point3d(0, 0, 0), Max = new Point3d(200, 200, 3000) });
            var bp = SteelModel.Add(db, new Plate { Material = basePlateMaterial, Thickness = 20, Width = 300,
                SinglePartMark = "C1", MainPartMark = "A1", Min = new Point3d(-50, -50, -20), Max = new Point3d(250, 250, 0) });
            // The bolt pattern hangs on the connection between column P1 and plate C1 and sits in
            // shop, so assembly mode expects it under A1 next to them.
            var conn = SteelModel.Connect(db, col, bp);
            SteelModel.Add(db, new ScrewBoltPattern { Standard = "ISO 4017", Grade = "8.8", ScrewDiameter = 16, ScrewLength = 60,
                NumberOfScrews = 4, AssemblyLocation = AtomicElement.eAssemblyLocation.kInShop, Connection = conn });
            SteelModel.Add(db, new StraightBeam { ProfSectionName = "IPE200", Material = "S355", PureRole = "Beam",
                SinglePartMark = "B2", MainPartMark = "A2", IsMainPart = true, Length = 6000, Max = new Point3d(6000, 100, 200) });
            SteelModel.Add(db, new StraightBeam { ProfSectionName = "IPE100", Material = "S355", SinglePartMark = "-5" });
            SteelModel.Add(db, new Plate { Material = "S275", Thickness = 8, SinglePartMark = "-7" });

            var path = Path.Combine(dir.FullName, "model.ifc");
            IfcExportService.ExportModel(path, options);
            var text = File.ReadAllText(path);
            var ents = new Dictionary<int, Ent>();
            // Multiline anchors match one whole line per entity, so an entity written across
            // several lines would be missing from the dictionary.
            foreach (Match m in Regex.Matches(text, @"^#(\d+)=([A-Z0-9]+)\((.*)\);$", RegexOptions.Multiline))
            {
                int id = int.Parse(m.Groups[1].Value);
                ents[id] = new Ent(id, m.Groups[2].Value, Split(m.Groups[3].Value));
            }
            return (text, ents);
        }
        finally
        {
            AcApp.DocumentManager.Close(doc);
            dir.Delete(true);
        }
    }

    /// <summary>Top-level attributes of an entity (quotes and nested lists kept whole).</summary>
    private static List<string> Split(string s)
    {
        var parts = new List<string>();
        int depth = 0, start = 0;
        bool quoted = false;
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            // Inside a string a doubled quote ('') is an escaped apostrophe, so the second quote
            // is skipped and the string stays open.
            if (quoted) { if (c == '\'') { if (i + 1 < s.Length && s[i + 1] == '\'') i++; else quoted = false; } continue; }
            if (c == '\'') quoted = true;
            else if (c == '(') depth++;
            else if (c == ')') depth--;
            else if (c == ',' && depth == 0) { parts.Add(s[start..i]); start = i + 1; }
        }
        parts.Add(s[start..]);
        return parts;
    }

    /// <summary>
    /// "#12" gives 12.
    /// </summary>
    private static int R(string a) => int.Parse(a.TrimStart('#'));
    /// <summary>
    /// "(#3,#4)" gives [3, 4]; "()" gives an empty list because empty entries are removed.
    /// </summary>
    private static List<int> Refs(string list) => list.Trim('(', ')').Split(',', StringSplitOptions.RemoveEmptyEntries).Select(R).ToList();
    private static IEnumerable<Ent> OfType(Dictionary<int, Ent> e, string type) => e.Values.Where(x => x.Type == type);

    private static readonly string[] ProductTypes =
        { "IFCBEAM", "IFCCOLUMN", "IFCMEMBER", "IFCPLATE", "IFCFASTENER", "IFCMECHANICALFASTENER", "IFCBUILDINGELEMENTPROXY" };

    /// <summary>
    /// Products are keyed by their Name, the third attribute. ToDictionary throws on a repeated
    /// name, so the test also needs product names to be unique.
    /// </summary>
    private static Dictionary<string, Ent> ProductsByName(Dictionary<int, Ent> e) =>
        e.Values.Where(x => ProductTypes.Contains(x.Type)).ToDictionary(x => x.A[2].Trim('\''));

    [Theory]
    [InlineData(IfcVersion.IFC4, "IFC4", "IFCFASTENER", 9, 9, 3)]
    [InlineData(IfcVersion.IFC2X3, "IFC2X3", "IFCMECHANICALFASTENER", 8, 10, 1)]
    public void ExportModel_WritesSpatialStructure_ProductsWithPropertiesMaterialsAndSatBreps(
        IfcVersion version, string schema, string fastenerType, int memberAttrs, int fastenerAttrs, int materialAttrs)
    {
        // The project name has non-ASCII letters and apostrophes so that string escaping shows in
        // the IFCPROJECT Name.
        var (text, e) = ExportModel(new IfcExportOptions { Version = version, ProjectName = "Construção 'A'" });

        // ISO-10303-21 frame, schema, one line per entity, ids 1..n in order
        Assert.StartsWith("ISO-10303-21;\nHEADER;\n", text);
        Assert.Contains($"FILE_SCHEMA(('{schema}'));\nENDSEC;\nDATA;\n", text);
        Assert.EndsWith("ENDSEC;\nEND-ISO-10303-21;\n", text);
        // Ids must run 1..n in file order with no gaps.
        Assert.Equal(Enumerable.Range(1, e.Count), e.Keys);
        // No character may pass '~', so any non-ASCII text has to reach the file in escaped form.
        Assert.All(text, c => Assert.InRange(c, '\n', '~'));

        // spatial structure: project > site > building > storey
        var project = Assert.Single(OfType(e, "IFCPROJECT"));
        // The apostrophes are doubled and each non-ASCII letter is written as a \X2\ hex escape
        // closed by \X0\.
        Assert.Equal(@"'Constru\X2\00E700E3\X0\o ''A'''", project.A[2]);
        int site = Assert.Single(OfType(e, "IFCSITE")).Id, building = Assert.Single(OfType(e, "IFCBUILDING")).Id;
        int storey = Assert.Single(OfType(e, "IFCBUILDINGSTOREY")).Id;
        // For IFCRELAGGREGATES, A[4] is the parent and A[5] the list of children; here each link
        // has exactly one child, in hierarchy order.
        var aggregates = OfType(e, "IFCRELAGGREGATES").Select(x => (R(x.A[4]), Refs(x.A[5]).Single())).ToList();
        Assert.Equal(new[] { (project.Id, site), (site, building), (building, storey) }, aggregates);

        // one product per part (the "-5" beam is dropped by the default composite filter), each with its
        // class and the attribute count of its schema
        var products = ProductsByName(e);
        // Ordinal order puts "-7" before the letters. The "-7" plate is still exported while the
        // "-5" beam is not.
        Assert.Equal(new[] { "-7", "B2", "C1", "P1", "Parafuso" }, products.Keys.OrderBy(k => k, StringComparer.Ordinal));
        Assert.Equal(("IFCCOLUMN", memberAttrs), (products["P1"].Type, products["P1"].A.Count));
        Assert.Equal(("IFCBEAM", memberAttrs), (products["B2"].Type, products["B2"].A.Count));
        Assert.Equal(("IFCPLATE", memberAttrs), (products["C1"].Type, products["C1"].A.Count));
        Assert.Equal((fastenerType, fastenerAttrs), (products["Parafuso"].Type, products["Parafuso"].A.Count));
        if (version == IfcVersion.IFC4)
            Assert.Equal((".COLUMN.", ".BEAM."), (products["P1"].A[8], products["B2"].A[8]));

        // contained once each in the storey; grouped with RelatedObjectsType in both schemas
        var contained = OfType(e, "IFCRELCONTAINEDINSPATIALSTRUCTURE").Where(x => R(x.A[5]) == storey).SelectMany(x => Refs(x.A[4])).ToList();
        Assert.Equal(products.Values.Select(p => p.Id).OrderBy(i => i), contained.OrderBy(i => i));
        Assert.All(OfType(e, "IFCRELASSIGNSTOGROUP"), g => Assert.Equal(7, g.A.Count));

        foreach (var (name, p) in products)
        {
            // geometry from the SAT export: one faceted brep of six faces, coloured
            var shapeRep = e[Refs(e[R(p.A[6])].A[2]).Single()];
            Assert.Equal("'Brep'", shapeRep.A[2]);
            var brep = e[Refs(shapeRep.A[3]).Single()];
            Assert.Equal("IFCFACETEDBREP", brep.Type);
            // brep.A[0] is the closed shell and its A[0] is the face list; a box-shaped part gives
            // 6 faces.
            Assert.Equal(6, Refs(e[R(brep.A[0])].A[0]).Count);
            // Exactly one IFCSTYLEDITEM points at this brep, which is the colour.
            Assert.Single(OfType(e, "IFCSTYLEDITEM"), s => R(s.A[0]) == brep.Id);
            if (name == "P1")
            {
                // This walks face, then bound, then polyloop, then points, and keeps the distinct
                // coordinates. The 8 corners must include P1's Min (0,0,0) and Max (200,200,3000),
                // written as STEP reals.
                var loops = Refs(e[R(brep.A[0])].A[0]).SelectMany(f => Refs(e[f].A[0])).Select(b => R(e[b].A[0]));
                var points = loops.SelectMany(l => Refs(e[l].A[0])).Select(pt => e[pt].A[0]).ToHashSet();
                Assert.Equal(8, points.Count);
                Assert.Contains("(200.,200.,3000.)", points);
                Assert.Contains("(0.,0.,0.)", points);
            }

            // property set RalviLiaData with the mark
            var pset = OfType(e, "IFCRELDEFINESBYPROPERTIES").Where(r => Refs(r.A[4]).Contains(p.Id)).Select(r => e[R(r.A[5])]).Single();
            Assert.Equal("'RalviLiaData'", pset.A[2]);
            var props = Refs(pset.A[4]).Select(i => e[i]).ToDictionary(x => x.A[0], x => x.A[2]);
            // The bolt pattern has no mark property checked here; its 'Categoria' is expected to
            // be 'Parafuso'.
            Assert.Equal(name == "Parafuso" ? "IFCLABEL('Parafuso')" : $"IFCLABEL('{name}')",
                name == "Parafuso" ? props["'Categoria'"] : props[@"'Marca da pe\X2\00E7\X0\a'"]);
        }
        // 3000 is the column P1's Length (B2 has 6000), so this checks the length property written
        // as an IFC length measure.
        Assert.Equal("IFCLENGTHMEASURE(3000.)", Refs(OfType(e, "IFCPROPERTYSET").First().A[4]).Select(i => e[i]).Single(x => x.A[0] == "'Comprimento'").A[2]);

        // materials: one per name, associated with their parts
        var materials = OfType(e, "IFCMATERIAL").ToList();
        // The two S275 plates share one material and P1 and B2 share S355, so only two IFCMATERIAL
        // entities appear.
        Assert.Equal(new[] { "'S275'", "'S355'" }, materials.Select(m => m.A[0]).OrderBy(s => s));
        Assert.All(materials, m => Assert.Equal(materialAttrs, m.A.Count));
        var s355 = materials.Single(m => m.A[0] == "'S355'").Id;
        var withS355 = OfType(e, "IFCRELASSOCIATESMATERIAL").Where(r => R(r.A[5]) == s355).SelectMany(r => Refs(r.A[4]));
        Assert.Equal(new[] { products["P1"].Id, products["B2"].Id }.OrderBy(i => i), withS355.OrderBy(i => i));

        // every rooted entity has its own 22-character GlobalId
        var gids = e.Values.Where(x => x.A[0].StartsWith('\'') && x.A.Count > 1 && x.A[1].StartsWith('#'))
            .Select(x => x.A[0]).ToList();
        // A GlobalId is 22 characters from the IFC base-64 alphabet, and its first character is
        // limited to 0-3.
        Assert.All(gids, g => Assert.Matches(@"^'[0-3][0-9A-Za-z_$]{21}'$", g));
        Assert.Equal(gids.Count, gids.Distinct().Count());
    }

    [Fact]
    public void ExportModel_AssemblyMode_AggregatesEachAssemblysParts()
    {
        // Geometry is turned off, since this test only looks at relations.
        var (_, e) = ExportModel(new IfcExportOptions { GroupByAssembly = true, IncludeRealGeometry = false });
        var products = ProductsByName(e);
        var byAssembly = OfType(e, "IFCELEMENTASSEMBLY").ToDictionary(
            a => a.A[2].Trim('\''),
            a => OfType(e, "IFCRELAGGREGATES").Where(r => R(r.A[4]) == a.Id).SelectMany(r => Refs(r.A[5])).OrderBy(i => i).ToList());

        Assert.Equal(new[] { products["P1"].Id, products["C1"].Id, products["Parafuso"].Id }.OrderBy(i => i), byAssembly["A1"]);
        Assert.Equal(new[] { products["B2"].Id }, byAssembly["A2"]);
        // The tenth attribute of IFCELEMENTASSEMBLY is its PredefinedType.
        Assert.All(OfType(e, "IFCELEMENTASSEMBLY"), a => Assert.Equal(".NOTDEFINED.", a.A[9]));

        // the storey contains the assemblies, not their parts; every part sits in exactly one assembly
        var contained = OfType(e, "IFCRELCONTAINEDINSPATIALSTRUCTURE").SelectMany(x => Refs(x.A[4])).ToHashSet();
        var aggregated = byAssembly.Values.SelectMany(v => v).ToList();
        Assert.Equal(aggregated.Count, aggregated.Distinct().Count());
        // XOR: a part is either aggregated into an assembly or contained in the storey, never both
        // and never neither.
        Assert.All(products.Values, p => Assert.True(aggregated.Contains(p.Id) ^ contained.Contains(p.Id)));
        Assert.All(OfType(e, "IFCELEMENTASSEMBLY"), a => Assert.Contains(a.Id, contained));
    }

    [Fact]
    public void ExportModel_AssemblyMode_ConcretePartHasOnlyItsAssemblyAsParent()
    {
        // The base plate C1 is given a concrete material here instead of S275.
        var (_, e) = ExportModel(new IfcExportOptions { GroupByAssembly = true, IncludeRealGeometry = false }, "Concreto C30");
        int slab = ProductsByName(e)["C1"].Id;
        // Parents are gathered from containment relations (their own Name) and aggregations (the
        // parent's Name), so any containment of C1 would add a second entry next to 'A1'.
        var parents = OfType(e, "IFCRELCONTAINEDINSPATIALSTRUCTURE").Where(x => Refs(x.A[4]).Contains(slab)).Select(x => x.A[2])
            .Concat(OfType(e, "IFCRELAGGREGATES").Where(x => Refs(x.A[5]).Contains(slab)).Select(x => e[R(x.A[4])].A[2]));
        Assert.Equal(new[] { "'A1'" }, parents);
    }

    [Theory]
    // the composite filter alone (the default) is the export test's case
    [InlineData(false, true, true, "-5,B2,C1,P1,Parafuso")]      // general filter: other negative parts only
    [InlineData(false, false, false, "-5,B2,P1,Parafuso")]       // no mark filter; plates unticked
    public void ExportModel_AppliesNegativeMarkAndCategoryFilters(bool composite, bool general, bool plates, string expected)
    {
        // With the general filter alone, the "-7" plate goes and the "-5" beam stays. With no mark
        // filter and ExportPlates false, "-5" stays and both plates C1 and "-7" go.
        var (_, e) = ExportModel(new IfcExportOptions
        {
            FilterNegativeComposite = composite, FilterNegativeGeneral = general, ExportPlates = plates, IncludeRealGeometry = false,
        });
        Assert.Equal(expected, string.Join(",", ProductsByName(e).Keys.OrderBy(k => k, StringComparer.Ordinal)));
    }

    [Fact]
    public void Export_RecordsWithoutAHandle_GetGlobalIdsOfTheirOwn()
    {
        var dir = Directory.CreateTempSubdirectory("ralvilia-ifc");
        var path = Path.Combine(dir.FullName, "no-handle.ifc");
        // These records have no handle and are passed in directly, and the final argument is null.
        IfcExportService.Export(path, new IfcExportOptions { IncludeRealGeometry = false },
            new List<ElementRecord> { new() { Category = "Chapa", SinglePartMark = "C1" }, new() { Category = "Chapa", SinglePartMark = "C2" } }, null);
        // The regex captures each IFCPLATE's first attribute, its quoted GlobalId.
        var plates = Regex.Matches(File.ReadAllText(path), @"=IFCPLATE\(('[^']*')").Select(m => m.Groups[1].Value).ToList();
        dir.Delete(true);
        Assert.Equal(2, plates.Distinct().Count());
    }

    [Fact]
    public void Header_TimestampKeepsColonsWhateverTheCulture()
    {
        // A culture whose time separator is "." would give dots if the timestamp followed the
        // current culture; the regex requires colons.
        var culture = (CultureInfo)CultureInfo.InvariantCulture.Clone();
        culture.DateTimeFormat.TimeSeparator = ".";
        var before = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = culture;
        try { Assert.Matches(@"FILE_NAME\('RalviLia Export','\d{4}-\d\d-\d\dT\d\d:\d\d:\d\d'", IfcHeaderBuilder.Build(new IfcExportOptions())); }
        finally { CultureInfo.CurrentCulture = before; }
    }

    [Fact]
    public void SolidBrep_FacesFollowTheirLoops_ThoughLoopsRunSharedEdgesBackwards()
    {
        // Only GeometricExtents is set, and the expected 8 vertices and 6 faces are those of the
        // 200×100×50 box these extents span.
        var solid = new Autodesk.AutoCAD.DatabaseServices.Solid3d
        {
            GeometricExtents = new Extents3d(new Point3d(0, 0, 0), new Point3d(200, 100, 50)),
        };
        var mesh = new IfcGeometryExtractor.BrepMesh();
        // ExtractSolidGeometry is private and reached by name through reflection, so renaming it
        // or changing its parameters fails this test at run time.
        typeof(IfcGeometryExtractor).GetMethod("ExtractSolidGeometry", BindingFlags.NonPublic | BindingFlags.Static)!
            .Invoke(null, new object[] { solid, mesh });

        Assert.Equal((8, 6), (mesh.Vertices.Count, mesh.Faces.Count));
        var center = new Point3d(100, 50, 25);
        Assert.All(mesh.Faces, f =>
        {
            Assert.Equal(4, f.Distinct().Count());
            var (a, b, c) = (mesh.Vertices[f[0]], mesh.Vertices[f[1]], mesh.Vertices[f[2]]);
            // Example: for the top face a=(0,0,50), b=(200,0,50), c=(200,100,50), the cross
            // product is (0,0,20000), a−center is (−100,−50,25), and the dot product is 500000 >
            // 0, which points outward.
            Assert.True((b - a).CrossProduct(c - a).DotProduct(a - center) > 0);   // counter-clockwise seen from outside
        });
    }

    /// <summary>
    /// One face on z = 0 in SAT records that open with an integer field: a disc of radius 20 without its
    /// lower-right quarter, its loop given clockwise with the 270° arc walked against its curve, and a
    /// square hole as its second loop.
    /// </summary>
    private const string SatFaceWithArcAndHole = """
        face $-1 -1 $-1 $-1 $1 $-1 $-1 $31 forward single #
        loop $-1 -1 $-1 $2 $3 $0 #
        loop $-1 -1 $-1 $-1 $6 $0 #
        coedge $-1 -1 $-1 $4 $5 $-1 $10 forward $1 $-1 #
        coedge $-1 -1 $-1 $5 $3 $-1 $11 reversed $1 $-1 #
        coedge $-1 -1 $-1 $3 $4 $-1 $12 forward $1 $-1 #
        coedge $-1 -1 $-1 $7 $9 $-1 $13 forward $2 $-1 #
        coedge $-1 -1 $-1 $8 $6 $-1 $14 forward $2 $-1 #
        coedge $-1 -1 $-1 $9 $7 $-1 $15 forward $2 $-1 #
        coedge $-1 -1 $-1 $6 $8 $-1 $16 forward $2 $-1 #
        edge $-1 -1 $-1 $17 0 $18 20 $3 $-1 forward @7 unknown #
        edge $-1 -1 $-1 $19 0 $18 4.71238898 $4 $32 forward @7 unknown #
        edge $-1 -1 $-1 $19 0 $17 20 $5 $-1 forward @7 unknown #
        edge $-1 -1 $-1 $20 0 $21 4 $6 $-1 forward @7 unknown #
        edge $-1 -1 $-1 $21 0 $22 4 $7 $-1 forward @7 unknown #
        edge $-1 -1 $-1 $22 0 $23 4 $8 $-1 forward @7 unknown #
        edge $-1 -1 $-1 $23 0 $20 4 $9 $-1 forward @7 unknown #
        vertex $-1 -1 $-1 $10 $24 #
        vertex $-1 -1 $-1 $10 $25 #
        vertex $-1 -1 $-1 $10 $26 #
        vertex $-1 -1 $-1 $13 $27 #
        vertex $-1 -1 $-1 $14 $28 #
        vertex $-1 -1 $-1 $15 $29 #
        vertex $-1 -1 $-1 $16 $30 #
        point $-1 -1 $-1 0 0 0 #
        point $-1 -1 $-1 0 -20 0 #
        point $-1 -1 $-1 20 0 0 #
        point $-1 -1 $-1 -12 4 0 #
        point $-1 -1 $-1 -8 4 0 #
        point $-1 -1 $-1 -8 8 0 #
        point $-1 -1 $-1 -12 8 0 #
        plane-surface $-1 -1 $-1 5 5 0 0 0 1 1 0 0 forward_v I I I I #
        ellipse-curve $-1 -1 $-1 0 0 0 0 0 1 20 0 0 1 I I #
        End-of-ACIS-data
        """;

    [Fact]
    public void SatParser_RecordsWithAnIntegerField_GiveTheArcTheWindingAndTheHole()
    {
        // The parser reads from a path, so the SAT text goes to a uniquely named temp file that is
        // deleted right after parsing.
        var path = Path.Combine(Path.GetTempPath(), $"ralvilia-{Guid.NewGuid():N}.sat");
        File.WriteAllText(path, SatFaceWithArcAndHole);
        var mesh = IfcGeometryExtractor.SatParser.ParseFile(path)!;
        File.Delete(path);

        // The mesh must hold exactly one face; its vertex indices are turned into points.
        var face = mesh.Faces.Single().Select(i => mesh.Vertices[i]).ToList();
        // the arc is tessellated, the long way round through (-20, 0) and not across the missing quarter
        Assert.Contains(face, p => p.X < -19.9);
        Assert.DoesNotContain(face, p => p.X > 1 && p.Y < -1);
        // the plane's normal (0,0,1) turns the clockwise loop counter-clockwise
        double twiceArea = face.Select((p, i) => p.X * face[(i + 1) % face.Count].Y - face[(i + 1) % face.Count].X * p.Y).Sum();
        Assert.True(twiceArea > 0);
        // FaceHoles has one entry for the single face, and that entry holds one hole of 4 points,
        // the square loop.
        Assert.Equal(4, Assert.Single(mesh.FaceHoles.Single()).Length);
    }
}
