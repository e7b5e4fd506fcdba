// Stand-in for the CAD host's API: Autodesk.AutoCAD.Geometry (points, vectors, extents and the 3D curves that
// a solid's boundary representation hands out).
namespace Autodesk.AutoCAD.Geometry;

public struct Point3d
{
    public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
    public double X { get; }
    public double Y { get; }
    public double Z { get; }
    public double DistanceTo(Point3d point) => (this - point).Length;
    public static Vector3d operator -(Point3d a, Point3d b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    internal Point3d Add(Vector3d v) => new(X + v.X, Y + v.Y, Z + v.Z);
    public override string ToString() => FormattableString.Invariant($"({X},{Y},{Z})");
}

public struct Vector3d
{
    public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
    public double X { get; }
    public double Y { get; }
    public double Z { get; }
    public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
    public Vector3d CrossProduct(Vector3d v) => new(Y * v.Z - Z * v.Y, Z * v.X - X * v.Z, X * v.Y - Y * v.X);
    public double DotProduct(Vector3d v) => X * v.X + Y * v.Y + Z * v.Z;
    public static Vector3d operator *(Vector3d v, double f) => new(v.X * f, v.Y * f, v.Z * f);
    public override string ToString() => FormattableString.Invariant($"({X},{Y},{Z})");
}

public struct Vector2d
{
    public Vector2d(double x, double y) { X = x; Y = y; }
    public double X { get; }
    public double Y { get; }
    public double Length => Math.Sqrt(X * X + Y * Y);
    public Vector2d GetNormal() { var l = Length; return l == 0 ? this : new Vector2d(X / l, Y / l); }
    public override string ToString() => FormattableString.Invariant($"({X},{Y})");
}

public struct Extents3d
{
    internal Extents3d(Point3d min, Point3d max) { MinPoint = min; MaxPoint = max; }
    public Point3d MinPoint { get; }
    public Point3d MaxPoint { get; }
    public override string ToString() => $"({MinPoint},{MaxPoint})";
}

public struct Interval
{
    internal Interval(double lower, double upper) { LowerBound = lower; UpperBound = upper; }
    public double LowerBound { get; }
    public double UpperBound { get; }
}

/// <summary>A parametric 3D curve.</summary>
public abstract class Curve3d
{
    public abstract Interval GetInterval();
    public abstract Point3d EvaluatePoint(double param);
    /// <summary>Length between two parameters, summed over small chords.</summary>
    public double GetLength(double fromParameter, double toParameter, double tolerance)
    {
        // The tolerance argument is ignored. The length is always the sum of 256 chords of equal
        // parameter step. This is exact for straight segments but falls short on curved ones,
        // where the host works to the given tolerance.
        const int n = 256;
        double len = 0; var prev = EvaluatePoint(fromParameter);
        for (int i = 1; i <= n; i++)
        {
            var p = EvaluatePoint(fromParameter + (toParameter - fromParameter) * i / n);
            len += p.DistanceTo(prev); prev = p;
        }
        return len;
    }
}

/// <summary>Straight segment; parameter 0 at the start, 1 at the end.</summary>
public sealed class LineSegment3d : Curve3d
{
    internal LineSegment3d(Point3d start, Point3d end) { StartPoint = start; EndPoint = end; }
    public Point3d StartPoint { get; }
    public Point3d EndPoint { get; }
    public override Interval GetInterval() => new(0, 1);
    public override Point3d EvaluatePoint(double param) => StartPoint.Add((EndPoint - StartPoint) * param);
}

/// <summary>Circular arc. The stand-in's solids are boxes, whose edges are all straight: none is ever made.</summary>
public abstract class CircularArc3d : Curve3d
{
    CircularArc3d() { }
}

/// <summary>A curve that wraps a native one.</summary>
public sealed class ExternalCurve3d : Curve3d
{
    internal ExternalCurve3d(Curve3d native) { NativeCurve = native; }
    public Curve3d NativeCurve { get; }
    public override Interval GetInterval() => NativeCurve.GetInterval();
    public override Point3d EvaluatePoint(double param) => NativeCurve.EvaluatePoint(param);
}
