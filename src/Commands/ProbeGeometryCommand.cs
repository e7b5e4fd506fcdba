/*
 * Writes a geometry report about the Advance Steel objects the user selects. For each object it
 * writes the type and handle, then runs a type-specific probe for beams, plates or bolt patterns.
 * Next it follows the object to its AutoCAD representation to report the entity kind and bounding
 * box. Last, it lists the public properties and methods whose names contain geometry keywords.
 * Most values go through Try or a local try, which writes either the value or the error, so one
 * failing member does not end the report. The report overwrites a fixed temp file and is opened
 * with the shell at the end.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AdvanceSteel.CADAccess;
using Autodesk.AdvanceSteel.Modelling;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using AcadDatabase = Autodesk.AutoCAD.DatabaseServices.Database;
using AcadObjectId = Autodesk.AutoCAD.DatabaseServices.ObjectId;
using AcadEntity = Autodesk.AutoCAD.DatabaseServices.Entity;
using AcadSolid3d = Autodesk.AutoCAD.DatabaseServices.Solid3d;

namespace RalviLia.Commands
{
    public class ProbeGeometryCommand
    {
        [CommandMethod("STEELXPROBEGEOMETRY", CommandFlags.Modal)]
        public void Run()
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
            AcadDatabase acadDb = doc.Database;
            var ed = doc.Editor;

            ed.WriteMessage("\n=== RalviLia: Probe Geometry ===\n");
            ed.WriteMessage("\nSeleciona as peças: ");
            // A cancelled or empty selection returns before the report file is created, so any
            // previous report is left untouched.
            var ids = UserInteraction.SelectObjects();
            if (ids == null || ids.Count == 0) return;

            string dumpPath = Path.Combine(Path.GetTempPath(), "ralvilia_geometry.txt");

            using (StreamWriter sw = new StreamWriter(dumpPath, false, System.Text.Encoding.UTF8))
            {
                foreach (var id in ids)
                {
                    FilerObject fo = DatabaseManager.Open(id);
                    // Objects that open as null are skipped. The open itself is not wrapped in a
                    // per-object try.
                    if (fo == null) continue;
                    sw.WriteLine($"===== {fo.GetType().Name} Handle={fo.Handle} =====");

                    // Only the first match among Beam, PlateBase and ScrewBoltPattern gets a
                    // type-specific section. Every object, matched or not, still gets the
                    // representation probe and the reflection probe below.
                    if (fo is Beam beam) ProbeBeam(beam, sw);
                    else if (fo is PlateBase plate) ProbePlate(plate, sw);
                    else if (fo is ScrewBoltPattern bolt) ProbeBolt(bolt, sw);

                    ProbeAcadRepr(fo, acadDb, sw);
                    ProbeGeometryMethods(fo, sw);
                    sw.WriteLine();
                }
            }

            ed.WriteMessage($"\nDump: {dumpPath}");
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = dumpPath, UseShellExecute = true
            });
        }

        // ─────────────────────────────────────────────────────────────────────────
        // Sondagem por tipo de objecto
        // ─────────────────────────────────────────────────────────────────────────

        private void ProbeBeam(Beam beam, StreamWriter sw)
        {
            sw.WriteLine("\n  --- BEAM: Geometria AS ---");

            // Coordenadas de início e fim
            Try(sw, "GetPointAtStart(0)", () =>
            {
                // Index 0 is passed to both end-point calls, and coordinates are written with two
                // decimals, for example (1500.00, 0.00, 3200.00).
                var pt = beam.GetPointAtStart(0);
                return $"({pt.x:F2}, {pt.y:F2}, {pt.z:F2})";
            });
            Try(sw, "GetPointAtEnd(0)", () =>
            {
                var pt = beam.GetPointAtEnd(0);
                return $"({pt.x:F2}, {pt.y:F2}, {pt.z:F2})";
            });

            // Comprimento
            Try(sw, "SysLength", () => $"{beam.SysLength:F2} mm");
            // Both length sources are written one after the other. The mm label comes only from
            // the format string, and no unit conversion is done.
            Try(sw, "GetLength()", () => $"{beam.GetLength():F2} mm");

            // Perfil
            Try(sw, "ProfSectionName", () => $"\"{beam.ProfSectionName}\"");
            Try(sw, "ProfSectionType", () => $"\"{beam.ProfSectionType}\"");

            // CS completo
            Try(sw, "PhysCSMid", () =>
            {
                var cs = beam.PhysCSMid;
                return $"Type={cs.GetType().Name}, ToString={cs}";
            });
            Try(sw, "PhysCSStart", () =>
            {
                // PhysCSStart is read by reflection on the runtime type, so a Beam subtype without
                // it yields (property não existe) instead of an error.
                var prop = beam.GetType().GetProperty("PhysCSStart");
                if (prop == null) return "(property não existe)";
                var val = prop.GetValue(beam);
                return $"{val}";
            });

            // Geometria BeamProfile se disponível
            Try(sw, "GetProfType()", () =>
            {
                // Only a public instance GetProfType with no parameters is invoked, and its result
                // is written through ToString.
                var m = beam.GetType().GetMethod("GetProfType",
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance,
                    null, Type.EmptyTypes, null);
                if (m == null) return "(método não existe)";
                return $"{m.Invoke(beam, null)}";
            });
        }

        private void ProbePlate(PlateBase plate, StreamWriter sw)
        {
            sw.WriteLine("\n  --- PLATE: Geometria AS ---");

            Try(sw, "Thickness", () => $"{plate.Thickness:F2} mm");
            Try(sw, "Width",     () => $"{plate.Width:F2} mm");

            // Centrepoint se existir
            Try(sw, "CenterPoint", () =>
            {
                // CenterPoint and CS are also looked up by reflection, so a missing property is
                // reported as text. An ambiguous lookup throws, and Try records the error.
                var prop = plate.GetType().GetProperty("CenterPoint");
                if (prop == null) return "(property não existe — tentar GetCenterPoint())";
                var val = prop.GetValue(plate);
                return $"{val}";
            });

            // CS da placa
            Try(sw, "CS", () =>
            {
                var prop = plate.GetType().GetProperty("CS");
                if (prop == null) return "(property não existe)";
                var val = prop.GetValue(plate);
                return $"Type={val?.GetType().Name}, Value={val}";
            });

            // Todos os pontos de contorno (GetBaseContourPolygon)
            Try(sw, "GetBaseContourPolygon(0)", () =>
            {
                // The int overload is tried first, with argument 0. Only when it is missing is a
                // parameterless GetBaseContourPolygon looked up, and either result goes through
                // FormatContour.
                var m = plate.GetType().GetMethod("GetBaseContourPolygon",
                    new[] { typeof(int) });
                if (m == null)
                {
                    // Sem parâmetro
                    m = plate.GetType().GetMethod("GetBaseContourPolygon", Type.EmptyTypes);
                    if (m == null) return "(método não encontrado)";
                    var res0 = m.Invoke(plate, null);
                    return FormatContour(res0);
                }
                var res = m.Invoke(plate, new object[] { 0 });
                return FormatContour(res);
            });

            // Área
            Try(sw, "GetArea()", () => $"{plate.GetArea():F2} mm² = {plate.GetArea() / 1e6:F6} m²");
        }

        private void ProbeBolt(ScrewBoltPattern bolt, StreamWriter sw)
        {
            sw.WriteLine("\n  --- BOLT: Geometria AS ---");

            Try(sw, "ScrewDiameter", () => $"{bolt.ScrewDiameter:F2} mm");
            Try(sw, "ScrewLength",   () => $"{bolt.ScrewLength:F2} mm");
            Try(sw, "NumberOfScrews",() => $"{bolt.NumberOfScrews}");

            // Posições de cada furo
            Try(sw, "GetHolePositions()", () =>
            {
                // GetMethod by name alone throws AmbiguousMatchException when several overloads
                // exist, and Try turns that into an ERRO line.
                var m = bolt.GetType().GetMethod("GetHolePositions",
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                if (m == null) return "(método não encontrado)";
                var pars = m.GetParameters();
                // A method that needs arguments is not invoked. Its parameter type names are
                // listed instead, for example (requer 1 parâmetro(s): Int32).
                if (pars.Length != 0) return $"(requer {pars.Length} parâmetro(s): {string.Join(", ", pars.Select(p => p.ParameterType.Name))})";
                var res = m.Invoke(bolt, null);
                return FormatContour(res);
            });
        }

        // ─────────────────────────────────────────────────────────────────────────
        // Entidade ACAD — geometria real
        // ─────────────────────────────────────────────────────────────────────────

        private void ProbeAcadRepr(FilerObject fo, AcadDatabase acadDb, StreamWriter sw)
        {
            sw.WriteLine("\n  --- REPRESENTAÇÃO AUTOCAD ---");

            Autodesk.AdvanceSteel.CADLink.Database.ObjectId reprId;
            try
            {
                // If GetReprId throws or returns a null id, this probe ends early with one report
                // line, and the reflection probe still runs afterwards.
                reprId = DatabaseManager.GetReprId(fo);
                sw.WriteLine($"  GetReprId OK: {reprId}");
            }
            catch (System.Exception ex)
            {
                sw.WriteLine($"  ✗ GetReprId FALHOU: {ex.Message}");
                return;
            }

            if (reprId.IsNull())
            {
                sw.WriteLine("  ✗ reprId é Null/inválido");
                return;
            }

            try
            {
                using var tr = acadDb.TransactionManager.StartTransaction();
                // The Advance Steel id is turned into an AutoCAD ObjectId through AsOldId so it
                // can be opened in the AutoCAD transaction.
                var oId = new AcadObjectId(reprId.AsOldId());
                // The object is opened for read only. The transaction is disposed by the using
                // declaration when the try block ends.
                var dbObj = tr.GetObject(oId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);

                sw.WriteLine($"  ACAD DBObject type: {dbObj.GetType().FullName}");
                sw.WriteLine($"  ACAD Handle       : {dbObj.Handle}");
                sw.WriteLine($"  IsErased          : {dbObj.IsErased}");

                // Verificar se é AcDbEntity (pode ter geometria)
                if (dbObj is AcadEntity acadEntity)
                {
                    sw.WriteLine($"  Layer       : {acadEntity.Layer}");
                    sw.WriteLine($"  Visible     : {acadEntity.Visible}");

                    // BoundingBox via GeometricExtents
                    try
                    {
                        // GeometricExtents can throw for entities that have no extents. It has its
                        // own try, so the Solid3d, proxy and block checks still run after a
                        // failure.
                        var bbox = acadEntity.GeometricExtents;
                        sw.WriteLine($"  BBox Min    : ({bbox.MinPoint.X:F2}, {bbox.MinPoint.Y:F2}, {bbox.MinPoint.Z:F2})");
                        sw.WriteLine($"  BBox Max    : ({bbox.MaxPoint.X:F2}, {bbox.MaxPoint.Y:F2}, {bbox.MaxPoint.Z:F2})");
                        // Each size is max minus min on one axis. For example, min (0, 0, 0) and
                        // max (6000, 200, 400) give 6000.00 × 200.00 × 400.00.
                        double dx = bbox.MaxPoint.X - bbox.MinPoint.X;
                        double dy = bbox.MaxPoint.Y - bbox.MinPoint.Y;
                        double dz = bbox.MaxPoint.Z - bbox.MinPoint.Z;
                        sw.WriteLine($"  BBox Size   : ({dx:F2} × {dy:F2} × {dz:F2}) mm");
                    }
                    catch (System.Exception boxEx)
                    {
                        sw.WriteLine($"  BBox ERRO   : {boxEx.Message}");
                    }

                    // Para entidades do tipo 3D Solid — verificar propriedades de solido
                    if (dbObj is AcadSolid3d solid)
                    {
                        sw.WriteLine($"  ★ É Solid3d — geometria real acessível!");
                        // The label carries its own leading spaces, so with Try's prefix this line
                        // is indented further than the others.
                        Try(sw, "  MassProperties.Volume", () =>
                        {
                            var mp = solid.MassProperties;
                            return $"Volume={mp.Volume:F2}";
                        });
                    }
                    else if (dbObj is ProxyEntity proxy)
                    {
                        sw.WriteLine($"  ⚠ É ProxyEntity — geometria via proxy (limitada)");
                        sw.WriteLine($"    OriginalClassName: {proxy.OriginalClassName}");
                    }
                    else if (dbObj is BlockReference blkRef)
                    {
                        sw.WriteLine($"  ⚠ É BlockReference");
                        sw.WriteLine($"    BlockName: {blkRef.Name}");
                    }
                    else
                    {
                        sw.WriteLine($"  ⚠ Tipo não esperado: {dbObj.GetType().Name}");
                    }
                }
                else
                {
                    sw.WriteLine($"  ⚠ Não é Entity: {dbObj.GetType().Name}");
                }

                tr.Commit();
            }
            catch (System.Exception ex)
            {
                // Any failure while opening or reading the AutoCAD object writes the message and
                // stack trace. The transaction is then disposed without a commit.
                sw.WriteLine($"  ✗ ERRO ao abrir entidade ACAD: {ex.Message}");
                sw.WriteLine($"    Stack: {ex.StackTrace}");
            }
        }

        // ─────────────────────────────────────────────────────────────────────────
        // Reflexão em métodos de geometria
        // ─────────────────────────────────────────────────────────────────────────

        private void ProbeGeometryMethods(FilerObject fo, StreamWriter sw)
        {
            sw.WriteLine("\n  --- MÉTODOS DE GEOMETRIA (reflexão) ---");
            // Keywords match as case-insensitive substrings, so GetPointAtStart matches Point and
            // ProfSectionName matches Section.
            var type = fo.GetType();

            // Keywords de interesse geométrico
            var keywords = new[] { "Point", "Contour", "Polygon", "Outline", "Coord",
                                   "Matrix", "Profile", "Section", "Axis", "Solid", "Geom" };

            // This list holds every matching public method, with or without
            // parameters; IsSpecialName drops property accessors and operators.
            var methods = type.GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
                .Where(m => !m.IsSpecialName &&
                            keywords.Any(k => m.Name.IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0))
                .OrderBy(m => m.Name)
                .ToList();

            // Properties use the same keyword test but no IsSpecialName filter. Indexed ones are
            // listed but not read.
            var props = type.GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
                .Where(p => keywords.Any(k => p.Name.IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0))
                .OrderBy(p => p.Name)
                .ToList();

            if (props.Count == 0 && methods.Count == 0)
            {
                sw.WriteLine("  (nenhum método/propriedade de geometria encontrado)");
                return;
            }

            foreach (var p in props)
            {
                string label = $"  [prop] {p.Name}: {p.PropertyType.Name}";
                try
                {
                    // GetValue with no index arguments cannot read an indexed property, so such
                    // properties are only named.
                    if (p.GetIndexParameters().Length == 0)
                    {
                        var val = p.GetValue(fo);
                        sw.WriteLine($"{label} = {FormatValue(val)}");
                    }
                    else
                    {
                        sw.WriteLine($"{label} (indexed — skip)");
                    }
                }
                catch (System.Exception ex)
                {
                    sw.WriteLine($"{label} → ERRO: {ex.InnerException?.Message ?? ex.Message}");
                }
            }

            foreach (var m in methods)
            {
                var pars = m.GetParameters();
                string pStr = string.Join(", ", pars.Select(p => $"{p.ParameterType.Name} {p.Name}"));
                string label = $"  [method] {m.Name}({pStr}): {m.ReturnType.Name}";

                // Only parameterless methods with a return value are invoked. Void and
                // parameterised methods are listed with the parametrizado note and are never
                // called.
                if (pars.Length == 0 && m.ReturnType != typeof(void))
                {
                    try
                    {
                        var val = m.Invoke(fo, null);
                        sw.WriteLine($"{label} = {FormatValue(val)}");
                    }
                    catch (System.Exception ex)
                    {
                        sw.WriteLine($"{label} → ERRO: {ex.InnerException?.Message ?? ex.Message}");
                    }
                }
                else
                {
                    sw.WriteLine($"{label} (parametrizado — listar apenas)");
                }
            }
        }

        // ─────────────────────────────────────────────────────────────────────────
        // Utilitários
        // ─────────────────────────────────────────────────────────────────────────

        private void Try(StreamWriter sw, string label, Func<string> action)
        {
            // The value is computed inside the try, so any exception, including one from a
            // reflection lookup, becomes an ERRO line. InnerException is preferred because Invoke
            // wraps exceptions thrown by the target.
            try   { sw.WriteLine($"  {label} = {action()}"); }
            catch (System.Exception ex) { sw.WriteLine($"  {label} → ERRO: {ex.InnerException?.Message ?? ex.Message}"); }
        }

        private string FormatContour(object? val)
        {
            if (val == null) return "(null)";
            // At most ten items are shown, and the count in the prefix is of collected entries. A
            // list longer than ten reads [11 items], with the "..." marker counted, while a list
            // of exactly ten reads [10 items].
            if (val is IEnumerable enumerable && val is not string)
            {
                var items = new List<string>();
                foreach (var item in enumerable) { if (items.Count >= 10) { items.Add("..."); break; } items.Add(item?.ToString() ?? "(null)"); }
                return $"[{items.Count} items]: {string.Join(", ", items)}";
            }
            return val.ToString() ?? "(null)";
        }

        private string FormatValue(object? val)
        {
            // Strings and doubles are formatted here. Everything else, booleans included, goes to
            // FormatContour, so a bool shows as True or False and not in upper case.
            if (val == null) return "(null)";
            if (val is string s) return string.IsNullOrEmpty(s) ? "(vazio)" : $"\"{s}\"";
            if (val is double d) return d.ToString("G6");
            return FormatContour(val);
        }
    }
}
