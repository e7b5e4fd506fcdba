/*
 * Registers STEELXPROBECONN, a diagnostic that dumps the selected Advance Steel objects to a UTF-8
 * text file in the temp folder and then opens that file through the shell. Run opens each selected
 * id as a FilerObject and hands it to DumpObject. DumpObject lists the readable public properties
 * and then invokes each public, parameterless, non-void method that the Blacklist does not
 * exclude. Any result that is an ObjectId collection is expanded into type:handle pairs, up to a
 * size cap. TryCallMethod and DumpCcoStructure write the same kind of lines for one named method
 * or for a nested object.
 */
using System;
using Autodesk.AdvanceSteel.CADAccess;
using Autodesk.AdvanceSteel.CADLink.Database;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using System.Linq;
using Autodesk.AutoCAD.Runtime;
using System.IO;
using System.Reflection;
using Exception = System.Exception;

namespace RalviLia.Commands;

public class ProbeConnCommand
{
    [CommandMethod("STEELXPROBECONN")]
    public void Run()
    {
        Document doc = Application.DocumentManager.MdiActiveDocument;
        Editor ed = doc.Editor;

        ed.WriteMessage("\n=== RalviLia: Probe Connection ===\n");
        ed.WriteMessage("\nSeleciona os objetos da conexão: ");
        var ids = UserInteraction.SelectObjects();
        // A cancelled or empty selection ends the command before any file is created.
        if (ids == null || ids.Count == 0) return;

        // The file name is fixed and the writer below does not append, so each run overwrites the
        // previous dump.
        string dumpPath = Path.Combine(Path.GetTempPath(), "ralvilia_conn.txt");

        using (StreamWriter sw = new StreamWriter(dumpPath, false, System.Text.Encoding.UTF8))
        {
            foreach (ObjectId id in ids)
            {
                FilerObject fo = DatabaseManager.Open(id);
                // Ids that do not open to a FilerObject are skipped without writing a header.
                if (fo == null) continue;
                sw.WriteLine($"===== {fo.GetType().Name} Handle={fo.Handle} =====");
                // DumpObject does not recurse, so a depth of 1 only decides whether anything is
                // written at all; the empty prefix means no indentation.
                DumpObject(sw, fo, "", 1);
                sw.WriteLine();
            }
        }

        ed.WriteMessage($"\nDump: {dumpPath}");
        // This runs after the using block, so the file has been flushed and closed before the
        // shell hands it to the default viewer.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
        {
            FileName = dumpPath, UseShellExecute = true
        });
    }

    /// <summary>
    /// These method names are excluded by DumpObject even when they pass its parameterless,
    /// non-void filter. The set ignores case, so "delete" is excluded just like "Delete".
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<string> Blacklist = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
    {
        "CreateACIS", "DelAllFeatures", "WriteToDb", "GetFilerObject", "GetUnwindedBeam",
        "AdjustGeometryToWorkingPlanes", "EmptyWorkingPlaneLinkInfo", "UpdateYourselfAsConnectionMeans",
        "ExportToACIS", "Delete", "Erase", "Dispose", "Finalize", "MemberwiseClone"
    };

    private void DumpObject(StreamWriter sw, object obj, string prefix, int maxDepth)
    {
        // A null object or a depth of zero or less writes nothing, not even the heading.
        if (obj == null || maxDepth <= 0) return;
        var type = obj.GetType();
        sw.WriteLine($"{prefix} PROPRIEDADES de {type.Name}:");

        // Members are sorted by name, so dumps of the same type always list them in the same
        // order.
        foreach (var p in type.GetProperties(BindingFlags.Instance | BindingFlags.Public)
                              .OrderBy(x => x.Name))
        {
            if (p.CanRead && p.GetIndexParameters().Length == 0)
            {
                try
                {
                    var val = p.GetValue(obj);
                    // The generic FormatValue text is the default. It is replaced below for
                    // ObjectId lists and FilerObject lists by a count and, for up to 30 items,
                    // their contents.
                    var formatted = FormatValue(val);
                    if (val is System.Collections.Generic.List<ObjectId> oidList)
                    {
                        formatted = $"List<ObjectId>[{oidList.Count}]";
                        // For example, a List<ObjectId> of 12 prints "List<ObjectId>[12] → ["
                        // followed by 12 type:handle pairs, while 31 or more prints only the
                        // count. An id whose Open throws becomes "?", and one that opens to null
                        // gives ":".
                        if (oidList.Count <= 30)
                        {
                            var objInfo = new System.Collections.Generic.List<string>();
                            foreach (var oid in oidList)
                            {
                                try { 
                                    var fo = DatabaseManager.Open(oid);
                                    objInfo.Add($"{fo?.GetType().Name}:{fo?.Handle}");
                                } catch { objInfo.Add("?"); }
                            }
                            formatted += " → [" + string.Join(", ", objInfo) + "]";
                        }
                    }
                    else if (val is System.Collections.IList list && val.GetType().IsGenericType && typeof(FilerObject).IsAssignableFrom(val.GetType().GetGenericArguments()[0]))
                    {
                        formatted = $"{val.GetType().GetGenericArguments()[0].Name}List[{list.Count}]";
                        if (list.Count <= 30)
                        {
                            var objInfo = new System.Collections.Generic.List<string>();
                            foreach (var item in list)
                            {
                                if (item is FilerObject adsItem)
                                {
                                    // A Handle getter that throws still leaves the type name
                                    // followed by ":?", so the item count in the text stays right.
                                    try { objInfo.Add($"{adsItem.GetType().Name}:{adsItem.Handle}"); }
                                    catch { objInfo.Add($"{adsItem.GetType().Name}:?"); }
                                }
                                else
                                {
                                    objInfo.Add(item?.GetType().Name ?? "null");
                                }
                            }
                            formatted += " → [" + string.Join(", ", objInfo) + "]";
                        }
                    }

                    sw.WriteLine($"{prefix}   {p.Name} = {formatted}");
                }
                catch (Exception ex)
                {
                    // The inner exception carries the getter's own message when reflection has
                    // wrapped it.
                    sw.WriteLine($"{prefix}   {p.Name} — ERRO: {ex.InnerException?.Message ?? ex.Message}");
                }
            }
        }

        sw.WriteLine($"{prefix} MÉTODOS sem parâmetro de {type.Name}:");
        // Every method that passes this filter is actually invoked on the live object, so adding
        // its name to Blacklist is what stops a call. The excluded cases are methods with
        // parameters, void methods, accessors and other special names, and the three Object
        // members listed. ToList builds the whole list before the first Invoke.
        foreach (var m in type.GetMethods(BindingFlags.Instance | BindingFlags.Public)
                              .Where(m => m.GetParameters().Length == 0 && m.ReturnType != typeof(void) && !m.IsSpecialName && !Blacklist.Contains(m.Name) && m.Name != "GetType" && m.Name != "ToString" && m.Name != "GetHashCode")
                              .OrderBy(m => m.Name)
                              .ToList())
        {
            try
            {
                var val = m.Invoke(obj, null);
                var formatted = FormatValue(val);

                // Arrays, List<ObjectId> and other IEnumerable<ObjectId> values are tested in that
                // order, with a cap of 20 rather than 30. A List<ObjectId> is also an
                // IEnumerable<ObjectId>, so the list branch must come before the general one to
                // keep its label.
                if (val is ObjectId[] arr)
                {
                    formatted = $"ObjectId[{arr.Length}]";
                    if (arr.Length <= 20)
                    {
                        var objInfo = new System.Collections.Generic.List<string>();
                        foreach (var oid in arr)
                        {
                            try { 
                                var fo = DatabaseManager.Open(oid);
                                objInfo.Add($"{fo?.GetType().Name}:{fo?.Handle}");
                            } catch { objInfo.Add("?"); }
                        }
                        formatted += " → [" + string.Join(", ", objInfo) + "]";
                    }
                }
                else if (val is System.Collections.Generic.List<ObjectId> list)
                {
                    formatted = $"List<ObjectId>[{list.Count}]";
                    if (list.Count <= 20)
                    {
                        var objInfo = new System.Collections.Generic.List<string>();
                        foreach (var oid in list)
                        {
                            try { 
                                var fo = DatabaseManager.Open(oid);
                                objInfo.Add($"{fo?.GetType().Name}:{fo?.Handle}");
                            } catch { objInfo.Add("?"); }
                        }
                        formatted += " → [" + string.Join(", ", objInfo) + "]";
                    }
                }
                else if (val is System.Collections.Generic.IEnumerable<ObjectId> seq)
                {
                    // The sequence is copied once, so the count and the loop both use the same
                    // single enumeration.
                    var seqList = seq.ToList();
                    formatted = $"IEnumerable<ObjectId>[{seqList.Count}]";
                    if (seqList.Count <= 20)
                    {
                        var objInfo = new System.Collections.Generic.List<string>();
                        foreach (var oid in seqList)
                        {
                            try { 
                                var fo = DatabaseManager.Open(oid);
                                objInfo.Add($"{fo?.GetType().Name}:{fo?.Handle}");
                            } catch { objInfo.Add("?"); }
                        }
                        formatted += " → [" + string.Join(", ", objInfo) + "]";
                    }
                }

                sw.WriteLine($"{prefix}   {m.Name}() = {formatted}");
            }
            catch (Exception ex)
            {
                sw.WriteLine($"{prefix}   {m.Name}() — ERRO: {ex.InnerException?.Message ?? ex.Message}");
            }
        }
    }

    /// <summary>
    /// Looks up a parameterless method by exact name, public or not; Type.EmptyTypes selects the
    /// overload that takes no arguments. A missing method writes "não existe". An ObjectId[] or
    /// List&lt;ObjectId&gt; result is followed by one line per opened id, and ids that fail to open
    /// are skipped without any output.
    /// </summary>
    private void TryCallMethod(StreamWriter sw, object obj, string methodName, string prefix)
    {
        var m = obj.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
        if (m == null)
        {
            sw.WriteLine($"{prefix}{methodName}() — não existe");
            return;
        }

        try
        {
            var result = m.Invoke(obj, null);
            sw.WriteLine($"{prefix}{methodName}() = {FormatValue(result)}");

            // Listar elementos se for array ou lista de ObjectId
            if (result is Autodesk.AdvanceSteel.CADLink.Database.ObjectId[] arr)
            {
                // At most 20 ids are listed, whatever the size: an array of 50 prints its first 20
                // and no count.
                foreach (var oid in arr.Take(20))
                {
                    try
                    {
                        var fo = DatabaseManager.Open(oid);
                        sw.WriteLine($"{prefix}  → {fo?.GetType().Name} Handle={fo?.Handle}");
                    }
                    catch { }
                }
            }
            else if (result is System.Collections.Generic.List<Autodesk.AdvanceSteel.CADLink.Database.ObjectId> list)
            {
                foreach (var oid in list.Take(20))
                {
                    try
                    {
                        var fo = DatabaseManager.Open(oid);
                        sw.WriteLine($"{prefix}  → {fo?.GetType().Name} Handle={fo?.Handle}");
                    }
                    catch { }
                }
            }
        }
        catch (Exception ex)
        {
            sw.WriteLine($"{prefix}{methodName}() — ERRO: {ex.InnerException?.Message ?? ex.Message}");
        }
    }

    /// <summary>
    /// Writes every readable, non-indexed property of the given object. A single ObjectId, a
    /// FilerObject, or a List&lt;ObjectId&gt; of up to 20 items is resolved to type and handle. The
    /// method then lists the signatures of the public instance methods declared on the type,
    /// without invoking any of them.
    /// </summary>
    private void DumpCcoStructure(StreamWriter sw, object cco, string prefix)
    {
        if (cco == null) return;
        var type = cco.GetType();

        foreach (var p in type.GetProperties(BindingFlags.Instance | BindingFlags.Public)
                              .OrderBy(x => x.Name))
        {
            if (!p.CanRead || p.GetIndexParameters().Length > 0) continue;
            try
            {
                var val = p.GetValue(cco);

                // Resolve ObjectIds to readable info
                var formatted = FormatValue(val);
                // If Open throws, the FormatValue text (the type's full name) is kept.
                if (val is Autodesk.AdvanceSteel.CADLink.Database.ObjectId oid)
                {
                    try
                    {
                        var fo = DatabaseManager.Open(oid);
                        formatted = $"ObjectId → {fo?.GetType().Name}:{fo?.Handle}";
                    }
                    catch { }
                }
                else if (val is FilerObject filer)
                {
                    try
                    {
                        formatted = $"{filer.GetType().Name} Handle={filer.Handle}";
                    }
                    catch { }
                }
                else if (val is System.Collections.Generic.List<Autodesk.AdvanceSteel.CADLink.Database.ObjectId> list && list.Count <= 20)
                {
                    var objInfo = new System.Collections.Generic.List<string>();
                    foreach (var o in list)
                    {
                        try
                        {
                            var fo = DatabaseManager.Open(o);
                            objInfo.Add($"{fo?.GetType().Name}:{fo?.Handle}");
                        }
                        catch { objInfo.Add("?"); }
                    }
                    formatted = $"List<ObjectId>[{list.Count}] → [{string.Join(", ", objInfo)}]";
                }

                sw.WriteLine($"{prefix} {p.Name} = {formatted}");
                // Flushing after each property puts the lines written so far into the file before
                // the next getter runs.
                sw.Flush();
            }
            catch (Exception ex)
            {
                sw.WriteLine($"{prefix} {p.Name} — ERRO: {ex.InnerException?.Message ?? ex.Message}");
            }
        }

        // Declared public methods (listed, not invoked)
        sw.WriteLine($"{prefix} --- Métodos disponíveis (não chamados) ---");
        // DeclaredOnly leaves out inherited methods, and IsSpecialName drops property and event
        // accessors.
        foreach (var m in type.GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.Instance)
                              .Where(m => !m.IsSpecialName)
                              .OrderBy(m => m.Name)
                              .ToList())
        {
            // Types are shown by their short Name. For example, a method Foo(int n) returning
            // nothing is written as "Void Foo(Int32 n)".
            var paramStr = string.Join(", ", m.GetParameters().Select(p => p.ParameterType.Name + " " + p.Name));
            sw.WriteLine($"{prefix}   {m.ReturnType.Name} {m.Name}({paramStr})");
        }
        sw.Flush();
    }

    /// <summary>
    /// Finds an instance property by exact name, public or not, and returns null when there is
    /// none.
    /// </summary>
    private static PropertyInfo? FindProperty(Type type, string name)
    {
        return type.GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
    }

    /// <summary>
    /// Unlike the version in ProbeAllCommand, this one does not expand collections or call ToString
    /// on arbitrary objects. Anything other than a string, bool, double, float, int, long or enum
    /// prints as its full type name, which is why the callers replace ObjectId collections
    /// themselves.
    /// </summary>
    private static string FormatValue(object? val)
    {
        if (val == null) return "(null)";
        if (val is string s) return string.IsNullOrEmpty(s) ? "(vazio)" : $"\"{s}\"";
        if (val is bool b) return b ? "TRUE" : "FALSE";
        if (val is double d) return d.ToString("G");
        if (val is float f) return f.ToString("G");
        if (val is int i) return i.ToString();
        if (val is long l) return l.ToString();
        if (val is Enum e) return e.ToString();
        // ToString is used only when the type has no FullName.
        return val.GetType().FullName ?? val.ToString();
    }
}
