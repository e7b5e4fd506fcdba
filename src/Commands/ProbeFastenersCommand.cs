/*
 * Writes a text report about the fasteners the user selects in an Advance Steel model. It first
 * opens every model object and collects the handles of those that IsStructuralFO accepts. Then,
 * for each selected object, it writes the type, handle and AssemblyLocation, and calls
 * GetConnectedParts and GetBackingParts by reflection through TryAlternativeConnectionMethod.
 * Parts returned by those calls are checked against the structural handle set, and the matches are
 * gathered per fastener without repeats. The report overwrites a fixed file in the temp folder and
 * is then opened with the shell's default program for that file.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Autodesk.AdvanceSteel.CADAccess;
using Autodesk.AdvanceSteel.ConstructionTypes;
using Autodesk.AutoCAD.Runtime;

namespace RalviLia.Commands
{
    public class ProbeFastenersCommand
    {
        /// <summary>
        /// Runs as a modal AutoCAD command. The whole-model structural scan happens before the
        /// selection prompt, so it runs even when the user then cancels the selection.
        /// </summary>
        [CommandMethod("STEELXPROBEFASTENERS", CommandFlags.Modal)]
        public void Run()
        {
            var ed = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument.Editor;

            ed.WriteMessage("\n=== RalviLia: Probe Fasteners ===\n");

            // Estruturais do modelo inteiro, para marcar as peças ligadas por cada fastener
            var structuralHandles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The filter gets AcceptAllFirst and no further class rules, so IsStructuralFO decides
            // object by object which parts count as structural.
            ClassTypeFilter filter = new ClassTypeFilter();
            filter.AcceptAllFirst();
            DatabaseManager.GetModelObjectIds(out Autodesk.AdvanceSteel.CADLink.Database.ObjectId[] allIds, filter);
            // A null id array is replaced by an empty one, so a model with no objects gives an
            // empty handle set and a count of 0 in the report.
            foreach (var id in allIds ?? new Autodesk.AdvanceSteel.CADLink.Database.ObjectId[0])
            {
                try
                {
                    // Each object is opened and tested inside its own try with an empty catch, so
                    // an object that fails is skipped and the scan goes on. Handles are stored as
                    // strings and compared case-insensitively, which is the same form
                    // TryAlternativeConnectionMethod looks up.
                    FilerObject fo = DatabaseManager.Open(id);
                    if (fo != null && IsStructuralFO(fo))
                        structuralHandles.Add(fo.Handle.ToString());
                }
                catch { }
            }

            ed.WriteMessage("\nSeleciona os fasteners: ");
            var ids = UserInteraction.SelectObjects();
            if (ids == null || ids.Count == 0) return;

            // The report path is fixed and the writer opens with append set to false, so each run
            // replaces the previous report.
            string dumpPath = Path.Combine(Path.GetTempPath(), "ralvilia_fasteners.txt");

            using (StreamWriter sw = new StreamWriter(dumpPath, false, System.Text.Encoding.UTF8))
            {
                sw.WriteLine($"Estruturais no modelo: {structuralHandles.Count}");
                foreach (var id in ids)
                {
                    // A selection entry that opens as null is skipped. Unlike the model scan
                    // above, this open is not wrapped in its own try.
                    FilerObject fo = DatabaseManager.Open(id);
                    if (fo == null) continue;
                    Type t = fo.GetType();
                    sw.WriteLine();
                    sw.WriteLine($"===== {t.Name} Handle={fo.Handle} =====");
                    // FindProp walks up the base types, so an AssemblyLocation declared on a
                    // parent class is still found. If no such property exists, the line reads (não
                    // existe) instead of failing.
                    var alp = FindProp(t, "AssemblyLocation");
                    sw.WriteLine($"  AssemblyLocation = {(alp != null ? FormatVal(alp.GetValue(fo)) : "(não existe)")}");

                    // Both calls below append to this one list, and a handle is added only if it
                    // is absent. A structural part returned by both GetConnectedParts and
                    // GetBackingParts is therefore listed once.
                    var connectedStructural = new List<string>();
                    TryAlternativeConnectionMethod(sw, fo, t, "GetConnectedParts", structuralHandles, connectedStructural);
                    TryAlternativeConnectionMethod(sw, fo, t, "GetBackingParts", structuralHandles, connectedStructural);
                    sw.WriteLine($"  Estruturais conectados: {connectedStructural.Count} [{string.Join(", ", connectedStructural)}]");
                }
            }

            ed.WriteMessage($"\nDump: {dumpPath}");
            // UseShellExecute lets a .txt path open in its associated program instead of being
            // started as an executable.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = dumpPath, UseShellExecute = true
            });
        }

        /// <summary>
        /// Tenta invocar um método de conexão alternativo (GetConnectedParts, GetBackingParts, etc.)
        /// e loga resultados. Sem filtro de categoria.
        /// </summary>
        private static void TryAlternativeConnectionMethod(
            StreamWriter sw,
            object conn,
            Type connType,
            string methodName,
            HashSet<string> structuralHandles,
            List<string> connectedStructural)
        {
            try
            {
                // Only a public instance overload with no parameters matches. When the type has no
                // such method, the call returns and writes nothing for that name.
                var m = connType.GetMethod(methodName,
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance,
                    null, Type.EmptyTypes, null);
                if (m == null) return;
                sw.WriteLine($"\n    Tentando {methodName}()...");
                // Invoke wraps exceptions thrown inside the target in a TargetInvocationException,
                // which is why the catch below prefers the InnerException message.
                var result = m.Invoke(conn, null);
                if (result == null) { sw.WriteLine("    = null"); return; }
                sw.WriteLine($"    = {result.GetType().Name}: {FormatVal(result)}");

                // Se for coleção de ObjectId, resolver handles e cruzar com structural
                if (result is IList list)
                {
                    foreach (var item in list)
                    {
                        if (item is Autodesk.AdvanceSteel.CADLink.Database.ObjectId oid)
                        {
                            // Each id opens in its own try, so one bad id does not stop the rest
                            // of the list.
                            try
                            {
                                var fo = Autodesk.AdvanceSteel.CADAccess.DatabaseManager.Open(oid);
                                if (fo != null)
                                {
                                    var h = fo.Handle.ToString();
                                    bool isSt = structuralHandles.Contains(h);
                                    sw.WriteLine($"      {fo.GetType().Name} handle={h} isStructural={isSt}");
                                    // The Contains check keeps each handle at most once in the
                                    // shared list, across both method names.
                                    if (isSt && !connectedStructural.Contains(h))
                                        connectedStructural.Add(h);
                                }
                            }
                            catch { }
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                sw.WriteLine($"    {methodName} ERRO: {ex.InnerException?.Message ?? ex.Message}");
            }
        }

        /// <summary>
        /// Identifica elementos estruturais (AtomicElement que não são fastener/connection secundário).
        /// Critério: AtomicElement que NÃO é fastener nem Connection.
        /// </summary>
        private static bool IsStructuralFO(FilerObject fo)
        {
            // Vigas/Colunas/Trusses directamente
            if (fo.IsKindOf(FilerObject.eObjectType.kBeam)) return true;
            if (fo.IsKindOf(FilerObject.eObjectType.kColumn)) return true;
            if (fo.IsKindOf(FilerObject.eObjectType.kTrussBase)) return true;

            // AtomicElement genérico que NÃO é fastener nem connection
            if (fo is AtomicElement &&
                !fo.IsKindOf(FilerObject.eObjectType.kFastener) &&
                !fo.IsKindOf(FilerObject.eObjectType.kConnectionPart) &&
                !fo.IsKindOf(FilerObject.eObjectType.kConnection))
            {
                return true;
            }
            // Objects that are not AtomicElement, and are not beams, columns or truss bases, end
            // here as non-structural.
            return false;
        }

        /// <summary>
        /// Traverses type hierarchy to find a property, including inherited ones.
        /// </summary>
        private static System.Reflection.PropertyInfo? FindProp(Type type, string name)
        {
            // Each type is searched with DeclaredOnly, from the runtime type upward, so the
            // most-derived declaration wins. This avoids the AmbiguousMatchException that a plain
            // GetProperty can raise when a subclass redeclares the name.
            for (var t = type; t != null; t = t.BaseType)
            {
                var p = t.GetProperty(name, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly);
                if (p != null) return p;
            }
            // This runs only when no type in the chain declares the name publicly, and its result,
            // possibly null, is returned as is.
            return type.GetProperty(name, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
        }

        /// <summary>Formats a value for dump output.</summary>
        private static string FormatVal(object? v)
        {
            // Strings are quoted and an empty one shows as (vazio), booleans are upper-cased, and
            // doubles get six significant digits, so 1234.5678 becomes 1234.57.
            if (v == null) return "(null)";
            if (v is string s) return string.IsNullOrEmpty(s) ? "(vazio)" : $"\"{s}\"";
            if (v is bool b) return b ? "TRUE" : "FALSE";
            if (v is double d) return d.ToString("G6");
            // Other enumerables show at most ten items followed by a "..." marker, so a 50-item
            // list prints its first ten entries and then "...".
            if (v is System.Collections.IEnumerable ie && v is not string)
            {
                var items = new List<string>();
                foreach (var item in ie) { if (items.Count >= 10) { items.Add("..."); break; } items.Add(item?.ToString() ?? "(null)"); }
                return $"[{string.Join(", ", items)}]";
            }
            return v.ToString() ?? "(null)";
        }
    }
}
