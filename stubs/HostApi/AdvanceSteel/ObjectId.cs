// Stand-in for the CAD host's API: the steel add-on's object id (Autodesk.AdvanceSteel.CADLink.Database.ObjectId).
// A steel object's id is the id of the drawing entity that represents it, so AsOldId() round-trips with the
// drawing side's ObjectId(IntPtr).
using AcadObjectId = Autodesk.AutoCAD.DatabaseServices.ObjectId;

namespace Autodesk.AdvanceSteel.CADLink.Database;

public struct ObjectId : IEquatable<ObjectId>
{
    internal readonly AcadObjectId Repr;
    internal ObjectId(AcadObjectId repr) { Repr = repr; }

    public bool IsNull() => Repr.IsNull;

    /// <summary>The drawing-side id value of the representing entity, for the drawing ObjectId(IntPtr) constructor.</summary>
    public IntPtr AsOldId() => Repr.OldIdPtr;

    public bool Equals(ObjectId other) => Repr.Equals(other.Repr);
    public override bool Equals(object? obj) => obj is ObjectId o && Equals(o);
    public override int GetHashCode() => Repr.GetHashCode();
    public override string ToString() => Repr.ToString();
}
