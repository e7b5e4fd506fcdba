// Stand-in for the CAD host's API: the steel add-on's own geometry values (points and coordinate systems that
// beams hand back), Autodesk.AdvanceSteel.Geometry.
using AcadPoint3d = Autodesk.AutoCAD.Geometry.Point3d;

namespace Autodesk.AdvanceSteel.Geometry;

public sealed class Point3d
{
    internal Point3d(AcadPoint3d p) { x = p.X; y = p.Y; z = p.Z; }
    public double x;
    public double y;
    public double z;
    public override string ToString() => FormattableString.Invariant($"({x}, {y}, {z})");
}

/// <summary>A coordinate system: origin and axes.</summary>
internal sealed class Matrix3d
{
    internal Matrix3d(AcadPoint3d origin) { Origin = new Point3d(origin); }
    internal Point3d Origin { get; }
    public override string ToString() => $"Origin={Origin} X=(1, 0, 0) Y=(0, 1, 0) Z=(0, 0, 1)";
}
