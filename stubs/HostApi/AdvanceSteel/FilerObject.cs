// Stand-in for the CAD host's API: the steel add-on's base object (Autodesk.AdvanceSteel.CADAccess.FilerObject).
// Every steel object is represented by a drawing entity; its handle is that entity's handle.
using Autodesk.AdvanceSteel.ConstructionTypes;
using Autodesk.AdvanceSteel.Modelling;
using AcadDatabase = Autodesk.AutoCAD.DatabaseServices.Database;
using AcadEntity = Autodesk.AutoCAD.DatabaseServices.Entity;
using AcadObjectId = Autodesk.AutoCAD.DatabaseServices.ObjectId;
using AcadPoint3d = Autodesk.AutoCAD.Geometry.Point3d;

namespace Autodesk.AdvanceSteel.CADAccess;

public abstract class FilerObject
{
    public enum eObjectType
    {
        kBeam, kColumn, kTrussBase, kPlateBase, kGrating, kScrewBoltPattern, kAnchor, kFastener,
        kConnectionElement, kConnectionPart, kConnection,
    }

    internal AcadDatabase? Db;
    internal AcadObjectId ReprId;
    string _layer = "0";

    /// <summary>Corners of the object's box (its representing solid's extents), in mm.</summary>
    internal AcadPoint3d Min { get; set; } = new(0, 0, 0);
    internal AcadPoint3d Max { get; set; } = new(100, 100, 100);

    /// <summary>Weights by index, in grams (GetWeight(i) / GetWeight()).</summary>
    internal double[] Weights { get; set; } = Array.Empty<double>();
    /// <summary>Paint area in mm².</summary>
    internal double PaintArea { get; set; }

    internal AcadEntity? ReprEntity => ReprId.Resolve() as AcadEntity;
    internal bool IsLive => Db != null && ReprId.Resolve() is { IsErased: false };
    internal CADLink.Database.ObjectId Id => new(ReprId);

    /// <summary>Hex handle of the representing drawing entity.</summary>
    public string Handle => ReprId.Resolve() is { } o ? o.Handle.ToString() : "";

    public string Layer
    {
        get => ReprEntity?.Layer ?? _layer;
        internal set { _layer = value; if (ReprEntity is { } e) e.Layer = value; }
    }

    public bool IsKindOf(eObjectType type) => type switch
    {
        eObjectType.kBeam => this is Beam,
        eObjectType.kPlateBase => this is PlateBase,
        eObjectType.kGrating => this is Grating,
        eObjectType.kScrewBoltPattern or eObjectType.kFastener => this is ScrewBoltPattern,
        eObjectType.kAnchor => this is AnchorPattern,
        eObjectType.kConnectionElement or eObjectType.kConnectionPart => this is ConnectionElement,
        eObjectType.kConnection => this is Connection.ConnectionObject,
        _ => false,
    };

    internal double WeightAt(int index)
        => index >= 0 && index < Weights.Length ? Weights[index] : throw new ArgumentOutOfRangeException(nameof(index));

    /// <summary>Writes the object's solid (the box Min..Max) as a SAT text file; 1 on success.</summary>
    internal int ExportBox(string path)
    {
        try { SatWriter.WriteBox(path, Min, Max); return 1; }
        catch { return 0; }
    }

    /// <summary>Adds a copy of the object's solid to model space (inside the caller's drawing transaction, if any).</summary>
    internal void CreateBoxSolid()
    {
        if (Db == null) return;
        SteelModel.AddSolid(Db, new Autodesk.AutoCAD.DatabaseServices.Solid3d(), Min, Max, Layer);
    }
}
