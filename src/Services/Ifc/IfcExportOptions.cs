using RalviLia.Models;

namespace RalviLia.Services.Ifc;

/// <summary>
/// Everything one IFC export needs, filled by IfcExportWindow (BtnExport_Click). Lengths are
/// millimetres, the rotation degrees. Every category flag starts on, so an export built without
/// the window keeps every element.
/// </summary>
public class IfcExportOptions
{
    public IfcVersion Version { get; set; } = IfcVersion.IFC4;
    public IfcScope Scope { get; set; } = IfcScope.Model;

    public string ProjectName { get; set; } = "";
    public string SiteName { get; set; } = "";
    public string BuildingName { get; set; } = "";
    public string StoreyName { get; set; } = "Pavimento";
    public string AuthorName { get; set; } = "";
    public string Organization { get; set; } = "";

    public bool IncludeRealGeometry { get; set; } = true;
    public bool IncludeColors { get; set; } = true;
    public bool GroupByAssembly { get; set; }
    public bool FilterNegativeComposite { get; set; } = true;
    public bool FilterNegativeGeneral { get; set; }

    public bool IncludePsetRalviLia { get; set; } = true;
    public bool IncludePsetAwp { get; set; } = true;
    public bool IncludePsetMaterial { get; set; } = true;

    public bool ExportBeams { get; set; } = true;
    public bool ExportPlates { get; set; } = true;
    public bool ExportBolts { get; set; } = true;
    public bool ExportAnchors { get; set; } = true;
    public bool ExportGratings { get; set; } = true;
    public bool ExportConcrete { get; set; } = true;
    public bool ExportTimber { get; set; } = true;
    public bool ExportSpecialParts { get; set; } = true;
    public bool ExportOther { get; set; } = true;

    public double BasePointX { get; set; }
    public double BasePointY { get; set; }
    public double BasePointZ { get; set; }
    public double DestX { get; set; }
    public double DestY { get; set; }
    public double DestZ { get; set; }
    public double RotationZDeg { get; set; }
    public IfcCoordinateUnit CoordinateUnit { get; set; } = IfcCoordinateUnit.Meter;

    /// <summary>Which properties go into the property sets, and their names; null = the default mapping.</summary>
    public IfcPropertyMapping? PropertyMapping { get; set; }
    public ProjectData? ProjectData { get; set; }
}
