using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Globalization;
using Autodesk.AdvanceSteel.ConstructionTypes;
using Autodesk.AutoCAD.BoundaryRepresentation;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace RalviLia.Services.Ifc
{
    /// <summary>
    /// Extrai mesh real (vértices compartilhados entre faces) de peças 3D do DWG.
    ///
    /// Estratégia — mesh direto sem operadores booleanos:
    /// 1. ExportToACIS(path) → arquivo temporário .sat
    /// 2. SatParser lê o texto SAT diretamente: points → vertices → edges → coedges → loops → faces
    /// 3. Arestas elípticas são tesseladas (4-32 pts por arco)
    /// 4. Fallback: CreateACIS → Brep enumeration (caso SAT falhe)
    /// </summary>
    internal static class IfcGeometryExtractor
    {
        // ---- Diagnóstico ----
        internal static int DiagTotal;
        internal static int DiagExtracted;
        internal static int DiagFailed;
        internal static int DiagSatOk;
        internal static int DiagAcisOk;
        internal static int DiagSatFaceEntities;
        internal static int DiagSatFacesExtracted;

        // Último erro (para diagnóstico no InspectIfcEntities)
        internal static string DiagLastError = "";

        /// <summary>
        /// Resultado da extração — lista de vértices + faces indexadas.
        /// Cada face é int[] com índices no array de vértices.
        ///
        /// Reconstrução de redes fechadas:
        /// - Vértices compartilhados: entre faces adjacentes, o mesmo índice é reusado.
        /// </summary>
        internal class BrepMesh
        {
            public List<Point3d> Vertices { get; } = new List<Point3d>();
            /// <summary>
            /// Indexes into Vertices, in loop order. The loop is stored open, without repeating the
            /// first vertex.
            /// </summary>
            public List<int[]> Faces { get; } = new List<int[]>(); // cada face = indices (outer loop)
            /// <summary>
            /// Laços internos (holes) por face. FaceHoles[i] = null → face sem holes;
            /// senão = array de laços, cada laço = array de índices de vértices.
            /// </summary>
            public List<int[][]> FaceHoles { get; } = new List<int[][]>();

            // Suporte a múltiplos sub-meshes (um por sólido criado pelo CreateACIS)
            public List<BrepMesh> SubMeshes { get; } = new List<BrepMesh>();

            /// <summary>
            /// Either the flat mesh or any single sub-mesh must reach 4 vertices and 4 faces, the
            /// minimum for a closed solid such as a tetrahedron.
            /// </summary>
            public bool IsValid =>
                (Vertices.Count >= 4 && Faces.Count >= 4) ||
                SubMeshes.Exists(s => s.Vertices.Count >= 4 && s.Faces.Count >= 4);
        }

        // ===== Ponto de entrada principal =====

        /// <summary>
        /// Extrai a malha 3D de um AtomicElement via ExportToACIS.
        /// Caminho preferido: SAT direto (sem boolean ops).
        /// Caminho alternativo: CreateACIS + enumeração de Brep.
        /// </summary>
        public static BrepMesh? Extract(AtomicElement elem, Transaction? acadTr, Database? db)
        {
            // DiagTotal should equal DiagExtracted + DiagFailed, since every exit path increments
            // exactly one of them.
            DiagTotal++;
            try
            {
                // 1. ExportToACIS → SAT direto (caminho preferido)
                var satResult = ExtractViaSatExport(elem);
                if (satResult is not null && satResult.IsValid)
                {
                    DiagExtracted++;
                    DiagSatOk++;
                    return satResult;
                }

                // 2. CreateACIS → Brep enumeration (alternativo)
                if (acadTr is not null && db is not null)
                {
                    var acisResult = ExtractViaAcis(elem, acadTr, db);
                    if (acisResult is not null && acisResult.IsValid)
                    {
                        DiagExtracted++;
                        DiagAcisOk++;
                        return acisResult;
                    }
                    // Keeps the fallback result so the failure message reports its counts. When
                    // the fallback is not attempted, the counts come from the SAT attempt.
                    satResult = acisResult;
                }

                DiagFailed++;
                DiagLastError = $"Ambos caminhos falharam: V={satResult?.Vertices.Count ?? 0} F={satResult?.Faces.Count ?? 0}";
                return null;
            }
            catch (Exception ex)
            {
                DiagFailed++;
                DiagLastError = $"{ex.GetType().Name}: {ex.Message}";
                return null;
            }
        }

        /// <summary>
        /// Variante para FilerObject (CrossSection, PartPolybeam, etc.).
        /// Tenta ExportToACIS via reflection; fallback para CreateACIS via reflection.
        /// </summary>
        public static BrepMesh? ExtractViaReflection(Autodesk.AdvanceSteel.CADAccess.FilerObject obj, Transaction? acadTr, Database? db)
        {
            DiagTotal++;
            try
            {
                var objType = obj.GetType();

                // 1. Tentar ExportToACIS via reflection → SAT direto
                var exportMethod = objType.GetMethod(
                    "ExportToACIS",
                    BindingFlags.Public | BindingFlags.Instance,
                    null,
                    new[] { typeof(string) },
                    null);

                if (exportMethod is not null)
                {
                    string tmpFile = Path.Combine(
                        Path.GetTempPath(),
                        $"RalviLia_{Guid.NewGuid():N}.sat");

                    try
                    {
                        var result = exportMethod.Invoke(obj, new object[] { tmpFile });
                        // Either int 1 or bool true from the reflected method counts as success;
                        // any other return type counts as failure.
                        bool ok = result is int i ? i == 1 :
                                  result is bool b ? b : false;

                        if (ok && File.Exists(tmpFile))
                        {
                            var parsed = SatParser.ParseFile(tmpFile);
                            if (parsed is not null && parsed.IsValid)
                            {
                                DiagExtracted++;
                                DiagSatOk++;
                                return parsed;
                            }
                        }
                    }
                    finally
                    {
                        try { if (File.Exists(tmpFile)) File.Delete(tmpFile); } catch { }
                    }
                }

                // 2. Tentar CreateACIS via reflection → Brep enumeration
                if (acadTr is not null && db is not null)
                {
                    var createMethod = objType.GetMethod(
                        "CreateACIS",
                        BindingFlags.Public | BindingFlags.Instance,
                        null,
                        Type.EmptyTypes,
                        null);

                    if (createMethod is not null)
                    {
                        var spaceId = SymbolUtilityServices.GetBlockModelSpaceId(db);
                        var btr = (BlockTableRecord)acadTr.GetObject(spaceId, OpenMode.ForRead);

                        var before = new HashSet<ObjectId>();
                        foreach (ObjectId id in btr)
                            before.Add(id);

                        // The reflected CreateACIS has no return value checked; success is judged
                        // only by new model-space entities.
                        createMethod.Invoke(obj, null);

                        var newSolids = new List<ObjectId>();
                        foreach (ObjectId id in btr)
                        {
                            if (!before.Contains(id))
                                newSolids.Add(id);
                        }

                        if (newSolids.Count > 0)
                        {
                            var resultMesh = new BrepMesh();

                            try
                            {
                                foreach (var solidId in newSolids)
                                {
                                    if (solidId.IsNull || solidId.IsErased) continue;
                                    var solid = acadTr.GetObject(solidId, OpenMode.ForRead) as Solid3d;
                                    if (solid is null) continue;

                                    var subMesh = new BrepMesh();
                                    ExtractSolidGeometry(solid, subMesh);

                                    if (subMesh.Vertices.Count >= 4 && subMesh.Faces.Count >= 4)
                                        resultMesh.SubMeshes.Add(subMesh);
                                }
                            }
                            finally
                            {
                                foreach (var solidId in newSolids)
                                {
                                    try
                                    {
                                        var ent = acadTr.GetObject(solidId, OpenMode.ForWrite) as Entity;
                                        if (ent is not null && !ent.IsErased)
                                            ent.Erase();
                                    }
                                    catch { }
                                }
                            }

                            if (resultMesh.IsValid)
                            {
                                DiagExtracted++;
                                DiagAcisOk++;
                                return resultMesh;
                            }
                        }
                    }
                }

                DiagFailed++;
                DiagLastError = $"Reflection: nenhum caminho de geometria disponível para {obj.GetType().Name}";
                return null;
            }
            catch (Exception ex)
            {
                DiagFailed++;
                DiagLastError = $"Reflection: {ex.GetType().Name}: {ex.Message}";
                return null;
            }
        }

        // ===== Caminho 1: ExportToACIS → SAT parser (preferido) =====

        private static BrepMesh? ExtractViaSatExport(AtomicElement elem)
        {
            string tmpFile = Path.Combine(
                Path.GetTempPath(),
                $"RalviLia_{Guid.NewGuid():N}.sat");

            try
            {
                // Only a return value of 1 counts as success; anything else is reported in
                // DiagLastError.
                int result = elem.ExportToACIS(tmpFile);
                if (result != 1)
                {
                    DiagLastError = $"ExportToACIS retornou {result}";
                    return null;
                }

                if (!File.Exists(tmpFile))
                {
                    DiagLastError = "ExportToACIS: arquivo SAT não foi criado";
                    return null;
                }

                // The result may be non-null but invalid; Extract then falls back to the
                // CreateACIS path.
                return SatParser.ParseFile(tmpFile);
            }
            catch (Exception ex)
            {
                DiagLastError = $"SAT: {ex.GetType().Name}: {ex.Message}";
                return null;
            }
            finally
            {
                // The temporary file is deleted on every exit path. Delete failures are swallowed
                // so they cannot hide the parse result.
                try { if (File.Exists(tmpFile)) File.Delete(tmpFile); } catch { }
            }
        }

        // ===== Caminho 2: CreateACIS → Brep enumeration (alternativo) =====

        private static BrepMesh? ExtractViaAcis(
            AtomicElement elem, Transaction acadTr, Database db)
        {
            var spaceId = SymbolUtilityServices.GetBlockModelSpaceId(db);
            var btr = (BlockTableRecord)acadTr.GetObject(spaceId, OpenMode.ForRead);

            // Model-space ids are snapshotted before CreateACIS, so any entity appearing
            // afterwards counts as its output. This includes entities added by anything else in
            // the same window.
            var before = new HashSet<ObjectId>();
            foreach (ObjectId id in btr)
                before.Add(id);

            elem.CreateACIS();

            var newSolids = new List<ObjectId>();
            foreach (ObjectId id in btr)
            {
                if (!before.Contains(id))
                    newSolids.Add(id);
            }

            if (newSolids.Count == 0)
            {
                DiagLastError = "CreateACIS não criou entidades novas no model space";
                return null;
            }

            var mesh = new BrepMesh();

            try
            {
                foreach (var solidId in newSolids)
                {
                    if (solidId.IsNull || solidId.IsErased) continue;
                    var solid = acadTr.GetObject(solidId, OpenMode.ForRead) as Solid3d;
                    if (solid is null) continue;

                    var subMesh = new BrepMesh();
                    ExtractSolidGeometry(solid, subMesh);

                    // Each solid becomes its own sub-mesh. Tiny results below 4 vertices or 4
                    // faces are discarded.
                    if (subMesh.Vertices.Count >= 4 && subMesh.Faces.Count >= 4)
                        mesh.SubMeshes.Add(subMesh);
                }
            }
            finally
            {
                // Limpar ACIS Solid3d criados
                foreach (var solidId in newSolids)
                {
                    try
                    {
                        var ent = acadTr.GetObject(solidId, OpenMode.ForWrite) as Entity;
                        if (ent is not null && !ent.IsErased)
                            ent.Erase();
                    }
                    catch { }
                }
            }

            // The top-level mesh has no vertices of its own, so it is valid only through at least
            // one qualifying sub-mesh.
            return mesh.IsValid ? mesh : null;
        }

        // ===== Enumeração Brep com edge sampling (para caminho 2) =====

        private static void ExtractSolidGeometry(Solid3d solid, BrepMesh mesh)
        {
            // Only complexes → shells → faces are walked; each face is appended to the mesh passed
            // in.
            using var brep = new Brep(solid);

            foreach (var complex in brep.Complexes)
            {
                foreach (var shell in complex.Shells)
                {
                    foreach (var face in shell.Faces)
                    {
                        ExtractFace(face, mesh);
                    }
                }
            }
        }

        private static void ExtractFace(Autodesk.AutoCAD.BoundaryRepresentation.Face face, BrepMesh mesh)
        {
            int[]? outer = null;
            var inner = new List<int[]>();

            foreach (var loop in face.Loops)
            {
                // Coletar pontos das arestas do laço
                var loopPts = new List<Point3d>();
                var edgeSamples = new List<List<Point3d>>();
                foreach (var edge in loop.Edges)
                {
                    var curve = edge.Curve;
                    if (curve is null) continue;
                    var samples = SampleCurve(curve, 1.0);
                    if (samples.Count > 0) edgeSamples.Add(samples);
                }
                for (int k = 0; k < edgeSamples.Count; k++)
                {
                    var edgePts = edgeSamples[k];
                    // A loop may run an edge against its curve (each edge of a closed solid is
                    // walked one way by each of its two faces), so the samples are turned round
                    // when their end, not their start, meets the previous edge; the first edge is
                    // matched against either end of the next one.
                    var next = edgeSamples[(k + 1) % edgeSamples.Count];
                    double Gap(Point3d p) => k > 0 ? p.DistanceTo(edgeSamples[k - 1][^1])
                        : Math.Min(p.DistanceTo(next[0]), p.DistanceTo(next[^1]));
                    if (k > 0 ? Gap(edgePts[^1]) < Gap(edgePts[0]) : Gap(edgePts[0]) < Gap(edgePts[^1]))
                        edgePts.Reverse();
                    // The last sample of each edge is dropped, because it coincides with the next
                    // edge's first sample.
                    for (int i = 0; i < edgePts.Count - 1; i++)
                        loopPts.Add(edgePts[i]);
                }

                if (loopPts.Count < 3) continue;

                var cleaned = RemoveDuplicatePoints(loopPts, 0.01);
                if (cleaned.Count < 3) continue;

                var indices = new int[cleaned.Count];
                for (int i = 0; i < cleaned.Count; i++)
                    indices[i] = AddOrFindVertex(mesh, cleaned[i], 0.01);

                // The last exterior loop wins if several exist. Every other loop type becomes a
                // hole.
                if (loop.LoopType == LoopType.LoopExterior)
                    outer = indices;
                else
                    inner.Add(indices);
            }

            // Faces without an exterior loop are dropped entirely, holes included, so Faces and
            // FaceHoles stay in step.
            if (outer is null) return;

            mesh.Faces.Add(outer);
            if (inner.Count > 0)
                mesh.FaceHoles.Add(inner.ToArray());
            else
                mesh.FaceHoles.Add(null!);
        }

        // ===== Sampling de curvas (fallback Brep enumeration) =====

        private static List<Point3d> SampleCurve(Curve3d curve, double chordTol)
        {
            var pts = new List<Point3d>();

            try
            {
                var inner = curve;
                // The native curve is unwrapped so that lines and circular arcs are recognized by
                // type.
                if (curve is ExternalCurve3d ext)
                    inner = ext.NativeCurve;

                if (inner is LineSegment3d line)
                {
                    pts.Add(line.StartPoint);
                    pts.Add(line.EndPoint);
                }
                else if (inner is CircularArc3d arc)
                {
                    var interval = arc.GetInterval();
                    var arcLen = arc.GetLength(interval.LowerBound, interval.UpperBound, chordTol);
                    // One segment per chordTol of arc length, clamped to 4..32. Example: an arc 10
                    // long at tolerance 1.0 gives 10 segments.
                    int n = Math.Max(4, (int)Math.Ceiling(arcLen / chordTol));
                    n = Math.Min(n, 32);
                    for (int i = 0; i <= n; i++)
                    {
                        double p = interval.LowerBound +
                            (interval.UpperBound - interval.LowerBound) * i / (double)n;
                        pts.Add(arc.EvaluatePoint(p));
                    }
                }
                else
                {
                    var interval = inner.GetInterval();
                    // Other curve types get a fixed 8 segments (9 points) over their parameter
                    // interval.
                    int n = 8;
                    for (int i = 0; i <= n; i++)
                    {
                        double p = interval.LowerBound +
                            (interval.UpperBound - interval.LowerBound) * i / (double)n;
                        pts.Add(inner.EvaluatePoint(p));
                    }
                }
            }
            catch
            {
                // If sampling throws, only the interval endpoints are tried. If that also fails,
                // the edge contributes no points.
                try
                {
                    var interval = curve.GetInterval();
                    pts.Add(curve.EvaluatePoint(interval.LowerBound));
                    pts.Add(curve.EvaluatePoint(interval.UpperBound));
                }
                catch { }
            }

            return pts;
        }

        // ===== Utilitários de mesh (compartilhados entre SAT e Brep path) =====

        internal static List<Point3d> RemoveDuplicatePoints(List<Point3d> pts, double tol)
        {
            // An empty input is returned as the same list instance, not a copy.
            if (pts.Count == 0) return pts;
            var result = new List<Point3d>();
            result.Add(pts[0]);

            for (int i = 1; i < pts.Count; i++)
            {
                // Only consecutive points are compared, so a repeat that is not adjacent survives.
                if (pts[i].DistanceTo(result[result.Count - 1]) > tol)
                    result.Add(pts[i]);
            }

            // Fechar laço
            if (result.Count > 1)
            {
                // Drops a last point that closes back onto the first, so loops are stored open.
                // The check uses strict <, while the consecutive test uses >; a point exactly tol
                // away is dropped there but kept here.
                if (result[result.Count - 1].DistanceTo(result[0]) < tol)
                    result.RemoveAt(result.Count - 1);
            }

            return result;
        }

        internal static int AddOrFindVertex(BrepMesh mesh, Point3d pt, double tol)
        {
            double tol2 = tol * tol;
            // A linear scan over all vertices: building a mesh of N vertices costs O(N²)
            // comparisons.
            for (int i = 0; i < mesh.Vertices.Count; i++)
            {
                double dx = mesh.Vertices[i].X - pt.X;
                double dy = mesh.Vertices[i].Y - pt.Y;
                double dz = mesh.Vertices[i].Z - pt.Z;
                // Squared distances are compared strictly, so a point exactly tol away becomes a
                // new vertex. Example: with tol 0.01, a gap of 0.005 gives 0.000025 < 0.0001 and
                // merges.
                if (dx * dx + dy * dy + dz * dz < tol2)
                    return i;
            }
            mesh.Vertices.Add(pt);
            return mesh.Vertices.Count - 1;
        }

        // ===== SAT Parser =====

        internal static class SatParser
        {
            private const int MaxSatEntities = 1_000_000; // evita OOM

            // ---- Estruturas leves (apenas usadas durante parse) ----

            private class SatEntity
            {
                public int Index;
                public string Type = "";         // e.g. "point", "face"
                public string SubType = "";      // e.g. "plane-surface"
                public List<string> Tokens = new(); // todos os tokens tokenizados

                public static int ParseRef(string token)
                {
                    if (token != null && token.StartsWith("$"))
                    {
                        // Only non-negative "$n" counts as a reference; "$-1" (a null reference)
                        // and non-numeric text give -1.
                        if (int.TryParse(token.Substring(1), out int idx) && idx >= 0)
                            return idx;
                        return -1;
                    }
                    return -1;
                }
            }

            /// <summary>
            /// Verifica se o tipo da entidade corresponde a um tipo alvo,
            /// ignorando o prefixo opcional "t" usado em entidades embutidas na hierarquia.
            /// </summary>
            private static bool MatchesType(string entityType, string targetType)
            {
                // Accepts both "edge" and "tedge"-style names, so the tolerant variants resolve
                // like the plain types.
                return entityType == targetType || entityType == "t" + targetType;
            }

            // ---- Parse de arquivo .sat ----

            public static BrepMesh? ParseFile(string filePath)
            {
                var entities = ParseEntities(File.ReadAllLines(filePath));
                if (entities.Count == 0)
                {
                    DiagLastError = "SAT: nenhuma entidade encontrada no arquivo";
                    return null;
                }

                return BuildMesh(entities);
            }

            // ---- Leitor de entidades ----

            private static List<SatEntity> ParseEntities(string[] lines)
            {
                var entities = new List<SatEntity>();
                int startLine = 0;

                // Detectar início dos records: primeira linha (entre as 20 primeiras) que termina com "#"
                for (int i = 0; i < Math.Min(lines.Length, 20); i++)
                {
                    if (lines[i].Trim().EndsWith("#"))
                    {
                        startLine = i;
                        break;
                    }
                }

                // Ler a partir dessa linha
                string accumulated = "";

                for (int li = startLine; li < lines.Length; li++)
                {
                    string line = lines[li].Trim();
                    if (string.IsNullOrEmpty(line)) continue;
                    // Anything after the data terminator line is ignored.
                    if (line == "End-of-ACIS-data") break;

                    // A record may span several lines; lines are joined with spaces until the text
                    // ends in "#".
                    accumulated += (accumulated.Length > 0 ? " " : "") + line;

                    if (accumulated.EndsWith("#"))
                    {
                        // Stops reading once 1,000,000 records are collected, so very large files
                        // yield a partial entity list.
                        if (entities.Count >= MaxSatEntities) break;

                        // Record completo — tokenizar
                        accumulated = accumulated.Substring(0, accumulated.Length - 1).Trim();
                        var tokens = Tokenize(accumulated);

                        if (tokens.Count > 0)
                        {
                            var tok0 = tokens[0];
                            var sub = "";
                            // SubType is set only when the first token itself contains a hyphen,
                            // such as "plane-surface", and is then identical to Type.
                            if (tokens.Count > 1 && tokens[0].Contains("-"))
                            {
                                sub = tok0;
                            }

                            // Index is the record's position in this list, and "$n" references are
                            // looked up against that same position. This holds only because every
                            // non-empty record is appended in file order.
                            entities.Add(new SatEntity
                            {
                                Index = entities.Count,
                                Type = tok0,
                                SubType = sub,
                                Tokens = tokens
                            });
                        }

                        accumulated = "";
                    }
                }

                return entities;
            }

            // ---- Tokenizador de record SAT ----
            // Separa: strings com prefixo de tamanho (@N texto) e tokens simples (números, $ref, palavras)

            private static List<string> Tokenize(string record)
            {
                var tokens = new List<string>();
                int i = 0;

                while (i < record.Length)
                {
                    while (i < record.Length && char.IsWhiteSpace(record[i])) i++;
                    if (i >= record.Length) break;

                    if (record[i] == '@')
                    {
                        // String com length-prefix
                        i++; // pular '@'
                        int lenStart = i;
                        while (i < record.Length && char.IsDigit(record[i])) i++;
                        string lenStr = record.Substring(lenStart, i - lenStart);
                        // A missing or bad length parses as 0, so "@" is emitted with empty text.
                        int.TryParse(lenStr, out int strLen);

                        // Pular whitespace
                        while (i < record.Length && char.IsWhiteSpace(record[i])) i++;

                        // A length-prefixed string that overruns the record becomes "@" with empty
                        // text, and i jumps past the end, ending tokenization.
                        string str = i + strLen <= record.Length
                            ? record.Substring(i, strLen)
                            : "";
                        tokens.Add("@" + str);
                        i += strLen;
                    }
                    else
                    {
                        // Token simples (número, $ref, ou palavra-chave)
                        int start = i;
                        while (i < record.Length && !char.IsWhiteSpace(record[i]))
                            i++;
                        tokens.Add(record.Substring(start, i - start));
                    }
                }

                return tokens;
            }

            // ---- Construção da malha a partir das entidades SAT ----

            private static BrepMesh? BuildMesh(List<SatEntity> entities)
            {
                var mesh = new BrepMesh();

                // 1. Dicionário: point_index → Point3d
                var pts = new Dictionary<int, Point3d>();
                // The dictionaries map SAT record indices, not mesh indices. Mesh indices are
                // assigned only through AddOrFindVertex.
                foreach (var e in entities)
                {
                    if (e.Type != "point") continue;
                    var pt = ExtractPointCoords(e);
                    if (pt.HasValue)
                        pts[e.Index] = pt.Value;
                }

                if (pts.Count == 0)
                {
                    DiagLastError = "SAT: nenhum point encontrado";
                    return null;
                }

                // 2. Dicionário: vertex_index → point_index
                var vertexToPoint = new Dictionary<int, int>();
                foreach (var e in entities)
                {
                    if (!MatchesType(e.Type, "vertex")) continue;
                    int ptIdx = FindRefToType(e, entities, "point");
                    if (ptIdx >= 0) vertexToPoint[e.Index] = ptIdx;
                }

                // 3. Dicionário: edge_index → [v_start, v_end]
                var edgeVertices = new Dictionary<int, int[]>();
                foreach (var e in entities)
                {
                    if (!MatchesType(e.Type, "edge")) continue;
                    var verts = FindFirstTwoRefsToType(e, entities, "vertex");
                    if (verts != null) edgeVertices[e.Index] = verts;
                }

                // 4. Processar faces
                foreach (var e in entities)
                {
                    if (!MatchesType(e.Type, "face")) continue;
                    DiagSatFaceEntities++;

                    var polygon = ExtractFacePolygon(
                        e, entities, pts, vertexToPoint, edgeVertices,
                        out var innerPolygons);
                    // Faces whose outer loop yields fewer than 3 points after tessellation are
                    // skipped and are not counted in DiagSatFacesExtracted.
                    if (polygon is null || polygon.Count < 3) continue;

                    var cleanedOuter = RemoveDuplicatePoints(polygon, 0.01);
                    if (cleanedOuter.Count < 3) continue;

                    var faceIndices = new int[cleanedOuter.Count];
                    for (int i = 0; i < cleanedOuter.Count; i++)
                        faceIndices[i] = AddOrFindVertex(mesh, cleanedOuter[i], 0.01);

                    // Faces and FaceHoles are appended together, so FaceHoles[i] always belongs to
                    // Faces[i]. Null marks a face without holes.
                    mesh.Faces.Add(faceIndices);

                    // Laços internos (holes)
                    if (innerPolygons != null && innerPolygons.Count > 0)
                    {
                        var holes = new int[innerPolygons.Count][];
                        for (int hi = 0; hi < innerPolygons.Count; hi++)
                        {
                            // Hole loops are cleaned but not checked for length, so a hole may end
                            // up with fewer than 3 indices.
                            var hole = RemoveDuplicatePoints(innerPolygons[hi], 0.01);
                            var holeIdx = new int[hole.Count];
                            for (int k = 0; k < hole.Count; k++)
                                holeIdx[k] = AddOrFindVertex(mesh, hole[k], 0.01);
                            holes[hi] = holeIdx;
                        }
                        mesh.FaceHoles.Add(holes);
                    }
                    else
                    {
                        mesh.FaceHoles.Add(null!);
                    }

                    DiagSatFacesExtracted++;
                }

                // No validity check is made here; callers test IsValid, which needs at least 4
                // vertices and 4 faces.
                return mesh;
            }

            /// <summary>
            /// Extrai coordenadas XYZ de uma entidade point SAT:
            ///   point: #<idx> = point $<next> $<owner> x y z
            /// </summary>
            private static Point3d? ExtractPointCoords(SatEntity pointEntity)
            {
                var tokens = pointEntity.Tokens;
                // Procura os primeiros três doubles consecutivos a partir de tokens[1]
                for (int i = 1; i < tokens.Count - 2; i++)
                {
                    if (TryParseDouble(tokens[i], out double x) &&
                        TryParseDouble(tokens[i + 1], out double y) &&
                        TryParseDouble(tokens[i + 2], out double z))
                    {
                        return new Point3d(x, y, z);
                    }
                }
                return null;
            }

            /// <summary>
            /// Encontra o primeiro token que referencia uma entidade de tipo targetType.
            /// </summary>
            private static int FindRefToType(SatEntity ent, List<SatEntity> all, string targetType)
            {
                // Token 0 is the type name, so the scan starts at 1. The first matching reference
                // wins, which assumes the record lists the wanted link before any other reference
                // of that type.
                for (int i = 1; i < ent.Tokens.Count; i++)
                {
                    int tokenRef = SatEntity.ParseRef(ent.Tokens[i]);
                    if (tokenRef >= 0 && tokenRef < all.Count)
                    {
                        if (MatchesType(all[tokenRef].Type, targetType))
                            return tokenRef;
                    }
                }
                return -1;
            }

            /// <summary>
            /// Encontra os primeiros 2 tokens que referenciam entidades do tipo targetType.
            /// </summary>
            private static int[]? FindFirstTwoRefsToType(SatEntity ent, List<SatEntity> all, string targetType)
            {
                var found = new List<int>();
                for (int i = 1; i < ent.Tokens.Count; i++)
                {
                    if (found.Count >= 2) break;
                    int tokenRef = SatEntity.ParseRef(ent.Tokens[i]);
                    if (tokenRef >= 0 && tokenRef < all.Count)
                    {
                        if (MatchesType(all[tokenRef].Type, targetType))
                            found.Add(tokenRef);
                    }
                }
                // Both vertices are required. An edge with a single vertex reference is dropped,
                // so coedges on that edge contribute no points.
                return found.Count == 2 ? found.ToArray() : null;
            }

            /// <summary>
            /// Extrai os pontos de vértices de um loop percorrendo os coedges.
            /// </summary>
            private static List<Point3d>? ExtractLoopPolygon(
                int loopIdx,
                List<SatEntity> entities,
                Dictionary<int, Point3d> points,
                Dictionary<int, int> vertexToPoint,
                Dictionary<int, int[]> edgeVertices)
            {
                // Procurar coedge no loop (ref ao primeiro coedge)
                int firstCoedge = FindRefToType(entities[loopIdx], entities, "coedge");
                if (firstCoedge < 0) return null;

                var polygon = new List<Point3d>();
                int coedgeIdx = firstCoedge;
                // Caps a single loop at 500 coedges, so a cycle that never returns to firstCoedge
                // still terminates.
                int safety = 500;

                while (coedgeIdx >= 0)
                {
                    // coedge #<idx> = coedge $<next> $<prev> $<partner> $<edge> forward|reversed $<owner>
                    if (coedgeIdx >= entities.Count) break;
                    var ce = entities[coedgeIdx];
                    if (!MatchesType(ce.Type, "coedge")) break;

                    // Encontrar a aresta referenciada pelo coedge
                    int edgeRef = FindRefToType(ce, entities, "edge");

                    // Direção do coedge (forward/reversed)
                    bool forward = true;
                    // The sense is read from the last forward/reversed token in the record,
                    // scanning backward from the end.
                    for (int i = ce.Tokens.Count - 1; i >= 1; i--)
                    {
                        if (ce.Tokens[i] == "forward") { forward = true; break; }
                        if (ce.Tokens[i] == "reversed") { forward = false; break; }
                    }

                    // Tessellacionar a aresta e adicionar pontos
                    if (edgeRef >= 0 && edgeVertices.ContainsKey(edgeRef))
                    {
                        var edgePts = TessellateCoedgeEdge(
                            edgeRef, forward, entities, points, vertexToPoint, edgeVertices);
                        polygon.AddRange(edgePts);
                    }

                    // Próximo coedge (circular)
                    int nextCoedge = -1;
                    // The first coedge reference in the record is taken as "next", matching the
                    // field order of the coedge line in the layout below.
                    for (int i = 1; i < ce.Tokens.Count; i++)
                    {
                        int tokenRef = SatEntity.ParseRef(ce.Tokens[i]);
                        if (tokenRef >= 0 && tokenRef < entities.Count)
                        {
                            if (MatchesType(entities[tokenRef].Type, "coedge"))
                            {
                                nextCoedge = tokenRef;
                                break;
                            }
                        }
                    }

                    coedgeIdx = nextCoedge;
                    safety--;
                    // Stops when the chain returns to the first coedge; the 500-step counter ends
                    // open or malformed chains.
                    if (coedgeIdx == firstCoedge || safety <= 0) break; // lacete
                }

                return polygon;
            }

            /// <summary>
            /// Extrai o polígono de uma face percorrendo os loops e coedges.
            ///
            /// SAT structure:
            ///   face: #<idx> = face $<next> $<prev> $<loop> $<owner> $<surface> forward|reversed $... #
            ///   loop: #<idx> = loop $<next> $<prev> $<coedge> $<owner> #
            ///   coedge: #<idx> = coedge $<next> $<prev> $<partner> $<edge> forward|reversed $<owner> #
            ///   edge: #<idx> = edge $<next> $<prev> $<vertex1> $<vertex2> ...
            ///   vertex: #<idx> = vertex $<next> $<prev> $<point> $<owner> #
            ///   point: #<idx> = point $<next> $<prev> x y z #
            ///
            /// O token "forward"/"reversed" no face determina se o loop segue a normal da superfície.
            /// </summary>
            private static List<Point3d>? ExtractFacePolygon(
                SatEntity face,
                List<SatEntity> entities,
                Dictionary<int, Point3d> points,
                Dictionary<int, int> vertexToPoint,
                Dictionary<int, int[]> edgeVertices,
                out List<List<Point3d>>? innerPolygons)
            {
                innerPolygons = null;

                // Determinar sentido da face (forward = normal loop aponta na direção da superfície)
                bool faceForward = true;
                for (int i = face.Tokens.Count - 1; i >= 1; i--)
                {
                    if (face.Tokens[i] == "forward") { faceForward = true; break; }
                    if (face.Tokens[i] == "reversed") { faceForward = false; break; }
                }

                // Procurar loop na face (ref ao primeiro loop)
                int firstLoop = FindRefToType(face, entities, "loop");
                if (firstLoop < 0) return null;

                // Processar loop externo
                var outerPolygon = ExtractLoopPolygon(firstLoop, entities, points, vertexToPoint, edgeVertices);

                // Orientar o laço externo pela normal do plano; sem normal disponível, pelo sentido da face
                if (outerPolygon != null && outerPolygon.Count >= 3)
                {
                    var verified = VerifyWindingAgainstSurface(face, entities, outerPolygon, faceForward);
                    // When VerifyWindingAgainstSurface returns non-null, it has already reversed
                    // the list in place if needed. Only when no plane normal is available does the
                    // face's reversed sense decide.
                    if (verified == null && !faceForward)
                        outerPolygon.Reverse();
                }

                // Processar laços internos (holes) — ligados ao loop externo por next/prev
                int loopIdx = -1;

                // Pegar o segundo loop (externo #next): a primeira ref a um loop, que vem antes da
                // coedge e da face também quando um campo inteiro abre o record
                if (entities[firstLoop].Tokens.Count > 2)
                    loopIdx = FindRefToType(entities[firstLoop], entities, "loop");

                // Follows each loop's next reference until it reaches a non-loop entity
                // or an invalid reference. Only a self-reference is treated as the end; a cycle
                // back to the first loop would not stop here.
                while (loopIdx >= 0 && loopIdx < entities.Count && MatchesType(entities[loopIdx].Type, "loop"))
                {
                    var innerPoly = ExtractLoopPolygon(loopIdx, entities, points, vertexToPoint, edgeVertices);
                    if (innerPoly != null && innerPoly.Count >= 3)
                    {
                        // Orientar laço interno pelo sentido da face
                        if (!faceForward)
                            innerPoly.Reverse();

                        if (innerPolygons == null)
                            innerPolygons = new List<List<Point3d>>();
                        innerPolygons.Add(innerPoly);
                    }

                    // Próximo loop (via ref #next do loop atual)
                    int nextLoop = -1;
                    if (entities[loopIdx].Tokens.Count > 2)
                        nextLoop = FindRefToType(entities[loopIdx], entities, "loop");

                    // Se o próximo loop é o mesmo que o atual, parar
                    if (nextLoop == loopIdx) break;
                    loopIdx = nextLoop;
                }

                return outerPolygon;
            }

            /// <summary>
            /// Orienta as faces da malha para fora: compara a normal de cada face
            /// com o vetor que vai do centróide da malha ao centróide da face.
            /// </summary>
            internal static void FixWindingByCentroid(BrepMesh mesh)
            {
                // Meshes below 4 vertices or 4 faces are left unchanged, which is the same
                // threshold IsValid uses.
                if (mesh.Vertices.Count < 4 || mesh.Faces.Count < 4) return;

                double sumX = 0, sumY = 0, sumZ = 0;
                foreach (var v in mesh.Vertices)
                {
                    sumX += v.X;
                    sumY += v.Y;
                    sumZ += v.Z;
                }
                sumX /= mesh.Vertices.Count;
                sumY /= mesh.Vertices.Count;
                sumZ /= mesh.Vertices.Count;
                var center = new Point3d(sumX, sumY, sumZ);

                for (int fi = 0; fi < mesh.Faces.Count; fi++)
                {
                    var faceIdx = mesh.Faces[fi];
                    if (faceIdx.Length < 3) continue;

                    var p0 = mesh.Vertices[faceIdx[0]];
                    var p1 = mesh.Vertices[faceIdx[1]];
                    var p2 = mesh.Vertices[faceIdx[2]];
                    // The normal comes from the first three indices only. Faces whose first corner
                    // gives a near-zero cross product are skipped.
                    var normal = (p1 - p0).CrossProduct(p2 - p0);
                    if (normal.Length < 1e-10) continue;

                    double fx = 0, fy = 0, fz = 0;
                    foreach (int idx in faceIdx)
                    {
                        var p = mesh.Vertices[idx];
                        fx += p.X;
                        fy += p.Y;
                        fz += p.Z;
                    }
                    fx /= faceIdx.Length;
                    fy /= faceIdx.Length;
                    fz /= faceIdx.Length;

                    var outward = new Vector3d(fx - center.X, fy - center.Y, fz - center.Z);
                    // The vertex-average center is only a heuristic: a face whose centroid is on
                    // the near side of that center for a concave part can end up flipped inward.
                    if (normal.DotProduct(outward) < 0)
                    {
                        // The array is reversed in place, and FaceHoles entries are not reversed
                        // along with it.
                        Array.Reverse(faceIdx);
                        mesh.Faces[fi] = faceIdx;
                    }
                }
            }

            /// <summary>
            /// Compara a orientação do polígono com a normal da superfície plana da face
            /// (invertida se a face é "reversed") e inverte o polígono se necessário.
            /// Retorna null quando a normal não pode ser determinada.
            /// </summary>
            private static List<Point3d>? VerifyWindingAgainstSurface(
                SatEntity face,
                List<SatEntity> entities,
                List<Point3d> polygon,
                bool faceSenseForward)
            {
                if (polygon == null || polygon.Count < 3) return null;

                try
                {
                    // Procurar a superfície referenciada pela face
                    int surfaceIdx = -1;
                    for (int i = 1; i < face.Tokens.Count; i++)
                    {
                        int tokenRef = SatEntity.ParseRef(face.Tokens[i]);
                        if (tokenRef >= 0 && tokenRef < entities.Count &&
                            entities[tokenRef].Type.Contains("surface"))
                        {
                            surfaceIdx = tokenRef;
                            break;
                        }
                    }
                    if (surfaceIdx < 0) return null;

                    if (!TryExtractPlaneNormal(entities[surfaceIdx], out double nx, out double ny, out double nz))
                        return null;

                    // A reversed face flips the surface normal, so the loop is oriented against
                    // the face's effective outward side.
                    double sx = faceSenseForward ? nx : -nx;
                    double sy = faceSenseForward ? ny : -ny;
                    double sz = faceSenseForward ? nz : -nz;

                    var p0 = polygon[0];
                    var p1 = polygon[1];
                    var p2 = polygon[2];
                    double ax = p1.X - p0.X, ay = p1.Y - p0.Y, az = p1.Z - p0.Z;
                    double bx = p2.X - p0.X, by = p2.Y - p0.Y, bz = p2.Z - p0.Z;

                    double cx = ay * bz - az * by;
                    double cy = az * bx - ax * bz;
                    double cz = ax * by - ay * bx;

                    // A degenerate first triangle (collinear first three points) gives no usable
                    // orientation, so the result is "unknown".
                    if (Math.Sqrt(cx * cx + cy * cy + cz * cz) < 1e-10) return null;

                    // Only the first three points set the winding, so a concave polygon whose
                    // first corner is reflex would be misjudged here.
                    if (cx * sx + cy * sy + cz * sz < 0)
                        polygon.Reverse();

                    return polygon;
                }
                catch
                {
                    return null;
                }
            }

            /// <summary>
            /// Lê a normal de uma superfície plana SAT (plane-surface: origem.xyz normal.xyz ...).
            /// </summary>
            private static bool TryExtractPlaneNormal(SatEntity surface, out double nx, out double ny, out double nz)
            {
                nx = 0;
                ny = 0;
                nz = 0;

                // Only plane surfaces yield a normal. Any other surface makes the caller fall back
                // to the face's forward/reversed flag.
                if (!surface.Type.Contains("plane")) return false;

                var tokens = surface.Tokens;
                int dblStart = -1;
                // The origin is the first run of three numbers, as in ExtractPointCoords, so an
                // integer field before it is skipped.
                for (int i = 1; i + 2 < tokens.Count; i++)
                {
                    if (TryParseDouble(tokens[i], out _) && TryParseDouble(tokens[i + 1], out _) && TryParseDouble(tokens[i + 2], out _))
                    {
                        dblStart = i;
                        break;
                    }
                }

                // The normal is taken as doubles 4–6 of that run, after the three origin
                // coordinates.
                return dblStart >= 0 && dblStart + 5 < tokens.Count &&
                    TryParseDouble(tokens[dblStart + 3], out nx) &&
                    TryParseDouble(tokens[dblStart + 4], out ny) &&
                    TryParseDouble(tokens[dblStart + 5], out nz);
            }

            // ---- Tessellação de arestas coedge ----

            /// <summary>
            /// Retorna os pontos da tessellação de uma aresta parametrica no sentido do coedge.
            /// </summary>
            private static List<Point3d> TessellateCoedgeEdge(
                int edgeIdx,
                bool coedgeForward,
                List<SatEntity> entities,
                Dictionary<int, Point3d> points,
                Dictionary<int, int> vertexToPoint,
                Dictionary<int, int[]> edgeVertices)
            {
                var result = new List<Point3d>();

                // Procurar a aresta para obter v_start e v_end
                int[] ev = edgeVertices[edgeIdx];
                // A reversed coedge walks the edge from its second vertex to its first, which
                // keeps the loop's points in a single consistent order.
                int startV = coedgeForward ? ev[0] : ev[1];
                int endV = coedgeForward ? ev[1] : ev[0];

                // Resolver vértices para Point3d
                var startPt = ResolveVertexPoint(startV, vertexToPoint, points);
                var endPt = ResolveVertexPoint(endV, vertexToPoint, points);

                // Without a start point the edge adds nothing to the loop. A missing end point
                // only disables arc tessellation.
                if (startPt == null) return result;

                // Procurar a curva da aresta
                var edge = entities[edgeIdx];
                int curveIdx = -1;
                for (int i = 1; i < edge.Tokens.Count; i++)
                {
                    int tokenRef = SatEntity.ParseRef(edge.Tokens[i]);
                    if (tokenRef >= 0 && tokenRef < entities.Count)
                    {
                        if (entities[tokenRef].Type.Contains("curve"))
                        {
                            curveIdx = tokenRef;
                            break;
                        }
                    }
                }

                // Se a curva é uma ellipse, tessellar como arco
                if (curveIdx >= 0 && endPt != null && entities[curveIdx].Type.Contains("ellipse"))
                {
                    // The edge's own sense says whether it runs along its curve; a reversed coedge
                    // walks the edge the other way.
                    bool edgeForward = !edge.Tokens.Contains("reversed");
                    var arcPts = TessellateEllipseArc(entities[curveIdx], startPt.Value, endPt.Value, coedgeForward == edgeForward);
                    if (arcPts != null && arcPts.Count > 0)
                    {
                        result.AddRange(arcPts);
                        return result;
                    }
                }

                // Reta ou curva desconhecida: apenas adicionar o ponto inicial
                result.Add(startPt.Value);
                return result;
            }

            private static Point3d? ResolveVertexPoint(
                int vertIdx,
                Dictionary<int, int> vertexToPoint,
                Dictionary<int, Point3d> points)
            {
                if (vertexToPoint.TryGetValue(vertIdx, out int ptIdx))
                {
                    if (points.TryGetValue(ptIdx, out var pt))
                        return pt;
                }
                return null;
            }

            /// <summary>
            /// Tessella um arco de elipse SAT.
            ///
            /// SAT ellipse: "ellipse-curve ... centro.xyz normal.xyz major.xyz ratio"
            ///   os 10 doubles a partir do centro: cx, cy, cz, nx, ny, nz, majX, majY, majZ, ratio.
            /// alongCurve: a aresta é percorrida no sentido da curva (anti-horário em torno da normal).
            /// </summary>
            private static List<Point3d>? TessellateEllipseArc(
                SatEntity ellipseEntity,
                Point3d startPt,
                Point3d endPt,
                bool alongCurve)
            {
                var tokens = ellipseEntity.Tokens;

                // Procurar o primeiro token double que abre três números seguidos (o centro), como em
                // ExtractPointCoords, pulando um campo inteiro antes dele
                int dblStart = -1;
                for (int i = 1; i + 2 < tokens.Count; i++)
                {
                    if (TryParseDouble(tokens[i], out _) && TryParseDouble(tokens[i + 1], out _) && TryParseDouble(tokens[i + 2], out _))
                    {
                        dblStart = i;
                        break;
                    }
                }
                if (dblStart < 0) return null;
                // Ten consecutive doubles (center, normal, major axis, ratio) must start at the
                // center, or the arc is not tessellated.
                if (dblStart + 9 >= tokens.Count) return null;

                // Centro do ellipse
                if (!TryParseDouble(tokens[dblStart + 0], out double cx) ||
                    !TryParseDouble(tokens[dblStart + 1], out double cy) ||
                    !TryParseDouble(tokens[dblStart + 2], out double cz)) return null;

                // Normal do plano da elipse
                if (!TryParseDouble(tokens[dblStart + 3], out double nx) ||
                    !TryParseDouble(tokens[dblStart + 4], out double ny) ||
                    !TryParseDouble(tokens[dblStart + 5], out double nz)) return null;

                // Major axis
                if (!TryParseDouble(tokens[dblStart + 6], out double mx) ||
                    !TryParseDouble(tokens[dblStart + 7], out double my) ||
                    !TryParseDouble(tokens[dblStart + 8], out double mz)) return null;

                // Ratio (minor / major)
                if (!TryParseDouble(tokens[dblStart + 9], out double ratio)) return null;

                var major = new Vector3d(mx, my, mz);
                var normal = new Vector3d(nx, ny, nz);
                double majorLen = major.Length;
                if (majorLen < 1e-10) return null;

                // Reconstruir eixo menor: cross(normal, major), escalonado
                var minor = normal.CrossProduct(major);
                double minorLen = minor.Length;
                if (minorLen < 1e-10) return null;
                // The minor axis is rescaled to ratio × major length, because cross(normal, major)
                // is only as long as |normal|·|major|·sin of the angle between them.
                minor *= ratio * majorLen / minorLen;

                double majorLen2 = major.DotProduct(major);
                double minorLen2 = minor.DotProduct(minor);

                // Parâmetros angulares de start e end
                var vecS = startPt - new Point3d(cx, cy, cz);
                var vecE = endPt - new Point3d(cx, cy, cz);

                // The coordinates are projected onto each axis and divided by its squared length,
                // which gives cos θ and sin θ for points on the ellipse; Atan2 returns θ in (-π,
                // π].
                double thetaStart = Math.Atan2(
                    vecS.DotProduct(minor) / minorLen2,
                    vecS.DotProduct(major) / majorLen2);
                double thetaEnd = Math.Atan2(
                    vecE.DotProduct(minor) / minorLen2,
                    vecE.DotProduct(major) / majorLen2);

                // Determinar varredura: se start ≈ end, é ellipse completa (360°)
                double sweep;
                // Matching start and end points (within 0.01) are treated as a closed ellipse, so
                // a single-vertex circular edge gets a full 2π sweep instead of zero.
                if (startPt.DistanceTo(endPt) < 0.01)
                    sweep = (alongCurve ? 2 : -2) * Math.PI;
                else
                {
                    double sweepPos = thetaEnd - thetaStart;
                    while (sweepPos < 0) sweepPos += 2 * Math.PI;
                    double sweepNeg = thetaStart - thetaEnd;
                    while (sweepNeg < 0) sweepNeg += 2 * Math.PI;
                    // The curve turns counter-clockwise about its normal (minor = normal × major),
                    // so an edge walked along it sweeps forward and one walked against it
                    // backward. Example: thetaStart = 0 and thetaEnd = 3π/2 give sweep = 3π/2
                    // along the curve and -π/2 against it.
                    sweep = alongCurve ? sweepPos : -sweepNeg;
                }

                // Estimativa de segmentos: chord tolerance = 1mm
                double chordTol = 1.0;
                // The arc length is estimated from the mean of the two semi-axes times the sweep.
                // Example: a major length of 10, ratio 1 and a sweep of π give 10·2/2·π ≈ 31.4, so
                // n = 32 after the cap.
                double arcLen = majorLen * (1 + ratio) / 2 * Math.Abs(sweep);
                // At least 4 and at most 32 segments per arc, whatever the estimated length.
                int n = Math.Max(4, (int)Math.Ceiling(arcLen / chordTol));
                n = Math.Min(n, 32);

                var result = new List<Point3d>(n);
                for (int i = 0; i < n; i++)
                {
                    // Samples run i = 0..n-1, leaving out the arc end; the next coedge's start
                    // vertex supplies it, so the loop has no duplicate corner points.
                    double theta = thetaStart + sweep * i / n;
                    double px = cx + Math.Cos(theta) * mx + Math.Sin(theta) * minor.X;
                    double py = cy + Math.Cos(theta) * my + Math.Sin(theta) * minor.Y;
                    double pz = cz + Math.Cos(theta) * mz + Math.Sin(theta) * minor.Z;
                    result.Add(new Point3d(px, py, pz));
                }

                return result.Count > 0 ? result : null;
            }

            private static bool TryParseDouble(string s, out double value)
            {
                return double.TryParse(s, NumberStyles.Float,
                    CultureInfo.InvariantCulture, out value);
            }
        }
    }
}
