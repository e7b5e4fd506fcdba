/*
 * Writes the fixed preamble of an IFC model through an IfcStepWriter: owner history, SI units, the
 * world axis and geometric representation context, then a project, site, building and storey
 * joined by aggregation relations. Build must run before the ID properties are read, because each
 * stays 0 until Build sets it; other writers can then reference these IDs. Build also calls
 * BuildLocalPlacement once to create the single placement that the site, building and storey
 * share.
 */
using RalviLia.Models;

namespace RalviLia.Services.Ifc;

/// <summary>Builds the IFC spatial hierarchy: Project -> Site -> Building -> Storey.</summary>
internal class IfcHierarchyBuilder
{
    /// <summary>
    /// These entity IDs are kept for later entities to reference, and each is 0 until Build runs.
    /// </summary>
    public int OwnerHistoryId { get; private set; }
    public int ProjectId { get; private set; }
    public int SiteId { get; private set; }
    public int BuildingId { get; private set; }
    public int StoreyId { get; private set; }
    public int ContextId { get; private set; }

    /// <summary>Build owner history, unit assignment, and spatial hierarchy.</summary>
    public void Build(IfcStepWriter w, IfcExportOptions opts)
    {
        bool isIfc4 = opts.Version == IfcVersion.IFC4;

        // Owner history
        int personId = w.NextId();
        // The author name goes in the person's family-name attribute; every other attribute is
        // unset.
        w.AddEntity(personId, "IFCPERSON",
            $"{"$"},{IfcStepWriter.Str(opts.AuthorName)},{"$"},{"$"},{"$"},{"$"},{"$"},{"$"}");

        int orgId = w.NextId();
        w.AddEntity(orgId, "IFCORGANIZATION",
            $"{"$"},{IfcStepWriter.Str(opts.Organization)},{"$"},{"$"},{"$"}");

        int paoId = w.NextId();
        w.AddEntity(paoId, "IFCPERSONANDORGANIZATION",
            $"{IfcStepWriter.Ref(personId)},{IfcStepWriter.Ref(orgId)},{"$"}");

        int appId = w.NextId();
        // The application names the same organization as its developer, followed by version, full
        // name and identifier.
        w.AddEntity(appId, "IFCAPPLICATION",
            $"{IfcStepWriter.Ref(orgId)},{IfcStepWriter.Str("1.0")},{IfcStepWriter.Str("RalviLia IFC Exporter")},{IfcStepWriter.Str("RalviLia")}");

        OwnerHistoryId = w.NextId();
        // IFC4 writes .NOTDEFINED. as the change action, while IFC2X3 writes .NOCHANGE.
        string changeAction = isIfc4 ? ".NOTDEFINED." : ".NOCHANGE.";
        // The creation date is stored as whole seconds since the Unix epoch in UTC, the IFC
        // timestamp form; the cast drops any fraction of a second.
        int epoch = (int)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
        w.AddEntity(OwnerHistoryId, "IFCOWNERHISTORY",
            $"{IfcStepWriter.Ref(paoId)},{IfcStepWriter.Ref(appId)},{"$"},{changeAction},{"$"},{"$"},{"$"},{IfcStepWriter.Int(epoch)}");

        // Units (metric, millimeters for steel fabrication)
        BuildDimensionalExponents(w);
        // Lengths are in millimetres (MILLI prefix on METRE), while area and volume stay in
        // unprefixed square and cubic metres, angles in radians and mass in kilograms.
        int lenUnit = w.NextId();
        w.AddEntity(lenUnit, "IFCSIUNIT",
            $"{"*"},{IfcStepWriter.Enum("LENGTHUNIT")},{IfcStepWriter.Enum("MILLI")},{IfcStepWriter.Enum("METRE")}");

        int areaUnit = w.NextId();
        w.AddEntity(areaUnit, "IFCSIUNIT",
            $"{"*"},{IfcStepWriter.Enum("AREAUNIT")},{"$"},{IfcStepWriter.Enum("SQUARE_METRE")}");

        int volumeUnit = w.NextId();
        w.AddEntity(volumeUnit, "IFCSIUNIT",
            $"{"*"},{IfcStepWriter.Enum("VOLUMEUNIT")},{"$"},{IfcStepWriter.Enum("CUBIC_METRE")}");

        int angleUnit = w.NextId();
        w.AddEntity(angleUnit, "IFCSIUNIT",
            $"{"*"},{IfcStepWriter.Enum("PLANEANGLEUNIT")},{"$"},{IfcStepWriter.Enum("RADIAN")}");

        int massUnit = w.NextId();
        w.AddEntity(massUnit, "IFCSIUNIT",
            $"{"*"},{IfcStepWriter.Enum("MASSUNIT")},{IfcStepWriter.Enum("KILO")},{IfcStepWriter.Enum("GRAM")}");

        int unitAssign = w.NextId();
        w.AddEntity(unitAssign, "IFCUNITASSIGNMENT",
            $"({IfcStepWriter.Ref(lenUnit)},{IfcStepWriter.Ref(areaUnit)},{IfcStepWriter.Ref(volumeUnit)},{IfcStepWriter.Ref(angleUnit)},{IfcStepWriter.Ref(massUnit)})");

        // World axis placement (identity)
        int origin = w.NextId();
        // The world placement is the identity: origin at zero, Z axis up and X axis along (1, 0,
        // 0).
        w.AddEntity(origin, "IFCCARTESIANPOINT", "(0.,0.,0.)");
        int zDir = w.NextId();
        w.AddEntity(zDir, "IFCDIRECTION", "(0.,0.,1.)");
        int xDir = w.NextId();
        w.AddEntity(xDir, "IFCDIRECTION", "(1.,0.,0.)");
        int worldAxis = w.NextId();
        w.AddEntity(worldAxis, "IFCAXIS2PLACEMENT3D",
            $"{IfcStepWriter.Ref(origin)},{IfcStepWriter.Ref(zDir)},{IfcStepWriter.Ref(xDir)}");

        // Geometric representation context
        ContextId = w.NextId();
        if (isIfc4)
        {
            // Context attributes are identifier and type "Model", three dimensions, precision
            // 1.0E-5, the world axis as coordinate system and no true north.
            w.AddEntity(ContextId, "IFCGEOMETRICREPRESENTATIONCONTEXT",
                $"{IfcStepWriter.Str("Model")},{IfcStepWriter.Str("Model")},3,1.0E-5,{IfcStepWriter.Ref(worldAxis)},{"$"}");
        }
        else
        {
            w.AddEntity(ContextId, "IFCGEOMETRICREPRESENTATIONCONTEXT",
                $"{IfcStepWriter.Str("Model")},{IfcStepWriter.Str("Model")},3,1.0E-5,{IfcStepWriter.Ref(worldAxis)},{"$"}");
        }

        // Project
        string projGlobalId = IfcStepWriter.Str(IfcStepWriter.GlobalIdRandom());
        // Only the project carries the representation context and unit assignment, and these apply
        // to every value in the model.
        ProjectId = w.NextId();
        w.AddEntity(ProjectId, "IFCPROJECT",
            $"{projGlobalId},{IfcStepWriter.Ref(OwnerHistoryId)},{IfcStepWriter.Str(opts.ProjectName)},{"$"},{"$"},{"$"},{"$"},({IfcStepWriter.Ref(ContextId)}),{IfcStepWriter.Ref(unitAssign)}");

        // Local placement for spatial elements
        int placement = BuildLocalPlacement(w, 0);

        // Site
        string siteGlobalId = IfcStepWriter.Str(IfcStepWriter.GlobalIdRandom());
        // Site, building and storey all reuse the one placement built above and are written as
        // ELEMENT compositions, each with a fresh random GlobalId.
        SiteId = w.NextId();
        w.AddEntity(SiteId, "IFCSITE",
            $"{siteGlobalId},{IfcStepWriter.Ref(OwnerHistoryId)},{IfcStepWriter.Str(opts.SiteName)},{"$"},{"$"},{IfcStepWriter.Ref(placement)},{"$"},{"$"},{IfcStepWriter.Enum("ELEMENT")},{"$"},{"$"},{"$"},{"$"},{"$"}");

        // Building
        string bldGlobalId = IfcStepWriter.Str(IfcStepWriter.GlobalIdRandom());
        BuildingId = w.NextId();
        w.AddEntity(BuildingId, "IFCBUILDING",
            $"{bldGlobalId},{IfcStepWriter.Ref(OwnerHistoryId)},{IfcStepWriter.Str(opts.BuildingName)},{"$"},{"$"},{IfcStepWriter.Ref(placement)},{"$"},{"$"},{IfcStepWriter.Enum("ELEMENT")},{"$"},{"$"},{"$"}");

        // Storey
        string stGlobalId = IfcStepWriter.Str(IfcStepWriter.GlobalIdRandom());
        StoreyId = w.NextId();
        w.AddEntity(StoreyId, "IFCBUILDINGSTOREY",
            $"{stGlobalId},{IfcStepWriter.Ref(OwnerHistoryId)},{IfcStepWriter.Str(opts.StoreyName)},{"$"},{"$"},{IfcStepWriter.Ref(placement)},{"$"},{"$"},{IfcStepWriter.Enum("ELEMENT")},{"$"}");

        // Aggregations: Project->Site, Site->Building, Building->Storey
        int agg1 = w.NextId();
        // Each aggregation gets its own random GlobalId and relates one parent to a one-element
        // list of children, forming the chain Project, Site, Building, Storey.
        w.AddEntity(agg1, "IFCRELAGGREGATES",
            $"{IfcStepWriter.Str(IfcStepWriter.GlobalIdRandom())},{IfcStepWriter.Ref(OwnerHistoryId)},{"$"},{"$"},{IfcStepWriter.Ref(ProjectId)},({IfcStepWriter.Ref(SiteId)})");

        int agg2 = w.NextId();
        w.AddEntity(agg2, "IFCRELAGGREGATES",
            $"{IfcStepWriter.Str(IfcStepWriter.GlobalIdRandom())},{IfcStepWriter.Ref(OwnerHistoryId)},{"$"},{"$"},{IfcStepWriter.Ref(SiteId)},({IfcStepWriter.Ref(BuildingId)})");

        int agg3 = w.NextId();
        w.AddEntity(agg3, "IFCRELAGGREGATES",
            $"{IfcStepWriter.Str(IfcStepWriter.GlobalIdRandom())},{IfcStepWriter.Ref(OwnerHistoryId)},{"$"},{"$"},{IfcStepWriter.Ref(BuildingId)},({IfcStepWriter.Ref(StoreyId)})");
    }

    /// <summary>
    /// Writes a fresh identity axis placement and a local placement on it. A parentPlacementId of 0
    /// or less writes $ for no parent, so the placement is absolute; any other value makes the new
    /// placement relative to that one.
    /// </summary>
    internal int BuildLocalPlacement(IfcStepWriter w, int parentPlacementId)
    {
        int origin = w.NextId();
        w.AddEntity(origin, "IFCCARTESIANPOINT", "(0.,0.,0.)");
        int zDir = w.NextId();
        w.AddEntity(zDir, "IFCDIRECTION", "(0.,0.,1.)");
        int xDir = w.NextId();
        w.AddEntity(xDir, "IFCDIRECTION", "(1.,0.,0.)");
        int axis = w.NextId();
        w.AddEntity(axis, "IFCAXIS2PLACEMENT3D",
            $"{IfcStepWriter.Ref(origin)},{IfcStepWriter.Ref(zDir)},{IfcStepWriter.Ref(xDir)}");

        int placement = w.NextId();
        string parent = parentPlacementId > 0 ? IfcStepWriter.Ref(parentPlacementId) : "$";
        w.AddEntity(placement, "IFCLOCALPLACEMENT",
            $"{parent},{IfcStepWriter.Ref(axis)}");
        return placement;
    }

    private static int BuildDimensionalExponents(IfcStepWriter w)
    {
        // All seven exponents are zero, which is the dimensionless set.
        int dimex = w.NextId();
        w.AddEntity(dimex, "IFCDIMENSIONALEXPONENTS", "0,0,0,0,0,0,0");
        return dimex;
    }
}
