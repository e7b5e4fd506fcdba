// Stand-in for the CAD host's API: the steel add-on's modelled parts (Autodesk.AdvanceSteel.Modelling): beams and
// their kinds, plates, gratings, bolt and anchor patterns, connection parts, special parts, concrete parts and a
// part that is not an AtomicElement. Values are set by tests through internal setters (see SteelModel). The kinds the
// callers only know by their type name are internal.
using Autodesk.AdvanceSteel.CADAccess;
using Autodesk.AdvanceSteel.ConstructionTypes;
using Autodesk.AdvanceSteel.Connection;
using AsMatrix3d = Autodesk.AdvanceSteel.Geometry.Matrix3d;
using AsPoint3d = Autodesk.AdvanceSteel.Geometry.Point3d;
using AcadPoint3d = Autodesk.AutoCAD.Geometry.Point3d;
using ObjectId = Autodesk.AdvanceSteel.CADLink.Database.ObjectId;

namespace Autodesk.AdvanceSteel.Modelling;

public abstract class Beam : AtomicElement
{
    double? _sysLength;

    public string ProfSectionName { get; internal set; } = "";
    public string ProfSectionType { get; internal set; } = "";
    /// <summary>System length in mm; the length unless set apart.</summary>
    public double SysLength { get => _sysLength ?? Length; internal set => _sysLength = value; }
    public object PhysCSMid => new AsMatrix3d(new AcadPoint3d((Min.X + Max.X) / 2, (Min.Y + Max.Y) / 2, (Min.Z + Max.Z) / 2));

    /// <summary>Length in mm.</summary>
    internal double Length { get; set; }
    /// <summary>Weight per metre in kg/m.</summary>
    internal double WeightPerMeter { get; set; }
    /// <summary>System line ends; the box corners when not set.</summary>
    internal AcadPoint3d? Start { get; set; }
    internal AcadPoint3d? End { get; set; }

    public double GetLength() => Length;
    public double GetWeight(int index) => WeightAt(index);
    public double GetWeightPerMeter() => WeightPerMeter;
    public double GetPaintArea() => PaintArea;
    public AsPoint3d GetPointAtStart(int index) => new(Start ?? Min);
    public AsPoint3d GetPointAtEnd(int index) => new(End ?? Max);
}

internal sealed class StraightBeam : Beam { }
internal sealed class CompoundStraightBeam : Beam { }
internal sealed class BentBeam : Beam { }
internal sealed class PolyBeam : Beam { }
internal sealed class BeamTapered : Beam { }
internal sealed class TimberBeam : Beam { }
internal sealed class ConcreteBeam : Beam { }
internal sealed class ConcreteBentBeam : Beam { }

public abstract class PlateBase : AtomicElement
{
    public double Thickness { get; internal set; }
    public double Width { get; internal set; }
    /// <summary>Plate area in mm².</summary>
    internal double Area { get; set; }

    public double GetArea() => Area;
    public double GetWeight(int index) => WeightAt(index);
    public double GetPaintArea() => PaintArea;
}

internal sealed class Plate : PlateBase { }

public sealed class Grating : PlateBase
{
    public enum eGratingType { kStandard, kBar }

    public string GratingSize { get; internal set; } = "";
    public string GratingClass { get; internal set; } = "";
    public eGratingType GratingType { get; internal set; }
    public string CrossBar { get; internal set; } = "";
    public double BearingBarSpacingDistance { get; internal set; }
    public double CrossBarSpacingDistance { get; internal set; }
}

public class ScrewBoltPattern : AtomicElement
{
    public string Standard { get; internal set; } = "";
    public string Grade { get; internal set; } = "";
    public string BoltAssembly { get; internal set; } = "";
    public double ScrewDiameter { get; internal set; }
    public double ScrewLength { get; internal set; }
    public int NumberOfScrews { get; internal set; }
    public eAssemblyLocation AssemblyLocation { get; internal set; }

    public double GetWeight() => WeightAt(0);
    public ConnectionObject GetConnection() => Connection!;
    /// <summary>The parts the pattern joins (its connection's drivers).</summary>
    public List<ObjectId> GetConnectedParts() => ConnectedParts();
}

public sealed class AnchorPattern : ScrewBoltPattern
{
    public enum eAnchorType { kCastInPlace }

    public string AnchorPartName { get; internal set; } = "";
    public eAnchorType AnchorType { get; internal set; }
    public int Nx { get; internal set; }
    public int Ny { get; internal set; }
    public double Length { get; internal set; }
    public double Height { get; internal set; }
    public double ThreadLength { get; internal set; }
}

/// <summary>A part a connection creates (a weld, a shear stud...): it holds no values the callers list.</summary>
internal sealed class ConnectionElement : AtomicElement
{
    public eAssemblyLocation AssemblyLocation { get; internal set; }
    public ConnectionObject GetConnection() => Connection!;
    /// <summary>The parts the element joins (its connection's drivers).</summary>
    public List<ObjectId> GetConnectedParts() => ConnectedParts();
}

public sealed class SpecialPart : AtomicElement
{
    public string GenPartNum { get; internal set; } = "";
    /// <summary>Area in mm².</summary>
    internal double Area { get; set; }

    public double GetWeight(int index) => WeightAt(index);
    public double GetArea() => Area;
    public double GetPaintArea() => PaintArea;
}

internal sealed class Slab : AtomicElement
{
    public double Thickness { get; internal set; }
    public double GetWeight(int index) => WeightAt(index);
    public double GetPaintArea() => PaintArea;
}

internal sealed class Wall : AtomicElement
{
    public double Thickness { get; internal set; }
    public double Width { get; internal set; }
    internal double Length { get; set; }
    public double GetLength() => Length;
    public double GetWeight(int index) => WeightAt(index);
    public double GetPaintArea() => PaintArea;
}

internal sealed class FootingIsolated : AtomicElement
{
    public double Thickness { get; internal set; }
    public double Width { get; internal set; }
    internal double Length { get; set; }
    public double GetLength() => Length;
    public double GetWeight(int index) => WeightAt(index);
    public double GetPaintArea() => PaintArea;
}

/// <summary>A modelled part that is not an AtomicElement (read by the callers through reflection only).</summary>
internal sealed class GenericPart : FilerObject
{
    public string Material { get; internal set; } = "";
    public string RoleDescription { get; internal set; } = "";
    public string SinglePartPrefix { get; internal set; } = "";
    public int SinglePartNumber { get; internal set; }

    public double GetWeight(int index) => WeightAt(index);
    public double GetPaintArea() => PaintArea;
    public int ExportToACIS(string path) => ExportBox(path);
    public void CreateACIS() => CreateBoxSolid();
}
