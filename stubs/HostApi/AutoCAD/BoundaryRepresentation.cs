// Stand-in for the CAD host's API: Autodesk.AutoCAD.BoundaryRepresentation (walking a solid's faces, loops and
// edges). A solid is taken as the box of its extents: one complex, one shell, six faces of one exterior loop.
// Each of the twelve edges runs from its lower-numbered corner to the higher one, so, as on any closed solid, the
// loops of its two faces walk it in opposite senses and some loops run an edge against its curve.
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.BoundaryRepresentation;

public enum LoopType
{
    LoopExterior = 1,
}

public sealed class Brep : IDisposable
{
    public Brep(Entity entity)
    {
        var e = entity.GeometricExtents;
        Complexes = new[] { new Complex(new[] { new Shell(BoxFaces(e.MinPoint, e.MaxPoint)) }) };
    }

    public IEnumerable<Complex> Complexes { get; }

    public void Dispose() { }

    static Face[] BoxFaces(Point3d a, Point3d b)
    {
        Point3d P(int i) => new((i & 1) == 0 ? a.X : b.X, (i & 2) == 0 ? a.Y : b.Y, (i & 4) == 0 ? a.Z : b.Z);
        int[][] quads =
        {
            new[] { 0, 2, 3, 1 }, new[] { 4, 5, 7, 6 }, // bottom, top
            new[] { 0, 1, 5, 4 }, new[] { 2, 6, 7, 3 }, // front, back
            new[] { 0, 4, 6, 2 }, new[] { 1, 3, 7, 5 }, // left, right
        };
        return quads.Select(q => new Face(new[]
        {
            new BoundaryLoop(LoopType.LoopExterior, q.Select((v, i) =>
                new Edge(new ExternalCurve3d(new LineSegment3d(P(Math.Min(v, q[(i + 1) % 4])), P(Math.Max(v, q[(i + 1) % 4])))))).ToArray()),
        })).ToArray();
    }
}

public sealed class Complex
{
    internal Complex(IEnumerable<Shell> shells) { Shells = shells; }
    public IEnumerable<Shell> Shells { get; }
}

public sealed class Shell
{
    internal Shell(IEnumerable<Face> faces) { Faces = faces; }
    public IEnumerable<Face> Faces { get; }
}

public sealed class Face
{
    internal Face(IEnumerable<BoundaryLoop> loops) { Loops = loops; }
    public IEnumerable<BoundaryLoop> Loops { get; }
}

public sealed class BoundaryLoop
{
    internal BoundaryLoop(LoopType type, IEnumerable<Edge> edges) { LoopType = type; Edges = edges; }
    public LoopType LoopType { get; }
    public IEnumerable<Edge> Edges { get; }
}

public sealed class Edge
{
    internal Edge(Curve3d? curve) { Curve = curve; }
    public Curve3d? Curve { get; }
}
