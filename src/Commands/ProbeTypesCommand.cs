/*
 * Surveys every 3DSOLID entity in the drawing to find which Advance Steel object types respond to
 * GetWeight and GetArea. Everything is written to one temp report, which is then opened. A first
 * pass takes the first entity that has an Advance Steel object and records its public method names
 * as a sample. A second pass calls GetWeight(0), GetWeight(1) and GetArea on every such object,
 * directly for a SpecialPart and by reflection for other types. Each result is counted in per-key
 * tallies that are printed, largest first, at the end.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AdvanceSteel.CADAccess;
using Autodesk.AdvanceSteel.Modelling;
using Autodesk.AdvanceSteel.ConstructionTypes;
using Autodesk.AdvanceSteel.DocumentManagement;
using Autodesk.AdvanceSteel.Connection;
using Document = Autodesk.AutoCAD.ApplicationServices.Document;
using Transaction = Autodesk.AutoCAD.DatabaseServices.Transaction;

namespace RalviLia.Commands
{
    public class ProbeTypesCommand
    {
        [CommandMethod("STEELXPROBETYPES", CommandFlags.Modal)]
        public void Run()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;
            Editor ed = doc.Editor;

            ed.WriteMessage("\n=== RalviLia: Which Part Types Have GetWeight/GetArea? ===\n");

            // These are tallies keyed by part label. A key can be counted in both withWeight and
            // withArea, and it goes into withoutWeight only when every call failed.
            Dictionary<string, int> withWeight = new Dictionary<string, int>();
            Dictionary<string, int> withoutWeight = new Dictionary<string, int>();
            Dictionary<string, int> withArea = new Dictionary<string, int>();
            Dictionary<string, int> other = new Dictionary<string, int>();
            int total = 0;

            using (Transaction tr = db.TransactionManager.StartTransaction())
            using (StreamWriter sw = new StreamWriter(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ralvilia_method_probe.txt"), false, System.Text.Encoding.UTF8))
            {
                // The filter keeps only entities whose DXF name is 3DSOLID, so any other Advance
                // Steel object type is never examined.
                TypedValue[] filter = { new TypedValue((int)DxfCode.Start, "3DSOLID") };
                SelectionFilter sf = new SelectionFilter(filter);
                PromptSelectionResult psr = ed.SelectAll(sf);

                // If nothing matches, the report file exists but is empty, and it is not opened.
                if (psr.Status != PromptStatus.OK)
                {
                    ed.WriteMessage("\nNenhuma entidade.");
                    tr.Commit();
                    return;
                }

                // Coleta métodos disponíveis nos objetos do modelo
                Dictionary<string, int> methodNames = new Dictionary<string, int>();
                foreach (SelectedObject so in psr.Value)
                {
                    Entity ent = tr.GetObject(so.ObjectId, OpenMode.ForRead) as Entity;
                    if (ent == null) continue;
                    FilerObject fo = AcadEntityLink.GetFiler(ent);
                    if (fo == null) continue;
                    // A name with several overloads is counted once per overload, but only the
                    // names are written.
                    foreach (MethodInfo mi in fo.GetType().GetMethods(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public))
                    {
                        if (!methodNames.ContainsKey(mi.Name)) methodNames[mi.Name] = 0;
                        methodNames[mi.Name]++;
                    }
                    // Only the first entity that has an Advance Steel object is sampled.
                    break; // só precisa de um exemplo
                }

                sw.WriteLine("=== Métodos disponíveis (amostra de um objeto) ===");
                sw.WriteLine(string.Join(", ", methodNames.Keys.OrderBy(k => k)));
                sw.WriteLine();

                // Agora varre TUDO e testa GetWeight, GetArea
                foreach (SelectedObject so in psr.Value)
                {
                    Entity ent = tr.GetObject(so.ObjectId, OpenMode.ForRead) as Entity;
                    if (ent == null) continue;
                    FilerObject fo = AcadEntityLink.GetFiler(ent);
                    if (fo == null) continue;
                    total++;

                    string typeName = fo.GetType().Name;
                    // A SpecialPart is keyed by its GenPartNum, so each part number gets its own
                    // tally line. Other objects are keyed by class name, and "?" stands in when
                    // the number cannot be read.
                    SpecialPart sp = fo as SpecialPart;
                    if (sp != null)
                    {
                        object pMark = null;
                        try { pMark = sp.GenPartNum; } catch { }
                        string key = "SpecialPart [" + (pMark?.ToString() ?? "?") + "]";

                        bool hasWeight = true, hasArea = true;
                        double w0 = 0, w1 = 0, area = 0;
                        // hasWeight becomes false if either weight call throws, and each failure
                        // is written to the report with its message.
                        try { w0 = sp.GetWeight(0); }
                        catch (System.Exception e0) { hasWeight = false; sw.WriteLine($"  {key} GetWeight(0) → {e0.Message}"); }
                        try { w1 = sp.GetWeight(1); }
                        catch (System.Exception e1) { hasWeight = false; sw.WriteLine($"  {key} GetWeight(1) → {e1.Message}"); }
                        try { area = sp.GetArea(); }
                        catch (System.Exception ea) { hasArea = false; sw.WriteLine($"  {key} GetArea() → {ea.Message}"); }

                        if (hasWeight) { if (!withWeight.ContainsKey(key)) withWeight[key] = 0; withWeight[key]++; }
                        if (hasArea) { if (!withArea.ContainsKey(key)) withArea[key] = 0; withArea[key]++; }
                        // A part ends up here only when both weight calls and the area call all
                        // failed.
                        if (!hasWeight && !hasArea) { if (!withoutWeight.ContainsKey(key)) withoutWeight[key] = 0; withoutWeight[key]++; }

                        // The division by 1000 treats the return as grams, matching the kg label;
                        // for example 12500 is printed as 12.5000 kg.
                        if (hasWeight || hasArea)
                            sw.WriteLine($"  {key} → w0={w0/1000:F4}kg  w1={w1/1000:F4}kg  area={area:F2}mm²");
                    }
                    else
                    {
                        string key = "(Part) " + typeName;
                        bool hasWeight = true, hasArea = true;
                        double w0 = 0, w1 = 0, area = 0;
                        // Reflection lets the same probe run on any part class that has a public
                        // GetWeight(int) or GetArea(). A class without them throws
                        // MissingMethodException, which lands in the failure branch.
                        try { w0 = InvokeDouble(fo, "GetWeight", 0); }
                        catch (System.Exception e0) { hasWeight = false; sw.WriteLine($"  {key} GetWeight(0) → {e0.Message}"); }
                        try { w1 = InvokeDouble(fo, "GetWeight", 1); }
                        catch (System.Exception e1) { hasWeight = false; sw.WriteLine($"  {key} GetWeight(1) → {e1.Message}"); }
                        try { area = InvokeDouble(fo, "GetArea"); }
                        catch (System.Exception ea) { hasArea = false; sw.WriteLine($"  {key} GetArea() → {ea.Message}"); }

                        if (hasWeight) { if (!withWeight.ContainsKey(key)) withWeight[key] = 0; withWeight[key]++; }
                        if (hasArea) { if (!withArea.ContainsKey(key)) withArea[key] = 0; withArea[key]++; }
                        if (!hasWeight && !hasArea) { if (!withoutWeight.ContainsKey(key)) withoutWeight[key] = 0; withoutWeight[key]++; }

                        if (hasWeight || hasArea)
                            sw.WriteLine($"  {key} → w0={w0/1000:F4}kg  w1={w1/1000:F4}kg  area={area:F2}mm²");
                    }
                }

                // This must be the same path the writer opened above, because it is the file that
                // gets launched.
                string dumpPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ralvilia_method_probe.txt");

                sw.WriteLine();
                sw.WriteLine("=== COM Weight, COM Área ===");
                // Each section is ordered by count, largest first.
                foreach (var kv in withWeight.OrderByDescending(x => x.Value))
                    sw.WriteLine($"  {kv.Key}: {kv.Value} objetos");

                sw.WriteLine();
                sw.WriteLine("=== SEM Weight, SEM Área ===");
                foreach (var kv in withoutWeight.OrderByDescending(x => x.Value))
                    sw.WriteLine($"  {kv.Key}: {kv.Value} objetos");

                sw.WriteLine();
                sw.WriteLine("=== COM Área ===");
                foreach (var kv in withArea.OrderByDescending(x => x.Value))
                    sw.WriteLine($"  {kv.Key}: {kv.Value} objetos");

                sw.WriteLine();
                sw.WriteLine($"Total: {total}");

                ed.WriteMessage($"\nDump: {dumpPath}");
                // The writer is closed first, so the viewer sees the full text.
                sw.Close();
                // The transaction is committed after the viewer starts, and only read-only objects
                // were opened in it.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = dumpPath, UseShellExecute = true });
                tr.Commit();
            }
        }

        private static double InvokeDouble(object target, string methodName, params object[] args)
        {
            Type[] argTypes = new Type[args.Length];
            for (int i = 0; i < args.Length; i++) argTypes[i] = args[i].GetType();
            MethodInfo mi = target.GetType().GetMethod(methodName,
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public, null, argTypes, null);
            // Signals a missing method as an exception, so callers treat "no such method" the same
            // way as "the method failed".
            if (mi == null) throw new MissingMethodException(target.GetType().Name, methodName);
            return Convert.ToDouble(mi.Invoke(target, args));
        }
    }
}
