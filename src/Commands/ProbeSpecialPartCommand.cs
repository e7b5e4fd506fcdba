/*
 * Prints to the command line what can be read from an Advance Steel SpecialPart picked by the
 * user. It maps the AutoCAD entity to its Advance Steel object, then reads a fixed list of named
 * properties and calls every parameterless public "Get…" method that passes a name filter. After
 * that it prints the entity's extension-dictionary Xrecords, its XData and the types of its
 * persistent reactors. Reflection and value formatting are done by helpers at the bottom, and
 * every section catches its own errors so the later sections still run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AdvanceSteel.CADAccess;
using Autodesk.AdvanceSteel.Modelling;
using Autodesk.AdvanceSteel.ConstructionTypes;
using Transaction = Autodesk.AutoCAD.DatabaseServices.Transaction;

namespace RalviLia.Commands
{
    public class ProbeSpecialPartCommand
    {
        [CommandMethod("STEELXPROBESPECIAL", CommandFlags.Modal)]
        public void Run()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;
            Editor ed = doc.Editor;

            ed.WriteMessage("\n=== RalviLia: Probe SpecialPart (JFactor / Relatório) ===\n");

            PromptEntityOptions peo = new PromptEntityOptions("\nSeleciona o SpecialPart: ");
            PromptEntityResult per = ed.GetEntity(peo);
            if (per.Status != PromptStatus.OK) return;

            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                Entity entity = tr.GetObject(per.ObjectId, OpenMode.ForRead) as Entity;
                if (entity == null)
                {
                    ed.WriteMessage("\nEntidade não é válida.");
                    return;
                }
                ed.WriteMessage($"\nEntidade: {entity.GetType().Name}");

                // GetFiler returns the Advance Steel object behind the AutoCAD entity. A pick that
                // has no such object, or one that is not a SpecialPart, ends the command below.
                FilerObject fo = AcadEntityLink.GetFiler(entity);

                if (!(fo is SpecialPart sp))
                {
                    ed.WriteMessage("\nNão é um SpecialPart.");
                    return;
                }

                ed.WriteMessage("\nClasse: " + fo.GetType().FullName);

                // --- Propriedades promovidas ---
                ed.WriteMessage("\n\n--- Propriedades promovidas ---");
                // Each name is looked up by reflection, so a name the runtime type lacks prints
                // "(não existe)" instead of failing.
                foreach (string propName in new[] { "GenPartNum", "ItemPartNum", "ItemList", "ItemComments",
                    "ModOn", "Material", "ItemType", "JobNum", "OtherNum" })
                {
                    try
                    {
                        PropertyInfo pi = FindProp(sp.GetType(), propName);
                        ed.WriteMessage($"\n  {propName} = " + (pi != null ? FormatValue(pi.GetValue(sp)) : "(não existe)"));
                    }
                    catch (System.Exception ex)
                    {
                        // PropertyInfo.GetValue wraps a getter's exception, so the inner message
                        // is the one from the part itself.
                        ed.WriteMessage($"\n  {propName} → ERRO: {ex.InnerException?.Message ?? ex.Message}");
                    }
                }

                // --- ACIS properties ---
                ed.WriteMessage("\n\n--- ACIS properties ---");
                MethodInfo[] methods = sp.GetType().GetMethods(
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
                // This keeps public parameterless non-void methods whose names start with "Get".
                // It drops accessors and members declared on Object, and excludes GetType,
                // GetHashCode, GetEnumerator and any name containing ACIS, Feature or Unwind. The
                // rest are sorted by name.
                var getters = methods
                    .Where(m => !m.IsSpecialName
                        && m.GetParameters().Length == 0
                        && m.ReturnType != typeof(void)
                        && m.DeclaringType != typeof(object)
                        && m.Name.StartsWith("Get")
                        && m.Name != "GetType"
                        && m.Name != "GetHashCode"
                        && m.Name != "GetEnumerator"
                        && !m.Name.Contains("ACIS")
                        && !m.Name.Contains("Feature")
                        && !m.Name.Contains("Unwind"))
                    .OrderBy(m => m.Name)
                    .ToList();

                foreach (var m in getters)
                {
                    try
                    {
                        // Each getter is actually invoked on the part, and any getter that throws
                        // is left out of the listing with no message.
                        object val = m.Invoke(sp, null);
                        ed.WriteMessage($"\n  {m.Name} = {FormatValue(val)}");
                    }
                    catch { }
                }

                // --- Extension Dictionary ---
                ed.WriteMessage("\n\n--- Extension Dictionary ---");
                try
                {
                    // Each Xrecord's values are printed, and any other entry type shows only its
                    // type name.
                    ObjectId extDictId = entity.ExtensionDictionary;
                    if (!extDictId.IsNull)
                    {
                        DBDictionary extDict = (DBDictionary)tr.GetObject(extDictId, OpenMode.ForRead);
                        ed.WriteMessage($"\n  Entries: {extDict.Count}");
                        foreach (DBDictionaryEntry entry in extDict)
                        {
                            ed.WriteMessage($"\n  Key: \"{entry.Key}\"  ObjectId: {entry.Value}");
                            try
                            {
                                DBObject subObj = tr.GetObject(entry.Value, OpenMode.ForRead);
                                ed.WriteMessage($"    Type: {subObj.GetType().Name}");
                                if (subObj is Xrecord xr)
                                {
                                    ed.WriteMessage("    Xrecord:");
                                    if (xr.Data != null)
                                        foreach (TypedValue tv in xr.Data)
                                            ed.WriteMessage($"\n      Code={tv.TypeCode}  Value=\"{tv.Value}\"");
                                }
                            }
                            catch { }
                        }
                    }
                    else
                        ed.WriteMessage("\n  (não tem)");
                }
                catch { ed.WriteMessage("\n  ERRO"); }

                // --- XData ---
                ed.WriteMessage("\n\n--- XData ---");
                try
                {
                    // XData values are printed in buffer order with no grouping by application.
                    ResultBuffer rb = entity.XData;
                    if (rb != null)
                        foreach (TypedValue tv in rb)
                            ed.WriteMessage($"\n  Code={tv.TypeCode}  Value=\"{tv.Value}\"");
                    else
                        ed.WriteMessage("\n  (nenhum)");
                }
                catch { ed.WriteMessage("\n  ERRO"); }

                // --- Reactors ---
                ed.WriteMessage("\n\n--- Reactors ---");
                try
                {
                    var reactors = entity.GetPersistentReactorIds();
                    if (reactors != null && reactors.Count > 0)
                    {
                        ed.WriteMessage($"\n  Count: {reactors.Count}");
                        foreach (ObjectId rid in reactors)
                        {
                            try
                            {
                                DBObject rObj = tr.GetObject(rid, OpenMode.ForRead);
                                ed.WriteMessage($"\n  {rObj.GetType().Name}");
                            }
                            catch { }
                        }
                    }
                    else
                        ed.WriteMessage("\n  (nenhum)");
                }
                catch { ed.WriteMessage("\n  ERRO"); }

                // Every object was opened read-only, so the commit changes nothing in the drawing.
                tr.Commit();
            }
        }

        // ====== Helpers ======

        private static PropertyInfo FindProp(Type type, string name)
        {
            // Walks from the runtime type up through its base types with DeclaredOnly, so the most
            // derived declaration wins. This avoids the AmbiguousMatchException that a plain
            // lookup throws when a derived class redeclares the property. If the walk finds
            // nothing, the final lookup without DeclaredOnly gives the result.
            for (Type t = type; t != null; t = t.BaseType)
            {
                var p = t.GetProperty(name,
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public
                    | System.Reflection.BindingFlags.DeclaredOnly);
                if (p != null) return p;
            }
            return type.GetProperty(name,
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
        }

        /// <summary>
        /// Counts matches that do not overlap, because the search resumes after the whole match;
        /// for example "aa" occurs twice in "aaaa".
        /// </summary>
        private static int CountOccurrences(string text, string pattern)
        {
            int count = 0;
            int idx = 0;
            while ((idx = text.IndexOf(pattern, idx, StringComparison.Ordinal)) >= 0)
            {
                count++;
                idx += pattern.Length;
            }
            return count;
        }

        /// <summary>
        /// Turns a reflected value into a short display string. Doubles and floats use six
        /// significant digits, points and vectors use one decimal per axis, and enumerables are
        /// shown in brackets.
        /// </summary>
        private static string FormatValue(object v)
        {
            if (v == null) return "(null)";
            if (v is string s) return string.IsNullOrEmpty(s) ? "(vazio)" : $"\"{s}\"";
            if (v is bool b) return b ? "TRUE" : "FALSE";
            if (v is double d) return d.ToString("G6");
            if (v is float f) return f.ToString("G6");
            if (v is Point3d p) return $"({p.X:F1}, {p.Y:F1}, {p.Z:F1})";
            if (v is Vector3d v3) return $"({v3.X:F1}, {v3.Y:F1}, {v3.Z:F1})";
            if (v is System.Collections.IEnumerable ie && !(v is string))
            {
                var parts = new System.Collections.Generic.List<string>();
                var en = ie.GetEnumerator();
                try
                {
                    while (en.MoveNext())
                    {
                        // At most ten items are listed. When an eleventh exists, "..." is added
                        // and the enumeration stops, so twelve items print as ten plus "...".
                        if (parts.Count >= 10) { parts.Add("..."); break; }
                        parts.Add(en.Current?.ToString() ?? "(null)");
                    }
                }
                finally
                {
                    (en as IDisposable)?.Dispose();
                }
                return "[" + string.Join(", ", parts) + "]";
            }
            // This is the fallback for any type not matched above, including numbers other than
            // double or float.
            return v.ToString() ?? "(null)";
        }
    }
}
