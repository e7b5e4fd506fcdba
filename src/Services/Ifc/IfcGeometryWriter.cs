/*
 * Turns extracted meshes into IFC faceted B-rep geometry written through a shared IfcStepWriter,
 * moving every vertex from a base point to a destination point with a rotation about Z along the
 * way. WriteFacetedBrep writes one brep for each usable sub-mesh, or one for the whole mesh,
 * through WriteSingleBrep. It then wraps all of them in one shape representation tied to the given
 * context, and that in one product definition shape. Each entity takes its ID from the writer's
 * NextId before it is added, and parts are written before the entities that reference them.
 */
using Autodesk.AutoCAD.Geometry;

namespace RalviLia.Services.Ifc;

/// <summary>
/// Writes IFC geometry entities (IfcFacetedBrep, shape representations).
/// </summary>
internal class IfcGeometryWriter
{
    private readonly IfcStepWriter _w;
    private readonly int _contextId;
    /// <summary>
    /// Base point, destination offset, and the cosine and sine of the Z rotation are fixed at
    /// construction and used by ApplyTransform for every vertex.
    /// </summary>
    private readonly double _bx, _by, _bz, _dx, _dy, _dz, _cosZ, _sinZ;
    private readonly bool _hasTransform;

    public IfcGeometryWriter(IfcStepWriter w, int contextId,
        double baseX = 0, double baseY = 0, double baseZ = 0,
        double destX = 0, double destY = 0, double destZ = 0, double rotZDeg = 0)
    {
        _w = w; _contextId = contextId;
        _bx = baseX; _by = baseY; _bz = baseZ;
        _dx = destX; _dy = destY; _dz = destZ;
        double rad = rotZDeg * Math.PI / 180.0;
        _cosZ = Math.Cos(rad);
        // The sine is stored negated, so points turn by -rotZDeg: with rotZDeg = 90, cos ≈ 0 and
        // this holds -1, so local (1, 0, 0) becomes (0, -1, 0) before the destination is added.
        _sinZ = -Math.Sin(rad);
        // When all seven arguments are zero the transform is the identity, so ApplyTransform
        // returns coordinates unchanged without doing the arithmetic.
        _hasTransform = (baseX != 0 || baseY != 0 || baseZ != 0 || destX != 0 || destY != 0 || destZ != 0 || rotZDeg != 0);
    }

    private (double x, double y, double z) ApplyTransform(double x, double y, double z)
    {
        if (!_hasTransform) return (x, y, z);
        // The point is taken relative to the base, rotated in XY, then shifted by the destination;
        // Z is only translated. Example: with base (10, 0, 0), dest (0, 0, 5) and no rotation,
        // (12, 3, 1) becomes (2, 3, 6).
        double lx = x - _bx, ly = y - _by, lz = z - _bz;
        return (lx * _cosZ - ly * _sinZ + _dx,
                lx * _sinZ + ly * _cosZ + _dy,
                lz + _dz);
    }

    /// <summary>Write the geometry representation for an IfcFacetedBrep element.
    /// If the mesh has SubMeshes (parametric vertex design), writes each as a separate brep.</summary>
    // Returns the ProductDefinitionShape ID and the BrepItem ID (for style assignment)
    public int WriteFacetedBrep(IfcGeometryExtractor.BrepMesh mesh)
        => WriteFacetedBrep(mesh, out _);
    public int WriteFacetedBrep(IfcGeometryExtractor.BrepMesh mesh, out int brepItemId)
        => WriteFacetedBrep(mesh, out brepItemId, out _);

    /// <summary>Write B-rep and also return ALL brep IDs (for style on every part).</summary>
    public int WriteFacetedBrep(IfcGeometryExtractor.BrepMesh mesh, out int brepItemId, out List<int> allBrepIds)
    {
        // Assigned first so callers get an empty list rather than null when nothing is written.
        allBrepIds = new List<int>();
        // VertexDesign: each sub-mesh becomes its own IfcFacetedBrep
        if (mesh.SubMeshes.Count > 0)
        {
            var brepIds = new List<int>();
            foreach (var sub in mesh.SubMeshes)
            {
                // Sub-meshes with fewer than four vertices or four faces are too small for a
                // closed solid and are skipped silently.
                if (sub.Vertices.Count >= 4 && sub.Faces.Count >= 4)
                {
                    int bid = WriteSingleBrep(sub);
                    brepIds.Add(bid);
                    allBrepIds.Add(bid);
                }
            }
            // If every sub-mesh was skipped, no representation is written and both the return
            // value and brepItemId are -1, so callers must check before referencing them.
            if (brepIds.Count == 0) { brepItemId = -1; return -1; }
            // Only the first brep is reported as brepItemId; allBrepIds carries every brep for
            // callers that style each part.
            brepItemId = brepIds[0];

            // One ShapeRepresentation with ALL brep items
            int shapeRepId = _w.NextId();
            var items = new List<string>();
            foreach (var bid in brepIds) items.Add(IfcStepWriter.Ref(bid));
            _w.AddEntity(shapeRepId, "IFCSHAPEREPRESENTATION",
                $"{IfcStepWriter.Ref(_contextId)},{IfcStepWriter.Str("Body")},{IfcStepWriter.Str("Brep")},({string.Join(",", items)})");

            int pdsId = _w.NextId();
            // Name and description are left unset ($), and only the one representation is listed.
            _w.AddEntity(pdsId, "IFCPRODUCTDEFINITIONSHAPE",
                $"{"$"},{"$"},({IfcStepWriter.Ref(shapeRepId)})");
            return pdsId;
        }

        // Standard single brep
        int singleBrepId = WriteSingleBrep(mesh);
        allBrepIds.Add(singleBrepId);
        brepItemId = singleBrepId;
        int singleShapeRepId = _w.NextId();
        _w.AddEntity(singleShapeRepId, "IFCSHAPEREPRESENTATION",
            $"{IfcStepWriter.Ref(_contextId)},{IfcStepWriter.Str("Body")},{IfcStepWriter.Str("Brep")},({IfcStepWriter.Ref(singleBrepId)})");

        int singlePdsId = _w.NextId();
        _w.AddEntity(singlePdsId, "IFCPRODUCTDEFINITIONSHAPE",
            $"{"$"},{"$"},({IfcStepWriter.Ref(singleShapeRepId)})");
        return singlePdsId;
    }

    /// <summary>Write one IfcFacetedBrep from a mesh.</summary>
    private int WriteSingleBrep(IfcGeometryExtractor.BrepMesh mesh)
    {
        // IfcCartesianPoints (with transform applied)
        var vertIds = new int[mesh.Vertices.Count];
        for (int i = 0; i < mesh.Vertices.Count; i++)
        {
            // Point IDs are stored by mesh vertex index so that face and hole loops can refer to
            // them; indices in Faces and FaceHoles must lie inside the vertex list or this lookup
            // throws.
            vertIds[i] = _w.NextId();
            var v = mesh.Vertices[i];
            var (tx, ty, tz) = ApplyTransform(v.X, v.Y, v.Z);
            _w.AddEntity(vertIds[i], "IFCCARTESIANPOINT",
                IfcStepWriter.Tuple3(tx, ty, tz));
        }

        // IfcFace for each triangle or polygon
        var faceIds = new List<int>();
        for (int fi = 0; fi < mesh.Faces.Count; fi++)
        {
            var face = mesh.Faces[fi];
            // Faces with fewer than three indices cannot form a polygon and are left out, so the
            // shell can have fewer faces than mesh.Faces.
            if (face.Length < 3) continue;
            int loopId = _w.NextId();
            var pts = new List<string>();
            foreach (var vi in face) pts.Add(IfcStepWriter.Ref(vertIds[vi]));
            _w.AddEntity(loopId, "IFCPOLYLOOP",
                $"({string.Join(",", pts)})");

            // The outer bound is written with orientation .T., so the loop keeps the vertex order
            // given in the face.
            int boundId = _w.NextId();
            _w.AddEntity(boundId, "IFCFACEOUTERBOUND",
                $"{IfcStepWriter.Ref(loopId)},.T.");

            // Build face bounds: outer boundary + any holes (bores/recesses)
            var bounds = new List<string> { IfcStepWriter.Ref(boundId) };
            // FaceHoles is indexed in step with Faces and may be shorter or hold null entries;
            // either case means the face has no holes.
            if (fi < mesh.FaceHoles.Count && mesh.FaceHoles[fi] != null)
            {
                foreach (var holeLoop in mesh.FaceHoles[fi])
                {
                    if (holeLoop == null || holeLoop.Length < 3) continue;
                    int holeLoopId = _w.NextId();
                    var holePts = new List<string>();
                    foreach (var vi in holeLoop) holePts.Add(IfcStepWriter.Ref(vertIds[vi]));
                    _w.AddEntity(holeLoopId, "IFCPOLYLOOP",
                        $"({string.Join(",", holePts)})");
                    int holeBoundId = _w.NextId();
                    // Each hole loop becomes an inner IfcFaceBound, also oriented .T., and is
                    // listed after the outer bound in the same IfcFace.
                    _w.AddEntity(holeBoundId, "IFCFACEBOUND",
                        $"{IfcStepWriter.Ref(holeLoopId)},.T.");
                    bounds.Add(IfcStepWriter.Ref(holeBoundId));
                }
            }

            int faceId = _w.NextId();
            _w.AddEntity(faceId, "IFCFACE",
                $"({string.Join(",", bounds)})");
            faceIds.Add(faceId);
        }

        // IfcClosedShell
        int shellId = _w.NextId();
        // All written faces go into one closed shell, which the faceted brep then references.
        _w.AddEntity(shellId, "IFCCLOSEDSHELL",
            IfcStepWriter.RefList(faceIds));

        // IfcFacetedBrep
        int brepId = _w.NextId();
        _w.AddEntity(brepId, "IFCFACETEDBREP",
            IfcStepWriter.Ref(shellId));

        return brepId;
    }
}
