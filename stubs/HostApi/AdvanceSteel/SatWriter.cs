// Stand-in for the CAD host's API: the SAT text export of a steel object's solid (a box), as the steel add-on's
// ExportToACIS writes it: header, body/lump/shell, faces with planar surfaces, loops, coedges, straight edges,
// vertices and points, ended by "End-of-ACIS-data".
using System.Globalization;
using System.Text;
using AcadPoint3d = Autodesk.AutoCAD.Geometry.Point3d;

namespace Autodesk.AdvanceSteel.CADAccess;

/// <summary>
/// Writes every steel object's solid as an axis-aligned box of its extents. The steel add-on's ACIS
/// export, by contrast, writes the part's actual modelled solid, such as a beam's profile shape.
/// </summary>
internal static class SatWriter
{
    // corner c = x + 2y + 4z; each face loop runs counter-clockwise seen from outside
    static readonly int[][] FaceLoops =
    {
        new[] { 0, 2, 3, 1 }, new[] { 4, 5, 7, 6 }, new[] { 0, 1, 5, 4 },
        new[] { 2, 6, 7, 3 }, new[] { 0, 4, 6, 2 }, new[] { 1, 3, 7, 5 },
    };
    static readonly (double X, double Y, double Z)[] Normals =
    {
        (0, 0, -1), (0, 0, 1), (0, -1, 0), (0, 1, 0), (-1, 0, 0), (1, 0, 0),
    };

    internal static void WriteBox(string path, AcadPoint3d min, AcadPoint3d max)
    {
        static string N(double v) => v.ToString("R", CultureInfo.InvariantCulture);
        var corner = new AcadPoint3d[8];
        for (int c = 0; c < 8; c++)
            corner[c] = new AcadPoint3d((c & 1) != 0 ? max.X : min.X, (c & 2) != 0 ? max.Y : min.Y, (c & 4) != 0 ? max.Z : min.Z);

        var edges = new List<(int A, int B)>();
        foreach (var loop in FaceLoops)
            for (int k = 0; k < 4; k++)
            {
                int a = Math.Min(loop[k], loop[(k + 1) % 4]), b = Math.Max(loop[k], loop[(k + 1) % 4]);
                if (!edges.Contains((a, b))) edges.Add((a, b));
            }

        // record indices
        const int body = 0, lump = 1, shell = 2, face0 = 3, loop0 = 9, coedge0 = 15;
        int edge0 = coedge0 + 24, vertex0 = edge0 + edges.Count, point0 = vertex0 + 8, surface0 = point0 + 8, curve0 = surface0 + 6;

        // coedge (face f, side k) = coedge0 + 4f + k; its edge and sense
        int CoedgeEdge(int f, int k) => edges.IndexOf((Math.Min(FaceLoops[f][k], FaceLoops[f][(k + 1) % 4]), Math.Max(FaceLoops[f][k], FaceLoops[f][(k + 1) % 4])));
        int Partner(int f, int k)
        {
            int e = CoedgeEdge(f, k);
            for (int g = 0; g < 6; g++)
                for (int j = 0; j < 4; j++)
                    if ((g != f || j != k) && CoedgeEdge(g, j) == e) return coedge0 + 4 * g + j;
            return -1;
        }

        var sb = new StringBuilder();
        const string product = "RalviLia host stand-in SAT";
        sb.Append($"700 0 1 0\n@{product.Length} {product}\n1 9.9999999999999995e-07 1e-10\n");
        sb.Append($"body $-1 $-1 ${lump} $-1 $-1 #\n");
        sb.Append($"lump $-1 $-1 ${shell} ${body} #\n");
        sb.Append($"shell $-1 $-1 $-1 ${face0} $-1 ${lump} #\n");
        for (int f = 0; f < 6; f++)
            sb.Append($"face $-1 ${(f < 5 ? face0 + f + 1 : -1)} ${loop0 + f} ${shell} $-1 ${surface0 + f} forward single #\n");
        for (int f = 0; f < 6; f++)
            sb.Append($"loop $-1 $-1 ${coedge0 + 4 * f} ${face0 + f} #\n");
        for (int f = 0; f < 6; f++)
            for (int k = 0; k < 4; k++)
            {
                int e = CoedgeEdge(f, k);
                string sense = edges[e].A == FaceLoops[f][k] ? "forward" : "reversed";
                sb.Append($"coedge $-1 ${coedge0 + 4 * f + (k + 1) % 4} ${coedge0 + 4 * f + (k + 3) % 4} ${Partner(f, k)} ${edge0 + e} {sense} ${loop0 + f} $-1 #\n");
            }
        for (int e = 0; e < edges.Count; e++)
        {
            int firstCoedge = Enumerable.Range(0, 24).First(i => CoedgeEdge(i / 4, i % 4) == e) + coedge0;
            sb.Append($"edge $-1 ${vertex0 + edges[e].A} 0 ${vertex0 + edges[e].B} 1 ${firstCoedge} ${curve0 + e} forward @7 unknown #\n");
        }
        for (int c = 0; c < 8; c++)
        {
            int e = edges.FindIndex(x => x.A == c || x.B == c);
            sb.Append($"vertex $-1 ${edge0 + e} ${point0 + c} #\n");
        }
        for (int c = 0; c < 8; c++)
            sb.Append($"point $-1 {N(corner[c].X)} {N(corner[c].Y)} {N(corner[c].Z)} #\n");
        for (int f = 0; f < 6; f++)
        {
            var o = corner[FaceLoops[f][0]];
            var (nx, ny, nz) = Normals[f];
            // a direction in the plane: the first side of the loop
            var p1 = corner[FaceLoops[f][1]];
            var (ux, uy, uz) = Unit(p1.X - o.X, p1.Y - o.Y, p1.Z - o.Z);
            sb.Append($"plane-surface $-1 {N(o.X)} {N(o.Y)} {N(o.Z)} {N(nx)} {N(ny)} {N(nz)} {N(ux)} {N(uy)} {N(uz)} forward_v I I I I #\n");
        }
        foreach (var (a, b) in edges)
        {
            var pa = corner[a]; var pb = corner[b];
            var (dx, dy, dz) = Unit(pb.X - pa.X, pb.Y - pa.Y, pb.Z - pa.Z);
            sb.Append($"straight-curve $-1 {N(pa.X)} {N(pa.Y)} {N(pa.Z)} {N(dx)} {N(dy)} {N(dz)} I I #\n");
        }
        sb.Append("End-of-ACIS-data\n");
        System.IO.File.WriteAllText(path, sb.ToString());
    }

    static (double, double, double) Unit(double x, double y, double z)
    {
        double l = Math.Sqrt(x * x + y * y + z * z);
        return l < 1e-12 ? (1, 0, 0) : (x / l, y / l, z / l);
    }
}
